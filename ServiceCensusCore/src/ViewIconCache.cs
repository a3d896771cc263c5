/*
 * Keeps an in-memory list of uploaded view icons, keyed by project and attachment record ID, next
 * to the default icons used to turn attachments into icons. PreloadAllIcons opens a service
 * session and walks every project that has an attachments table. For each one it stores the icon
 * built from each attachment in the icon category. Update refreshes a single entry by removing it
 * and loading that attachment again. The constructor must run before either method, since both
 * read the lists it sets.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using CyneZo;

namespace ServiceCensusCore {
    /// <summary>
    /// The icon lists are static, so every instance shares the lists passed to the most recent
    /// constructor call. The uploaded icons change under a lock on their list, which its readers
    /// take too.
    /// </summary>
    public class ViewIconCache {
        static System.Collections.Generic.List<ViewDisplayPic> _defaultViewIcons;
        static System.Collections.Generic.List<ViewDisplayPic> _uploadedIcons;
        public ViewIconCache(System.Collections.Generic.List<ViewDisplayPic> defaultViewIcons, System.Collections.Generic.List<ViewDisplayPic> uploadedIcons) {
            _defaultViewIcons = defaultViewIcons;
            _uploadedIcons = uploadedIcons;
        }
        public void PreloadAllIcons() {
            try {
                MqCensusSessionCore session = new MqCensusSessionCore();

                VNLogonInfoFile logonInfo = new VNLogonInfoFile(
                    VNLogonInfoFile.GetServiceLogonInfoFile());

                session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode);
                // An exception in any project ends the preload at that point. Icons stored before
                // it stay in the list.
                foreach (VNProject project in session.Projects) {
                    project.Open();
                    DBTable attachments = new DBTable(project.DataStore(VNDataStore.DataStoreType.cenDat), "tblAttachments");
                    // Projects without tblAttachments are skipped.
                    if (attachments.Exists()) {
                        // dp supplies the category used in the query filter and turns each
                        // attachment into an icon.
                        DisplayPic dp = new DisplayPic(project, 0, 0, 0, _defaultViewIcons);
                        SQLStatementBuilder qry = new SQLStatementBuilder();
                        qry.SelectAll("tblAttachments");
                        qry.AddEqualCondition("nCategory", dp.Category());
                        MqEventLog.LogInformation("getting attachments from " + project.Name + " with " + qry.ToString());
                        DataSet dsAttchs = project.ExecuteQuery(qry);
                        VNAttachmentCollection attchs = new VNAttachmentCollection(project);
                        attchs.Load(dsAttchs);
                        foreach (VNAttachment att in attchs.Items) {
                            ViewDisplayPic winner = dp.LoadFromAttachment(att);
                            // StoreUploadedIcon ignores a null icon and a (project, attachment)
                            // pair already stored, so running the preload again adds no
                            // duplicates.
                            StoreUploadedIcon(winner, project.ID, att.ID);
                        }
                    }
                    project.Close();
                }
                session.CloseSession();
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        public void Update(int project, int id) {
            try {
                // IDs of zero or below are ignored, so nothing is removed or loaded for them.
                if (id > 0) {
                    MqCensusSessionCore session = new MqCensusSessionCore();

                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(
                        VNLogonInfoFile.GetServiceLogonInfoFile());

                    session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode);
                    VNProject proj = session.Projects.Get(project);
                    DisplayPic dp = new DisplayPic(proj, 0, 0, 0, _defaultViewIcons);
                    // The old entry is removed before reloading. If the attachment no longer loads
                    // in the icon category, its icon is dropped from the cache and not replaced.
                    UnstoreUploadedIcon(project, id);

                    VNAttachment attch = new VNAttachment(proj);
                    // A reload needs Load to succeed and to leave a positive ID.
                    if (attch.Load(id, dp.Category()) && attch.ID > 0) {
                        ViewDisplayPic winner = dp.LoadFromAttachment(attch);
                        StoreUploadedIcon(winner, proj.ID, attch.ID);
                    }
                    session.CloseSession();
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The first icon stored for a (project, record) pair is kept, so Update removes the pair
        /// first to let a new icon replace it. The icon object has the project and record IDs
        /// written onto it before it is added.
        /// </summary>
        void StoreUploadedIcon(ViewDisplayPic viewDisplayPic, int project, int id) {
            lock (_uploadedIcons) {
                if (viewDisplayPic != null && _uploadedIcons.Exists(x => x.ProjectID == project && x.RecordID == id) == false) {
                    viewDisplayPic.ProjectID = project;
                    viewDisplayPic.RecordID = id;
                    MqEventLog.LogInformation("Storing " + viewDisplayPic.Path + " for " + project + "." + id);
                    _uploadedIcons.Add(viewDisplayPic);
                }
            }
        }

        void UnstoreUploadedIcon(int project, int id) {
            lock (_uploadedIcons) {
                // RemoveAll takes out every entry for the pair; the Exists check only decides
                // whether it runs.
                if (_uploadedIcons.Exists(x => x.ProjectID == project && x.RecordID == id) == true) {
                    _uploadedIcons.RemoveAll(x => x.ProjectID == project && x.RecordID == id);
                }
            }
        }
    }
}
