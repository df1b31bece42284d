// A stand-in for System.Data.OleDb that hands on to SQLite, for running the plug-in off Windows.
// Mono does not implement OleDb and the Access engine is not available there, so off Windows the
// plug-in is compiled with these types (they win over System.Data's) and a data source file
// (.mdb, .accdb, ...) is an SQLite file. Only the members the plug-in uses exist; they behave as
// Jet does where the plug-in relies on it (Int32 integers, @@IDENTITY, schema rows, transaction
// rules, several connections writing to one file, an error for a missing file).
//
// Locking: the file is put in WAL mode, and a transaction only takes SQLite's write lock (BEGIN
// IMMEDIATE) at its first write. Reads before that run outside any SQLite transaction and see the
// latest committed data (ReadCommitted), so a connection holding a transaction that has only read
// does not keep other connections from writing to the same file, as with Jet. Readers are read to
// the end when made, so an open reader holds no lock either. Two transactions that both write to
// one file do wait for each other (Jet would lock pages only): the second waits for the first to
// end, for LockWaitSeconds at most, then fails as Jet does on a lock.

namespace System.Data.OleDb
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Globalization;
    using System.IO;
    using Mono.Data.Sqlite;

    public sealed class OleDbException : DbException
    {
        public OleDbException(string message, Exception inner = null)
            : base(message, inner)
        {
            HResult = unchecked((int)0x80004005);
        }
    }

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnection : DbConnection
    {
        internal const int LockWaitSeconds = 3;
        private string connectionString = "";
        internal SqliteConnection Inner;
        internal OleDbTransaction Pending;
        internal bool WriteBegun;
        internal readonly List<OleDbDataReader> Readers = new List<OleDbDataReader>();

        public OleDbConnection()
        {
        }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                if (Inner != null)
                {
                    throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
                }
                connectionString = value ?? "";
            }
        }

        public string Provider => Part("Provider");
        public override string DataSource => Part("Data Source");
        public override string Database => "";
        public override string ServerVersion => "04.00.0000";
        public override ConnectionState State => Inner == null ? ConnectionState.Closed : ConnectionState.Open;

        private string Part(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object value;
            return builder.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        public override void Open()
        {
            if (Inner != null)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            string path = Resolve(DataSource);
            if (path == null)
            {
                throw new OleDbException("Could not find file '" + DataSource + "'.");
            }
            // Mono.Data.Sqlite sets the journal mode at each open (DELETE unless told), which
            // would fail while other connections have the file open.
            SqliteConnection inner = new SqliteConnection("Data Source=" + path + ";Journal Mode=WAL;FailIfMissing=True;Default Timeout=" + LockWaitSeconds);
            try
            {
                inner.Open();
                Run(inner, "PRAGMA busy_timeout = " + (LockWaitSeconds * 1000));
            }
            catch (SqliteException e)
            {
                inner.Dispose();
                throw new OleDbException(e.Message, e);
            }
            Inner = inner;
        }

        // The file as the native side sees it: '\' is a separator and names match without case,
        // as on Windows. Null when there is no such file.
        private static string Resolve(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            if (Path.DirectorySeparatorChar == '/')
            {
                path = path.Replace('\\', '/');
            }
            path = Path.GetFullPath(path);
            if (File.Exists(path) || Path.DirectorySeparatorChar != '/')
            {
                return File.Exists(path) ? path : null;
            }
            string current = "/";
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = null;
                if (Directory.Exists(current))
                {
                    foreach (string entry in Directory.GetFileSystemEntries(current))
                    {
                        if (string.Equals(Path.GetFileName(entry), name, StringComparison.OrdinalIgnoreCase))
                        {
                            next = entry;
                            break;
                        }
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return File.Exists(current) ? current : null;
        }

        public override void Close()
        {
            if (Inner == null)
            {
                return;
            }
            foreach (OleDbDataReader reader in Readers.ToArray())
            {
                reader.Close();
            }
            if (Pending != null)
            {
                // Closing rolls back what the transaction wrote; the transaction is over.
                Pending.Abandon();
            }
            Inner.Dispose();
            Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public new OleDbTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (Inner == null)
            {
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            }
            if (Pending != null)
            {
                throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
            }
            if (isolationLevel == IsolationLevel.Unspecified)
            {
                isolationLevel = IsolationLevel.ReadCommitted;
            }
            Pending = new OleDbTransaction(this, isolationLevel);
            WriteBegun = false;
            return Pending;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return BeginTransaction(isolationLevel);
        }

        public new OleDbCommand CreateCommand()
        {
            return new OleDbCommand(null, this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        public override DataTable GetSchema(string collectionName)
        {
            return GetSchema(collectionName, null);
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            if (!string.Equals(collectionName, "Tables", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The requested collection (" + collectionName + ") is not defined.");
            }
            return Tables(restrictionValues);
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            if (schema != OleDbSchemaGuid.Tables)
            {
                throw new ArgumentException("The schema " + schema + " is not supported.");
            }
            return Tables(restrictions);
        }

        // Rows as Jet gives them: TABLE_NAME at 2, TABLE_TYPE ("TABLE" or "VIEW") at 3.
        // Restrictions: catalog, schema, name, type.
        private DataTable Tables(object[] restrictions)
        {
            if (Inner == null)
            {
                throw new InvalidOperationException("GetSchema requires an open and available Connection. The connection's current state is closed.");
            }
            DataTable table = new DataTable("Tables");
            table.Locale = CultureInfo.InvariantCulture;
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
            {
                table.Columns.Add(column, typeof(string));
            }
            table.Columns.Add("TABLE_GUID", typeof(Guid));
            table.Columns.Add("DESCRIPTION", typeof(string));
            table.Columns.Add("TABLE_PROPID", typeof(long));
            table.Columns.Add("DATE_CREATED", typeof(DateTime));
            table.Columns.Add("DATE_MODIFIED", typeof(DateTime));
            string sql = "SELECT name, type FROM sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name";
            using (SqliteCommand command = new SqliteCommand(sql, Inner))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    string name = reader.GetString(0);
                    string type = reader.GetString(1) == "view" ? "VIEW" : "TABLE";
                    if (Matches(restrictions, 2, name) && Matches(restrictions, 3, type))
                    {
                        table.Rows.Add(DBNull.Value, DBNull.Value, name, type);
                    }
                }
            }
            return table;
        }

        private static bool Matches(object[] restrictions, int index, string value)
        {
            if (restrictions == null || restrictions.Length <= index || restrictions[index] == null || restrictions[index] is DBNull)
            {
                return true;
            }
            return string.Equals(Convert.ToString(restrictions[index]), value, StringComparison.OrdinalIgnoreCase);
        }

        // A statement that writes takes the write lock for the pending transaction first. A change
        // of schema before the transaction's first write is done at once, outside it (a rollback
        // keeps it), so that adding a missing column does not hold the file's write lock until the
        // transaction ends: Jet locks pages, so its other connections could still write.
        internal void BeforeStatement(string sql)
        {
            if (Pending != null && !WriteBegun && JetSql.IsWrite(sql) && !JetSql.IsSchemaChange(sql))
            {
                Run(Inner, "BEGIN IMMEDIATE");
                WriteBegun = true;
            }
        }

        internal static void Run(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.CommandTimeout = LockWaitSeconds;
                command.ExecuteNonQuery();
            }
        }
    }

    public sealed class OleDbTransaction : DbTransaction
    {
        private OleDbConnection connection;
        private readonly IsolationLevel isolationLevel;

        internal OleDbTransaction(OleDbConnection connection, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.isolationLevel = isolationLevel;
        }

        // Null once the transaction has been committed, rolled back or disposed.
        public new OleDbConnection Connection => connection;
        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => isolationLevel;

        public override void Commit()
        {
            End("COMMIT");
        }

        public override void Rollback()
        {
            End("ROLLBACK");
        }

        private void End(string sql)
        {
            if (connection == null)
            {
                throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");
            }
            if (connection.WriteBegun)
            {
                try
                {
                    OleDbConnection.Run(connection.Inner, sql);
                }
                catch (SqliteException e)
                {
                    throw new OleDbException(e.Message, e);
                }
            }
            Abandon();
        }

        internal void Abandon()
        {
            if (connection != null && connection.Pending == this)
            {
                connection.Pending = null;
                connection.WriteBegun = false;
            }
            connection = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && connection != null)
            {
                try
                {
                    Rollback();
                }
                catch (Exception)
                {
                    Abandon();
                }
            }
            base.Dispose(disposing);
        }
    }

    public sealed class OleDbParameter : DbParameter
    {
        public OleDbParameter()
        {
        }

        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public override DbType DbType { get; set; } = DbType.Object;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.Object;
        }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        private readonly List<OleDbParameter> items = new List<OleDbParameter>();

        public OleDbParameter AddWithValue(string parameterName, object value)
        {
            return Add(new OleDbParameter(parameterName, value));
        }

        public OleDbParameter Add(OleDbParameter value)
        {
            items.Add(value);
            return value;
        }

        public new OleDbParameter this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        public new OleDbParameter this[string parameterName]
        {
            get { return (OleDbParameter)GetParameter(parameterName); }
            set { SetParameter(parameterName, value); }
        }

        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;
        public override int Add(object value) { items.Add((OleDbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) { Add(value); } }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value as OleDbParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf(value as OleDbParameter);
        public override int IndexOf(string parameterName) => items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => items.Insert(index, (OleDbParameter)value);
        public override void Remove(object value) => items.Remove(value as OleDbParameter);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(Find(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[Find(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = (OleDbParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[Find(parameterName)] = (OleDbParameter)value;

        private int Find(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0)
            {
                throw new IndexOutOfRangeException("An OleDbParameter with ParameterName '" + parameterName + "' is not contained by this OleDbParameterCollection.");
            }
            return index;
        }
    }

    public sealed class OleDbCommand : DbCommand
    {
        private string commandText = "";
        private OleDbConnection connection;
        private OleDbTransaction transaction;
        private readonly OleDbParameterCollection parameters = new OleDbParameterCollection();

        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            this.connection = connection;
        }

        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction)
        {
            CommandText = cmdText;
            this.connection = connection;
            this.transaction = transaction;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? ""; }
        }

        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; } = true;
        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

        public new OleDbConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public new OleDbTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; }
        }

        public new OleDbParameterCollection Parameters => parameters;

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (OleDbConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set { transaction = (OleDbTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbParameter CreateDbParameter()
        {
            return new OleDbParameter();
        }

        public override void Cancel()
        {
            // Nothing runs in the background; SQLite's interrupt would stop the connection's other
            // statements.
        }

        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            int count = 0;
            foreach (SqliteCommand command in Build("ExecuteNonQuery"))
            {
                using (command)
                {
                    count += Run(command, () => command.ExecuteNonQuery());
                }
            }
            return count;
        }

        public override object ExecuteScalar()
        {
            using (OleDbDataReader reader = ExecuteReader())
            {
                return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
            }
        }

        public new OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            List<SqliteCommand> commands = Build("ExecuteReader");
            if (commands.Count == 0)
            {
                commands.Add(new SqliteCommand("SELECT NULL WHERE 0", connection.Inner));
            }
            for (int i = 0; i < commands.Count - 1; i++)
            {
                using (commands[i])
                {
                    Run(commands[i], () => commands[i].ExecuteNonQuery());
                }
            }
            bool schemaOnly = (behavior & CommandBehavior.SchemaOnly) != 0;
            using (SqliteCommand last = commands[commands.Count - 1])
            {
                OleDbDataReader reader = Run(last, () =>
                {
                    using (SqliteDataReader inner = last.ExecuteReader(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default))
                    {
                        return new OleDbDataReader(connection, inner, schemaOnly, (behavior & CommandBehavior.CloseConnection) != 0);
                    }
                });
                connection.Readers.Add(reader);
                return reader;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader(behavior);
        }

        // Checks the connection and transaction as OleDb does, then makes the SQLite commands.
        private List<SqliteCommand> Build(string method)
        {
            if (connection == null)
            {
                throw new InvalidOperationException(method + ": Connection property has not been initialized.");
            }
            if (connection.Inner == null)
            {
                throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is closed.");
            }
            OleDbTransaction pending = connection.Pending;
            if (pending != null && transaction == null)
            {
                throw new InvalidOperationException(method + " requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized.");
            }
            if (transaction != null && transaction != pending && (pending != null || transaction.Connection != null))
            {
                throw new InvalidOperationException("The transaction is either not associated with the current connection or has been completed.");
            }
            int markers;
            List<string> statements = JetSql.Translate(commandText, out markers);
            if (markers > parameters.Count)
            {
                throw new OleDbException("No value given for one or more required parameters.");
            }
            List<SqliteCommand> commands = new List<SqliteCommand>();
            foreach (string sql in statements)
            {
                SqliteCommand command = new SqliteCommand(sql, connection.Inner);
                command.CommandTimeout = OleDbConnection.LockWaitSeconds;
                for (int i = 0; i < markers; i++)
                {
                    object value = parameters[i].Value;
                    command.Parameters.Add(new SqliteParameter("@p" + i, value ?? DBNull.Value));
                }
                commands.Add(command);
            }
            return commands;
        }

        private T Run<T>(SqliteCommand command, Func<T> action)
        {
            try
            {
                connection.BeforeStatement(command.CommandText);
                return action();
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }
    }

    // Reads the whole result when it is made, so that no SQLite statement stays open behind it:
    // an open statement would keep a read snapshot that stops its connection from writing once
    // another connection has committed.
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly OleDbConnection connection;
        private readonly bool closeConnection;
        private readonly string[] names;
        private readonly string[] declared;
        private readonly Type[] types;
        private readonly List<object[]> rows = new List<object[]>();
        private int position = -1;
        private bool closed;

        internal OleDbDataReader(OleDbConnection connection, SqliteDataReader inner, bool schemaOnly, bool closeConnection)
        {
            this.connection = connection;
            this.closeConnection = closeConnection;
            int count = inner.FieldCount;
            names = new string[count];
            declared = new string[count];
            types = new Type[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = inner.GetName(i);
                declared[i] = inner.GetDataTypeName(i) ?? "";
                types[i] = TypeOf(declared[i]) ?? Normal(inner.GetFieldType(i));
            }
            while (!schemaOnly && inner.Read())
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                {
                    object value;
                    try
                    {
                        value = inner.GetValue(i);
                    }
                    catch (FormatException)
                    {
                        value = inner.GetString(i);
                    }
                    row[i] = Cast(value, types[i]);
                }
                rows.Add(row);
            }
        }

        // The .NET type Jet would give a column declared with this type name (first match wins).
        private static readonly Tuple<string, Type>[] JetTypes =
        {
            Tuple.Create("CHAR TEXT MEMO CLOB STRING NOTE", typeof(string)),
            Tuple.Create("BLOB BINARY IMAGE OLE", typeof(byte[])),
            Tuple.Create("BIGINT", typeof(long)),
            Tuple.Create("INT COUNTER AUTOINCREMENT LONG SHORT BYTE", typeof(int)),
            Tuple.Create("YESNO BIT BOOL LOGICAL", typeof(bool)),
            Tuple.Create("DATE TIME", typeof(DateTime)),
            Tuple.Create("CURRENCY MONEY DECIMAL NUMERIC", typeof(decimal)),
            Tuple.Create("REAL FLOA DOUB SINGLE", typeof(double)),
        };

        private static Type TypeOf(string declared)
        {
            string type = declared.ToUpperInvariant();
            foreach (Tuple<string, Type> jet in JetTypes)
            {
                foreach (string word in jet.Item1.Split(' '))
                {
                    if (type.Contains(word))
                    {
                        return jet.Item2;
                    }
                }
            }
            return null;
        }

        private static Type Normal(Type type)
        {
            return type == typeof(long) || type == null ? typeof(int) : type;
        }

        // The value in the column's type when it converts, else as stored.
        private static object Cast(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (type == typeof(object))
            {
                type = value is long ? typeof(int) : value.GetType();
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            try
            {
                if (type == typeof(DateTime) && value is string)
                {
                    return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                }
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return value;
            }
        }

        private void Check(string method)
        {
            if (closed)
            {
                throw new InvalidOperationException("Invalid attempt to call " + method + " when reader is closed.");
            }
        }

        public override bool HasRows
        {
            get
            {
                Check("HasRows");
                return rows.Count > 0;
            }
        }

        public override bool IsClosed => closed;
        public override int Depth => 0;
        public override int FieldCount => names.Length;
        public override int RecordsAffected => -1;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read()
        {
            Check("Read");
            position = Math.Min(position + 1, rows.Count);
            return position < rows.Count;
        }

        public override bool NextResult()
        {
            Check("NextResult");
            return false;
        }

        public override string GetName(int ordinal) => names[ordinal];
        public override string GetDataTypeName(int ordinal) => declared[ordinal];
        public override Type GetFieldType(int ordinal) => types[ordinal];

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] == name)
                {
                    return i;
                }
            }
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal)
        {
            Check("GetValue");
            if (position < 0 || position >= rows.Count)
            {
                throw new InvalidOperationException("No data exists for the row/column.");
            }
            return rows[position][ordinal];
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => new Guid(Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeConnection);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            byte[] data = GetValue(ordinal) as byte[] ?? new byte[0];
            return Copy(data, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return Copy(GetString(ordinal).ToCharArray(), dataOffset, buffer, bufferOffset, length);
        }

        private static long Copy<T>(T[] data, long dataOffset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
            {
                return data.Length;
            }
            int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, count);
            return count;
        }

        // ColumnName is column 0, as the plug-in reads it.
        public override DataTable GetSchemaTable()
        {
            Check("GetSchemaTable");
            DataTable table = new DataTable("SchemaTable");
            table.Locale = CultureInfo.InvariantCulture;
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("ColumnOrdinal", typeof(int));
            table.Columns.Add("ColumnSize", typeof(int));
            table.Columns.Add("NumericPrecision", typeof(short));
            table.Columns.Add("NumericScale", typeof(short));
            table.Columns.Add("DataType", typeof(Type));
            table.Columns.Add("ProviderType", typeof(int));
            table.Columns.Add("IsLong", typeof(bool));
            table.Columns.Add("AllowDBNull", typeof(bool));
            table.Columns.Add("IsReadOnly", typeof(bool));
            table.Columns.Add("IsRowVersion", typeof(bool));
            table.Columns.Add("IsUnique", typeof(bool));
            table.Columns.Add("IsKey", typeof(bool));
            table.Columns.Add("IsAutoIncrement", typeof(bool));
            table.Columns.Add("BaseSchemaName", typeof(string));
            table.Columns.Add("BaseCatalogName", typeof(string));
            table.Columns.Add("BaseTableName", typeof(string));
            table.Columns.Add("BaseColumnName", typeof(string));
            for (int i = 0; i < names.Length; i++)
            {
                string type = declared[i].ToUpperInvariant();
                bool isLong = type.Contains("MEMO") || type.Contains("LONGTEXT") || type.Contains("NOTE") || type.Contains("BLOB") || type.Contains("OLE");
                System.Text.RegularExpressions.Match size = System.Text.RegularExpressions.Regex.Match(type, @"\(\s*(\d+)");
                int columnSize = size.Success ? int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) : types[i] == typeof(string) && !isLong ? 255 : isLong ? 536870910 : 8;
                table.Rows.Add(names[i], i, columnSize, DBNull.Value, DBNull.Value, types[i], DBNull.Value, isLong, true, false, false, false, false, false, DBNull.Value, DBNull.Value, DBNull.Value, names[i]);
            }
            return table;
        }

        public override void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            connection.Readers.Remove(this);
            if (closeConnection)
            {
                connection.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }
    }
}
