/*
 * Runs one directory action for the action executor. It reads the directory domain and the
 * administrator logon from the installation's settings and works out the target user name, either
 * from the action itself or from its employee's record. Depending on the execute mode it logs what
 * it would do, performs the task through the directory adapter, or both. It then closes the
 * session, marks the action complete and saves it. Any exception is logged and reported as false
 * without the action being saved.
 */
using DirectoryServicesAdapter;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System;

namespace MqHRITActionExec
{
    /// <summary>
    /// An action on the directory: the task its record names (ADTask) for its user (ADUserName,
    /// else the user name of its employee), on the domain and with the administrator logon of the
    /// installation's settings.
    /// </summary>
    internal class MqActiveDirectory
    {
        public bool HandleADTask(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                // The start time is set only on the in-memory action; it is stored only by the
                // Save at the end.
                actTemp.ExecStart = DateTime.Now;
                var session = new MqCensusSessionCore(cenApp);
                string domain = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADDomain);
                string admin = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADAdmin);
                string adminPass = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADAdminPassword);
                // An employee ID with no record leaves employee null, and the ?. uses below then
                // supply "" in its place.
                DtsRecord employee = session.Projects.GetUsersProject().Records.GetRecord(actTemp.EmployeeID);
                // An explicit ADUserName wins. Otherwise the employee's user name is used, and if
                // there is neither, the name is "".
                string userName = actTemp.ADUserName != "" ? actTemp.ADUserName : employee?.GetFieldValueS(UserAccount.DtsFields.UserName) ?? "";
                // A readable description of the task, shared by the log-mode message and the event
                // log entry.
                string task = actTemp.ADTask + " of " + userName + " on " + domain;

                // ExecuteModeBoth passes both this test and the next, so it logs the task and also
                // carries it out.
                if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - directory task would have been done: " + task);
                }
                if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    MqEventLog.LogInformation("Action " + actTemp.ID + ": " + task);
                    // A new adapter is created for each action, and every call passes the domain
                    // and administrator logon explicitly.
                    IManageDirectory directory = ManageDirectoryFactory.Create(DirectoryService.ActiveDirectory);
                    switch (actTemp.ADTask)
                    {
                        case VNAction.ADTaskEnum.CreateUser:
                            // First and last names come from the employee record and fall back to
                            // "" when there is no employee.
                            directory.CreateUser(domain, actTemp.ADOU, userName, employee?.GetFieldValueS(UserAccount.DtsFields.First_Name) ?? "",
                                employee?.GetFieldValueS(UserAccount.DtsFields.Last_Name) ?? "", actTemp.ADPassword, admin, adminPass, actTemp.ADHomeDirectory, true);
                            break;
                        case VNAction.ADTaskEnum.SetPassword:
                            directory.UpdateUserPassword(domain, userName, actTemp.ADPassword, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.ExpirePassword:
                            directory.ExpireUserPassword(domain, userName, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.Lock:
                            directory.LockUser(domain, userName, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.Unlock:
                            directory.UnlockUser(domain, userName, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.Enable:
                            directory.EnableAccount(domain, userName, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.Disable:
                            directory.DisableAccount(domain, userName, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.MoveToOU:
                            directory.ChangeUserOU(domain, userName, actTemp.ADOU, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.AddToGroup:
                            directory.AddUserToGroup(domain, userName, actTemp.ADGroup, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.RemoveFromGroup:
                            directory.RemoveUserFromGroup(domain, userName, actTemp.ADGroup, admin, adminPass);
                            break;
                        case VNAction.ADTaskEnum.SetHomeDirectory:
                            directory.SetHomeDirectory(domain, userName, admin, adminPass, actTemp.ADHomeDirectory);
                            break;
                        case VNAction.ADTaskEnum.DeleteUser:
                            directory.DeleteUser(domain, userName, admin, adminPass);
                            break;
                        // An unknown task is only warned about; the action still falls through to
                        // being marked complete.
                        default:
                            MqEventLog.LogWarning("Action " + actTemp.ID + " names no directory task");
                            break;
                    }
                }
                // The session is closed before the save, which goes through actionsDB and not
                // through the session.
                session.CloseSession();
                actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                actTemp.ExecEnd = DateTime.Now;
                // The result of saving the action becomes the method's result.
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                // On failure the changes made so far to actTemp are not saved, and the caller
                // receives false.
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }
    }
}
