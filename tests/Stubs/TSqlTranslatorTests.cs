/*
 * Checks that TSqlTranslator.Translate rewrites each T-SQL statement into one exact MariaDB
 * string. The cases cover moving TOP into a trailing LIMIT and turning SELECT INTO into CREATE
 * TABLE AS. They also cover mapping sys catalog queries onto information_schema filtered by
 * DATABASE(), and turning stored-procedure calls into ALTER TABLE or user statements. Type names
 * are converted, and an unsupported ALTER DATABASE becomes the no-op DO 0. The last case shows
 * that T-SQL keywords inside string literals are never rewritten.
 */
using System.Data.OleDb;
using Xunit;

namespace Census.Tests.StubsTests
{
    /// <summary>
    /// Each InlineData pair is an input statement and its one expected output. Several cases test
    /// quote handling. In 'tb''l.[co]]l]', the doubled single quote is unescaped to [tb'l], while
    /// the bracketed name keeps its doubled bracket. sp_addlogin [us'er] must instead come out as
    /// 'us''er', escaped for a single-quoted literal.
    /// </summary>
    public class TSqlTranslatorTests
    {
        /// <summary>Each T-SQL shape the code writes, as MariaDB (sql_mode MSSQL) takes it.</summary>
        [Theory]
        [InlineData("SELECT TOP 1 [nID] FROM [t] WHERE [a]=1 ORDER BY [nID] DESC", "SELECT [nID] FROM [t] WHERE [a]=1 ORDER BY [nID] DESC LIMIT 1")]
        [InlineData("SELECT COUNT(*) FROM (SELECT DISTINCT TOP (5) [a] FROM [t] WHERE [b]='x)') AS t", "SELECT COUNT(*) FROM (SELECT DISTINCT [a] FROM [t] WHERE [b]='x)' LIMIT 5) AS t")]
        [InlineData("SELECT  TOP  0 * INTO [new] FROM [old]", "CREATE TABLE [new] AS SELECT * FROM [old] LIMIT 0")]
        [InlineData("SELECT COUNT(*) FROM sys.indexes  WHERE name = 'ix' AND object_id = OBJECT_ID('t')",
            "SELECT COUNT(DISTINCT INDEX_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = 'ix' AND TABLE_NAME = 't'")]
        [InlineData("SELECT TYPE FROM SYS.OBJECTS WHERE NAME ='t'",
            "SELECT CASE TABLE_TYPE WHEN 'VIEW' THEN 'V ' ELSE 'U ' END AS TYPE FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 't'")]
        [InlineData("SELECT sys.indexes.name AS 'IndexName',sys.columns.name AS 'ColumnName',sys.indexes.is_primary_key AS 'IsPrimaryKey',sys.indexes.is_unique AS 'IsUnique' FROM sys.indexes, sys.index_columns, sys.columns, sys.tables WHERE sys.indexes.object_id = sys.index_columns.object_id and sys.indexes.index_id = sys.index_columns.index_id and sys.index_columns.object_id = sys.columns.object_id and sys.index_columns.column_id = sys.columns.column_id and sys.indexes.object_id = sys.tables.object_id  and sys.tables.name='t' and sys.columns.name IN('a','b')",
            "SELECT INDEX_NAME AS 'IndexName',COLUMN_NAME AS 'ColumnName',(INDEX_NAME = 'PRIMARY') AS 'IsPrimaryKey',(NON_UNIQUE = 0) AS 'IsUnique' FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 't' AND COLUMN_NAME IN('a','b')")]
        [InlineData("SELECT collation_name FROM sys.databases WHERE name='db'", "SELECT DEFAULT_COLLATION_NAME AS collation_name FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = 'db'")]
        [InlineData("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES", "SELECT TABLE_NAME FROM (SELECT * FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()) AS [TABLES]")]
        [InlineData("sp_rename 'tb''l.[co]]l]', 'n]ew', 'COLUMN' ", "ALTER TABLE [tb'l] RENAME COLUMN [co]]l] TO [n]]ew]")]
        [InlineData("DROP INDEX [t].[ix]", "DROP INDEX [ix] ON [t]")]
        [InlineData("ALTER TABLE [t] DROP CONSTRAINT [PRIMARY]", "ALTER TABLE [t] DROP PRIMARY KEY")]
        [InlineData("ALTER TABLE [t] ADD CONSTRAINT [PRIMARY] PRIMARY KEY (a,b)", "ALTER TABLE [t] ADD PRIMARY KEY (a,b)")]
        [InlineData("CREATE TABLE [t]( [nID][int] NOT NULL, [tName] [varchar] (255) NULL, CONSTRAINT[PK_t] PRIMARY KEY CLUSTERED ([nID] ASC) )",
            "CREATE TABLE [t]( [nID]INT NOT NULL, [tName] VARCHAR (255) NULL, CONSTRAINT[PK_t] PRIMARY KEY ([nID] ASC) )")]
        [InlineData("ALTER TABLE [t] ADD  [Done] bit DEFAULT '0'  NOT NULL", "ALTER TABLE [t] ADD  [Done] BOOLEAN DEFAULT '0'  NOT NULL")]
        [InlineData("ALTER TABLE [t] ADD  [Notes] nvarchar (max)", "ALTER TABLE [t] ADD  [Notes] LONGTEXT")]
        [InlineData("ALTER TABLE [t] ADD  [nTotal]  AS ([nID]*2) ", "ALTER TABLE [t] ADD [nTotal] LONGTEXT AS ([nID]*2) ")]
        [InlineData("ALTER DATABASE [db] SET QUERY_STORE=ON (OPERATION_MODE = READ_WRITE,MAX_STORAGE_SIZE_MB = 1000)", "DO 0")]
        [InlineData("sp_addlogin [us'er],[p]]wd]", "CREATE USER 'us''er'@'%' IDENTIFIED BY 'p]wd'")]
        [InlineData("sp_password NULL,[new],[user]", "ALTER USER 'user'@'%' IDENTIFIED BY 'new'")]
        [InlineData("sp_addsrvrolemember [user], 'sysadmin'", "GRANT ALL PRIVILEGES ON *.* TO 'user'@'%' WITH GRANT OPTION")]
        [InlineData("UPDATE [t] SET [a]='SELECT TOP 5 text' WHERE [b] IN (1,2)", "UPDATE [t] SET [a]='SELECT TOP 5 text' WHERE [b] IN (1,2)")]
        public void TranslatesTheShapesTheCodeWrites(string tsql, string mariadb)
        {
            // The comparison is exact, so spacing outside the rewritten part must survive; for
            // example, the two spaces in "ADD  [Done]" stay. In the nested case, LIMIT 5 must be
            // placed before the subquery's own closing parenthesis, not after the ')' inside the
            // literal 'x)'.
            Assert.Equal(mariadb, TSqlTranslator.Translate(tsql));
        }
    }
}
