using MqCenCore;
using MqDBTools404;
using MqUtilsNET;

// The product's application interfaces that its COM components take (MqCenX20, MqCenInt,
// MqSQL10 type libraries), as plain managed types: the core implements them (CenApp, the
// project's MqProject) so that a caller can hand them in.
namespace MqCenX20
{
    /// <summary>The product application a component works for: its server folder and current project.</summary>
    public interface IMqCenApp
    {
        /// <summary>The installation's server folder ("" for none).</summary>
        string ServerLocation { get; }
        CMqProject CurrentProject { get; }
        void OpenProject(ref object projectID, ref bool withCommit);
    }

    /// <summary>A project as the application's components see it: its ID and its records (an MqCenInt.IMqERecordsMgr).</summary>
    public class CMqProject
    {
        public CMqProject(object projectID, object record)
        {
            ProjectID = projectID;
            Record = record;
        }

        public object ProjectID { get; private set; }
        public object Record { get; private set; }
    }

    /// <summary>The groups of the people of a users store: the names in their records' Groups field.</summary>
    public class CMqGroupMgr : MqCenInt.IMqGroupMgr
    {
        private CyneZo.VNDataStore _users;

        public void Initialize(CMqDataStore usersStore)
        {
            _users = new CyneZo.VNDataStore(usersStore);
        }

        /// <summary>The person's groups (the names; asking for IDs gives the names too, groups having no other key).</summary>
        public object[] GetGroups(bool asIDs, int userID)
        {
            var sql = new CyneZo.SQLStatementBuilder();
            sql.Select(UserAccount.DtsFields.Groups.Name, VNProject.TBL_RECORDS);
            sql.AddEqualCondition(CyneZo.DBTable.DEFAULT_FLD_ID, userID);
            return new MultiChoiceValues(MqCenUtils.IfNull(_users.ExecuteScalar(sql))).Values.ToArray();
        }
    }
}

namespace MqCenInt
{
    public interface IMqGroupMgr
    {
        void Initialize(CMqDataStore usersStore);
        object[] GetGroups(bool asIDs, int userID);
    }

    public interface IMqERecordsMgr
    {
        object GetValueOfField(int recordID, string fieldName);
    }

    public interface IMqSQLWhereHelper
    {
        string FormatValue(string value, int mqType, int providerType, bool emptyAsNull);
    }

    /// <summary>The kinds of value FormatValue writes.</summary>
    public enum MqType
    {
        DbText = 1,
        DbDate = 7,
        DbTime = 8
    }
}

namespace MqSQL10
{
    /// <summary>
    /// Writes values as literals of a provider's SQL: a date as 'yyyy-MM-dd' and a time as
    /// 'HH:mm:ss' (Jet: between #), text quoted; an empty value gives "" (NULL with emptyAsNull).
    /// </summary>
    public class CMqSQLWhereHelper : MqCenInt.IMqSQLWhereHelper
    {
        public string FormatValue(string value, int mqType, int providerType, bool emptyAsNull)
        {
            if (string.IsNullOrEmpty(value))
            {
                return emptyAsNull ? "NULL" : "";
            }
            string quote = providerType == (int)CyneZo.VNDataStore.ProviderTypeEnum.cenJetDataStore ? "#" : "'";
            switch ((MqCenInt.MqType)mqType)
            {
                case MqCenInt.MqType.DbDate:
                    return quote + System.DateTime.Parse(value).ToString("yyyy-MM-dd") + quote;
                case MqCenInt.MqType.DbTime:
                    return quote + System.DateTime.Parse(value).ToString("HH:mm:ss") + quote;
                default:
                    return VNString.SurroundSingleQuote(value);
            }
        }
    }
}
