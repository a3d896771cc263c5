// Stand-in for the ADO COM library (ADODB), because COM does not exist on Mono. Connection and
// Recordset are plain classes; a Recordset holds its rows in a DataTable, read through the OleDb
// stand-in (compiled in from stubs/OleDb), so it reaches MariaDB like the rest of the data layer.
// ADODB.Fields.cs holds the interfaces copied from the ADO interop assembly; ADODB.Persist.cs
// the XML file format of Save and Open.
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace ADODB
{
    /// <summary>Root of the ADO interfaces; the stand-in needs none of its members.</summary>
    public interface _ADO
    {
    }

    /// <summary>Base of Fields, as in the ADO type library.</summary>
    public interface Fields20 : IEnumerable
    {
        int Count { get; }
    }

    public enum CursorTypeEnum
    {
        adOpenUnspecified = -1,
        adOpenKeyset = 1
    }

    public enum CursorLocationEnum
    {
        adUseClient = 3
    }

    public enum FieldAttributeEnum
    {
        adFldUnspecified = -1
    }

    /// <summary>Connection.State values.</summary>
    public enum ObjectStateEnum
    {
        adStateClosed = 0,
        adStateOpen = 1
    }

    /// <summary>ADO's numbers; each but adEmpty (a type with none) has a .NET type in Field.Types.</summary>
    public enum DataTypeEnum
    {
        adEmpty = 0,
        adSmallInt = 2,
        adInteger = 3,
        adSingle = 4,
        adDouble = 5,
        adCurrency = 6,
        adBoolean = 11,
        adBigInt = 20,
        adGUID = 72,
        adWChar = 130,
        adNumeric = 131,
        adDBTimeStamp = 135,
        adVarWChar = 202,
        adLongVarWChar = 203,
        adLongVarBinary = 205
    }

    /// <summary>
    /// A column of a Recordset; Value reads and writes the current record.
    /// </summary>
    public class Field
    {
        /// <summary>The first entry for a .NET type gives a column's ADO type.</summary>
        private static readonly (DataTypeEnum, Type)[] Types =
        {
            (DataTypeEnum.adVarWChar, typeof(string)), (DataTypeEnum.adInteger, typeof(int)), (DataTypeEnum.adBigInt, typeof(long)),
            (DataTypeEnum.adSmallInt, typeof(short)), (DataTypeEnum.adBoolean, typeof(bool)), (DataTypeEnum.adDouble, typeof(double)),
            (DataTypeEnum.adSingle, typeof(float)), (DataTypeEnum.adNumeric, typeof(decimal)), (DataTypeEnum.adCurrency, typeof(decimal)),
            (DataTypeEnum.adDBTimeStamp, typeof(DateTime)), (DataTypeEnum.adGUID, typeof(Guid)), (DataTypeEnum.adLongVarBinary, typeof(byte[])),
            (DataTypeEnum.adWChar, typeof(string)), (DataTypeEnum.adLongVarWChar, typeof(string)),
        };

        private readonly Recordset _recordset;
        private readonly DataColumn _column;

        internal Field(Recordset recordset, DataColumn column)
        {
            _recordset = recordset;
            _column = column;
        }

        public string Name
        {
            get { return _column.ColumnName; }
        }

        public DataTypeEnum Type
        {
            get { return Types.FirstOrDefault(t => t.Item2 == _column.DataType).Item1; }
        }

        /// <summary>DBNull for a NULL, as ADO gives it.</summary>
        public object Value
        {
            get { return _recordset.Current[_column]; }
            set { _recordset.Current[_column] = value ?? DBNull.Value; }
        }

        internal static Type ToType(DataTypeEnum type)
        {
            return Types.FirstOrDefault(t => t.Item1 == type).Item2 ?? typeof(string);
        }
    }

    /// <summary>The columns of a Recordset.</summary>
    internal sealed class FieldCollection : Fields
    {
        private readonly Recordset _recordset;

        internal FieldCollection(Recordset recordset)
        {
            _recordset = recordset;
        }

        public int Count
        {
            get { return _recordset.Table.Columns.Count; }
        }

        /// <summary>By name (case-insensitive) or by position.</summary>
        public Field this[object Index]
        {
            get
            {
                DataColumn column = Index is string name ? _recordset.Table.Columns[name] : _recordset.Table.Columns[Convert.ToInt32(Index)];
                if (column == null)
                {
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name or ordinal.");
                }
                return new Field(_recordset, column);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _recordset.Table.Columns.Cast<DataColumn>().Select(c => new Field(_recordset, c)).ToList().GetEnumerator();
        }

        /// <summary>Adds a column to a recordset not yet opened; a string's size is its limit.</summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize = 0, FieldAttributeEnum Attrib = FieldAttributeEnum.adFldUnspecified, object FieldValue = null)
        {
            DataColumn column = _recordset.Table.Columns.Add(Name, Field.ToType(Type));
            if (column.DataType == typeof(string) && DefinedSize > 0)
            {
                column.MaxLength = DefinedSize;
            }
        }
    }

    /// <summary>
    /// An open connection to a store, from its OLE DB connection string (Provider=SQLOLEDB goes
    /// to MariaDB).
    /// </summary>
    public class Connection
    {
        internal OleDbConnection Inner;

        public string ConnectionString { get; set; } = "";

        /// <summary>An ObjectStateEnum value.</summary>
        public int State
        {
            get { return (int)(Inner?.State == ConnectionState.Open ? ObjectStateEnum.adStateOpen : ObjectStateEnum.adStateClosed); }
        }

        public void Open(string ConnectionString = "", string UserID = "", string Password = "", int Options = -1)
        {
            var builder = new OleDbConnectionStringBuilder { ConnectionString = string.IsNullOrEmpty(ConnectionString) ? this.ConnectionString : ConnectionString };
            if (!string.IsNullOrEmpty(UserID))
            {
                builder["User ID"] = UserID;
            }
            if (!string.IsNullOrEmpty(Password))
            {
                builder["Password"] = Password;
            }
            this.ConnectionString = builder.ConnectionString;
            Inner = new OleDbConnection(this.ConnectionString);
            Inner.Open();
        }

        public void Close()
        {
            Inner?.Dispose();
            Inner = null;
        }
    }

    /// <summary>
    /// The rows of a SELECT on a Connection, or, with no connection, rows kept in memory in the
    /// fields appended before Open. A recordset opened on a single-table SELECT writes the records
    /// added or changed to that table when Update is called (AddNew with fields and values updates
    /// at once), as ADO does with adLockOptimistic. Save writes the records to a file in ADO's XML
    /// format, which Open reads back into memory.
    /// </summary>
    public class Recordset : _Recordset
    {
        // CommandTypeEnum.adCmdFile: Open's source is the name of a saved file.
        private const int AdCmdFile = 256;
        private static readonly Regex SingleTable = new Regex(@"^\s*SELECT\s.+?\sFROM\s+(\[(?:[^\]]|\]\])*\]|[\w.]+)\s*((WHERE|ORDER\s+BY)\b.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private int _position;
        private string _table;

        public Recordset()
        {
            Fields = new FieldCollection(this);
        }

        public Fields Fields { get; }

        /// <summary>A Connection, or null for a recordset in memory.</summary>
        public object ActiveConnection { get; set; }

        public CursorTypeEnum CursorType { get; set; }

        public LockTypeEnum LockType { get; set; }

        public CursorLocationEnum CursorLocation { get; set; }

        public bool EOF
        {
            get { return _position >= Table.Rows.Count; }
        }

        public int RecordCount
        {
            get { return Table.Rows.Count; }
        }

        internal DataTable Table { get; private set; } = new DataTable();

        internal DataRow Current
        {
            get
            {
                if (EOF)
                {
                    throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted. Requested operation requires a current record.");
                }
                return Table.Rows[_position];
            }
        }

        /// <summary>
        /// Runs the SQL source on the connection (given here or set before). A source that is a
        /// file saved by Save (options with adCmdFile, or no connection) is read into memory. With
        /// no source the recordset holds the appended fields and no rows.
        /// </summary>
        public void Open(object source = null, object activeConnection = null, CursorTypeEnum cursorType = CursorTypeEnum.adOpenUnspecified, LockTypeEnum lockType = LockTypeEnum.adLockUnspecified, int options = -1)
        {
            if (activeConnection is Connection)
            {
                ActiveConnection = activeConnection;
            }
            if (source is string file && (options != -1 && (options & AdCmdFile) != 0 || !(ActiveConnection is Connection)))
            {
                Table = XmlPersistence.Read(file);
                _table = null;
            }
            else if (source is string sql)
            {
                Table = new DataTable();
                new OleDbDataAdapter(sql, ((Connection)ActiveConnection).Inner).Fill(Table);
                Match single = SingleTable.Match(sql);
                _table = single.Success ? single.Groups[1].Value : null;
            }
            _position = 0;
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            _position++;
        }

        /// <summary>
        /// A new record becomes the current one; given field names and values, it is filled and
        /// updated at once.
        /// </summary>
        public void AddNew(object fieldList = null, object values = null)
        {
            DataRow row = Table.NewRow();
            if (fieldList is object[] names)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    row[(string)names[i]] = ((object[])values)[i] ?? DBNull.Value;
                }
            }
            Table.Rows.Add(row);
            _position = Table.Rows.Count - 1;
            if (fieldList is object[])
            {
                Update();
            }
        }

        /// <summary>
        /// Saves the current record: an INSERT of its non-null fields or an UPDATE of its changed
        /// fields, with the values as parameters, the row found by all its former values.
        /// </summary>
        public void Update(object fields = null, object values = null)
        {
            DataRow row = Current;
            bool added = row.RowState == DataRowState.Added;
            DataColumn[] columns = Table.Columns.Cast<DataColumn>().ToArray();
            DataColumn[] set = columns.Where(c => added ? !row.IsNull(c) : !Equals(row[c, DataRowVersion.Original], row[c])).ToArray();
            if (_table != null && (added || set.Length > 0))
            {
                using (var command = new MySqlCommand { Connection = ((Connection)ActiveConnection).Inner.Inner })
                {
                    Func<object, string> parameter = v => command.Parameters.AddWithValue("@p" + command.Parameters.Count, v).ParameterName;
                    Func<DataColumn, string> name = c => "[" + c.ColumnName.Replace("]", "]]") + "]";
                    command.CommandText = added
                        ? "INSERT INTO " + _table + " (" + string.Join(",", set.Select(name)) + ") VALUES (" + string.Join(",", set.Select(c => parameter(row[c]))) + ")"
                        : "UPDATE " + _table + " SET " + string.Join(",", set.Select(c => name(c) + "=" + parameter(row[c])))
                            + " WHERE " + string.Join(" AND ", columns.Select(c => name(c) + " <=> " + parameter(row[c, DataRowVersion.Original])));
                    command.ExecuteNonQuery();
                }
            }
            row.AcceptChanges();
        }

        /// <summary>
        /// Writes the records to a new file (adPersistXML only; a file already there is an
        /// error, as in ADO) and makes the first record the current one.
        /// </summary>
        public void Save(object Destination, PersistFormatEnum PersistFormat)
        {
            if (PersistFormat != PersistFormatEnum.adPersistXML || !(Destination is string path))
            {
                throw new NotSupportedException("The ADODB stand-in saves to a file name in the XML format only.");
            }
            XmlPersistence.Write(Table, path);
            _position = 0;
        }

        public void Close()
        {
            Table = new DataTable();
            _position = 0;
            _table = null;
        }
    }
}
