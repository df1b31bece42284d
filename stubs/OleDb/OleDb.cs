// A stand-in for System.Data.OleDb that hands on to SQLite, for running the plug-in off Windows.
// Mono does not implement OleDb and the Access engine is not available there, so off Windows the
// plug-in is compiled with these types (they win over System.Data's) and a data source file
// (.mdb, .accdb, ...) is an SQLite file. Only the members the plug-in uses exist; they behave as
// Jet does where the plug-in relies on it (Int32 integers, @@IDENTITY, schema rows, a transaction
// whose Connection is null once it has ended, several connections writing to one file, an error
// for a missing file).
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
    using System.Collections.Generic;
    using System.Data.Common;
    using Mono.Data.Sqlite;

    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal const int LockWaitSeconds = 3;
        internal SqliteConnection Inner;
        internal OleDbTransaction Pending;
        internal bool WriteBegun;

        public string ConnectionString { get; set; }
        public string Provider => Part("Provider");
        public string DataSource => Part("Data Source");
        public string Database => "";

        private string Part(string key)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = ConnectionString;
            object value;
            return builder.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        // '\' is a path separator, as on Windows. A missing file fails (FailIfMissing).
        public void Open()
        {
            // Mono.Data.Sqlite sets the journal mode at each open (DELETE unless told), which
            // would fail while other connections have the file open.
            Inner = new SqliteConnection("Data Source=" + DataSource.Replace('\\', '/') + ";Journal Mode=WAL;FailIfMissing=True;Default Timeout=" + LockWaitSeconds);
            Inner.Open();
            Run("PRAGMA busy_timeout = " + (LockWaitSeconds * 1000));
        }

        public void Close()
        {
            if (Inner == null)
            {
                return;
            }
            if (Pending != null)
            {
                // Closing rolls back what the transaction wrote; the transaction is over.
                Pending.Abandon();
            }
            Inner.Dispose();
            Inner = null;
        }

        public void Dispose()
        {
            Close();
        }

        public OleDbTransaction BeginTransaction()
        {
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            Pending = new OleDbTransaction(this);
            WriteBegun = false;
            return Pending;
        }

        public DataTable GetSchema(string collectionName)
        {
            return Tables();
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            return Tables();
        }

        // "Tables", the one collection the plug-in asks for, with its rows as Jet gives them:
        // TABLE_NAME at 2, TABLE_TYPE at 3. Only tables are listed, the rows the plug-in keeps.
        private DataTable Tables()
        {
            string sql = "SELECT NULL AS TABLE_CATALOG, NULL AS TABLE_SCHEMA, name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!' ORDER BY name";
            return new OleDbCommand(sql, this).Query(CommandBehavior.Default);
        }

        // A statement that writes takes the write lock for the pending transaction first. A change
        // of schema before the transaction's first write is done at once, outside it (a rollback
        // keeps it), so that adding a missing column does not hold the file's write lock until the
        // transaction ends: Jet locks pages, so its other connections could still write.
        internal void BeforeStatement(string sql)
        {
            if (Pending != null && !WriteBegun && JetSql.TakesWriteLock(sql))
            {
                Run("BEGIN IMMEDIATE");
                WriteBegun = true;
            }
        }

        internal void Run(string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, Inner))
            {
                command.ExecuteNonQuery();
            }
        }
    }

    public sealed class OleDbTransaction : IDisposable
    {
        internal OleDbTransaction(OleDbConnection connection)
        {
            Connection = connection;
        }

        // Null once the transaction has been committed, rolled back or disposed, or its connection
        // closed.
        public OleDbConnection Connection { get; private set; }

        public void Commit()
        {
            End("COMMIT");
        }

        public void Rollback()
        {
            End("ROLLBACK");
        }

        private void End(string sql)
        {
            if (Connection.WriteBegun)
            {
                Connection.Run(sql);
            }
            Abandon();
        }

        internal void Abandon()
        {
            Connection.Pending = null;
            Connection.WriteBegun = false;
            Connection = null;
        }

        public void Dispose()
        {
            if (Connection != null)
            {
                Rollback();
            }
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<object> Values = new List<object>();

        // Bound by position to the ? markers, as Jet does.
        public void AddWithValue(string parameterName, object value)
        {
            Values.Add(value);
        }

        public void Clear()
        {
            Values.Clear();
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection connection;

        public OleDbCommand()
        {
        }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            this.connection = connection;
        }

        // The statement runs in the connection's pending transaction.
        public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction)
            : this(cmdText, connection)
        {
        }

        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        // Nothing runs in the background.
        public void Cancel()
        {
        }

        public void Dispose()
        {
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Build())
            {
                return command.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar()
        {
            DataTable result = Query(CommandBehavior.Default);
            return result.Rows.Count > 0 ? result.Rows[0][0] : null;
        }

        public OleDbDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        public OleDbDataReader ExecuteReader(CommandBehavior behavior)
        {
            return new OleDbDataReader(Query(behavior));
        }

        // The whole result, with integers as Int32 as Jet gives them (SQLite gives Int64).
        internal DataTable Query(CommandBehavior behavior)
        {
            using (SqliteCommand command = Build())
            using (SqliteDataReader reader = command.ExecuteReader(behavior))
            {
                DataTable result = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    result.Columns.Add(reader.GetName(i), typeof(object));
                }
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    result.Rows.Add(Array.ConvertAll(values, value => value is long ? Convert.ToInt32(value) : value));
                }
                return result;
            }
        }

        private SqliteCommand Build()
        {
            string sql = JetSql.Translate(CommandText);
            connection.BeforeStatement(sql);
            SqliteCommand command = new SqliteCommand(sql, connection.Inner);
            foreach (object value in Parameters.Values)
            {
                command.Parameters.Add(new SqliteParameter { Value = value });
            }
            return command;
        }
    }

    // Holds the whole result, read when it is made, so that no SQLite statement stays open behind
    // it: an open statement would keep a read snapshot that stops its connection from writing once
    // another connection has committed. Names match without case, as in Jet.
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly DataTableReader rows;

        internal OleDbDataReader(DataTable result)
        {
            rows = result.CreateDataReader();
        }

        public override int Depth => rows.Depth;
        public override int FieldCount => rows.FieldCount;
        public override bool HasRows => rows.HasRows;
        public override bool IsClosed => rows.IsClosed;
        public override int RecordsAffected => rows.RecordsAffected;
        public override object this[int ordinal] => rows[ordinal];
        public override object this[string name] => rows[name];
        public override void Close() => rows.Close();
        public override DataTable GetSchemaTable() => rows.GetSchemaTable();
        public override bool NextResult() => rows.NextResult();
        public override bool Read() => rows.Read();
        public override bool GetBoolean(int ordinal) => rows.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => rows.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => rows.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => rows.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => rows.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => rows.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => rows.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => rows.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => rows.GetDouble(ordinal);
        public override Collections.IEnumerator GetEnumerator() => rows.GetEnumerator();
        public override Type GetFieldType(int ordinal) => rows.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => rows.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => rows.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => rows.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => rows.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => rows.GetInt64(ordinal);
        public override string GetName(int ordinal) => rows.GetName(ordinal);
        public override int GetOrdinal(string name) => rows.GetOrdinal(name);
        public override string GetString(int ordinal) => rows.GetString(ordinal);
        public override object GetValue(int ordinal) => rows.GetValue(ordinal);
        public override int GetValues(object[] values) => rows.GetValues(values);
        public override bool IsDBNull(int ordinal) => rows.IsDBNull(ordinal);
    }
}
