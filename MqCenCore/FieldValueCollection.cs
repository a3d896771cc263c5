using CyneZo;
using MqUtilsNET;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>A value for one field of a project's record.</summary>
    public class FieldValue
    {
        private int _id;

        /// <summary>A value for the field of an ID (as a request's JSON gives it).</summary>
        public FieldValue()
        {
        }

        public FieldValue(Field field, object value, string notes = null)
        {
            Field = field;
            Value = value;
            Notes = notes;
        }

        public Field Field { get; private set; }

        public int ID
        {
            get { return Field?.ID ?? _id; }
            set { _id = value; }
        }

        public string Name { get { return Field?.Name; } }
        public object Value { get; set; }
        public string Notes { get; set; }

        public int ValueL
        {
            get { return MqCenUtils.IfNullL(Value); }
        }
    }

    /// <summary>
    /// Values for fields of a project's records, one per field (adding a field again replaces
    /// its value). A field the project does not define is kept with the declared ID and name.
    /// </summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; private set; }
        public List<FieldValue> List { get; } = new List<FieldValue>();

        public int Count
        {
            get { return List.Count; }
        }

        /// <summary>The value for the field, in place of any it had; the value added.</summary>
        public FieldValue Add(Field field, object value, string notes = null)
        {
            Remove(field.ID);
            List.Add(new FieldValue(field, value, notes));
            return List.Last();
        }

        public FieldValue Add(DeclaredDtsField field, object value, string notes = null)
        {
            return Add(Project.Fields.GetField(field) ?? new Field { ID = field.ID, Name = field.Name, DataType = field.DataType }, value, notes);
        }

        /// <summary>A value for the field of that column name; an unknown name adds nothing.</summary>
        public void Add(string fieldName, object value, string notes = null)
        {
            Field field = Project.Fields.GetField(fieldName);
            if (field == null)
            {
                MqEventLog.LogWarning("FieldValueCollection.Add, no field " + fieldName + " in project " + Project.Name);
                return;
            }
            Add(field, value, notes);
        }

        public void Add(List<FieldValue> values)
        {
            foreach (FieldValue value in values)
            {
                Field field = value.Field ?? Project.Fields.GetField(value.ID);
                if (field != null)
                {
                    Add(field, value.Value, value.Notes);
                }
            }
        }

        /// <summary>The values as a JSON object's properties, each named by its field as the mapping says.</summary>
        public object ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            var json = new Dictionary<string, object>();
            foreach (FieldValue value in List)
            {
                string name = mapping == DtsFieldDef.JSONPropertyMapping.ID ? value.ID.ToString()
                    : mapping == DtsFieldDef.JSONPropertyMapping.GID ? value.Field.GID
                    : mapping == DtsFieldDef.JSONPropertyMapping.Caption ? value.Field.Caption : value.Name;
                json[name] = value.Value is System.DBNull ? null : value.Value;
            }
            return json;
        }

        public FieldValue Get(DeclaredDtsField field)
        {
            return List.FirstOrDefault(v => v.ID == field.ID);
        }

        public string GetValueS(DeclaredDtsField field)
        {
            return MqCenUtils.IfNull(Get(field)?.Value);
        }

        public int GetValueL(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullL(Get(field)?.Value);
        }

        /// <summary>
        /// Adds the values of a text of "field=value" pairs, each field given by its ID or
        /// column name; pairs of unknown fields are left out.
        /// </summary>
        public void Load(string values, char delimiter)
        {
            foreach (string pair in (values ?? "").Split(delimiter))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string name = pair.Substring(0, eq).Trim();
                Field field = name.IsNumeric() ? Project.Fields.GetField(int.Parse(name)) : Project.Fields.GetField(name);
                if (field != null)
                {
                    Add(field, pair.Substring(eq + 1));
                }
            }
        }

        /// <summary>The values of a source row's mapped columns (enabled mappings, non-empty values, fields the project has).</summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields)
        {
            foreach (MappedField mapped in mappedFields.Where(m => !m.Disabled && VNDataRow.ColumnExists(row.DataRow, m.ExternalFieldName)))
            {
                Field field = Project.Fields.GetField(mapped.FieldID);
                string value = row.Get(mapped.ExternalFieldName);
                if (field != null && value != "")
                {
                    Add(field, value);
                }
            }
        }

        /// <summary>The values as "fieldID=value" pairs joined with ';', those without a value only when includeEmpty.</summary>
        public string ToStringIDs(bool includeEmpty = true)
        {
            return string.Join(";", List.Where(v => includeEmpty || !MqCenUtils.IsNullOrEmpty(v.Value)).Select(v => v.ID + "=" + MqCenUtils.IfNull(v.Value)));
        }

        /// <summary>Whether the collection has a value for the field; index is then its position.</summary>
        public bool Exists(int fieldID, ref int index)
        {
            index = List.FindIndex(v => v.ID == fieldID);
            return index >= 0;
        }

        public void Remove(int fieldID)
        {
            List.RemoveAll(v => v.ID == fieldID);
        }

        public void Remove(DeclaredDtsField field)
        {
            Remove(field.ID);
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
