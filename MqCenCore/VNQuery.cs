using CyneZo;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>One condition on a project's records, as SQL text.</summary>
    public class ConditionExpression
    {
        public ConditionExpression(string sql)
        {
            SQL = sql;
        }

        public string SQL { get; internal set; }
    }

    /// <summary>Conditions that records must all meet.</summary>
    public class ConditionExpressionCollection
    {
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

        /// <summary>The SQL condition of all the expressions ("" when there is none).</summary>
        public override string ToString()
        {
            return string.Join(" AND ", _expressions.Select(e => "(" + e.SQL + ")"));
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

        /// <summary>Saves the query as a new one of the project, with a new ID.</summary>
        public bool AddToDB(VNProject project)
        {
            Project = project;
            ID = IDGenerator.GetNextID(TBL_QUERIES, Store);
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_QUERIES);
            sql.AddInsertField("nID", ID);
            SetValues(sql);
            sql.FinishInsert();
            bool added = Store.ExecuteNonQuery(sql) == 1;
            project.Queries.Reload();
            return added;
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
}
