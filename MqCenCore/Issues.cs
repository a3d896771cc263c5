using CyneZo;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenX20;
using MqUtilsNET;
using System.Linq;

namespace MqCenCore
{
    /// <summary>Finds the records of a project that an agent's report concerns.</summary>
    public class VNIssueFinder
    {
        private MqCensusSessionCore _session;

        /// <summary>Works in the application's session.</summary>
        public void Initialize(IMqCenApp app)
        {
            _session = new MqCensusSessionCore(app);
        }

        /// <summary>The records of the request's project at its location (the Location choice of that name).</summary>
        public OperationResult<FindIdResponse> FindRecordByLocation(FindIdRequest request)
        {
            var result = new OperationResult<FindIdResponse> { Data = new FindIdResponse() };
            VNProject project = _session.Projects.Get(request.ProjectName);
            Field location = project?.Fields.GetField(Asset.DtsFields.Location);
            ChoiceValue choice = location?.ChoiceValues.GetChoices().FirstOrDefault(c => string.Equals(c.Name, request.Location, System.StringComparison.OrdinalIgnoreCase));
            if (choice == null)
            {
                result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.NoMatchFound, "No location " + request.Location + " in " + request.ProjectName);
                return result;
            }
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(Asset.DtsFields.Location, choice.ID);
            result.Data.IdCollection = project.Records.GetIDs(sql).ToList();
            result.Result = true;
            return result;
        }
    }

    /// <summary>What an agent's record is set to.</summary>
    public class MqIssueManager
    {
        private readonly MqCensusSessionCore _session;

        public MqIssueManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The record's stored values of the fields the agent named ("ID=value;..." as it sent
        /// them: ID=its value;...), of the session's current project.
        /// </summary>
        public string GetInfo(int recordID, string fieldValues)
        {
            DtsRecord record = _session.CurrentProject.Records.GetRecord(recordID);
            int[] fieldIDs = (fieldValues ?? "").Split(';').Select(p => MqCenUtils.IfNullL(p.Split('=')[0])).Where(id => id > 0).ToArray();
            return record.GetFieldValues(fieldIDs).ToStringIDs();
        }
    }
}
