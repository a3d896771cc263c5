/*
 * Logs on to the sample installation through MqCensusSessionCore and checks what an open session
 * exposes: the user ID, the administrator flag, projects, data stores, settings and per-user
 * options. SessionFile finds the session file through the service logon info file, and LogOn opens
 * a password session on it. The dashboard and action tests in this document start their sessions
 * through LogOn as well. Every test closes its own session.
 */
using MqCenCore;
using System.Linq;
using Xunit;

namespace Census.Tests.MqCenCoreTests
{
    /// <summary>Sessions on the sample installation that scripts/db.sh setup writes.</summary>
    public class SessionTests
    {
        /// <summary>
        /// Built anew from the service logon info file on every read, so it always follows whatever
        /// session file that info file names at the time.
        /// </summary>
        internal static string SessionFile
        {
            get { return new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile; }
        }

        /// <summary>
        /// Defaults to the non-administrator sample user. The assert inside stops a caller at the
        /// failed logon itself rather than at a later null session member.
        /// </summary>
        internal static MqCensusSessionCore LogOn(string user = "ann", string password = "ann")
        {
            var session = new MqCensusSessionCore();
            Assert.True(session.OpenSession(user, password, SessionFile));
            return session;
        }

        [Fact]
        public void LogOnChecksTheUsersPassword()
        {
            var session = LogOn();
            // The sample user logs on as user ID 2, is not an administrator, and sees the asset
            // template's project under the name the setup gave it.
            Assert.Equal(2, session.GetUserID());
            Assert.False(session.IsAdministrator);
            Assert.Equal("IT Assets", session.Projects.Get(VNProject.ProjTemplate.CenAsset).Name);
            session.CloseSession();
            // CloseSession puts the user ID back to 0, and the same object is reused below for the
            // failing logons.
            Assert.Equal(0, session.GetUserID());

            // A wrong password, an unknown user and a missing session file all make OpenSession
            // return false rather than throw.
            Assert.False(session.OpenSession("ann", "wrong", SessionFile));
            Assert.False(session.OpenSession("nobody", "ann", SessionFile));
            Assert.False(session.OpenSession("ann", "ann", "/no/such/file"));
            // After the close and the failed logons the session holds no project collection.
            Assert.Null(session.Projects);
        }

        [Fact]
        public void TrustedSessionsNeedTheInstallationsCode()
        {
            // The service logon info names the administrator account, which the trusted session
            // below opens with no password.
            var logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.Equal("admin", logonInfo.User);
            var session = new MqCensusSessionCore();
            Assert.NotEqual("", Database.AuthenticationCode);
            // A trusted session takes the installation's authentication code in place of a
            // password and gets administrator rights.
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, Database.AuthenticationCode));
            Assert.True(session.IsAdministrator);
            Assert.Equal("CensusUsers", session.DataStore(CyneZo.VNDataStore.DataStoreType.cenUsr).DatabaseName);
            // Only the first 21 characters are compared (scheme 7, host 9, port 5), so whatever
            // path follows them is ignored.
            Assert.Equal("http://127.0.0.1:8080", session.PublicURL().Substring(0, 21));
            session.CloseSession();

            // Codes other than the installation's own are refused, even for the same user and
            // session file.
            Assert.False(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<trusted-session-key>"));
            Assert.False(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, ""));
        }

        [Fact]
        public void ProjectsOpenByTemplateIDOrName()
        {
            var session = LogOn();
            // The asset template opens project 15. Asking again by lower-case name returns the
            // very same object, so name lookup ignores case and reuses the opened project.
            VNProject assets = session.OpenProject(VNProject.ProjTemplate.IT_Assets);
            Assert.Equal(15, assets.ID);
            Assert.Same(assets, session.OpenProject("it assets", false));
            // Opening by ID 8 with the second argument false returns the instance the collection
            // hands out as the users project.
            Assert.Same(session.Projects.GetUsersProject(), session.OpenProject(8, false));
            Assert.True(session.Projects.Exists(15));
            // The User Manager yields null whether it is asked for by name or by template.
            Assert.Null(session.OpenProject("User Manager", false));
            Assert.Null(session.OpenProject(VNProject.ProjTemplate.UserManager));
            // The field and data store checks tie this test to the sample asset project's schema:
            // 77 fields in the CensusAssets database.
            Assert.Equal(77, assets.Fields.Count());
            Assert.Equal("CensusAssets", assets.DataStore(CyneZo.VNDataStore.DataStoreType.cenDat).DatabaseName);
            session.CloseProject();
            session.CloseSession();
        }

        [Fact]
        public void SettingsAndUserOptionsAreReadAndSaved()
        {
            var session = LogOn();
            // Mode 3 is the sample's stored action execute mode; ActionTests sets it to 2 for its
            // cycle and writes 3 back afterwards.
            Assert.Equal(3, session.Settings.GetSettingValueL(ConfigurationItemManager.Setting.ActionExecuteMode));
            Assert.Equal(MqUtilsNET.YesNo.Values.YES, session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Create_automatic_user_account_YN));
            Assert.Equal("", session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ResourcesPath));

            var options = new MqUserOptions(session);
            string layout = "1=" + System.Guid.NewGuid();
            // The same option ID and user are saved twice; the second, GUID-unique value is what
            // reads back, so a save overwrites rather than adds.
            options.SaveSettingValue(115, session.GetUserID(), "first");
            options.SaveSettingValue(115, session.GetUserID(), layout);
            Assert.Equal(layout, options.GetSettingValue(115, session.GetUserID()));
            // An option never saved for a user reads as an empty string, not null.
            Assert.Equal("", options.GetSettingValue(115, 999));
            session.CloseSession();
        }
    }
}
