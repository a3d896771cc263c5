using MqUtilsNET;
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;

namespace DirectoryServicesAdapter
{
    // For comments on these methods visit: https://msdn.microsoft.com/en-ca/library/ms180876(V=VS.80).aspx

    [ProgId("ManageUser")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("6BD57D24-9BFF-4D47-B1BA-E1FF7BA2147F")]
    [ComVisible(true)]
    public class ManageActiveDirectory : IManageDirectory
    {
        public void UpdateUserPassword(string domain, string userName, string newPassword, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);

                user.SetPassword(newPassword);
                user.Save();
            }
            catch (Exception ex)
            {
                // Logged, and passed on: the caller must know the password is not changed.
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
                throw;
            }
        }

        public void ExpireUserPassword(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                user.ExpirePasswordNow();
                user.Save();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public void UnlockUser(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);

                // Saves only when the account is actually locked, so unlocking an unlocked account
                // writes nothing.
                if (user.IsAccountLockedOut())
                {
                    user.UnlockAccount();
                    user.Save();
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public bool IsUserLocked(string domain, string userName, string admin, string adminPass)
        {
            // Not wrapped in try/catch: lookup failures reach the COM caller instead of the event
            // log.
            var user = GetUser(domain, userName, admin, adminPass);
            return user.IsAccountLockedOut();
        }

        public void LockUser(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                var dirEntry = user.GetUnderlyingObject() as DirectoryEntry;

                // Locks the account by repeating failed binds until the directory reports it
                // locked out. The cap of 50 attempts stops the loop when the lockout policy never
                // triggers.
                for (var failedCounts = 0; !user.IsAccountLockedOut() && failedCounts < 50; failedCounts++)
                {
                    try
                    {
                        // Each bind uses the user's own name with a wrong password. RefreshCache
                        // forces the bind, and the exception it throws is the expected outcome and
                        // is swallowed.
                        new DirectoryEntry(dirEntry.Path, userName, "BADpassword123..").RefreshCache();
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public void EnableAccount(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                user.Enabled = true;
                user.Save();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }


        }

        public bool IsAccountEnabled(string domain, string userName, string admin, string adminPass)
        {
            // Enabled is nullable. The cast throws when the directory holds no value, and like the
            // other queries this propagates to the caller.
            return (bool)GetUser(domain, userName, admin, adminPass).Enabled;
        }

        public void DisableAccount(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                user.Enabled = false;
                user.Save();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public bool IsUserExisting(string domain, string userName, string admin, string adminPass)
        {
            var isUserExisting = false;

            try
            {
                var user = GetUser(domain, userName, admin, adminPass);

                // Null means not found or no context; lookup exceptions are logged and also
                // reported as false.
                if (user != null)
                {
                    isUserExisting = true;
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }

            return isUserExisting;
        }

        public void CreateUser(string domain, string ou, string userName, string firstName, string lastName, string tmpPass, string admin, string adminPass, string homeDirectory = null, bool resetPasswordOnLogon = false)
        {
            try
            {
                // Blank OU becomes null so the context uses the domain's default container rather
                // than an empty path.
                if (string.IsNullOrWhiteSpace(ou))
                {
                    ou = null;
                }
                // Unlike GetUser there is no machine fallback here, so creation only works against
                // a domain.
                var principalContext = new PrincipalContext(ContextType.Domain, domain, ou, admin, adminPass);
                // The final argument creates the account enabled with tmpPass as its initial
                // password.
                var user = new UserPrincipal(principalContext, userName, tmpPass, true);
                user.GivenName = firstName;
                user.Surname = lastName;
                user.PasswordNotRequired = false;
                if (resetPasswordOnLogon)
                {
                    // Sets the must-change-at-next-logon flag; this is written on the first Save
                    // below.
                    user.ExpirePasswordNow();
                }
                if (!string.IsNullOrWhiteSpace(homeDirectory))
                {
                    user.HomeDirectory = homeDirectory;
                }
                user.Save();
            }
            catch (Exception ex)
            {
                // Logged, and passed on: the caller must know the account is not made.
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
                throw;
            }
        }

        public void DeleteUser(string domain, string userName, string admin, string adminPass)
        {
            try
            {
                // Calling GetUser directly would return null for a missing user and throw on
                // Delete; this check makes deleting an absent user a silent no-op.
                if (IsUserExisting(domain, userName, admin, adminPass))
                {
                    var user = GetUser(domain, userName, admin, adminPass);
                    user.Delete();
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>
        /// No try/catch: unlike the other updates, errors here reach the caller.
        /// </summary>
        public void SetHomeDirectory(string domain, string userName, string admin, string adminPass, string homeDirectory)
        {
            if (IsUserExisting(domain, userName, admin, adminPass))
            {
                var user = GetUser(domain, userName, admin, adminPass);
                user.HomeDirectory = homeDirectory;
                user.Save();
            }
        }

        public void ChangeUserOU(string domain, string userName, string newOU, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                DirectoryEntry directoryUser;
                try
                {
                    directoryUser = user.GetUnderlyingObject() as DirectoryEntry;
                }
                catch (Exception exc)
                {
                    throw new Exception("Failed to user GetUnderlyingObject ", exc);
                }


                DirectoryEntry directoryOU;
                try
                {
                    directoryOU = new DirectoryEntry("LDAP://" + domain + "/" + newOU, domain + "\\" + admin, adminPass);
                }
                catch (Exception exc)
                {
                    throw new Exception("Failed to get DirectoryEntry object ", exc);
                }


                try
                {
                    // MoveTo performs the move on the server; CommitChanges then flushes any
                    // pending property changes on the moved entry.
                    directoryUser.MoveTo(directoryOU);
                    directoryUser.CommitChanges();
                }
                catch (System.InvalidOperationException exc)
                {
                    // Rewrapping keeps only the message, so the original stack trace is not
                    // logged.
                    throw new Exception(exc.Message);
                }
                catch (System.Runtime.InteropServices.COMException exc)
                {
                    throw new Exception(exc.Message);
                }


            }
            catch (Exception ex)
            {
                // Logged, and passed on: the caller must know the user is not moved.
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
                throw;
            }
        }

        public void AddUserToGroup(string domain, string userName, string groupName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                // The group is looked up in the user's context, so it must be resolvable under the
                // same domain or machine and credentials.
                var group = user != null ? GroupPrincipal.FindByIdentity(user.Context, groupName) : null;

                if (user != null && group != null)
                {
                    // Membership is checked first because adding an existing member makes Save
                    // fail; this check performs a second user and group lookup.
                    if (!IsUserGroupMember(domain, userName, groupName, admin, adminPass))
                    {
                        group.Members.Add(user);
                        group.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public void RemoveUserFromGroup(string domain, string userName, string groupName, string admin, string adminPass)
        {
            try
            {
                var user = GetUser(domain, userName, admin, adminPass);
                var group = user != null ? GroupPrincipal.FindByIdentity(user.Context, groupName) : null;

                // IsMemberOf guards Remove so that removing a non-member saves nothing.
                if (user != null && group != null && user.IsMemberOf(group))
                {
                    group.Members.Remove(user);
                    group.Save();
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        public bool IsUserGroupMember(string domain, string userName, string groupName, string admin, string adminPass)
        {
            var user = GetUser(domain, userName, admin, adminPass);
            // Skips the group search when the user lookup returned null.
            var group = user != null ? GroupPrincipal.FindByIdentity(user.Context, groupName) : null;
            var isMember = false;

            if (user != null && group != null)
            {
                if (group.Members.Contains(user))
                {
                    isMember = true;
                }
            }

            return isMember;
        }
        /// <summary>
        /// Builds a context with the admin credentials and looks up the user. Returns null when no
        /// context could be built or the user is not found; callers that dereference the result
        /// fail in that case.
        /// </summary>
        private UserPrincipal GetUser(string domain, string userName, string admin, string adminPass)
        {
            UserPrincipal user = null;
            PrincipalContext principalContext = null;

            try
            {
                // context created with ldap credentials. Used domain name instead of LDAP://
                principalContext = new PrincipalContext(ContextType.Domain, domain, admin, adminPass);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error trying to get the principal context for domain:" + domain);
                MqEventLog.LogError(MqException.Wrap(ex));
            }
            // this the stupid local account for Windows server
            if (principalContext == null)
            {
                try
                {
                    // Falls back to a machine context when the domain context could not be
                    // created, so a standalone server's local accounts are still reachable under
                    // the same name.
                    principalContext = new PrincipalContext(ContextType.Machine, domain, admin, adminPass);
                    MqEventLog.LogInformation("Success getting the principal context for computer:" + domain);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(MqException.Wrap(ex));
                }
            }

            if (principalContext != null)
            {
                // FindByIdentity matches the name against several identity types, so a SAM name,
                // UPN or distinguished name all resolve here.
                user = UserPrincipal.FindByIdentity(principalContext, userName);
            }

            return user;
        }
    }
}
