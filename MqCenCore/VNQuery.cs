using CyneZo;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace MqCenCore
{
    /// <summary>One condition on a project's records, as SQL text.</summary>
    public class ConditionExpression
    {
        public ConditionExpression()
        {
        }

        public ConditionExpression(string sql)
        {
            SQL = sql;
        }

        public string SQL { get; set; }
    }

    /// <summary>Conditions that records must all meet.</summary>
    public class ConditionExpressionCollection : IEnumerable<ConditionExpression>
    {
        // A condition the query editor shows: a field compared with a literal, or tested for null.
        private static readonly Regex SimpleCondition = new Regex(@"^\s*\[\w+\]\s*(?:(?:=|<>|<=|>=|<|>|LIKE)\s*(?:'(?:[^']|'')*'|-?\d+(?:\.\d+)?)|IS\s+(?:NOT\s+)?NULL)\s*$", RegexOptions.IgnoreCase);
        private readonly List<ConditionExpression> _expressions = new List<ConditionExpression>();

        public int Count
        {
            get { return _expressions.Count; }
        }

        /// <summary>
        /// Whether values of choice fields in the conditions are names; these conditions are SQL
        /// over the stored values, the choices' IDs.
        /// </summary>
        public bool ValueOfChoiceFieldsByName { get; set; }

        public ConditionExpressionCollection Clone()
        {
            var clone = new ConditionExpressionCollection { ValueOfChoiceFieldsByName = ValueOfChoiceFieldsByName };
            _expressions.ForEach(e => clone.Append(new ConditionExpression(e.SQL)));
            return clone;
        }

        /// <summary>Puts the values, as SQL literals, in place of %1, %2, ... in the conditions.</summary>
        public void ReplaceParameters(VNProject project, string[] values)
        {
            foreach (ConditionExpression expression in _expressions)
            {
                for (int i = values.Length; i >= 1; i--)
                {
                    expression.SQL = expression.SQL.Replace("%" + i, MqUtilsNET.VNString.SurroundSingleQuote(values[i - 1]));
                }
            }
        }

        public void Append(ConditionExpression expression)
        {
            _expressions.Add(expression);
        }

        /// <summary>Whether each condition is one the query editor can show and change.</summary>
        public bool IsSimple()
        {
            return _expressions.All(e => SimpleCondition.IsMatch(e.SQL ?? ""));
        }

        public IEnumerator<ConditionExpression> GetEnumerator()
        {
            return _expressions.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>The field holds the value (null: holds none).</summary>
        public void AndEquals(Field field, object value)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field.Name, value);
            Append(new ConditionExpression(sql.WhereCondition));
        }

        /// <summary>The conditions, for a log.</summary>
        public string Print()
        {
            return ToString();
        }

        /// <summary>The SQL condition of all the expressions, each in brackets when there are several ("" when there is none).</summary>
        public override string ToString()
        {
            return _expressions.Count == 1 ? _expressions[0].SQL : string.Join(" AND ", _expressions.Select(e => "(" + e.SQL + ")"));
        }
    }

    /// <summary>
    /// A saved query of a project: a row of tblSystemCustomQueries in its definitions store,
    /// whose tWhere holds the SQL condition on the records.
    /// </summary>
    public class VNQuery
    {
        public const string TBL_QUERIES = "tblSystemCustomQueries";

        public VNQuery()
        {
        }

        internal VNQuery(VNProject project, DataRow row)
        {
            Project = project;
            ID = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            Caption = VNDataRow.Get(row, "tCaption");
            OwnerID = VNDataRow.GetL(row, "nOwnerID");
            DefaultSortID = VNDataRow.GetL(row, "nDefaultSortID");
            DefaultLayoutID = VNDataRow.GetL(row, "nDefaultLayoutID");
            string where = VNDataRow.Get(row, "tWhere");
            if (where.Length > 0)
            {
                ConditionExpressions.Append(new ConditionExpression(where));
            }
        }

        public VNProject Project { get; private set; }
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        public int OwnerID { get; set; }
        public int DefaultSortID { get; set; }
        public int DefaultLayoutID { get; set; }
        public ConditionExpressionCollection ConditionExpressions { get; set; } = new ConditionExpressionCollection();

        private VNDataStore Store
        {
            get { return Project.DataStore(VNDataStore.DataStoreType.cenDef); }
        }

        /// <summary>The query's access by user group (tblSystemObjectSecurity of its definitions store).</summary>
        public VNSystemObjectSecurity Security
        {
            get { return new VNSystemObjectSecurity(Store, VNSystemObjectSecurity.ObjectType.Query, ID); }
        }

        /// <summary>Saves the query as a new one of the project, with its ID when it has one, else a new one.</summary>
        public bool AddToDB(VNProject project)
        {
            Project = project;
            if (ID <= 0)
            {
                ID = IDGenerator.GetNextID(TBL_QUERIES, Store);
            }
            if (ID <= 0)
            {
                return false;
            }
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_QUERIES);
            sql.AddInsertField("nID", ID);
            SetValues(sql);
            sql.FinishInsert();
            bool added = Store.ExecuteNonQuery(sql) == 1;
            project.Queries.Reload();
            return added;
        }

        /// <summary>Saves a copy of the query (its name as set) as a new query of the project; its ID.</summary>
        public int Copy(VNProject project)
        {
            var copy = new VNQuery
            {
                Name = Name,
                Caption = Caption,
                OwnerID = OwnerID,
                DefaultSortID = DefaultSortID,
                DefaultLayoutID = DefaultLayoutID,
                ConditionExpressions = ConditionExpressions.Clone()
            };
            return copy.AddToDB(project) ? copy.ID : 0;
        }

        public void Save()
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Update(TBL_QUERIES);
            SetValues(sql);
            sql.AddEqualCondition("nID", ID);
            Store.ExecuteNonQuery(sql);
        }

        public bool Delete()
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Delete(TBL_QUERIES);
            sql.AddEqualCondition("nID", ID);
            return Store.ExecuteNonQuery(sql) == 1;
        }

        private void SetValues(SQLStatementBuilder sql)
        {
            sql.AddInsertField("tName", Name);
            sql.AddInsertField("tCaption", Caption);
            sql.AddInsertField("nOwnerID", OwnerID);
            sql.AddInsertField("tWhere", ConditionExpressions.ToString());
            sql.AddInsertField("nDefaultSortID", DefaultSortID);
            sql.AddInsertField("nDefaultLayoutID", DefaultLayoutID);
        }
    }

    /// <summary>The saved queries of a project.</summary>
    public class QueryCollection
    {
        private readonly VNProject _project;
        private List<VNQuery> _queries;

        internal QueryCollection(VNProject project)
        {
            _project = project;
            Reload();
        }

        public void Reload()
        {
            _queries = new List<VNQuery>();
            DataSet rows = _project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery("SELECT * FROM [" + VNQuery.TBL_QUERIES + "] ORDER BY [nID]");
            if (rows.Tables.Count > 0)
            {
                foreach (DataRow row in rows.Tables[0].Rows)
                {
                    _queries.Add(new VNQuery(_project, row));
                }
            }
        }

        public VNQuery Get(int queryID)
        {
            return _queries.FirstOrDefault(q => q.ID == queryID);
        }

        public bool Exists(int queryID)
        {
            return Get(queryID) != null;
        }

        public void Remove(int queryID)
        {
            Get(queryID)?.Delete();
            _queries.RemoveAll(q => q.ID == queryID);
        }
    }

    /// <summary>
    /// Which user groups may do what with an object of a project (a saved query): rows of
    /// tblSystemObjectSecurity in its definitions store, one per group and feature.
    /// </summary>
    public class VNSystemObjectSecurity
    {
        private const string TBL_SECURITY = "tblSystemObjectSecurity";
        private readonly VNDataStore _store;
        private readonly ObjectType _type;
        private readonly int _objectID;

        public enum ObjectType
        {
            Query = 1
        }

        public enum Access
        {
            Grant = 1,
            Denied = 2
        }

        public VNSystemObjectSecurity(VNDataStore store, ObjectType type, int objectID)
        {
            _store = store;
            _type = type;
            _objectID = objectID;
        }

        /// <summary>The group's access to the feature, replacing what it had.</summary>
        public void SetAccess(string group, GroupFeature.Features feature, Access access)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Delete(TBL_SECURITY);
            sql.AddEqualCondition("nObjectType", (int)_type);
            sql.AddEqualCondition("nObjectID", _objectID);
            sql.AddEqualCondition("tGroup", group);
            sql.AddEqualCondition("nFeature", (int)feature);
            _store.ExecuteNonQuery(sql);
            sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_SECURITY);
            sql.AddInsertField("nObjectType", (int)_type);
            sql.AddInsertField("nObjectID", _objectID);
            sql.AddInsertField("tGroup", group);
            sql.AddInsertField("nFeature", (int)feature);
            sql.AddInsertField("nAccess", (int)access);
            sql.FinishInsert();
            _store.ExecuteNonQuery(sql);
        }
    }
}
