using CyneZo;
using MqDBTools404;
using System;

namespace Census.Tests.CyneZoTests
{
    /// <summary>
    /// The databases of the sample installation on the MariaDB that scripts/db.sh runs
    /// (127.0.0.1, port CENSUS_DB_PORT or 3306, logon census).
    /// </summary>
    internal static class TestDb
    {
        public static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("CENSUS_DB_PORT") ?? "3306");

        public static DataStoreInfo Info(string database, VNDataStore.DataStoreType type)
        {
            return new DataStoreInfo
            {
                Name = database, Location = Server, DSType = (int)type,
                Provider = (int)VNDataStore.ProviderTypeEnum.cenSQLServerDataStore, Username = "census", Password = "census"
            };
        }

        public static VNDataStore Open(string database, VNDataStore.DataStoreType type)
        {
            return new VNDataStore(Info(database, type));
        }

        /// <summary>The definitions and users stores, as a project holds them.</summary>
        public static VNDataStoreCollection Stores()
        {
            var stores = new CMqDataStoreCollection();
            stores.Add(Open("CensusDef", VNDataStore.DataStoreType.cenDef).MQDataStore);
            stores.Add(Open("CensusUsers", VNDataStore.DataStoreType.cenUsers).MQDataStore);
            return new VNDataStoreCollection(stores);
        }

        /// <summary>A table name no other test uses.</summary>
        public static string NewTableName(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
