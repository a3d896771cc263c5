using CyneZo;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace MqCenCore
{
    /// <summary>Where an attachment's file comes from.</summary>
    public enum AttachmentSource
    {
        DATA_FILES = 0,
        FILE_SYSTEM = 1
    }

    /// <summary>
    /// A file attached to a record (ID is the record's): a row of tblAttachments in the
    /// project's data store, whose tPath is relative to the project's DataFilesLocation.
    /// </summary>
    public class VNAttachment
    {
        internal const string TBL_ATTACHMENTS = "tblAttachments";

        private readonly VNProject _project;

        public VNAttachment(VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }
        public int Category { get; set; }
        /// <summary>The file: relative to the project's DataFilesLocation, or a full path.</summary>
        public string Name { get; set; } = "";
        public AttachmentSource Source { get; set; }

        /// <summary>The folder of the record's files of a field (by the field's GID).</summary>
        public string BasePath(string fieldGID)
        {
            return Path.Combine(_project.DataFilesLocation ?? "", fieldGID, ID.ToString());
        }

        /// <summary>Where the file is.</summary>
        public string FullPath
        {
            get { return Path.Combine(_project.DataFilesLocation ?? "", Name); }
        }

        /// <summary>The record's attachment of the category; false when it has none.</summary>
        public bool Load(int id, int category)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_ATTACHMENTS);
            sql.AddEqualCondition("nID", id);
            sql.AddEqualCondition("nCategory", category);
            VNDataRow row = _project.DataStore(VNDataStore.DataStoreType.cenDat).GetRow(sql);
            if (row?.DataRow == null)
            {
                return false;
            }
            Load(row.DataRow);
            return true;
        }

        internal void Load(DataRow row)
        {
            ID = VNDataRow.GetL(row, "nID");
            Category = VNDataRow.GetL(row, "nCategory");
            Name = VNDataRow.Get(row, "tPath");
        }
    }

    public class VNAttachmentCollection
    {
        private readonly VNProject _project;

        public VNAttachmentCollection(VNProject project)
        {
            _project = project;
        }

        public List<VNAttachment> Items { get; } = new List<VNAttachment>();

        public void Add(VNAttachment attachment)
        {
            Items.Add(attachment);
        }

        /// <summary>Adds the attachments of the rows of tblAttachments in the result.</summary>
        public void Load(DataSet attachments)
        {
            foreach (DataRow row in attachments.Tables[0].Rows)
            {
                var attachment = new VNAttachment(_project);
                attachment.Load(row);
                Items.Add(attachment);
            }
        }
    }

    /// <summary>An icon to show: a URL to redirect to or an uploaded file, of a view or a record.</summary>
    public class ViewDisplayPic
    {
        public int ViewID { get; set; }
        public int ProjectID { get; set; }
        public int RecordID { get; set; }
        public string Path { get; set; } = "";
        public DisplayPic.PathType PathType { get; set; }
    }

    /// <summary>
    /// Finds the icon of a record or a web view of a project. An icon of type t uploaded for a
    /// record is its attachment of category t (0: the record's own icon); a view's icon is its
    /// tIcon in tblWebViews, else the default icon of its project's template.
    /// </summary>
    public class DisplayPic
    {
        public enum PathType
        {
            URL = 0,
            Uploaded = 1
        }

        private const string DEFAULT_ICONS_PATH = "/connect/theme/images/projects/";

        private readonly VNProject _project;
        private readonly int _recordID;
        private readonly int _viewID;
        private readonly int _typeID;
        private readonly List<ViewDisplayPic> _defaultViewIcons;

        public DisplayPic(VNProject project, int recordID, int viewID, int typeID, List<ViewDisplayPic> defaultViewIcons)
        {
            _project = project;
            _recordID = recordID;
            _viewID = viewID;
            _typeID = typeID;
            _defaultViewIcons = defaultViewIcons;
        }

        /// <summary>The attachment category of the icons of this type.</summary>
        public int Category()
        {
            return _typeID;
        }

        /// <summary>The uploaded icon in the attachment, or null when its file is not there.</summary>
        public ViewDisplayPic LoadFromAttachment(VNAttachment attachment)
        {
            if (!File.Exists(attachment.FullPath))
            {
                return null;
            }
            return new ViewDisplayPic { ViewID = _viewID, ProjectID = _project.ID, RecordID = attachment.ID, Path = attachment.FullPath, PathType = PathType.Uploaded };
        }

        /// <summary>The view's own icon (Path "" when it has none).</summary>
        public ViewDisplayPic AltPath()
        {
            WebView view = new WebViewsManager(_project.Session).GetView(_viewID);
            return new ViewDisplayPic { ViewID = _viewID, ProjectID = _project.ID, Path = view?.Icon ?? "" };
        }

        /// <summary>The default icon of the view, kept in the list of default view icons.</summary>
        public ViewDisplayPic DefaultPath()
        {
            ViewDisplayPic icon = _defaultViewIcons.FirstOrDefault(i => i.ViewID == _viewID);
            if (icon == null)
            {
                icon = new ViewDisplayPic { ViewID = _viewID, ProjectID = _project.ID, Path = DEFAULT_ICONS_PATH + (int)_project.TemplateID + ".png" };
                _defaultViewIcons.Add(icon);
            }
            return icon;
        }

        /// <summary>The record's uploaded icon, else the view's own, else the view's default.</summary>
        public ViewDisplayPic Get()
        {
            var attachment = new VNAttachment(_project);
            ViewDisplayPic icon = _recordID > 0 && attachment.Load(_recordID, Category()) ? LoadFromAttachment(attachment) : null;
            if (icon == null)
            {
                icon = AltPath();
            }
            return icon.Path != "" ? icon : DefaultPath();
        }
    }
}
