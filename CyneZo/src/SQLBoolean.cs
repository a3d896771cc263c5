/*
 * Names the integers 0 and 1 as False and True for SQL boolean values.
 */
namespace CyneZo
{
    public class SQLBoolean
    {
        public enum BooleanInt
        {
            False = 0,
            True = 1
        }
    }
}
