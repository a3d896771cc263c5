// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: the members that
// 001 ManageActiveDirectory calls, over Mono's LDAP client (Novell.Directory.Ldap), against the
// slapd that stands in for Active Directory (scripts/ldap.sh). How the notions map:
// - A context's name is the directory server, "host[:port]" (port 389 when left out); the domain
//   is the server's first naming context (namingContexts of its root DSE). A Machine context names
//   a server the same way: slapd keeps no machine-local accounts apart from its directory.
// - The context's user: a DN is used as it is; a plain name is looked up as uid=NAME under the
//   domain (anonymously). The calls bind as that DN with the context's password.
// - The container is a DN (the domain is appended when it does not end with it) where new users
//   go; without one, new users go at the top of the domain.
// - Users are inetOrgPerson + posixAccount entries uid=NAME,<container>: the account name is uid
//   (and cn), GivenName givenName, Surname sn (the account name when not set), HomeDirectory
//   homeDirectory (/home/NAME when not set: posixAccount needs one); uidNumber and gidNumber are
//   the highest uidNumber in the domain plus one.
// - With slapd's password-policy overlay (ppolicy): locked out = pwdAccountLockedTime holds the
//   time ppolicy locked the account after failed binds; disabled = pwdAccountLockedTime
//   000001010000Z, ppolicy's "locked until an administrator unlocks it"; must change the password
//   at the next logon = pwdReset TRUE.
// - Groups are groupOfNames entries found by cn; their members are the users' DNs in member
//   (groupOfNames keeps at least one, so taking a group's last member out fails).
using System.Collections.Generic;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    public class PrincipalContext
    {
        private static readonly Dictionary<string, LdapConnection> Connections = new Dictionary<string, LdapConnection>();

        internal readonly string Host;
        internal readonly int Port;
        internal readonly string Domain;
        internal readonly string Container;
        internal readonly string UserDn;
        internal readonly string Password;

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
            : this(contextType, name, null, userName, password)
        {
        }

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            var server = name.Split(':');
            Host = server[0];
            Port = server.Length > 1 ? int.Parse(server[1]) : 389;
            Domain = Run(null, null, c => c.Read("", new[] { "namingContexts" }).getAttribute("namingContexts").StringValue);
            UserDn = userName.Contains("=") ? userName : Run(null, null, c => FindDn(c, "(uid=" + Escape(userName) + ")"));
            if (UserDn == null)
            {
                throw new InvalidOperationException("No user " + userName + " in " + Domain);
            }
            Password = password;
            Container = string.IsNullOrWhiteSpace(container) ? Domain
                : container.EndsWith(Domain, StringComparison.OrdinalIgnoreCase) ? container : container + "," + Domain;
            // Wrong credentials fail here rather than at the first call.
            Run(c => c.Connected);
        }

        /// <summary>Runs one call on a connection bound as the context's user.</summary>
        internal T Run<T>(Func<LdapConnection, T> call)
        {
            return Run(UserDn, Password, call);
        }

        /// <summary>
        /// Runs one call on a connection bound as dn (anonymous when null). Mono's LDAP client may end
        /// the process when a connection is closed while its reader thread is still reading, so the
        /// connections are kept, one for each server and identity, and used again; one the server has
        /// dropped is made anew.
        /// </summary>
        internal T Run<T>(string dn, string password, Func<LdapConnection, T> call)
        {
            LdapConnection conn;
            var key = Host + ":" + Port + "\n" + dn + "\n" + password;
            lock (Connections)
            {
                if (!Connections.TryGetValue(key, out conn) || !conn.Connected)
                {
                    conn = new LdapConnection();
                    conn.Connect(Host, Port);
                    if (dn != null)
                    {
                        conn.Bind(LdapConnection.Ldap_V3, dn, password);
                    }
                    Connections[key] = conn;
                }
            }
            return call(conn);
        }

        /// <summary>All the entries of a search, read to its end.</summary>
        internal static List<LdapEntry> Search(LdapConnection conn, string searchBase, int scope, string filter, params string[] attributes)
        {
            var entries = new List<LdapEntry>();
            var results = conn.Search(searchBase, scope, filter, attributes, false);
            while (results.hasMore())
            {
                entries.Add(results.next());
            }
            return entries;
        }

        /// <summary>The first entry of the domain that matches, or null.</summary>
        internal LdapEntry Find(LdapConnection conn, string filter, params string[] attributes)
        {
            return Search(conn, Domain, LdapConnection.SCOPE_SUB, filter, attributes).FirstOrDefault();
        }

        internal string FindDn(LdapConnection conn, string filter)
        {
            return Find(conn, filter, "1.1")?.DN;
        }

        /// <summary>An entry by DN, or by its naming attribute (uid, cn) within the domain.</summary>
        internal LdapEntry FindByIdentity(string identity, string objectClass, string naming, params string[] attributes)
        {
            return Run(conn =>
            {
                if (!identity.Contains("="))
                {
                    return Find(conn, "(&(objectClass=" + objectClass + ")(" + naming + "=" + Escape(identity) + "))", attributes);
                }
                try
                {
                    return Search(conn, identity, LdapConnection.SCOPE_BASE, "(objectClass=" + objectClass + ")", attributes).FirstOrDefault();
                }
                catch (LdapException ex) when (ex.ResultCode == LdapException.NO_SUCH_OBJECT)
                {
                    return null;
                }
            });
        }

        /// <summary>A value for an LDAP filter (RFC 4515).</summary>
        internal static string Escape(string value)
        {
            return string.Concat(value.Select(ch => "*()\\\0".IndexOf(ch) >= 0 ? "\\" + ((int)ch).ToString("x2") : ch.ToString()));
        }

        internal static string Value(LdapEntry entry, string attribute)
        {
            return entry.getAttribute(attribute)?.StringValue;
        }
    }

    public abstract class Principal
    {
        /// <summary>The entry's DN; null until the principal is saved.</summary>
        internal string Dn;

        protected Principal(PrincipalContext context)
        {
            Context = context;
        }

        public PrincipalContext Context { get; }

        public abstract void Save();

        public void Delete()
        {
            Context.Run(c => { c.Delete(Dn); return 0; });
            Dn = null;
        }

        /// <summary>
        /// A DirectoryEntry for the entry, bound with the context's credentials. It reaches the server
        /// through NameBindRelay, so that it may also be bound by a plain account name.
        /// </summary>
        public object GetUnderlyingObject()
        {
            if (Dn == null)
            {
                throw new InvalidOperationException("The principal has not been saved.");
            }
            return new DirectoryEntry(NameBindRelay.For(Context).Url + "/" + Dn, Context.UserDn, Context.Password);
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            return GroupPrincipal.FindByIdentity(Context, group.Dn).Members.Contains(this);
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        /// <summary>ppolicy's pwdAccountLockedTime of an account locked for good: a disabled one.</summary>
        internal const string DisabledTime = "000001010000Z";

        /// <summary>The attributes the properties stand for, as set and as last saved or read.</summary>
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        internal Dictionary<string, string> Saved = new Dictionary<string, string>();

        // What a new principal writes when it is first saved.
        internal string NewPassword;
        internal bool Expired;

        protected AuthenticablePrincipal(PrincipalContext context)
            : base(context)
        {
        }

        public bool? Enabled
        {
            get { return Get("pwdAccountLockedTime") != DisabledTime; }
            set
            {
                if (value == false)
                {
                    Values["pwdAccountLockedTime"] = DisabledTime;
                }
                else if (Get("pwdAccountLockedTime") == DisabledTime)
                {
                    Values["pwdAccountLockedTime"] = null;
                }
            }
        }

        /// <summary>When false, a new principal cannot be saved without a password.</summary>
        public bool PasswordNotRequired { get; set; }

        public string HomeDirectory
        {
            get { return Get("homeDirectory"); }
            set { Values["homeDirectory"] = value; }
        }

        internal string Get(string attribute)
        {
            return Values.TryGetValue(attribute, out var value) ? value : null;
        }

        /// <summary>Sets the password; a saved principal at once, as the framework does.</summary>
        public void SetPassword(string newPassword)
        {
            if (Dn == null)
            {
                NewPassword = newPassword;
                return;
            }
            // ppolicy marks a password an administrator sets as to be changed; setting it clears
            // that, as in Active Directory.
            Modify(new LdapModification(LdapModification.REPLACE, new LdapAttribute("userPassword", newPassword)),
                new LdapModification(LdapModification.REPLACE, new LdapAttribute("pwdReset", "FALSE")));
        }

        /// <summary>The user must change the password at the next logon.</summary>
        public void ExpirePasswordNow()
        {
            if (Dn == null)
            {
                Expired = true;
                return;
            }
            Modify(new LdapModification(LdapModification.REPLACE, new LdapAttribute("pwdReset", "TRUE")));
        }

        /// <summary>Read from the server each time: ppolicy locks the account on failed binds.</summary>
        public bool IsAccountLockedOut()
        {
            if (Dn == null)
            {
                return false;
            }
            var lockedTime = Context.Run(c => PrincipalContext.Value(c.Read(Dn, new[] { "pwdAccountLockedTime" }), "pwdAccountLockedTime"));
            return lockedTime != null && lockedTime != DisabledTime;
        }

        /// <summary>Removes ppolicy's lock (ppolicy then drops the failure times too).</summary>
        public void UnlockAccount()
        {
            if (IsAccountLockedOut())
            {
                Modify(new LdapModification(LdapModification.DELETE, new LdapAttribute("pwdAccountLockedTime")));
            }
        }

        internal void Modify(params LdapModification[] modifications)
        {
            Context.Run(c => { c.Modify(Dn, modifications); return 0; });
        }

        /// <summary>Writes the attributes changed since the last save or read.</summary>
        internal void SaveChanges()
        {
            var modifications = Values.Where(v => v.Value != Get(Saved, v.Key)).Select(v => v.Value == null
                ? new LdapModification(LdapModification.DELETE, new LdapAttribute(v.Key))
                : new LdapModification(LdapModification.REPLACE, new LdapAttribute(v.Key, v.Value))).ToArray();
            if (modifications.Length > 0)
            {
                Modify(modifications);
            }
            Saved = new Dictionary<string, string>(Values);
        }

        private static string Get(Dictionary<string, string> values, string attribute)
        {
            return values.TryGetValue(attribute, out var value) ? value : null;
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        private static readonly string[] Attributes = { "uid", "givenName", "sn", "homeDirectory", "pwdAccountLockedTime" };

        private readonly string _samAccountName;

        /// <summary>A new user, written to the context's container on Save.</summary>
        public UserPrincipal(PrincipalContext context, string samAccountName, string password, bool enabled)
            : base(context)
        {
            _samAccountName = samAccountName;
            NewPassword = password;
            Enabled = enabled;
        }

        private UserPrincipal(PrincipalContext context, LdapEntry entry)
            : base(context)
        {
            Dn = entry.DN;
            _samAccountName = PrincipalContext.Value(entry, "uid");
            foreach (var attribute in Attributes.Skip(1))
            {
                Values[attribute] = PrincipalContext.Value(entry, attribute);
            }
            Saved = new Dictionary<string, string>(Values);
        }

        public string GivenName
        {
            get { return Get("givenName"); }
            set { Values["givenName"] = value; }
        }

        public string Surname
        {
            get { return Get("sn"); }
            set { Values["sn"] = value; }
        }

        /// <summary>The user by account name (uid) or DN; null when there is none.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = context.FindByIdentity(identityValue, "inetOrgPerson", "uid", Attributes);
            return entry == null ? null : new UserPrincipal(context, entry);
        }

        public override void Save()
        {
            if (Dn != null)
            {
                SaveChanges();
                return;
            }
            if (NewPassword == null && !PasswordNotRequired)
            {
                throw new InvalidOperationException("The user " + _samAccountName + " needs a password.");
            }
            if (string.IsNullOrEmpty(Surname))
            {
                Surname = _samAccountName;
            }
            if (string.IsNullOrEmpty(HomeDirectory))
            {
                HomeDirectory = "/home/" + _samAccountName;
            }
            var dn = LdapDN.escapeRDN("uid=" + _samAccountName) + "," + Context.Container;
            Context.Run(c =>
            {
                var number = NextUidNumber(c).ToString();
                var attributes = new LdapAttributeSet
                {
                    new LdapAttribute("objectClass", new[] { "inetOrgPerson", "posixAccount" }),
                    new LdapAttribute("uid", _samAccountName),
                    new LdapAttribute("cn", _samAccountName),
                    new LdapAttribute("uidNumber", number),
                    new LdapAttribute("gidNumber", number)
                };
                foreach (var value in Values.Where(v => v.Value != null))
                {
                    attributes.Add(new LdapAttribute(value.Key, value.Value));
                }
                if (NewPassword != null)
                {
                    attributes.Add(new LdapAttribute("userPassword", NewPassword));
                }
                if (Expired)
                {
                    attributes.Add(new LdapAttribute("pwdReset", "TRUE"));
                }
                c.Add(new LdapEntry(dn, attributes));
                return 0;
            });
            Dn = dn;
            NewPassword = null;
            Expired = false;
            Saved = new Dictionary<string, string>(Values);
        }

        private int NextUidNumber(LdapConnection conn)
        {
            return PrincipalContext.Search(conn, Context.Domain, LdapConnection.SCOPE_SUB, "(objectClass=posixAccount)", "uidNumber")
                .Select(e => int.Parse(PrincipalContext.Value(e, "uidNumber"))).DefaultIfEmpty(9999).Max() + 1;
        }
    }

    public class GroupPrincipal : Principal
    {
        private GroupPrincipal(PrincipalContext context, LdapEntry entry)
            : base(context)
        {
            Dn = entry.DN;
            Members = new PrincipalCollection(entry.getAttribute("member")?.StringValueArray ?? new string[0]);
        }

        public PrincipalCollection Members { get; }

        /// <summary>The group by name (cn) or DN; null when there is none.</summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = context.FindByIdentity(identityValue, "groupOfNames", "cn", "member");
            return entry == null ? null : new GroupPrincipal(context, entry);
        }

        /// <summary>Adds and removes the members changed since the group was read.</summary>
        public override void Save()
        {
            var modifications = Members.Changes.ToArray();
            if (modifications.Length > 0)
            {
                Context.Run(c => { c.Modify(Dn, modifications); return 0; });
            }
            Members.Changes.Clear();
        }
    }

    /// <summary>A group's members, as the DNs in its member attribute.</summary>
    public class PrincipalCollection
    {
        private readonly List<string> _dns;
        internal readonly List<LdapModification> Changes = new List<LdapModification>();

        internal PrincipalCollection(IEnumerable<string> dns)
        {
            _dns = dns.ToList();
        }

        public void Add(UserPrincipal principal)
        {
            _dns.Add(principal.Dn);
            Changes.Add(new LdapModification(LdapModification.ADD, new LdapAttribute("member", principal.Dn)));
        }

        public bool Remove(UserPrincipal principal)
        {
            var dn = _dns.FirstOrDefault(d => LdapDN.equals(d, principal.Dn));
            if (dn == null)
            {
                return false;
            }
            _dns.Remove(dn);
            Changes.Add(new LdapModification(LdapModification.DELETE, new LdapAttribute("member", dn)));
            return true;
        }

        public bool Contains(UserPrincipal principal)
        {
            return Contains((Principal)principal);
        }

        internal bool Contains(Principal principal)
        {
            return principal.Dn != null && _dns.Any(d => LdapDN.equals(d, principal.Dn));
        }
    }
}
