// Stands in for SqlClient's SqlCommand: the T-SQL text is rewritten for SQLite (see TSql) and run on the
// connection's SQLite file, with the parameters given by Parameters.AddWithValue.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        private readonly string commandText;
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            commandText = cmdText;
            this.connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection)
        {
            this.transaction = transaction;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader()
        {
            SqliteCommand command = Prepare("ExecuteReader");
            try
            {
                return new SqlDataReader(command.ExecuteReader(), command);
            }
            catch (Exception e)
            {
                command.Dispose();
                throw new SqlException(e.Message, e);
            }
        }

        public object ExecuteScalar()
        {
            using (SqlDataReader reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = Prepare("ExecuteNonQuery"))
            {
                try
                {
                    return command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    throw new SqlException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Unlike SqlClient, whose async calls do their I/O without blocking, Run does the work on
        /// the calling thread before the task is returned, and a failure comes back as a faulted
        /// task instead of being thrown.
        /// </summary>
        public Task<SqlDataReader> ExecuteReaderAsync()
        {
            return Run(ExecuteReader);
        }

        public Task<object> ExecuteScalarAsync()
        {
            return Run(ExecuteScalar);
        }

        public Task<int> ExecuteNonQueryAsync()
        {
            return Run(ExecuteNonQuery);
        }

        public void Dispose()
        {
        }

        internal static Task<T> Run<T>(Func<T> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }

        private SqliteCommand Prepare(string method)
        {
            if (connection?.Inner == null)
            {
                throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is closed.");
            }
            SqliteCommand command = connection.Inner.CreateCommand();
            // This stub does not check that a command on a connection with a pending transaction
            // was given that transaction, whereas SqlClient throws InvalidOperationException in
            // that case.
            command.Transaction = transaction?.Inner;
            command.CommandText = TSql.ToSqlite(commandText);
            foreach (KeyValuePair<string, object> parameter in Parameters.Items)
            {
                if (parameter.Value == null)
                {
                    command.Dispose();
                    throw new SqlException("The parameterized query expects the parameter '" + parameter.Key + "', which was not supplied.", null);
                }
                command.Parameters.AddWithValue(parameter.Key, TSql.ToSqliteValue(parameter.Value));
            }
            return command;
        }
    }

    public sealed class SqlParameterCollection
    {
        internal List<KeyValuePair<string, object>> Items { get; } = new List<KeyValuePair<string, object>>();

        public void AddWithValue(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value));
        }
    }
}
