using System.Runtime.InteropServices;

namespace DirectoryServicesAdapter
{
    /// <summary>
    /// Exposed to COM through IDispatch only, so script clients bind by name at run time. Renaming
    /// members or changing parameter lists breaks existing callers without any compile-time error.
    /// </summary>
    [ComVisible(true)]
    [Guid("520815A1-BF58-40C9-8E0C-DBCF626DD31E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IManageDirectory
    {
        /// <summary>
        /// Every call takes the target domain (or machine name) together with admin credentials; no
        /// connection is kept between calls.
        /// </summary>
        void UpdateUserPassword(string domain, string userName, string newPassword, string admin, string adminPass);
        void ExpireUserPassword(string domain, string userName, string admin, string adminPass);
        void UnlockUser(string domain, string userName, string admin, string adminPass);
        void LockUser(string domain, string userName, string admin, string adminPass);
        void EnableAccount(string domain, string userName, string admin, string adminPass);
        void DisableAccount(string domain, string userName, string admin, string adminPass);
        bool IsUserExisting(string domain, string userName, string admin, string adminPass);
        /// <summary>
        /// The defaults let COM clients omit the home directory and reset flag. A blank ou uses the
        /// domain's default container.
        /// </summary>
        void CreateUser(string domain, string ou, string userName, string firstName, string lastName, string tmpPass, string admin, string adminPass, string homeDirectory = null, bool resetPasswordOnLogon = false);
        void DeleteUser(string domain, string userName, string admin, string adminPass);
        void ChangeUserOU(string domain, string userName, string newOU, string admin, string adminPass);
        void AddUserToGroup(string domain, string userName, string groupName, string admin, string adminPass);
        void RemoveUserFromGroup(string domain, string userName, string groupName, string admin, string adminPass);
        bool IsUserGroupMember(string domain, string userName, string groupName, string admin, string adminPass);
        /// <summary>
        /// The query methods in this interface may throw to the caller, while most of the actions
        /// log their failures and return normally.
        /// </summary>
        bool IsUserLocked(string domain, string userName, string admin, string adminPass);
        bool IsAccountEnabled(string domain, string userName, string admin, string adminPass);
        void SetHomeDirectory(string domain, string userName, string admin, string adminPass, string homeDirectory);
    }
}
