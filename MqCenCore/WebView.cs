using CyneZo;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>A web view of a project's records: a row of tblWebViews in the licence database.</summary>
    public class WebView
    {
        internal const string TBL_WEB_VIEW_QUERIES = "tblWebViewQueries";
        private List<VNQuery> _queries;

        internal WebView(MqCensusSessionCore session, DataRow row)
        {
            ID = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            URL = VNDataRow.Get(row, "tURL");
            Project = session.Projects.Get(VNDataRow.GetL(row, "nProjectID"));
            Icon = VNDataRow.Get(row, "tIcon");
        }

        /// <summary>The project's view of that ID (its queries and fields; its row is not read).</summary>
        public WebView(VNProject project, int viewID)
        {
            Project = project;
            ID = viewID;
        }

        /// <summary>The project's saved queries the view offers (tblWebViewQueries); set to null to read them again.</summary>
        public List<VNQuery> Queries
        {
            get
            {
                if (_queries == null)
                {
                    var sql = new SQLStatementBuilder();
                    sql.Select("nQueryID", TBL_WEB_VIEW_QUERIES);
                    sql.AddEqualCondition("nViewID", ID);
                    sql.Sort("nQueryID");
                    _queries = Project.Session.LicenceStore.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>()
                        .Select(r => Project.Queries.Get(VNDataRow.GetL(r, "nQueryID"))).Where(q => q != null).ToList();
                }
                return _queries;
            }
            set { _queries = value; }
        }

        /// <summary>The fields of the view's project, as the query editor offers them.</summary>
        public List<WebViewField> Fields
        {
            get { return Project.Fields.Select(f => new WebViewField { ID = f.ID, Caption = f.Caption, CanQueryBy = f.CanQueryBy }).ToList(); }
        }

        /// <summary>The view's settings (tblWebViewAttributes).</summary>
        public WebViewAttributeCollection Attributes
        {
            get { return new WebViewAttributeCollection(this); }
        }

        /// <summary>Offers the query in the view.</summary>
        public void Add(VNQuery query)
        {
            Remove(query);
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_WEB_VIEW_QUERIES);
            sql.AddInsertField("nViewID", ID);
            sql.AddInsertField("nQueryID", query.ID);
            sql.FinishInsert();
            Project.Session.LicenceStore.ExecuteNonQuery(sql);
            _queries = null;
        }

        /// <summary>The view no longer offers the query (the query stays).</summary>
        public void Remove(VNQuery query)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Delete(TBL_WEB_VIEW_QUERIES);
            sql.AddEqualCondition("nViewID", ID);
            sql.AddEqualCondition("nQueryID", query.ID);
            Project.Session.LicenceStore.ExecuteNonQuery(sql);
            _queries = null;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public string URL { get; private set; }
        public VNProject Project { get; private set; }
        /// <summary>The URL of the view's own icon ("" when it has none).</summary>
        public string Icon { get; private set; }
    }

    /// <summary>The settings of a web view: rows of tblWebViewAttributes in the licence database.</summary>
    public class WebViewAttributeCollection
    {
        private readonly WebView _view;

        public enum Attribute
        {
            /// <summary>The XML a record of the view is given as: [column] stands for the record's value.</summary>
            WebViewOutputXMLSchema = 1
        }

        public WebViewAttributeCollection(WebView view)
        {
            _view = view;
        }

        /// <summary>The setting's value ("" when the view has none).</summary>
        public string GetValue(Attribute attribute)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("tValue", "tblWebViewAttributes");
            sql.AddEqualCondition("nViewID", _view.ID);
            sql.AddEqualCondition("nAttribute", (int)attribute);
            DataTable rows = _view.Project.Session.LicenceStore.ExecuteQuery(sql).Tables[0];
            return rows.Rows.Count > 0 ? VNDataRow.Get(rows.Rows[0], "tValue") : "";
        }
    }

    /// <summary>The form of a web view: the fields of its project's records that it shows.</summary>
    public class DtsForm
    {
        private readonly WebView _view;

        public DtsForm(WebView view)
        {
            _view = view;
        }

        /// <summary>The SQL that reads a record's fields, %1 standing for its ID.</summary>
        public string GetLoadRecordSQLTemplate()
        {
            var columns = new[] { DBTable.DEFAULT_FLD_ID }.Concat(_view.Project.Fields.Select(f => f.Name));
            return "SELECT " + string.Join(",", columns.Select(SQLStatementBuilder.BracketColumn)) + " FROM [" + VNProject.TBL_RECORDS + "] WHERE [" + DBTable.DEFAULT_FLD_ID + "]=%1";
        }
    }

    /// <summary>A field of a web view.</summary>
    public class WebViewField
    {
        public int ID { get; set; }
        public string Caption { get; set; }
        public bool CanQueryBy { get; set; }
    }

    /// <summary>
    /// The web views the session's user may see: all for an administrator, those not marked
    /// fAdminOnly for the others.
    /// </summary>
    public class WebViewsManager
    {
        private const string TBL_WEB_VIEWS = "tblWebViews";

        private readonly MqCensusSessionCore _session;

        public WebViewsManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        private IEnumerable<DataRow> AvailableViews()
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_WEB_VIEWS);
            if (!_session.IsAdministrator)
            {
                sql.AddEqualCondition("fAdminOnly", false);
            }
            sql.Sort("nID");
            return _session.LicenceStore.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>();
        }

        internal IEnumerable<WebView> GetViews()
        {
            return AvailableViews().Select(r => new WebView(_session, r));
        }

        public List<int> GetAvailableViewIDs()
        {
            return AvailableViews().Select(r => VNDataRow.GetL(r, "nID")).ToList();
        }

        /// <summary>The view, or null when there is none the user may see with that ID.</summary>
        public WebView GetView(int viewID)
        {
            DataRow row = AvailableViews().FirstOrDefault(r => VNDataRow.GetL(r, "nID") == viewID);
            return row == null ? null : new WebView(_session, row);
        }

        /// <summary>The view's URL, opening the query when one is given ("" for no such view).</summary>
        public string GetViewURL(int viewID, int queryID)
        {
            string url = GetView(viewID)?.URL ?? "";
            if (url.Length > 0 && queryID > 0)
            {
                url += (url.Contains("?") ? "&" : "?") + "QueryID=" + queryID;
            }
            return url;
        }
    }

    /// <summary>Which objects of a project the session's user may use.</summary>
    public class MqSecurityManager
    {
        public enum SecurityFeature
        {
            MqDashBoard = 1
        }

        private readonly VNProject _project;

        public MqSecurityManager(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The SQL listing the objects of the feature (for the dashboard, the widgets of
        /// tblDashBoardWidgets, ID first) that the user may use: all for an administrator, those
        /// not marked fAdminOnly for the others.
        /// </summary>
        public string GetAvailableObjectsSQL(SecurityFeature feature)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll("tblDashBoardWidgets");
            if (!_project.Session.IsAdministrator)
            {
                sql.AddEqualCondition("fAdminOnly", false);
            }
            sql.Sort("nID");
            return sql.ToString();
        }
    }
}
