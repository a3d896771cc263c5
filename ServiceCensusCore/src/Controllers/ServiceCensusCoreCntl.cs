using MqCenCore;
using System.Collections.Generic;
using System.Runtime.Remoting.Contexts;
using System.Web.Http;

namespace ServiceCensusCore.Controllers
{
    public class WebFieldSQL
    {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    public static class GlobalState
    {
        private static List<WebFieldSQL> _sqls;
        private static readonly object _sqlsLock = new object();

        /// <summary>
        /// One list for the whole application domain; every caller gets the same instance and reads
        /// or adds to it under a lock on it.
        /// </summary>
        public static List<WebFieldSQL> WebFieldSQLs
        {
            get { 
                // Created on first read, so the getter never returns null.
                lock (_sqlsLock)
                {
                    if (_sqls == null)
                    {
                        _sqls = new List<WebFieldSQL>();
                    }
                }
                return _sqls; }
        }


    }
}
