using MqCenX20;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>A session as the application the product's components work for (MqCenX20.IMqCenApp).</summary>
    public class CenApp : IMqCenApp
    {
        internal CenApp(MqCensusSessionCore session)
        {
            Session = session;
        }

        internal MqCensusSessionCore Session { get; private set; }

        public string ServerLocation
        {
            get { return VIZORInstallationPaths.InstallationFolder(); }
        }

        /// <summary>The project opened last (ProjectID 0 when none is open).</summary>
        public CMqProject CurrentProject
        {
            get { return Session.CurrentProject?.MqProject ?? new CMqProject(0, null); }
        }

        public void OpenProject(ref object projectID, ref bool withCommit)
        {
            int id = MqCenUtils.IfNullL(projectID);
            if (id > 0)
            {
                Session.OpenProject(id, withCommit);
            }
            else
            {
                Session.CloseProject();
            }
        }
    }

    /// <summary>A project's records as the application's components read them (MqCenInt.IMqERecordsMgr).</summary>
    public class ProjectRecordsMgr : MqCenInt.IMqERecordsMgr
    {
        internal ProjectRecordsMgr(VNProject project)
        {
            Project = project;
        }

        internal VNProject Project { get; private set; }

        /// <summary>The value of the record's field of that column name (null when there is none).</summary>
        public object GetValueOfField(int recordID, string fieldName)
        {
            return Project.Records.GetRecord(recordID)?.GetFieldValue(Project.Fields.GetField(fieldName));
        }
    }

    public partial class MqCensusSessionCore
    {
        /// <summary>A session of the application's user on its installation (closed when the application has no session).</summary>
        public MqCensusSessionCore(IMqCenApp cenApp)
        {
            MqCensusSessionCore source = (cenApp as CenApp)?.Session;
            if (source?.LicenceStore == null)
            {
                MqEventLog.LogWarning("MqCensusSessionCore, the application has no session to share");
                return;
            }
            _sessionInfo = source._sessionInfo;
            LicenceStore = source.LicenceStore;
            var sql = new CyneZo.SQLStatementBuilder();
            sql.SelectAll(TBL_USERS);
            sql.AddEqualCondition("nID", source.UserID);
            System.Data.DataRow user = LicenceStore.GetRow(sql)?.DataRow;
            if (user != null)
            {
                Start(user);
            }
        }

        /// <summary>This session as the application the product's components work for.</summary>
        public IMqCenApp CenSessionApp
        {
            get { return new CenApp(this); }
        }

        internal VNProject CurrentProject
        {
            get { return _currentProject; }
        }
    }
}
