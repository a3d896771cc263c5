/*
 * Drives the directory adapter from the factory against a live LDAP server and checks every effect
 * separately through the OpenLDAP command-line tools, so no assertion depends on the adapter
 * reading back its own writes. Tool runs ldapsearch or ldapwhoami with a simple bind. Entry turns
 * ldapsearch output into a dictionary keyed by attribute name, and Dn and Bind build on Entry to
 * find a user's DN and to log on as that user. NewUser gives each test a random uid. LogSize and
 * Logged count the error entries written to the event log during a single call, which the last
 * test uses to tell logged failures from silent ones.
 */
using DirectoryServicesAdapter;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Census.Tests.DirectoryServicesAdapterTests
{
    /// <summary>
    /// The directory calls of 001 against the slapd that scripts/ldap.sh runs (127.0.0.1, port
    /// CENSUS_LDAP_PORT or 3890, the sample directory dc=census,dc=example), checked with the
    /// OpenLDAP tools. Each test makes its own users.
    /// </summary>
    public class ManageDirectoryTests
    {
        private static readonly string Domain = "127.0.0.1:" + (Environment.GetEnvironmentVariable("CENSUS_LDAP_PORT") ?? "3890");
        private const string Admin = "Administrator";
        private const string AdminPass = "Census.Admin1";
        private const string AdminDn = "uid=Administrator,ou=Staff,dc=census,dc=example";
        private const string Base = "dc=census,dc=example";

        /// <summary>
        /// xUnit makes a new class instance for each test, so every test gets its own adapter from
        /// the factory.
        /// </summary>
        private readonly IManageDirectory _directory = ManageDirectoryFactory.Create(DirectoryService.ActiveDirectory);

        /// <summary>Runs an OpenLDAP tool on the server; its exit code and output.</summary>
        private static (int Code, string Output) Tool(string tool, string args)
        {
            // -x selects a simple bind. -o ldif-wrap=no keeps each attribute value on one line,
            // which Entry relies on because it splits the output by line.
            var start = new ProcessStartInfo(tool, "-x -o ldif-wrap=no -H ldap://" + Domain + " " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard output is read in full before waiting for exit. Standard error is
                // drained and thrown away, so the exit code is the only sign of failure.
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>The user's entry as the administrator reads it (dn and attributes), or null.</summary>
        internal static Dictionary<string, string> Entry(string filter)
        {
            // "*" returns the ordinary user attributes. pwdAccountLockedTime and pwdReset are
            // operational attributes, so they must be named to be returned. -LLL leaves out the
            // LDIF comments and version line, and the ": " filter drops the blank separator lines.
            var lines = Tool("ldapsearch", $"-LLL -D {AdminDn} -w {AdminPass} -b {Base} \"{filter}\" \"*\" pwdAccountLockedTime pwdReset").Output
                .Split('\n').Where(l => l.Contains(": ")).ToList();
            // The key is the text before the first ": " and the value is the text after it.
            // Repeated attributes are joined with "|", so two member lines for uid=a and uid=b
            // give "uid=a,...|uid=b,...", which callers split again. With no lines the result is
            // null, meaning no entry matched.
            return lines.Count == 0 ? null : lines.GroupBy(l => l.Substring(0, l.IndexOf(": ")))
                .ToDictionary(g => g.Key, g => string.Join("|", g.Select(l => l.Substring(l.IndexOf(": ") + 2))));
        }

        private static string Dn(string userName)
        {
            // The null-conditional index passes Entry's null through, so an unknown user gives a
            // null DN instead of throwing.
            return Entry("(uid=" + userName + ")")?["dn"];
        }

        /// <summary>The exit code of a bind as the user: 0 bound, 49 refused.</summary>
        private static int Bind(string userName, string password)
        {
            // The DN comes from a search made as the administrator first. Then ldapwhoami binds
            // with that DN and the given password, and its exit code is returned.
            return Tool("ldapwhoami", $"-D {Dn(userName)} -w {password}").Code;
        }

        /// <summary>
        /// When no OU is given, the user goes into ou=Staff.
        /// </summary>
        private string NewUser(string ou = "ou=Staff,dc=census,dc=example")
        {
            // "u" plus the first 8 hex digits of a new Guid, for example "u3f2a9c1b", so names are
            // very unlikely to collide between tests or runs.
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Every user starts with the password Tmp.Pass1, which the lock, disable and password
            // tests later bind with.
            _directory.CreateUser(Domain, ou, name, "First", "Last", "Tmp.Pass1", Admin, AdminPass);
            return name;
        }

        /// <summary>How many entries the event log has (in the folder MONO_EVENTLOG_TYPE names).</summary>
        private static int LogSize()
        {
            // Gives 0 when the log does not exist yet, so Logged then starts counting from the
            // first entry.
            return !EventLog.Exists(MqEventLog.EVENT_LOG) ? 0 : new EventLog(MqEventLog.EVENT_LOG).Entries.Count;
        }

        /// <summary>The errors the method has logged since the log had that many entries.</summary>
        private static int Logged(string method, int since)
        {
            EventLogEntryCollection entries = new EventLog(MqEventLog.EVENT_LOG).Entries;
            // Looks only at the entries from index since onward, i.e. those added after LogSize
            // was read. For example, with since 40 and 42 entries now, entries 40 and 41 are
            // checked for the logging source and the "ManageActiveDirectory.<method>:" prefix.
            return Enumerable.Range(since, entries.Count - since).Select(i => entries[i])
                .Count(e => e.Source == MqEventLog.EVENT_SOURCE && e.Message.Contains("ManageActiveDirectory." + method + ":"));
        }

        [Fact]
        public void CreatesUsersInAnOuOrAtTheTopWithHomeDirectoryAndResetAtLogon()
        {
            string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The trailing arguments are a home directory and true. The asserts below show that
            // true leaves pwdReset TRUE on the new entry.
            _directory.CreateUser(Domain, "ou=Students,dc=census,dc=example", name, "Eve", "Evans", "Tmp.Pass1", Admin, AdminPass, @"\\files\home\" + name, true);
            var entry = Entry("(uid=" + name + ")");
            Assert.Equal($"uid={name},ou=Students,{Base}", entry["dn"]);
            // Comparing arrays checks all four attributes in one assertion.
            Assert.Equal(new[] { "Eve", "Evans", @"\\files\home\" + name, "TRUE" },
                new[] { entry["givenName"], entry["sn"], entry["homeDirectory"], entry["pwdReset"] });
            Assert.True(_directory.IsUserExisting(Domain, name, Admin, AdminPass));

            string plain = "u" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // An OU of a single space puts the user directly under the base. With no home
            // directory or reset flag given, the entry gets /home/<uid> and no pwdReset attribute.
            _directory.CreateUser(Domain, " ", plain, "Finn", "Fox", "Tmp.Pass2", Admin, AdminPass);
            entry = Entry("(uid=" + plain + ")");
            Assert.Equal($"uid={plain},{Base}", entry["dn"]);
            Assert.Equal("/home/" + plain, entry["homeDirectory"]);
            Assert.False(entry.ContainsKey("pwdReset"));
            Assert.Equal(0, Bind(plain, "Tmp.Pass2"));
            Assert.True(_directory.IsUserExisting(Domain, plain, Admin, AdminPass));
            // "nobody" is a uid the sample directory does not hold, so the check must come back
            // false.
            Assert.False(_directory.IsUserExisting(Domain, "nobody", Admin, AdminPass));
        }

        [Fact]
        public void SetsAndExpiresThePassword()
        {
            string name = NewUser();
            // Setting a password leaves pwdReset present with the value FALSE rather than removing
            // it, and the old password then fails with 49.
            _directory.UpdateUserPassword(Domain, name, "New.Pass1", Admin, AdminPass);
            Assert.Equal(0, Bind(name, "New.Pass1"));
            Assert.Equal(49, Bind(name, "Tmp.Pass1"));
            Assert.Equal("FALSE", Entry("(uid=" + name + ")")["pwdReset"]);

            // Must change at the next logon: the user may bind, but do nothing else until then.
            _directory.ExpireUserPassword(Domain, name, Admin, AdminPass);
            Assert.Equal("TRUE", Entry("(uid=" + name + ")")["pwdReset"]);
            // While pwdReset is TRUE the user can still bind, but a search of the base entry ends
            // with 50, LDAP's insufficient access result.
            Assert.Equal(50, Tool("ldapsearch", $"-D {Dn(name)} -w New.Pass1 -b {Base} -s base").Code);
        }

        [Fact]
        public void LocksByFailedBindsAndUnlocks()
        {
            string name = NewUser();
            Assert.False(_directory.IsUserLocked(Domain, name, Admin, AdminPass));
            // Locking writes pwdAccountLockedTime as a 14-digit time ending in Z, and binds are
            // refused from then on.
            _directory.LockUser(Domain, name, Admin, AdminPass);
            Assert.True(_directory.IsUserLocked(Domain, name, Admin, AdminPass));
            Assert.Matches("^[0-9]{14}Z$", Entry("(uid=" + name + ")")["pwdAccountLockedTime"]);
            Assert.Equal(49, Bind(name, "Tmp.Pass1"));

            // Unlocking removes the attribute entirely, as the ContainsKey check below shows, and
            // the first password works again.
            _directory.UnlockUser(Domain, name, Admin, AdminPass);
            Assert.False(_directory.IsUserLocked(Domain, name, Admin, AdminPass));
            Assert.False(Entry("(uid=" + name + ")").ContainsKey("pwdAccountLockedTime"));
            Assert.Equal(0, Bind(name, "Tmp.Pass1"));
        }

        [Fact]
        public void DisablesAndEnablesAccounts()
        {
            string name = NewUser();
            Assert.True(_directory.IsAccountEnabled(Domain, name, Admin, AdminPass));
            _directory.DisableAccount(Domain, name, Admin, AdminPass);
            Assert.False(_directory.IsAccountEnabled(Domain, name, Admin, AdminPass));
            // Disabling uses the same attribute with a fixed value in place of a current time.
            // IsUserLocked still reports false afterwards, so the two states are told apart by
            // that value.
            Assert.Equal("000001010000Z", Entry("(uid=" + name + ")")["pwdAccountLockedTime"]);
            Assert.Equal(49, Bind(name, "Tmp.Pass1"));
            Assert.False(_directory.IsUserLocked(Domain, name, Admin, AdminPass));

            _directory.EnableAccount(Domain, name, Admin, AdminPass);
            Assert.True(_directory.IsAccountEnabled(Domain, name, Admin, AdminPass));
            Assert.Equal(0, Bind(name, "Tmp.Pass1"));
            // The sample's disabled account.
            Assert.False(_directory.IsAccountEnabled(Domain, "dora", Admin, AdminPass));
        }

        [Fact]
        public void MovesUsersToAnotherOuWithTheirGroups()
        {
            string name = NewUser();
            _directory.AddUserToGroup(Domain, name, "Teachers", Admin, AdminPass);
            // After the move, the group's member value must show the new DN; the old DN in the
            // group would fail the Contains check.
            _directory.ChangeUserOU(Domain, name, "ou=Disabled,dc=census,dc=example", Admin, AdminPass);
            Assert.Equal($"uid={name},ou=Disabled,{Base}", Dn(name));
            Assert.Contains($"uid={name},ou=Disabled,{Base}", Entry("(cn=Teachers)")["member"].Split('|'));
            Assert.True(_directory.IsUserGroupMember(Domain, name, "Teachers", Admin, AdminPass));
        }

        [Fact]
        public void AddsAndRemovesGroupMembers()
        {
            string name = NewUser();
            Assert.False(_directory.IsUserGroupMember(Domain, name, "IT", Admin, AdminPass));
            _directory.AddUserToGroup(Domain, name, "IT", Admin, AdminPass);
            // Adding the same user twice must not duplicate the member: the next line requires the
            // DN to appear exactly once.
            _directory.AddUserToGroup(Domain, name, "IT", Admin, AdminPass);
            Assert.Single(Entry("(cn=IT)")["member"].Split('|'), m => m == Dn(name));
            Assert.True(_directory.IsUserGroupMember(Domain, name, "IT", Admin, AdminPass));
            // A sample user that is already in IT, so membership is also read for entries this
            // test did not create.
            Assert.True(_directory.IsUserGroupMember(Domain, "bob", "IT", Admin, AdminPass));

            _directory.RemoveUserFromGroup(Domain, name, "IT", Admin, AdminPass);
            Assert.DoesNotContain(Dn(name), Entry("(cn=IT)")["member"].Split('|'));
            Assert.False(_directory.IsUserGroupMember(Domain, name, "IT", Admin, AdminPass));
            // A group that does not exist gives false instead of an exception.
            Assert.False(_directory.IsUserGroupMember(Domain, name, "Nobody", Admin, AdminPass));
        }

        [Fact]
        public void SetsTheHomeDirectoryAndDeletesUsers()
        {
            string name = NewUser();
            _directory.AddUserToGroup(Domain, name, "Teachers", Admin, AdminPass);
            // The path comes last, after the credentials, unlike CreateUser where it follows the
            // password arguments.
            _directory.SetHomeDirectory(Domain, name, Admin, AdminPass, @"\\files\home2\" + name);
            Assert.Equal(@"\\files\home2\" + name, Entry("(uid=" + name + ")")["homeDirectory"]);

            // The DN is read before deleting because Dn returns null once the entry is gone. It is
            // needed to check that the group no longer lists the user.
            string dn = Dn(name);
            _directory.DeleteUser(Domain, name, Admin, AdminPass);
            Assert.Null(Entry("(uid=" + name + ")"));
            Assert.False(_directory.IsUserExisting(Domain, name, Admin, AdminPass));
            Assert.DoesNotContain(dn, Entry("(cn=Teachers)")["member"].Split('|'));
        }

        [Fact]
        public void WhatCannotBeDoneForAUserIsLoggedReportedOrIgnored()
        {
            const string nobody = "nobody";
            // These calls are expected to return normally for a missing user and to write exactly
            // one log entry each.
            var logging = new Dictionary<string, Action>
            {
                ["ExpireUserPassword"] = () => _directory.ExpireUserPassword(Domain, nobody, Admin, AdminPass),
                ["UnlockUser"] = () => _directory.UnlockUser(Domain, nobody, Admin, AdminPass),
                ["LockUser"] = () => _directory.LockUser(Domain, nobody, Admin, AdminPass),
                ["EnableAccount"] = () => _directory.EnableAccount(Domain, nobody, Admin, AdminPass),
                ["DisableAccount"] = () => _directory.DisableAccount(Domain, nobody, Admin, AdminPass),
            };
            // Group changes, the home directory and deleting do nothing for a user that is not there.
            var quiet = new Dictionary<string, Action>
            {
                ["AddUserToGroup"] = () => _directory.AddUserToGroup(Domain, nobody, "IT", Admin, AdminPass),
                ["RemoveUserFromGroup"] = () => _directory.RemoveUserFromGroup(Domain, nobody, "IT", Admin, AdminPass),
                ["SetHomeDirectory"] = () => _directory.SetHomeDirectory(Domain, nobody, Admin, AdminPass, "/home/nobody"),
                ["DeleteUser"] = () => _directory.DeleteUser(Domain, nobody, Admin, AdminPass),
            };
            // Both sets run in one loop. The expected count is 1 for keys in logging and 0 for the
            // quiet ones.
            foreach (var call in logging.Concat(quiet))
            {
                // The size is read just before each call, so Logged counts only what that call
                // wrote.
                int size = LogSize();
                call.Value();
                // The method name sits in both tuples, so a failed assertion shows which call
                // logged the wrong number of entries.
                Assert.Equal((call.Key, logging.ContainsKey(call.Key) ? 1 : 0), (call.Key, Logged(call.Key, size)));
            }
            // A password, an account or a move that could not be made is logged and reported.
            var reported = new Dictionary<string, Action>
            {
                ["UpdateUserPassword"] = () => _directory.UpdateUserPassword(Domain, nobody, "x", Admin, AdminPass),
                ["ChangeUserOU"] = () => _directory.ChangeUserOU(Domain, nobody, "ou=Staff,dc=census,dc=example", Admin, AdminPass),
                ["CreateUser"] = () => _directory.CreateUser(Domain, "ou=Staff,dc=census,dc=example", "ann", "Ann", "Again", "Tmp.Pass1", Admin, AdminPass),
            };
            // These three must throw and also log one entry. CreateUser uses a uid that this test
            // expects to exist already, so creating it fails.
            foreach (var call in reported)
            {
                int size = LogSize();
                // ThrowsAny accepts any exception type, because only the fact that the call fails
                // is checked.
                Assert.ThrowsAny<Exception>(call.Value);
                Assert.Equal((call.Key, 1), (call.Key, Logged(call.Key, size)));
            }
            // These two queries answer false for a missing user instead of throwing.
            Assert.False(_directory.IsUserExisting(Domain, nobody, Admin, AdminPass));
            Assert.False(_directory.IsUserGroupMember(Domain, nobody, "IT", Admin, AdminPass));
            // The other queries throw to the caller, as their comments say.
            Assert.Throws<NullReferenceException>(() => _directory.IsUserLocked(Domain, nobody, Admin, AdminPass));
            Assert.Throws<NullReferenceException>(() => _directory.IsAccountEnabled(Domain, nobody, Admin, AdminPass));
        }
    }
}
