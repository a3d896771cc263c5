using CyneZo;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// The fields of a project, from tblDtsFields of its definitions store. A field's Name is
    /// its column in the records table.
    /// </summary>
    public class FieldCollection : IEnumerable<Field>
    {
        public const string TBL_FIELDS = "tblDtsFields";

        private readonly List<Field> _fields = new List<Field>();

        internal FieldCollection(VNProject project)
        {
            VNDataStore def = project.DataStore(VNDataStore.DataStoreType.cenDef);
            DataSet rows = def?.ExecuteQuery("SELECT * FROM [" + TBL_FIELDS + "] ORDER BY [nID]");
            if (rows != null && rows.Tables.Count > 0)
            {
                foreach (DataRow row in rows.Tables[0].Rows)
                {
                    _fields.Add(new Field(row, project.VNDataStores));
                }
            }
        }

        public Field GetField(int fieldID)
        {
            return _fields.FirstOrDefault(f => f.ID == fieldID);
        }

        public Field GetField(DeclaredDtsField field)
        {
            return GetField(field.ID);
        }

        /// <summary>The field of that column name (any letter case), or null.</summary>
        public Field GetField(string name)
        {
            return _fields.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The field of that column name, or with matchCaption also of that caption (null for none).</summary>
        public Field GetField(string name, bool matchCaption)
        {
            return GetField(name) ?? (matchCaption ? _fields.FirstOrDefault(f => string.Equals(f.Caption, name, System.StringComparison.OrdinalIgnoreCase)) : null);
        }

        /// <summary>The first field of that column in that table of a store of that type (null for none).</summary>
        public Field GetFirstField(string name, string tableName, int tableDSType)
        {
            return _fields.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(f.Table, tableName, System.StringComparison.OrdinalIgnoreCase) && (int)f.TableDSType == tableDSType);
        }

        public bool Exists(int fieldID)
        {
            return GetField(fieldID) != null;
        }

        /// <summary>The ID of a value of the field's choice list (ChoiceTable.ID_NotFound when none).</summary>
        public int ConvertToChoiceID(DeclaredDtsField field, string name)
        {
            Field fld = GetField(field);
            return fld == null ? ChoiceTable.ID_NotFound : fld.ChoiceValues.GetID(name);
        }

        public string ConvertToChoiceName(DeclaredDtsField field, int valueID)
        {
            Field fld = GetField(field);
            return fld == null ? "" : fld.ChoiceValues.GetName(valueID);
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
