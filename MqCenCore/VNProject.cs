using CyneZo;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A project of the installation (a row of tblProjects): its records (table tblDts of its
    /// data store), its field definitions (tblDtsFields) and saved queries
    /// (tblSystemCustomQueries) in its definitions store. What it loads is kept until Close.
    /// </summary>
    public class VNProject
    {
        public const string TBL_RECORDS = "tblDts";

        /// <summary>
        /// The kind of project; in the sample installation a project's ID is its template's
        /// value. Names of other families stand for the same project.
        /// </summary>
        public enum ProjTemplate
        {
            ChangeMgmt = 1,
            HelpDesk = 2,
            Actions = 3, Action = 3, HRActions = 3,
            TmpMQDashBoard = 4,
            ConfigurationItems = 6, ConfigurationItem = 6, Configuration = 6, ADD_ASSET_CONFIG = 6, SysChanges = 6, ServiceCensus = 6, Preferences = 6, DataTools = 6,
            // The integrations are import rules, records of the Configuration project.
            IntegrationInfo = 6, Gsuite = 6,
            CenStar_DB = 7,
            Users = 8, User = 8, UserAccounts = 8, Students = 8,
            Assets = 15, CenAsset = 15, IT_Assets = 15, AssetProj = 15, cenData_StdAssetsProject = 15, GENERIC_ASSETS = 15,
            ChromeDevice = 15, ChromeOSAssets = 15,
            Charges = 17,
            ResourceMonitor = 18,
            UserManager = 19,
            BRAVOVIOMessages = 23,
            Installations = 24
        }

        private VNDataStoreCollection _dataStores;
        private FieldCollection _fields;
        private QueryCollection _queries;

        internal VNProject(MqCensusSessionCore session, DataRow row)
        {
            Session = session;
            ID = VNDataRow.GetL(row, "nID");
            Name = VNDataRow.Get(row, "tName");
            TemplateID = (ProjTemplate)VNDataRow.GetL(row, "nTemplate");
            DataFilesLocation = VNDataRow.Get(row, "tDataFilesLocation");
        }

        public MqCensusSessionCore Session { get; private set; }
        public int ID { get; private set; }
        public string Name { get; private set; }
        public ProjTemplate TemplateID { get; private set; }
        /// <summary>The folder of the project's files (attachments, mail).</summary>
        public string DataFilesLocation { get; private set; }

        public VNDataStoreCollection VNDataStores
        {
            get
            {
                if (_dataStores == null)
                {
                    _dataStores = Session.LoadDataStores(ID);
                }
                return _dataStores;
            }
        }

        public ListLayoutCollection ListLayouts
        {
            get { return new ListLayoutCollection(this); }
        }

        /// <summary>The project's web views that the session's user may see.</summary>
        public List<WebView> WebViews
        {
            get { return new WebViewsManager(Session).GetViews().Where(v => v.Project?.ID == ID).ToList(); }
        }

        /// <summary>The project's stores as the product's COM components take them.</summary>
        public MqDBTools404.CMqDataStoreCollection DataStores
        {
            get
            {
                var stores = new MqDBTools404.CMqDataStoreCollection();
                foreach (VNDataStore store in VNDataStores)
                {
                    stores.Add(store.MQDataStore);
                }
                return stores;
            }
        }

        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            return VNDataStores.Get(type);
        }

        public FieldCollection Fields
        {
            get
            {
                if (_fields == null)
                {
                    _fields = new FieldCollection(this);
                }
                return _fields;
            }
        }

        public DtsRecordCollection Records
        {
            get { return new DtsRecordCollection(this); }
        }

        public QueryCollection Queries
        {
            get
            {
                if (_queries == null)
                {
                    _queries = new QueryCollection(this);
                }
                return _queries;
            }
        }

        /// <summary>The project as the application's components take it.</summary>
        public MqCenX20.CMqProject MqProject
        {
            get { return new MqCenX20.CMqProject(ID, new ProjectRecordsMgr(this)); }
        }

        /// <summary>The field of the records' ID column (null when the project does not define it).</summary>
        public Field GetIDField()
        {
            return Fields.GetField(DBTable.DEFAULT_FLD_ID);
        }

        /// <summary>Loads the stores and fields, so that a project that cannot work shows it at once.</summary>
        public void Open()
        {
            Fields.Count();
        }

        public void Close()
        {
            _dataStores = null;
            _fields = null;
            _queries = null;
        }

        public DataSet ExecuteQuery(string sql)
        {
            return DataStore(VNDataStore.DataStoreType.cenDat).ExecuteQuery(sql);
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            return ExecuteQuery(sql.ToString());
        }

        public void ExecuteNonQuery(SQLStatementBuilder sql)
        {
            DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery(sql);
        }

        /// <summary>An empty set of values to save in this project's records.</summary>
        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(this);
        }
    }

    /// <summary>The projects of the installation.</summary>
    public class ProjectCollection : IEnumerable<VNProject>
    {
        private readonly List<VNProject> _projects = new List<VNProject>();

        internal ProjectCollection(MqCensusSessionCore session, DataSet rows)
        {
            if (rows.Tables.Count > 0)
            {
                foreach (DataRow row in rows.Tables[0].Rows)
                {
                    _projects.Add(new VNProject(session, row));
                }
            }
        }

        /// <summary>The first project made from the template, or null.</summary>
        public VNProject Get(VNProject.ProjTemplate template)
        {
            return _projects.FirstOrDefault(p => p.TemplateID == template);
        }

        /// <summary>The project of that name (any letter case), or null.</summary>
        public VNProject Get(string name)
        {
            return _projects.FirstOrDefault(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        public VNProject Get(int projectID)
        {
            return _projects.FirstOrDefault(p => p.ID == projectID);
        }

        public bool Exists(int projectID)
        {
            return Get(projectID) != null;
        }

        public VNProject GetUsersProject()
        {
            return Get(VNProject.ProjTemplate.Users);
        }

        public IEnumerator<VNProject> GetEnumerator()
        {
            return _projects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
