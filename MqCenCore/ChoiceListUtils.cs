using CyneZo;
using MqUtilsNET;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace MqCenCore
{
    /// <summary>A condition that narrows a choice list wherever that list is offered.</summary>
    public class ContextQuery
    {
        public string SourceTableName { get; set; } = "";
        public string Where { get; set; } = "";
    }

    /// <summary>
    /// The values of a choice list for the web pages: ID and name, those whose name holds the
    /// query string's "term" when it gives one, in the list's own order.
    /// </summary>
    public class ChoiceListUtils
    {
        public const string QS_TERM = "term";

        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectId, int fieldId)
        {
            _session = session;
            _projectID = projectId;
            _fieldID = fieldId;
        }

        /// <summary>
        /// The query of the list's values; the context queries of its table are added to it,
        /// and applied counts them.
        /// </summary>
        public static SQLStatement GetSQLForChoiceTable(MqCensusSessionCore session, VNProject project, ChoiceTable choiceTable,
            NameValueCollection queryString, List<ContextQuery> contextQueries, ref int applied)
        {
            string id = string.IsNullOrEmpty(choiceTable.IDField) ? ChoiceTable.FLD_ID : choiceTable.IDField;
            string name = string.IsNullOrEmpty(choiceTable.NameField) ? ChoiceTable.FLD_NAME : choiceTable.NameField;
            var sql = new SQLStatementBuilder();
            sql.Select(new[] { id, name }, choiceTable.SourceTableName);
            string term = MqCenUtils.IfNull(queryString[QS_TERM]);
            if (term.Length > 0)
            {
                sql.AndToAllWhere(SQLStatementBuilder.BracketColumn(name) + " LIKE " + VNString.SurroundSingleQuote("%" + term + "%"));
            }
            if (!string.IsNullOrEmpty(choiceTable.Where))
            {
                sql.AndToAllWhere(choiceTable.Where);
            }
            foreach (ContextQuery context in contextQueries.Where(c => c.SourceTableName == choiceTable.SourceTableName))
            {
                sql.AndToAllWhere(context.Where);
                applied++;
            }
            sql.Sort(choiceTable.CustomOrder ? "nChoiceID" : name);
            return sql.GetSQL();
        }

        /// <summary>The field's values as a JSON array of {ID, Name}.</summary>
        public string GetJsonForChoiceTable(NameValueCollection queryString)
        {
            VNProject project = _session.OpenProject(_projectID, false);
            ChoiceTable choiceTable = project.Fields.GetField(_fieldID).ChoiceValues;
            int applied = 0;
            var rows = choiceTable.ChoicesDataStore.ExecuteQuery_GetRows(GetSQLForChoiceTable(_session, project, choiceTable, queryString, new List<ContextQuery>(), ref applied));
            return JsonConvert.SerializeObject(rows.Select(r => new { ID = MqCenUtils.IfNullL(r.DataRow[0]), Name = MqCenUtils.IfNull(r.DataRow[1]) }));
        }
    }
}
