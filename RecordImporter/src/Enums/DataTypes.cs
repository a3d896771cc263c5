/*
 * Enumerations for property value kinds, rule source formats numbered 1 to 4, and special XML
 * conversion cases.
 */
namespace RecordImporter.Enums
{
    public enum PropertyValueType { IntegerType, StringType, CollectionType, DateTimeType, Unknown }
    public enum RuleSourceFormat { XML=1, Excel=2, API=3, DB=4 }

    public enum XMLConverterSpecialCondition
    {
        None = 0,
        ForChromebooks = 1,
        ForMicrosoftGraphUsers = 2
    }
}
