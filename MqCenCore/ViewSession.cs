using CyneZo;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MqCenCore
{
    /// <summary>A product logon of the web views: the user, the token the browser holds, and its row ID.</summary>
    public class LogonInfo
    {
        public int ID { get; set; }
        public string LogonName { get; set; } = "";
        public string Token { get; set; } = "";
        internal MqCensusSessionCore Session { get; set; }

        /// <summary>Ends the logon: its token and the view sessions that hold it are removed.</summary>
        public void Remove()
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Delete(ViewSessionMgr.TBL_VIEW_SESSIONS);
            sql.AddEqualCondition("tToken", Token);
            Session.LicenceStore.ExecuteNonQuery(sql);
            MqEventLog.LogInformation("Removed the logon token of " + LogonName);
        }
    }

    /// <summary>A logon that an outside identity provider vouches for.</summary>
    public class ExternalLogonInfo
    {
        private string _userName = "";

        /// <summary>The logon name; also the account's, when the provider gave the account none.</summary>
        public string UserName
        {
            get { return _userName; }
            set
            {
                _userName = value;
                if (string.IsNullOrEmpty(UserAccount.UserName))
                {
                    UserAccount.UserName = value;
                }
            }
        }

        /// <summary>The person as the sign-in's provider describes them.</summary>
        public ExternalUserAccount UserAccount { get; } = new ExternalUserAccount();
    }

    /// <summary>A person as an outside sign-in (Google, Azure) describes them.</summary>
    public class ExternalUserAccount
    {
        public string UserName { get; set; } = "";
        public string Email { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string PictureURL { get; set; } = "";
        public string ExternalID { get; set; } = "";
        /// <summary>How the person signs in (99: an outside provider).</summary>
        public int Authentication { get; set; }
        public string[] Groups { get; set; } = new string[0];
    }

    /// <summary>
    /// Logon tokens: a random part and its HMAC-SHA256 keyed with the installation's
    /// AuthenticationCode, so that the web apps can tell their own tokens without a store. A
    /// request carries its token in the query string parameter "token".
    /// </summary>
    public static class SecurityToken
    {
        public const string QS_TOKEN = "token";
        private const char SEPARATOR = '.';

        /// <summary>The request's own token when it carries a valid one, else a new token.</summary>
        public static string Get(HttpRequestBase request)
        {
            string token = request.QueryString[QS_TOKEN];
            return IsValid(token) ? token : New();
        }

        /// <summary>A new token (it needs the installation's AuthenticationCode: a session was opened).</summary>
        public static string New()
        {
            byte[] nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(nonce);
            }
            string part = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
            return part + SEPARATOR + Sign(part);
        }

        /// <summary>True when the request carries a token these web apps made.</summary>
        public static bool IsValid(HttpRequestBase request, ExternalLogonInfo logonInfo)
        {
            return IsValid(request.QueryString[QS_TOKEN]);
        }

        private static bool IsValid(string token)
        {
            string[] parts = (token ?? "").Split(SEPARATOR);
            return parts.Length == 2 && parts[0].Length > 0 && Sign(parts[0]) == parts[1];
        }

        private static string Sign(string part)
        {
            string key = Database.AuthenticationCode;
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(part))).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>The ways a logon reaches the product's logon page.</summary>
    public static class HttpMenu
    {
        public enum LogonType
        {
            EXTERNAL = 3
        }
    }

    /// <summary>
    /// The signature of a logon that the web app vouches for, for the product's logon page: an
    /// HMAC-SHA256, keyed with the installation's AuthenticationCode, of the data and ID given and,
    /// when asked, of the client's address and of the time (UTC, to the minute), which then leads it.
    /// </summary>
    public class LogonSignatureValidator
    {
        public string Generate(HttpRequestBase request, bool withClientAddress, bool withTime, string data, int id)
        {
            string time = withTime ? DateTime.UtcNow.ToString("yyyyMMddHHmm") : "";
            string signed = string.Join("|", withClientAddress ? request.UserHostAddress : "", time, data, id);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Database.AuthenticationCode ?? "")))
            {
                string signature = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", "").ToLowerInvariant();
                return withTime ? time + "." + signature : signature;
            }
        }
    }

    /// <summary>
    /// A view session: a logon's use of a web view (project and view) in one of the
    /// installation's virtual directories. A logon without a view has ViewID 0.
    /// </summary>
    public class ViewSession
    {
        public int ID { get; set; }
        public string ProjectName { get; set; } = "";
        public int ViewID { get; set; }
        public string VDName { get; set; } = "";
        public LogonInfo Logon { get; set; } = new LogonInfo();
    }

    /// <summary>
    /// The view sessions: rows of tblViewSessions in the licence database. A session is live
    /// while its timestamp is younger than SESSION_TIMEOUT_MINUTES.
    /// </summary>
    public class ViewSessionMgr
    {
        internal const string TBL_VIEW_SESSIONS = "tblViewSessions";
        internal const int SESSION_TIMEOUT_MINUTES = 20;
        private const string TBL_USERS = "tblUsers";

        private readonly MqCensusSessionCore _session;

        public ViewSessionMgr()
        {
        }

        public ViewSessionMgr(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// Records a logon of an enabled user with the token of logonInfo, whose ID it sets;
        /// false for a user the installation does not know.
        /// </summary>
        public bool Logon(VNDataStore licDB, LogonInfo logonInfo)
        {
            var user = new SQLStatementBuilder();
            user.AddEqualCondition("tName", logonInfo.LogonName ?? "");
            user.AddEqualCondition("fEnabled", true);
            if (string.IsNullOrEmpty(logonInfo.Token) || !licDB.GetTable(TBL_USERS).RecordExists(user))
            {
                return false;
            }
            logonInfo.ID = Insert(licDB, new ViewSession { Logon = logonInfo });
            return logonInfo.ID > 0;
        }

        /// <summary>Keeps the session logonInfo.ID alive; false when there is no such session.</summary>
        public bool UpdateTimestamp(VNDataStore licDB, LogonInfo logonInfo)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Update(TBL_VIEW_SESSIONS);
            sql.AddUpdateSet("dTimestamp", DateTime.Now);
            sql.AddEqualCondition("nID", logonInfo.ID);
            return licDB.ExecuteNonQuery(sql) == 1;
        }

        /// <summary>The sessions of the logon that holds the token, oldest first.</summary>
        public List<ViewSession> Find(string token)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition("tToken", token ?? "");
            return Load(sql.WhereCondition).ToList();
        }

        /// <summary>The sessions that meet a SQL condition ("" for all), oldest first.</summary>
        public IEnumerable<ViewSession> Load(string where)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_VIEW_SESSIONS);
            sql.AndToAllWhere(where);
            sql.Sort("nID");
            return _session.LicenceStore.ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>().Select(row => new ViewSession
            {
                ID = VNDataRow.GetL(row, "nID"),
                ProjectName = VNDataRow.Get(row, "tProjectName"),
                ViewID = VNDataRow.GetL(row, "nViewID"),
                VDName = VNDataRow.Get(row, "tVDName"),
                Logon = new LogonInfo { ID = VNDataRow.GetL(row, "nID"), LogonName = VNDataRow.Get(row, "tLogonName"), Token = VNDataRow.Get(row, "tToken"), Session = _session }
            });
        }

        /// <summary>
        /// A new session of baseSession's logon on the view, in baseSession's virtual directory
        /// or else the one the request came through; null for no view.
        /// </summary>
        public ViewSession Create(ViewSession baseSession, WebView view, HttpRequestBase request)
        {
            if (view == null)
            {
                return null;
            }
            var created = new ViewSession
            {
                ProjectName = view.Project.Name,
                ViewID = view.ID,
                VDName = string.IsNullOrEmpty(baseSession.VDName) ? request.ApplicationPath.Trim('/') : baseSession.VDName,
                Logon = new LogonInfo { LogonName = baseSession.Logon.LogonName, Token = baseSession.Logon.Token }
            };
            created.ID = Insert(_session.LicenceStore, created);
            return created.ID > 0 ? created : null;
        }

        private static int Insert(VNDataStore licDB, ViewSession viewSession)
        {
            int id = licDB.GetTable(TBL_VIEW_SESSIONS).GetMax("nID") + 1;
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_VIEW_SESSIONS);
            sql.AddInsertField("nID", id);
            sql.AddInsertField("tLogonName", viewSession.Logon.LogonName);
            sql.AddInsertField("tToken", viewSession.Logon.Token);
            sql.AddInsertField("dTimestamp", DateTime.Now);
            sql.AddInsertField("tProjectName", viewSession.ProjectName);
            sql.AddInsertField("nViewID", viewSession.ViewID);
            sql.AddInsertField("tVDName", viewSession.VDName);
            return licDB.ExecuteNonQuery(sql) == 1 ? id : 0;
        }
    }

    /// <summary>The address of a web view in a view session, on the host the request came to.</summary>
    public class ViewSessionDispatcher
    {
        private readonly MqCensusSessionCore _session;
        private readonly HttpRequest _request;

        public ViewSessionDispatcher(MqCensusSessionCore session, HttpRequest request)
        {
            _session = session;
            _request = request;
        }

        /// <summary>The view's URL in the session's virtual directory, with the query string.</summary>
        public string URL(WebView view, ViewSession viewSession, string queryString)
        {
            string[] path = view.URL.TrimStart('/').Split(new[] { '/' }, 2);
            string url = URI.Combine(_request.Url.GetLeftPart(UriPartial.Authority), viewSession.VDName, path.Length > 1 ? path[1] : "");
            return string.IsNullOrEmpty(queryString) ? url : url + "?" + queryString;
        }

        /// <summary>The URL of the view the session is on.</summary>
        public string URL(ViewSession viewSession, string queryString)
        {
            return URL(new WebViewsManager(_session).GetView(viewSession.ViewID), viewSession, queryString);
        }
    }

    /// <summary>The installation's virtual directories of the web views (tblVirtualDirs, by nOrder).</summary>
    public class VirtualDir
    {
        private const string TBL_VIRTUAL_DIRS = "tblVirtualDirs";

        private readonly MqCensusSessionCore _session;

        public VirtualDir(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>
        /// The virtual directory of the user's newest live session, else the one with the fewest
        /// live sessions; those in excluded are not taken ("" when none is left).
        /// </summary>
        public string GetNextAvailable(ViewSession viewSession, List<string> excluded)
        {
            var names = _session.LicenceStore.ExecuteQuery("SELECT [tName] FROM [" + TBL_VIRTUAL_DIRS + "] ORDER BY [nOrder]").Tables[0]
                .Rows.Cast<DataRow>().Select(r => VNDataRow.Get(r, "tName"))
                .Where(n => excluded == null || !excluded.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            var live = new SQLStatementBuilder();
            live.AddGTCondition("dTimestamp", DateTime.Now.AddMinutes(-ViewSessionMgr.SESSION_TIMEOUT_MINUTES));
            List<ViewSession> sessions = new ViewSessionMgr(_session).Load(live.WhereCondition).ToList();
            string own = sessions.LastOrDefault(s => string.Equals(s.Logon.LogonName, viewSession.Logon.LogonName, StringComparison.OrdinalIgnoreCase)
                && names.Contains(s.VDName, StringComparer.OrdinalIgnoreCase))?.VDName;
            return own ?? names.OrderBy(n => sessions.Count(s => string.Equals(s.VDName, n, StringComparison.OrdinalIgnoreCase))).FirstOrDefault() ?? "";
        }
    }

    /// <summary>
    /// A deep link to a record of a web view: vz/{project}/{view}/{id}/{query} (route values),
    /// with the logon's token in the query string.
    /// </summary>
    public class WebViewURL
    {
        private const string DISPATCH_PATH = "/connect/vz";
        private readonly string _projectName;
        private readonly string _recordID;
        private readonly string _queryID;

        public WebViewURL(HttpRequestBase request)
        {
            var values = request.RequestContext.RouteData.Values;
            _projectName = MqCenUtils.IfNull(values["project"]);
            ViewName = MqCenUtils.IfNull(values["view"]);
            _recordID = MqCenUtils.IfNull(values["id"]);
            _queryID = MqCenUtils.IfNull(values["query"]);
            Token = MqCenUtils.IfNull(request.QueryString[SecurityToken.QS_TOKEN]);
        }

        public string ViewName { get; private set; }
        public string Token { get; private set; }

        /// <summary>The view of that name in the link's project, or null.</summary>
        public WebView GetView(MqCensusSessionCore session)
        {
            return new WebViewsManager(session).GetViews().FirstOrDefault(v => v.Project != null
                && string.Equals(v.Project.Name, _projectName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(v.Name, ViewName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The query string for the view: the parameters of queryString that name no ID, then
        /// the record (ID) and saved query (QueryID) of the link when it gives them.
        /// </summary>
        public string BuildQSLinkToView(string queryString, WebView view)
        {
            var parameters = HttpUtility.ParseQueryString(queryString ?? "");
            var kept = parameters.AllKeys.Where(k => k != null && k.IndexOf("id", StringComparison.OrdinalIgnoreCase) < 0)
                .Select(k => k + "=" + HttpUtility.UrlEncode(parameters[k])).ToList();
            if (_recordID != "")
            {
                kept.Add("ID=" + HttpUtility.UrlEncode(_recordID));
            }
            if (_queryID != "")
            {
                kept.Add("QueryID=" + HttpUtility.UrlEncode(_queryID));
            }
            return string.Join("&", kept);
        }

        /// <summary>
        /// The deep link to a record in the project's first web view; a Chrome OS asset's class
        /// goes along as AssetClass.
        /// </summary>
        public static string GetBaseURLForDtsRecord(VNProject project, int recordID, int assetClassID)
        {
            WebView view = new WebViewsManager(project.Session).GetViews().FirstOrDefault(v => v.Project?.ID == project.ID);
            string url = URI.Combine(DISPATCH_PATH, Uri.EscapeDataString(project.Name), Uri.EscapeDataString(view?.Name ?? ""), recordID.ToString());
            return assetClassID > 0 ? url + "?AssetClass=" + assetClassID : url;
        }
    }
}
