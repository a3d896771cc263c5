/*
 * Serves dashboard data from external databases over OLE DB, configured by two XML files resolved
 * against the current request. GetData looks up the project's connection string and provider type
 * in SQLProjectProviders.xml, then picks the matching SQL from CustomQueries.xml. It fills a
 * DataSet with that SQL and flattens it through DashBoardQueryHelper. GetCount returns exactly
 * what GetData returns. Both files are loaded again on every call.
 */
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Web;
using System.Xml.Linq;


namespace MqDashBoard
{
    public partial class DashBoardDataProviderSQL : IDashBoardDataProvider
    {
        public XElement GetCount(string ProjectName, int QueryID)
        {
            return GetData(ProjectName, QueryID);
        }

        public XElement GetData(string ProjectName, int QueryID)
        {
            string sConnectionString = GetConnectionString(ProjectName);
            string sSQLQuery = GetCustomQuerySQL(ProjectName, QueryID);
            DataSet dsResult = ExecuteQuery(sConnectionString, sSQLQuery);
            return DashBoardQueryHelper.GetXMLFromDataSet(dsResult);

        }

        /// <summary>
        /// The SQL is the child element named after the provider type, inside the Query element
        /// whose ID text equals QueryID. For example, ID 7 with provider type "Main" reads
        /// Query/Main. No matching Query yields null.
        /// </summary>
        private string GetCustomQuerySQL(string ProjectName, int QueryID)
        {
            string sQueryID = QueryID.ToString();
            string sProviderType = GetProviderType(ProjectName);
            
            string sSQLQuery = (from query in XElement.Load(HttpContext.Current.Server.MapPath("CustomQueries.xml")).Elements("Query")
                                where query.Element("ID").Value == sQueryID
                                select query.Element(sProviderType).Value).FirstOrDefault();

            return sSQLQuery;
        }

        /// <summary>
        /// Reads the Project element whose Name matches exactly, letter case included. No match
        /// returns null.
        /// </summary>
        private string GetProviderType(string ProjectName)
        {
            string sProviderType = (from query in XElement.Load(HttpContext.Current.Server.MapPath("SQLProjectProviders.xml")).Elements("Project")
                                    where query.Element("Name").Value == ProjectName
                                    select query.Element("ProviderType").Value).FirstOrDefault();
            return sProviderType;
        }

        /// <summary>
        /// Uses the same exact Name match as GetProviderType. The connection string is taken
        /// verbatim from the file.
        /// </summary>
        private string GetConnectionString(string ProjectName)
        {
            string sConnectionString = (from query in XElement.Load(HttpContext.Current.Server.MapPath("SQLProjectProviders.xml")).Elements("Project")
                                        where query.Element("Name").Value == ProjectName
                                        select query.Element("ConnectionString").Value).FirstOrDefault();
            return sConnectionString;
        }

        private object ExecuteScalar(string ConnectionString, string SQLQuery)
        {
            OleDbConnection conn = new OleDbConnection(ConnectionString);
            try
            {
                // The connection is opened explicitly and closed in finally, so it is released
                // even when the command throws.
                conn.Open();
                OleDbCommand command = new OleDbCommand(SQLQuery, conn);
                return command.ExecuteScalar();
            }
            finally
            {
                conn.Close();
            }
        }

        private DataSet ExecuteQuery(string ConnectionString, string SQLQuery)
        {
            OleDbConnection conn = new OleDbConnection(ConnectionString);
            // Fill opens the closed connection itself and closes it again when done, so no Open or
            // Close is needed here.
            OleDbDataAdapter adapter = new OleDbDataAdapter(SQLQuery, conn);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet);
            return dataSet;
        }
    }
}
