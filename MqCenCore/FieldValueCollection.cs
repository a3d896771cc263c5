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
        public FieldValue(Field field, object value, string notes = null)
        {
            Field = field;
            Value = value;
            Notes = notes;
        }

        public Field Field { get; private set; }
        public int ID { get { return Field.ID; } }
        public string Name { get { return Field.Name; } }
        public object Value { get; set; }
        public string Notes { get; set; }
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

        public void Add(Field field, object value, string notes = null)
        {
            Remove(field.ID);
            List.Add(new FieldValue(field, value, notes));
        }

        public void Add(DeclaredDtsField field, object value, string notes = null)
        {
            Add(Project.Fields.GetField(field) ?? new Field { ID = field.ID, Name = field.Name, DataType = field.DataType }, value, notes);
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
                Add(value.Field, value.Value, value.Notes);
            }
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
