/*
 * Holds one column's table, name, data type text and nullability, for use inside the assembly.
 */
namespace CyneZo
{
    internal class SQLCollationFieldInfo
    {
        internal string TableName { get; set; }
        internal string FieldName { get; set; }
        internal string FieldDataType { get; set; }
        internal bool FieldIsNullable { get; set; }
    }
}
