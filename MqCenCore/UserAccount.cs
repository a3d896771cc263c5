/*
 * Reads and changes people and organizations, which are both records of the session's Users
 * project, and creates logons in the licence store's users table. UserAccount and
 * OrganizationAccount each load one record when they are built and read their fields through the
 * shared DtsFields declarations. The collection classes turn field conditions into record IDs and
 * take the first ID returned. CreateUser checks that the user name is free before it inserts the
 * logon, and only then adds the group memberships. MqCensusSessionCore hands out a new collection,
 * bound to itself, each time one is asked for.
 */
using CyneZo;
using MqUtilsNET;
using System;
using System.Linq;

namespace MqCenCore
{
    /// <summary>A person (or an organization) of the installation: a record of the Users project.</summary>
    public class UserAccount
    {
        /// <summary>Kinds of account (the Category field's values).</summary>
        public enum CategoryEnum
        {
            Teacher = 1,
            Student = 2,
            /// <summary>
            /// StaffMember and Staff are two names for the same stored value 3, so a test against
            /// either one matches the same records.
            /// </summary>
            StaffMember = 3, Staff = 3,
            Organization = 4
        }

        /// <summary>Whether a person is employed (the Status field; the job tables' Employment_Status).</summary>
        public enum EmploymentStatus
        {
            Active = 1,
            Terminated = 2
        }

        /// <summary>Whether an account may be used (the State field).</summary>
        public enum State
        {
            Active = 1,
            Inactive = 2
        }

        /// <summary>The fields every users project has.</summary>
        public static class DtsFields
        {
            /// <summary>
            /// Each declaration pairs a field ID with its column name. Queries that build SQL by
            /// hand use the name, and record updates use the ID.
            /// </summary>
            public static readonly DeclaredDtsField Full_Name = new DeclaredDtsField(1, "tName");
            public static readonly DeclaredDtsField Email_1 = new DeclaredDtsField(2, "tEmail");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(3, "nLocation");
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(5, "tUserName");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(6, "tExternalID");
            public static readonly DeclaredDtsField First_Name = new DeclaredDtsField(7, "tFirstName");
            public static readonly DeclaredDtsField Last_Name = new DeclaredDtsField(8, "tLastName");
            public static readonly DeclaredDtsField Department = new DeclaredDtsField(9, "Department");
            public static readonly DeclaredDtsField JobTitle = new DeclaredDtsField(10, "JobTitle");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(11, "nOrganization");
            public static readonly DeclaredDtsField Category = new DeclaredDtsField(12, "nCategory");
            public static readonly DeclaredDtsField Groups = new DeclaredDtsField(13, "mGroups");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(14, "EmployeeID");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(15, "Employment_Status");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(16, "tOrgUnit");
            public static readonly DeclaredDtsField Phone_1 = new DeclaredDtsField(17, "tPhone1");
            public static readonly DeclaredDtsField Phone_2 = new DeclaredDtsField(18, "tPhone2");
            public static readonly DeclaredDtsField Phone_3 = new DeclaredDtsField(19, "tPhone3");
            public static readonly DeclaredDtsField Country = new DeclaredDtsField(20, "Country");
            public static readonly DeclaredDtsField StateProv = new DeclaredDtsField(21, "tStateProv");
            public static readonly DeclaredDtsField PostalCode = new DeclaredDtsField(22, "PostalCode");
            public static readonly DeclaredDtsField City = new DeclaredDtsField(23, "City");
            public static readonly DeclaredDtsField StreetAddress_1 = new DeclaredDtsField(24, "StreetAddress");
            public static readonly DeclaredDtsField LastLogonTime = new DeclaredDtsField(25, "dLastLogon");
            public static readonly DeclaredDtsField Comments = new DeclaredDtsField(26, "mComments");
            public static readonly DeclaredDtsField DisplayPic = new DeclaredDtsField(27, "tDisplayPic");
            public static readonly DeclaredDtsField External_Location = new DeclaredDtsField(28, "tExternalLocation");
            public static readonly DeclaredDtsField Supervisor = new DeclaredDtsField(29, "nSupervisor");
            public static readonly DeclaredDtsField Homeroom_Teacher = new DeclaredDtsField(30, "tHomeroomTeacher");
            public static readonly DeclaredDtsField ExternalID_PowerSchool = new DeclaredDtsField(31, "tExternalIDPowerSchool");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(32, "dLastImportedDate");
            public static readonly DeclaredDtsField Needs_Attention_Not_Seen_Recently = new DeclaredDtsField(33, "nNeedsAttentionNotSeen");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(34, "nState");
            public static readonly DeclaredDtsField KPI_Members = new DeclaredDtsField(35, "nKPIMembers");
            public static readonly DeclaredDtsField Lunch_ID = new DeclaredDtsField(36, "tLunchID");
            public static readonly DeclaredDtsField Grade_Level = new DeclaredDtsField(37, "tGradeLevel");
            public static readonly DeclaredDtsField NumberOfRepairs = new DeclaredDtsField(38, "nNumberOfRepairs");
            /// <summary>
            /// The record's own key column, which FirstWithAnyKey matches when the key is numeric.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(0, DBTable.DEFAULT_FLD_ID);
        }

        /// <summary>
        /// The record is fetched once, here, so later changes made elsewhere are not seen. Members
        /// guard DtsRecUser with ?., so a null record reads as "" and updates nothing.
        /// </summary>
        public UserAccount(MqCensusSessionCore session, int userID)
        {
            ID = userID;
            // Nothing checks that the ID exists; Get and FindFirst rely on this constructor to
            // load whatever record the ID gives.
            DtsRecUser = session.Projects.GetUsersProject().Records.GetRecord(userID);
        }

        public int ID { get; private set; }
        public DtsRecord DtsRecUser { get; private set; }

        public string Name
        {
            // A null record or a null field value both come back as "", so callers never receive
            // null.
            get { return DtsRecUser?.GetFieldValueS(DtsFields.Full_Name) ?? ""; }
        }

        /// <summary>The account's ID in the system it was imported from.</summary>
        public string ExternalID
        {
            get { return DtsRecUser?.GetFieldValueS(DtsFields.ExternalID) ?? ""; }
        }

        /// <summary>The ID of the installation's logon of that name (0 for none).</summary>
        public static int GetUserID(string userName, MqCensusSessionCore session)
        {
            // Reads the licence store's users table, not the Users project, so a person record and
            // a logon are matched only by name.
            var sql = new SQLStatementBuilder();
            sql.Select("nID", UserAccountManager.TBL_USERS);
            // A null user name is searched as "", which keeps the condition well formed.
            sql.AddEqualCondition("tName", userName ?? "");
            // No matching row yields 0 here, and CreateUser relies on that when it tests for a
            // value above 0.
            return MqCenUtils.IfNullL(session.LicenceStore.ExecuteScalar(sql));
        }

        /// <summary>Marks the person as no longer employed.</summary>
        public void Terminate()
        {
            // Writes the stored value 2 into the Status field by field ID. The log line below is
            // written even when the record is null and nothing changed.
            DtsRecUser?.UpdateField(DtsFields.Status.ID, (int)EmploymentStatus.Terminated);
            MqEventLog.LogInformation("Person " + ID + " is terminated");
        }
    }

    /// <summary>The installation's logons (the licence database's users).</summary>
    public class UserAccountManager
    {
        /// <summary>
        /// Internal so that UserAccount.GetUserID queries the same table that CreateUser inserts
        /// into.
        /// </summary>
        internal const string TBL_USERS = "tblUsers";
        private readonly MqCensusSessionCore _session;

        /// <summary>What must not hold for an account to be created.</summary>
        public enum ValidateConditions
        {
            /// <summary>A logon with the account's email exists.</summary>
            UserEmailExists = 1
        }

        public UserAccountManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Creates an enabled logon for a person an outside sign-in vouches for, with no password of
        /// its own, in the groups of the account that exist when addToGroups is set; its ID, else 0
        /// (no user name, the name taken, or a condition holds).
        /// </summary>
        public int CreateUser(ExternalUserAccount account, bool addToGroups, ValidateConditions conditions)
        {
            // The email query is built here but runs only when the third test below is reached.
            var sql = new SQLStatementBuilder();
            sql.Select("nID", TBL_USERS);
            sql.AddEqualCondition("tEmail", account.Email);
            // && binds tighter than ||, so the email test counts only when the UserEmailExists
            // flag is set and the email is not "". The tests stop at the first that holds. A blank
            // name returns before any query, and a name already used by logon 7 returns 0 without
            // the email being checked.
            if (string.IsNullOrWhiteSpace(account.UserName) || UserAccount.GetUserID(account.UserName, _session) > 0
                || conditions == ValidateConditions.UserEmailExists && account.Email != "" && _session.LicenceStore.ExecuteScalar(sql) != null)
            {
                MqEventLog.LogWarning("UserAccountManager.CreateUser: no logon is created for [" + account.UserName + "]");
                return 0;
            }
            // The new ID is one above the highest existing ID. An empty table makes MAX return
            // null, which IfNullL turns into 0, giving ID 1.
            int id = MqCenUtils.IfNullL(_session.LicenceStore.ExecuteScalar("SELECT MAX([nID]) FROM [" + TBL_USERS + "]")) + 1;
            sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_USERS);
            sql.AddInsertField("nID", id);
            sql.AddInsertField("tName", account.UserName);
            // A random GUID in "N" form, 32 hex digits with no dashes, fills the password column,
            // so the logon has no password known to anyone.
            sql.AddInsertField("tPassword", Guid.NewGuid().ToString("N"));
            // Trim drops the joining space when one part is empty: FirstName "" and LastName "Doe"
            // give "Doe".
            sql.AddInsertField("tFullName", (account.FirstName + " " + account.LastName).Trim());
            sql.AddInsertField("tEmail", account.Email);
            sql.AddInsertField("fAdmin", false);
            sql.AddInsertField("fEnabled", true);
            sql.FinishInsert();
            _session.LicenceStore.ExecuteNonQuery(sql);
            // When addToGroups is false, an empty array makes the loop do nothing, so
            // account.Groups is never read.
            foreach (string group in addToGroups ? account.Groups : new string[0])
            {
                sql = new SQLStatementBuilder();
                sql.Select("nID", "tblUserGroups");
                sql.AddEqualCondition("tName", group);
                // A group name with no row in tblUserGroups gives 0.
                int groupID = MqCenUtils.IfNullL(_session.LicenceStore.ExecuteScalar(sql));
                sql = new SQLStatementBuilder();
                sql.Start_Insert("tblUserGroupMembers");
                sql.AddInsertField("nGroupID", groupID);
                sql.AddInsertField("nUserID", id);
                // The insert is built either way but runs only for a group that exists, so unknown
                // names are skipped without any warning.
                if (groupID > 0)
                {
                    _session.LicenceStore.ExecuteNonQuery(sql);
                }
            }
            MqEventLog.LogInformation("UserAccountManager.CreateUser: logon " + id + " created for [" + account.UserName + "]");
            return id;
        }
    }

    /// <summary>An account's main data as an importer gathers it.</summary>
    public class UserAccountBase
    {
        /// <summary>
        /// Strings start as "" and LocationID starts at 0, which OrganizationCollection.Create
        /// reads as "no location" and leaves out.
        /// </summary>
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string ExternalID { get; set; } = "";
        public int LocationID { get; set; }
        public string ExternalID_PowerSchool { get; set; } = "";
    }

    /// <summary>The people of the Users project (organizations left out).</summary>
    public class UserAccountCollection
    {
        private readonly MqCensusSessionCore _session;

        public UserAccountCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The first person (lowest ID) whose three fields (by name) hold the values (null for none).</summary>
        public UserAccount FindFirst(string field1, object value1, string field2, object value2, string field3, object value3)
        {
            // The three conditions are joined by AND on the named columns. ids[0] is taken as the
            // first match.
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field1, value1);
            sql.AddEqualCondition(field2, value2);
            sql.AddEqualCondition(field3, value3);
            int[] ids = _session.Projects.GetUsersProject().Records.GetIDs(sql);
            return ids.Length == 0 ? null : new UserAccount(_session, ids[0]);
        }

        /// <summary>
        /// No existence check is made; the returned object carries whatever record GetRecord gives
        /// for the ID.
        /// </summary>
        public UserAccount Get(int userID)
        {
            return new UserAccount(_session, userID);
        }

        public UserAccount FirstWithExternalID(string externalID)
        {
            return FirstWith(UserAccount.DtsFields.ExternalID, externalID);
        }

        public UserAccount FirstWithEmail(string email)
        {
            return FirstWith(UserAccount.DtsFields.Email_1, email);
        }

        public UserAccount FirstWithLogonName(string logonName)
        {
            return FirstWith(UserAccount.DtsFields.UserName, logonName);
        }

        /// <summary>The first person (lowest ID) whose field holds the value (null for none).</summary>
        private UserAccount FirstWith(DeclaredDtsField field, string value)
        {
            // A null, empty or whitespace value returns null before any lookup is made.
            DtsRecord record = string.IsNullOrWhiteSpace(value) ? null : _session.Projects.GetUsersProject().Records.GetRecord(field, value);
            return record == null ? null : new UserAccount(_session, record.ID);
        }

        /// <summary>
        /// The first person (lowest ID) whose ID (unless left out), user name, email, external ID
        /// or employee ID is the key (null for none).
        /// </summary>
        public UserAccount FirstWithAnyKey(string key, bool matchRecordID = true)
        {
            // A blank key returns null here, before it could be built into a condition.
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            VNProject users = _session.Projects.GetUsersProject();
            var sql = new SQLStatementBuilder();
            // Only the key fields that this project actually has are used, each as [column]='key'.
            // A project without EmployeeID still matches on the other three.
            var keys = new[] { UserAccount.DtsFields.UserName, UserAccount.DtsFields.Email_1, UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.EmployeeID }
                .Where(f => users.Fields.Exists(f.ID)).Select(f => SQLStatementBuilder.BracketColumn(f.Name) + "=" + VNString.SurroundSingleQuote(key)).ToList();
            // A numeric key also matches the record's own ID. Key "42" matches a user named "42",
            // or the record whose ID is 42, unless matchRecordID is false.
            if (matchRecordID && key.IsNumeric())
            {
                keys.Add(SQLStatementBuilder.BracketColumn(DBTable.DEFAULT_FLD_ID) + "=" + MqCenUtils.IfNullL(key));
            }
            // The alternatives are wrapped in parentheses so the category condition below is ANDed
            // with all of them, not only with the last one.
            sql.AndToAllWhere("(" + string.Join(" OR ", keys) + ")");
            // Records with no category are kept and only category 4 (Organization) is excluded, so
            // a person whose category was never set can still be found.
            sql.AndToAllWhere("(" + SQLStatementBuilder.BracketColumn(UserAccount.DtsFields.Category.Name) + " IS NULL OR "
                + SQLStatementBuilder.BracketColumn(UserAccount.DtsFields.Category.Name) + "<>" + (int)UserAccount.CategoryEnum.Organization + ")");
            int[] ids = users.Records.GetIDs(sql);
            return ids.Length == 0 ? null : new UserAccount(_session, ids[0]);
        }
    }

    /// <summary>An organization: an account of category Organization in the Users project.</summary>
    public class OrganizationAccount
    {
        /// <summary>
        /// Loads its record the same way UserAccount does, and the members below guard it with ?.
        /// in the same way.
        /// </summary>
        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            ID = id;
            DtsRec = session.Projects.GetUsersProject().Records.GetRecord(id);
        }

        public int ID { get; private set; }
        public DtsRecord DtsRec { get; private set; }

        public string Name
        {
            get { return DtsRec?.GetFieldValueS(UserAccount.DtsFields.Full_Name) ?? ""; }
        }

        /// <summary>The country of the organization's location ("" when it has none).</summary>
        public string ResolveCountry()
        {
            // The Location field's text is read with ParseShortName at country level. A missing
            // record reads as "".
            return VNLocation.ParseShortName(DtsRec?.GetFieldValueS(UserAccount.DtsFields.Location) ?? "", VNLocation.LevelEnum.Country);
        }
    }

    /// <summary>The organizations of the installation.</summary>
    public class OrganizationCollection
    {
        private readonly MqCensusSessionCore _session;

        public OrganizationCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The project is fetched from the session again on each use, so none is held between
        /// calls.
        /// </summary>
        private VNProject Users
        {
            get { return _session.Projects.GetUsersProject(); }
        }

        public bool Exists(string name)
        {
            var sql = new SQLStatementBuilder();
            // Matches the exact full name, and only among records whose Category is Organization.
            sql.AddEqualCondition(UserAccount.DtsFields.Full_Name.Name, name);
            sql.AddEqualCondition(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization);
            return Users.Records.GetIDs(sql).Length > 0;
        }

        public OrganizationAccount Get(int id)
        {
            return new OrganizationAccount(_session, id);
        }

        /// <summary>The organization of that name (null for none).</summary>
        public OrganizationAccount Get(string name)
        {
            // Returns the first organization with that full name; a duplicate name with a higher
            // ID is not reached.
            return Find(UserAccount.DtsFields.Full_Name, name);
        }

        /// <summary>The organization whose PowerSchool ID that is (null for none).</summary>
        public OrganizationAccount FindWithExternalID_Powerschool(string externalID)
        {
            return Find(UserAccount.DtsFields.ExternalID_PowerSchool, externalID);
        }

        private OrganizationAccount Find(DeclaredDtsField field, string value)
        {
            var sql = new SQLStatementBuilder();
            // Every lookup by field is limited to category 4, so a person holding the same value
            // is never returned.
            sql.AddEqualCondition(field.Name, value);
            sql.AddEqualCondition(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization);
            int[] ids = Users.Records.GetIDs(sql);
            return ids.Length == 0 ? null : new OrganizationAccount(_session, ids[0]);
        }

        /// <summary>The organization whose external ID that is (null for none).</summary>
        public OrganizationAccount FindWithExternalID(string externalID)
        {
            return Find(UserAccount.DtsFields.ExternalID, externalID);
        }

        /// <summary>The first organization whose email is of the same domain as the email (null for none).</summary>
        public OrganizationAccount FindFromMemberEmail(string email)
        {
            string domain = "@" + (email ?? "").Split('@').Last();
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization);
            return Users.Records.GetIDs(sql).Select(id => new OrganizationAccount(_session, id))
                .FirstOrDefault(o => o.DtsRec.GetFieldValueS(UserAccount.DtsFields.Email_1).EndsWith(domain, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Each organization's KPI: how many people it has.</summary>
        public void UpdateKPIs()
        {
            var organizations = new SQLStatementBuilder();
            organizations.AddEqualCondition(UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Organization);
            // Each organization gets its own query and update, so the work grows with the number
            // of organizations.
            foreach (int id in Users.Records.GetIDs(organizations))
            {
                var members = new SQLStatementBuilder();
                // Counts every Users record whose Organization field holds this organization's ID,
                // whatever its category.
                members.AddEqualCondition(UserAccount.DtsFields.Organization, id);
                // A fresh value set for each organization keeps one organization's count from
                // being saved with the next.
                FieldValueCollection values = Users.FieldValuesToSave();
                values.Add(UserAccount.DtsFields.KPI_Members, Users.Records.GetCount(members));
                Users.Records.Update(id, values);
            }
        }

        /// <summary>A new organization; its ID (0 when it could not be saved).</summary>
        public int Create(UserAccountBase organization)
        {
            FieldValueCollection values = Users.FieldValuesToSave();
            values.Add(UserAccount.DtsFields.Full_Name, organization.Name);
            values.Add(UserAccount.DtsFields.Email_1, organization.Email);
            values.Add(UserAccount.DtsFields.ExternalID, organization.ExternalID);
            values.Add(UserAccount.DtsFields.ExternalID_PowerSchool, organization.ExternalID_PowerSchool);
            // Category is set to Organization here, which is what Exists, Find and UpdateKPIs
            // later select on.
            values.Add(UserAccount.DtsFields.Category, (int)UserAccount.CategoryEnum.Organization);
            // A LocationID of 0 or below leaves the Location field out instead of storing an
            // invalid reference.
            if (organization.LocationID > 0)
            {
                values.Add(UserAccount.DtsFields.Location, organization.LocationID);
            }
            return Users.Records.Create(values);
        }
    }

    public static class Role
    {
        /// <summary>Whether a role or location is in use.</summary>
        public enum Status
        {
            /// <summary>
            /// Enabled and Active are two names for the same value 1.
            /// </summary>
            Enabled = 1, Active = 1
        }

        /// <summary>The kinds of role a person holds: each the choice list of a field of the users.</summary>
        public enum Type
        {
            /// <summary>
            /// Type decides which users field holds the role's choice list; RolesMgr maps
            /// Department to its own field and any other value to JobTitle.
            /// </summary>
            Department = 1,
            Job = 2
        }
    }

    /// <summary>
    /// The roles of the installation: the values of the users' Department and JobTitle choice
    /// lists.
    /// </summary>
    public class RolesMgr
    {
        private readonly MqCensusSessionCore _session;

        public RolesMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        private ChoiceTable Roles(Role.Type type)
        {
            // Any type other than Department, including values not declared in the enum, reads the
            // JobTitle list.
            DeclaredDtsField field = type == Role.Type.Department ? UserAccount.DtsFields.Department : UserAccount.DtsFields.JobTitle;
            return _session.Projects.GetUsersProject().Fields.GetField(field).ChoiceValues;
        }

        public bool Exists(Role.Type type, string name)
        {
            return Roles(type).ValueExists(name);
        }

        /// <summary>Adds the role; its ID.</summary>
        public int Add(Role.Type type, string name)
        {
            // Adds the value to the field's stored choices and returns the ID it gets. Exists is
            // the way to avoid adding a duplicate name.
            return Roles(type).AddChoiceToDB(name);
        }
    }

    /// <summary>The groups people belong to (by name, in their Groups field).</summary>
    public static class UserGroup
    {
        public static class BuiltinGroups
        {
            /// <summary>
            /// Only Name is set, with the ID left at its default, so these values stand for the
            /// groups by name alone.
            /// </summary>
            public static readonly ChoiceValue Students = new ChoiceValue { Name = "Students" };
            public static readonly ChoiceValue Teachers = new ChoiceValue { Name = "Teachers" };
            public static readonly ChoiceValue Employees = new ChoiceValue { Name = "Employees" };
        }
    }

    public static class UserMacros
    {
        /// <summary>The "(none)" value that a person field may hold.</summary>
        public static readonly ChoiceValue None = new ChoiceValue { ID = -1, Name = "(None)" };
    }

    public partial class MqCensusSessionCore
    {
        public UserAccountCollection UserAccounts
        {
            // Each access returns a new collection bound to this session. The collections hold
            // nothing but the session, so they are cheap to build.
            get { return new UserAccountCollection(this); }
        }

        public OrganizationCollection Organizations
        {
            get { return new OrganizationCollection(this); }
        }

        public VNLocationCollection Locations
        {
            get { return new VNLocationCollection(this); }
        }
    }
}
