// Part of the OleDb stand-in: rewrites the T-SQL that the code writes and that MariaDB, the
// stand-in for SQL Server (sql_mode MSSQL), refuses or answers differently, because SQL Server is
// not available here. The code's own SQL stays as written; this is the one place it is rewritten.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>
    /// Applies a table of rewrites, in order, to a statement; a statement of no listed shape passes
    /// unchanged. Brackets, case-insensitive names and most T-SQL MariaDB takes as it is.
    /// </summary>
    internal static class TSqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        private const string Name = @"(\[(?:[^\]]|\]\])*\]|[^\s\[\](),.;]+)";
        private const string Literal = @"('(?:[^']|'')*')";
        private const string Logon = @"(\[(?:[^\]]|\]\])*\]|'(?:[^']|'')*')";
        private const string Exec = @"^\s*(?:EXEC(?:UTE)?\s+)?";

        /// <summary>T-SQL column types, bracketed or not, and what MariaDB calls them.</summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "bit", "BOOLEAN" }, { "ntext", "LONGTEXT" }, { "text", "LONGTEXT" }, { "money", "DECIMAL(19,4)" },
            { "uniqueidentifier", "CHAR(36)" }, { "image", "LONGBLOB" }, { "float", "DOUBLE" }, { "nvarchar", "VARCHAR" },
            { "nchar", "CHAR" }, { "varchar", "VARCHAR" }, { "char", "CHAR" }, { "int", "INT" }, { "bigint", "BIGINT" },
            { "smallint", "SMALLINT" }, { "datetime", "DATETIME" }, { "decimal", "DECIMAL" }, { "varbinary", "VARBINARY" },
            { "nvarchar(max)", "LONGTEXT" }, { "varchar(max)", "LONGTEXT" }, { "varbinary(max)", "LONGBLOB" },
        };

        /// <summary>The sys.* catalog columns of DBTable's index queries in information_schema.STATISTICS.</summary>
        private static readonly Dictionary<string, string> IndexColumns = new Dictionary<string, string>
        {
            { "sys.indexes.is_primary_key", "(INDEX_NAME = 'PRIMARY')" }, { "sys.indexes.is_unique", "(NON_UNIQUE = 0)" },
            { "sys.indexes.name", "INDEX_NAME" }, { "sys.columns.name", "COLUMN_NAME" },
        };

        private static readonly Regex Ddl = new Regex(@"^\s*(CREATE|ALTER)\b", Options);
        private static readonly Regex Top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", Options);

        /// <summary>
        /// Rules for CREATE and ALTER statements only, then rules for any statement. MariaDB wants
        /// a type for a computed column, where SQL Server infers it: LONGTEXT keeps any value.
        /// </summary>
        private static readonly (Regex, MatchEvaluator)[] DdlRules =
        {
            Rule(@"\s+(NON)?CLUSTERED\b", ""),
            Rule(@"(?<=\]\s*)(?:\[(\w+)\]|\b(\w+)\b)(\s*\(\s*max\s*\))?", m => Types.TryGetValue((m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value).Replace(" ", ""), out string t) ? t : m.Value),
            Rule(@"\bADD\s+(\[(?:[^\]]|\]\])*\])\s+AS\s*\(", "ADD $1 LONGTEXT AS ("),
            Rule(@"\bADD\s+CONSTRAINT\s*" + Name + @"\s*(?=PRIMARY\s+KEY)", "ADD "),
            Rule(@"\bDROP\s+CONSTRAINT\s*\[(PRIMARY|PK_(?:[^\]]|\]\])*)\]", "DROP PRIMARY KEY"),
        };

        private static readonly (Regex, MatchEvaluator)[] Rules =
        {
            Rule(@"^\s*ALTER\s+DATABASE\s.*\bSET\s+QUERY_STORE\b.*$", "DO 0"),
            Rule(Exec + @"sp_addlogin\s+" + Logon + @"\s*,\s*" + Logon + @"\s*$", m => "CREATE USER " + Quote(m.Groups[1]) + "@'%' IDENTIFIED BY " + Quote(m.Groups[2])),
            Rule(Exec + @"sp_password\s+(?:NULL|" + Logon + @")\s*,\s*" + Logon + @"\s*,\s*" + Logon + @"\s*$", m => "ALTER USER " + Quote(m.Groups[3]) + "@'%' IDENTIFIED BY " + Quote(m.Groups[2])),
            Rule(Exec + @"sp_addsrvrolemember\s+" + Logon + @"\s*,\s*'sysadmin'\s*$", m => "GRANT ALL PRIVILEGES ON *.* TO " + Quote(m.Groups[1]) + "@'%' WITH GRANT OPTION"),
            Rule(Exec + @"sp_rename\s+'((?:[^']|'')*?)\.(\[(?:[^\]]|\]\])*\])'\s*,\s*" + Literal + @"\s*,\s*'COLUMN'\s*$",
                m => "ALTER TABLE [" + Unquote(m.Groups[1].Value).Replace("]", "]]") + "] RENAME COLUMN " + Unquote(m.Groups[2].Value) + " TO [" + Unquote(m.Groups[3].Value.Trim('\'')).Replace("]", "]]") + "]"),
            Rule(@"^\s*DROP\s+INDEX\s+" + Name + @"\s*\.\s*" + Name + @"\s*$", "DROP INDEX $2 ON $1"),
            Rule(@"\binformation_schema\.(tables|columns)\b", "(SELECT * FROM information_schema.$1 WHERE TABLE_SCHEMA = DATABASE()) AS [$1]"),
            Rule(@"^\s*SELECT\s+COUNT\(\*\)\s+FROM\s+sys\.indexes\s+WHERE\s+name\s*=\s*" + Literal + @"\s+AND\s+object_id\s*=\s*OBJECT_ID\(\s*" + Literal + @"\s*\)\s*$",
                "SELECT COUNT(DISTINCT INDEX_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = $1 AND TABLE_NAME = $2"),
            Rule(@"^\s*SELECT\s+TYPE\s+FROM\s+sys\.objects\s+WHERE\s+name\s*=\s*" + Literal + @"\s*$",
                "SELECT CASE TABLE_TYPE WHEN 'VIEW' THEN 'V ' ELSE 'U ' END AS TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = $1"),
            Rule(@"^\s*SELECT\s+(.+?)\s+FROM\s+sys\.indexes\s*,\s*sys\.index_columns\s*,\s*sys\.columns\s*,\s*sys\.tables\s+WHERE\s.*?\bsys\.tables\.name\s*=\s*" + Literal + @"\s+AND\s+(.*)$",
                m => "SELECT " + IndexColumn(m.Groups[1].Value) + " FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = " + m.Groups[2].Value + " AND " + IndexColumn(m.Groups[3].Value)),
            Rule(@"^\s*SELECT\s+collation_name\s+FROM\s+sys\.databases\s+WHERE\s+name\s*=\s*" + Literal + @"\s*$",
                "SELECT DEFAULT_COLLATION_NAME AS collation_name FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = $1"),
            Rule(@"^\s*SELECT\s+((?:DISTINCT\s+)?(?:TOP\s*(?:\(\s*\d+\s*\)|\d+)\s+)?)(.*?)\s+INTO\s+" + Name + @"\s+FROM\b", "CREATE TABLE $3 AS SELECT $1$2 FROM"),
        };

        public static string Translate(string sql)
        {
            if (Ddl.IsMatch(sql))
            {
                sql = DdlRules.Aggregate(sql, (s, r) => r.Item1.Replace(s, r.Item2));
            }
            sql = Rules.Aggregate(sql, (s, r) => r.Item1.Replace(s, r.Item2));
            // SELECT [DISTINCT] TOP n ... becomes SELECT [DISTINCT] ... LIMIT n, the LIMIT at the
            // end of that SELECT: before the ")" that closes its subquery, or at the end. A TOP
            // inside a string literal (an odd number of quotes before it) is left alone.
            int quotes = 0, counted = 0;
            for (Match m = Top.Match(sql); m.Success; m = Top.Match(sql, m.Index + 1))
            {
                for (; counted < m.Index; counted++)
                {
                    quotes += sql[counted] == '\'' ? 1 : 0;
                }
                if (quotes % 2 == 1)
                {
                    continue;
                }
                int start = m.Index + m.Length, end = start, depth = 0;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'' || c == '[')
                    {
                        int close = sql.IndexOf(c == '[' ? ']' : '\'', end + 1);
                        end = close < 0 ? sql.Length - 1 : close;
                    }
                    else if (c == '(')
                    {
                        depth++;
                    }
                    else if ((c == ')' && depth-- == 0) || (c == ';' && depth == 0))
                    {
                        break;
                    }
                }
                sql = sql.Substring(0, m.Index) + "SELECT " + m.Groups[1].Value + sql.Substring(start, end - start).TrimEnd()
                    + " LIMIT " + m.Groups[2].Value + m.Groups[3].Value + sql.Substring(end);
            }
            return sql;
        }

        private static (Regex, MatchEvaluator) Rule(string pattern, string replacement)
        {
            return Rule(pattern, m => m.Result(replacement));
        }

        private static (Regex, MatchEvaluator) Rule(string pattern, MatchEvaluator evaluator)
        {
            return (new Regex(pattern, Options), evaluator);
        }

        /// <summary>A [logon] or 'text' as a MariaDB string literal.</summary>
        private static string Quote(Group g)
        {
            string v = g.Value.Substring(1, g.Length - 2);
            v = g.Value[0] == '[' ? v.Replace("]]", "]") : Unquote(v);
            return "'" + v.Replace("'", "''") + "'";
        }

        private static string Unquote(string text)
        {
            return text.Replace("''", "'");
        }

        private static string IndexColumn(string sql)
        {
            return IndexColumns.Aggregate(sql, (s, p) => Regex.Replace(s, Regex.Escape(p.Key), p.Value, RegexOptions.IgnoreCase));
        }
    }
}
