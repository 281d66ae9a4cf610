/*
 * Wraps one SQLite file named by an IUrl. Its connection is opened by Connect or ConnectIfNeeded
 * and closed by Disconnect, Close or Dispose. Commands, parameters and identity reads all go
 * through the open connection held in mConnection, so they need a connect call first.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using Mono.Data.Sqlite;
using TELTATRO.CoreKit;

namespace TELTATRO.SQLiteKit
{
    /// <summary>
    /// A SQLite database file, opened through Mono.Data.Sqlite.
    /// </summary>
    public class SQLiteDatabaseWrapper : IDisposable
    {
        /// <summary>
        /// Null whenever disconnected; protected so that subclasses use the same connection.
        /// </summary>
        protected SqliteConnection mConnection;
        private IUrl mSourceUrl;

        public SQLiteDatabaseWrapper(IUrl db)
        {
            mSourceUrl = db;
        }

        public IUrl SourceUrl => mSourceUrl;

        public SqliteConnection Connection => mConnection;

        public ExecContext ExecContext { get; set; } = new ExecContext();

        public void Connect()
        {
            // The url is turned into a full file system path for the connection string.
            mConnection = new SqliteConnection("Data Source=" + mSourceUrl.ToFileSystemPath());
            mConnection.Open();
        }

        public void Disconnect()
        {
            // Calling this again, or before any Connect, does nothing.
            if (mConnection == null)
                return;

            mConnection.Dispose();
            mConnection = null;
        }

        /// <summary>
        /// True when this call connected, so the caller knows to disconnect.
        /// </summary>
        public bool ConnectIfNeeded()
        {
            // An already open connection is left to whoever opened it; the typical pattern is to
            // call Disconnect afterwards only when this returned true.
            if (mConnection != null)
                return false;

            Connect();
            return true;
        }

        /// <summary>
        /// Virtual so that subclasses can add cleanup; Dispose goes through it.
        /// </summary>
        public virtual void Close()
        {
            Disconnect();
        }

        public void Dispose()
        {
            Close();
        }

        public DbCommand CreateCommand()
        {
            return mConnection.CreateCommand();
        }

        public DbCommand CreateCommand(string sql)
        {
            // Uses the wrapper's own connection; the overload below takes any connection.
            return CreateCommand(sql, mConnection);
        }

        public DbCommand CreateCommand(string sql, DbConnection connection)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            return cmd;
        }

        public DbParameter AddWithValue(DbCommand cmd, string name, object value)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
            return parameter;
        }

        public DbParameter AddWithValue(DbCommand cmd, string name, object value, SqlDbType type)
        {
            // Setting DbType after Value keeps the given type instead of one inferred from the
            // value; SqlDbType.NVarChar, for instance, becomes DbType.String.
            DbParameter parameter = AddWithValue(cmd, name, value);
            // SqlParameter knows the DbType that stands for each SqlDbType.
            parameter.DbType = new SqlParameter { SqlDbType = type }.DbType;
            return parameter;
        }

        public int GetLastIdentity()
        {
            // last_insert_rowid is per connection, so this must run on the connection that made
            // the insert; Convert.ToInt32 throws OverflowException for a row id above
            // int.MaxValue.
            using (DbCommand cmd = CreateCommand("SELECT last_insert_rowid()"))
                return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// One past the column's highest value, or first when the table is empty.
        /// </summary>
        public int GetNextIdentity(string table, string column, int first)
        {
            // Table and column names are placed in the text in brackets, because identifiers
            // cannot be passed as parameters.
            using (DbCommand cmd = CreateCommand("SELECT MAX([" + column + "]) FROM [" + table + "]"))
            {
                object max = cmd.ExecuteScalar();
                // MAX over an empty table returns NULL, which arrives as DBNull: with first = 1,
                // an empty table gives 1, while a highest value of 41 gives 42.
                return max == null || max is DBNull ? first : Convert.ToInt32(max) + 1;
            }
        }

        public bool IsFatalException(Exception ex)
        {
            // Only these three exception types count as fatal; any other exception does not.
            return ex is OutOfMemoryException || ex is ThreadAbortException || ex is AccessViolationException;
        }
    }
}
