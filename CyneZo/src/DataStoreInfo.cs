using System.Collections.Generic;
using System.Data;

namespace CyneZo
{
    /// <summary>
    /// What identifies a data store: the database (Name) on a server (Location), its kind
    /// (VNDataStore.DataStoreType) and provider (VNDataStore.ProviderTypeEnum) as numbers, and
    /// how to log on.
    /// </summary>
    public class DataStoreInfo
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string AltLocation { get; set; }
        public int DSType { get; set; }
        public int Provider { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>Set when the password is encrypted with a key other than the product's.</summary>
        public string Crypt { get; set; }
        public string AltConnString { get; set; }
        public int AltConnStringOperation { get; set; }
        public bool WindowsAuthentication { get; set; }
    }

    public class FieldIndexInfo
    {
        public string Name { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsUnique { get; set; }
        public List<string> Columns { get; set; }
    }

    /// <summary>An object that VNDataStore.Load fills from a query's row.</summary>
    public interface IDataLoadable
    {
        void Load(DataRow row);
    }

    /// <summary>A record that DBTable.SaveRecord inserts or updates by its nID.</summary>
    public interface IUpdateableRecord
    {
        int ID { get; }
        List<FieldValueMapping> FieldValues { get; }
    }

    public static class VNSystemRelationshipObject
    {
        /// <summary>Whether a row of the table has both values.</summary>
        public static bool ExistsInDB(string table, string field1, int value1, string field2, string value2, VNDataStore ds)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field1, value1);
            sql.AddEqualCondition(field2, value2);
            return ds.GetTable(table).RecordExists(sql);
        }
    }
}
