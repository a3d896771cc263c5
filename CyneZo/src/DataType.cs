namespace CyneZo
{
    /// <summary>
    /// The type of a field, stored as its number in the field definitions (nDataType).
    /// </summary>
    public enum DataType
    {
        Text = 0,
        Number = 1,
        Currency = 2,
        Date = 3,
        Time = 4,
        DateTime = 5,
        Boolean = 6,
        Memo = 7,
        SingleChoice = 8,
        MultiChoice = 9,
        HTML = 10,
        Password = 11,
        tmLongInteger = 12,
        tmSerial = 13,
        tmLongDateTime = 14,
        tmTimestamp = 15
    }

    public enum TableRelationshipType
    {
        RelationshipTypeMainTable = 0
    }

    public static class DataTypeConverter
    {
        /// <summary>
        /// The SQL Server column type of a field type. Text and Password get their length from
        /// the caller; long texts are nvarchar(max).
        /// </summary>
        public static string ConvertToSQLName(DataType dataType, int dataSize)
        {
            switch (dataType)
            {
                case DataType.Text:
                case DataType.Password:
                    return "nvarchar";
                case DataType.Number:
                case DataType.SingleChoice:
                case DataType.tmSerial:
                    return "int";
                case DataType.tmLongInteger:
                    return "bigint";
                case DataType.Currency:
                    return "money";
                case DataType.Boolean:
                    return "bit";
                case DataType.Date:
                case DataType.Time:
                case DataType.DateTime:
                case DataType.tmLongDateTime:
                case DataType.tmTimestamp:
                    return "datetime";
                default:
                    return "nvarchar(max)";
            }
        }
    }
}
