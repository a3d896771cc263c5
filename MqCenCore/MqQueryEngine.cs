using CyneZo;
using MqUtilsNET;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>What a query's result holds.</summary>
    public enum QueryStyle
    {
        /// <summary>Per value of the first field: the value as text and the count of records.</summary>
        DataEntry = 1,
        /// <summary>Per record: the fields' values as text (field 0 is the record ID).</summary>
        DataText = 2,
        /// <summary>One row: the count of records.</summary>
        Count = 3
    }

    /// <summary>Runs a project's saved queries (query 0: all its records) on its records.</summary>
    public class MqQueryEngine
    {
        /// <summary>What names a list's columns: the fields' captions, their column names or their IDs.</summary>
        public enum FieldAliasTemplateEnum
        {
            Caption = 0,
            Name = 1,
            ID = 2
        }

        private readonly VNProject _project;

        public MqQueryEngine(VNProject project)
        {
            _project = project;
        }

        public DataSet GetQueryDataSet(int queryID, int[] fieldIDs, QueryStyle style)
        {
            var sql = new SQLStatementBuilder();
            if (queryID > 0)
            {
                VNQuery query = _project.Queries.Get(queryID);
                if (query == null)
                {
                    throw new System.ArgumentException("No query " + queryID + " in project " + _project.Name);
                }
                sql.AndToAllWhere(query.ConditionExpressions.ToString());
            }
            VNDataStore store = _project.DataStore(VNDataStore.DataStoreType.cenDat);
            var result = new DataSet();
            DataTable table = result.Tables.Add();
            if (style == QueryStyle.Count)
            {
                sql.SelectAll(VNProject.TBL_RECORDS);
                table.Columns.Add("Count", typeof(int));
                table.Rows.Add(store.GetCount(sql.GetSQL()));
                return result;
            }
            Field[] fields = fieldIDs.Select(id => id == 0 ? null : _project.Fields.GetField(id)).ToArray();
            sql.Select(fields.Select(f => f?.Name ?? DBTable.DEFAULT_FLD_ID).ToArray(), VNProject.TBL_RECORDS);
            sql.Sort(DBTable.DEFAULT_FLD_ID);
            DataTable rows = store.ExecuteQuery(sql).Tables[0];
            foreach (Field field in fields)
            {
                table.Columns.Add(field?.Name ?? DBTable.DEFAULT_FLD_ID, typeof(string));
            }
            if (style == QueryStyle.DataEntry)
            {
                table.Columns.Add("Count", typeof(int));
                foreach (var group in rows.Rows.Cast<DataRow>().GroupBy(r => Text(fields[0], r[0])).OrderBy(g => g.Key))
                {
                    table.Rows.Add(group.Key, group.Count());
                }
                return result;
            }
            foreach (DataRow row in rows.Rows)
            {
                table.Rows.Add(fields.Select((f, i) => (object)Text(f, row[i])).ToArray());
            }
            return result;
        }

        /// <summary>A value as text; a choice field's value as its name.</summary>
        private static string Text(Field field, object value)
        {
            if (field != null && field.DataType == DataType.SingleChoice && !MqCenUtils.IsNullOrEmpty(value))
            {
                return field.ChoiceValues.GetName(MqCenUtils.IfNullL(value));
            }
            return MqCenUtils.IfNull(value);
        }
    }

    /// <summary>Measures computed from queries.</summary>
    public class Metrics
    {
        private readonly MqCensusSessionCore _session;

        public Metrics(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The subset query's count as a percentage of the total query's (0 when the total is 0).</summary>
        public decimal GetPercentage(string subsetProjectName, int subsetQueryID, string totalProjectName, int totalQueryID)
        {
            decimal total = Count(totalProjectName, totalQueryID);
            return total == 0 ? 0 : 100m * Count(subsetProjectName, subsetQueryID) / total;
        }

        private int Count(string projectName, int queryID)
        {
            VNProject project = _session.Projects.Get(projectName);
            DataSet count = new MqQueryEngine(project).GetQueryDataSet(queryID, new[] { 0 }, QueryStyle.Count);
            return (int)count.Tables[0].Rows[0][0];
        }
    }
}
