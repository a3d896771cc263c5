using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyneZo
{
    public enum OrderDirection
    {
        Ascending = 0,
        Descending = 1
    }

    /// <summary>
    /// Builds one T-SQL statement from parts that may be given in any order: conditions can be
    /// added before or after Select / Start_Insert / Start_Update / Start_Delete, and a builder
    /// can be turned from one kind into another keeping its conditions. Names are bracketed and
    /// values written as literals (quotes doubled). An INSERT also writes the values of the
    /// builder's equal conditions, so the new row matches the builder's filter.
    /// </summary>
    public class SQLStatementBuilder
    {
        private enum StatementKind { Select, Insert, Update, Delete }

        private StatementKind _kind = StatementKind.Select;
        private string _table = "";
        private string _fields = "*";
        private int _top;
        private readonly List<string> _conditions = new List<string>();
        private readonly List<KeyValuePair<string, string>> _equalValues = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, string>> _values = new List<KeyValuePair<string, string>>();
        private readonly List<string> _orderBy = new List<string>();

        /// <summary>Bracket-quotes a column or table name, doubling "]" inside it.</summary>
        public static string BracketColumn(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>A T-SQL literal for a value: NULL, a number, 1/0, a quoted date or text.</summary>
        private static string ToSQLValue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case bool b:
                    return b ? "1" : "0";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "'";
                case Enum e:
                    return Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        public void Select(string field, string table, int top = 0)
        {
            Select(new[] { field }, table);
            _top = top;
        }

        public void Select(string[] fields, string table)
        {
            _kind = StatementKind.Select;
            _table = table;
            _fields = string.Join(",", fields.Select(BracketColumn));
            _top = 0;
        }

        public void SelectAll(string table, int max = 0)
        {
            _kind = StatementKind.Select;
            _table = table;
            _fields = "*";
            _top = max;
        }

        public void Start_Insert(string table)
        {
            _kind = StatementKind.Insert;
            _table = table;
        }

        public void AddInsertField(string field, object value)
        {
            _values.Add(new KeyValuePair<string, string>(field, ToSQLValue(value)));
        }

        /// <summary>The statement is composed by ToString; nothing is left to close.</summary>
        public void FinishInsert()
        {
        }

        public void Start_Update(string table)
        {
            _kind = StatementKind.Update;
            _table = table;
        }

        public void AddUpdateSet(string field, object value)
        {
            _values.Add(new KeyValuePair<string, string>(field, ToSQLValue(value)));
        }

        public void AddUpdateSetToNull(string field)
        {
            AddUpdateSet(field, null);
        }

        public void Start_Delete(string table)
        {
            _kind = StatementKind.Delete;
            _table = table;
        }

        public void AddEqualCondition(string field, object value)
        {
            string literal = ToSQLValue(value);
            _conditions.Add(BracketColumn(field) + (value == null || value is DBNull ? " IS NULL" : "=" + literal));
            _equalValues.Add(new KeyValuePair<string, string>(field, literal));
        }

        /// <summary>With ignoreCase the text is compared whatever the collation's case rule.</summary>
        public void AddEqualCondition(string field, string value, bool ignoreCase)
        {
            if (!ignoreCase)
            {
                AddEqualCondition(field, value);
                return;
            }
            _conditions.Add("LOWER(" + BracketColumn(field) + ")=LOWER(" + ToSQLValue(value) + ")");
            _equalValues.Add(new KeyValuePair<string, string>(field, ToSQLValue(value)));
        }

        public void AddEqualCondition(DeclaredDtsField field, object value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void AddNotEqualCondition(string field, object value)
        {
            _conditions.Add(BracketColumn(field) + "<>" + ToSQLValue(value));
        }

        public void AddNotEqualCondition(DeclaredDtsField field, object value)
        {
            AddNotEqualCondition(field.Name, value);
        }

        /// <summary>An empty list matches no row.</summary>
        public void AddINCondition(string field, int[] values)
        {
            _conditions.Add(values == null || values.Length == 0 ? "1=0"
                : BracketColumn(field) + " IN (" + string.Join(",", values) + ")");
        }

        public void AddLTCondition(string field, object value)
        {
            _conditions.Add(BracketColumn(field) + "<" + ToSQLValue(value));
        }

        public void AddGTCondition(string field, object value)
        {
            _conditions.Add(BracketColumn(field) + ">" + ToSQLValue(value));
        }

        public void AddCondition_IsNull(string field)
        {
            _conditions.Add(BracketColumn(field) + " IS NULL");
        }

        public void AddCondition_IsNull(DeclaredDtsField field)
        {
            AddCondition_IsNull(field.Name);
        }

        public void AddCondition_IsNotNull(string field)
        {
            _conditions.Add(BracketColumn(field) + " IS NOT NULL");
        }

        public void AddCondition_IsNotNull(DeclaredDtsField field)
        {
            AddCondition_IsNotNull(field.Name);
        }

        /// <summary>
        /// A text column holding the number value; with ignoreLeadingZeros "00123" matches "123".
        /// A value that is not a whole number matches no row.
        /// </summary>
        public void AddCondition_MatchNumericValue(string field, string value, bool ignoreLeadingZeros)
        {
            if (!long.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
            {
                _conditions.Add("1=0");
                return;
            }
            string column = ignoreLeadingZeros ? "REPLACE(LTRIM(REPLACE(" + BracketColumn(field) + ",'0',' ')),' ','0')" : "LTRIM(RTRIM(" + BracketColumn(field) + "))";
            _conditions.Add(column + "=" + ToSQLValue(number.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>ANDs a condition given as SQL text to all the others; empty text adds nothing.</summary>
        public void AndToAllWhere(string where)
        {
            if (!string.IsNullOrWhiteSpace(where))
            {
                _conditions.Add("(" + where + ")");
            }
        }

        public void Sort(string field, OrderDirection direction = OrderDirection.Ascending)
        {
            _orderBy.Add(BracketColumn(field) + (direction == OrderDirection.Descending ? " DESC" : ""));
        }

        /// <summary>The conditions joined with AND, without the WHERE keyword ("" when none).</summary>
        public string WhereCondition
        {
            get { return string.Join(" AND ", _conditions); }
        }

        public SQLStatement GetSQL()
        {
            string where = WhereCondition;
            switch (_kind)
            {
                case StatementKind.Insert:
                    var inserted = _values.Concat(_equalValues.Where(e => !_values.Any(v => v.Key == e.Key))).ToList();
                    return new SQLStatement("INSERT INTO " + BracketColumn(_table) + " (" + string.Join(",", inserted.Select(v => BracketColumn(v.Key)))
                        + ") VALUES (" + string.Join(",", inserted.Select(v => v.Value)) + ")");
                case StatementKind.Update:
                    return new SQLStatement("UPDATE " + BracketColumn(_table) + " SET " + string.Join(",", _values.Select(v => BracketColumn(v.Key) + "=" + v.Value))
                        + (where.Length > 0 ? " WHERE " + where : ""));
                case StatementKind.Delete:
                    return new SQLStatement("DELETE FROM " + BracketColumn(_table) + (where.Length > 0 ? " WHERE " + where : ""));
                default:
                    return new SQLStatement("SELECT " + (_top > 0 ? "TOP " + _top + " " : "") + _fields, BracketColumn(_table), where, string.Join(",", _orderBy));
            }
        }

        public override string ToString()
        {
            return GetSQL().GetSQL();
        }
    }

    /// <summary>
    /// A statement in its parts; a SELECT keeps its select list, table, condition and order apart
    /// so that a count of the same rows can be made from it.
    /// </summary>
    public class SQLStatement
    {
        public string Select { get; private set; }
        public string From { get; private set; }
        public string Where { get; private set; }
        public string OrderBy { get; private set; }

        public SQLStatement(string sql)
        {
            Select = sql;
        }

        public SQLStatement(string select, string from, string where, string orderBy)
        {
            Select = select;
            From = from;
            Where = where;
            OrderBy = orderBy;
        }

        public string GetSQL()
        {
            if (From == null)
            {
                return Select;
            }
            return Select + " FROM " + From + (string.IsNullOrEmpty(Where) ? "" : " WHERE " + Where)
                + (string.IsNullOrEmpty(OrderBy) ? "" : " ORDER BY " + OrderBy);
        }

        /// <summary>SELECT COUNT(*) of the same rows (a TOP limit is not applied).</summary>
        public SQLStatement GetCountSQL()
        {
            return new SQLStatement("SELECT COUNT(*)", From ?? "(" + Select + ") AS t", Where, null);
        }

        public override string ToString()
        {
            return GetSQL();
        }
    }

    /// <summary>The fields that join a main table to a related one.</summary>
    public class SQLTableJoin
    {
        public string Table1 { get; set; }
        public string Field1 { get; set; }
        public string Table2 { get; set; }
        public string Field2 { get; set; }
    }
}
