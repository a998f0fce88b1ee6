// Stands in for SqlClient's SqlConnection. Every database that a connection string names (Database= or
// Initial Catalog=) is the SQLite file <name>.db in the folder named by the environment variable
// STANDIN_DATA, else ./data; server, user, password and encryption settings are read and ignored.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal const string Collation = "SQL_Latin1_General_CP1_CI_AS";

        private readonly string connectionString;

        public SqlConnection(string connectionString)
        {
            this.connectionString = connectionString;
        }

        internal SqliteConnection Inner { get; private set; }

        public void Open()
        {
            if (Inner != null)
            {
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            }
            string database = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
            if (database == "")
            {
                throw new SqlException("The connection string names no database (Database= or Initial Catalog=).", null);
            }
            string folder = Environment.GetEnvironmentVariable("STANDIN_DATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = "data";
            }
            Directory.CreateDirectory(folder);

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(folder, database + ".db"),
                Pooling = false
            };
            var inner = new SqliteConnection(builder.ConnectionString);
            try
            {
                inner.Open();
                // Write-ahead logging: an open reader does not block another connection's update, as
                // under SQL Server's row locks.
                using (SqliteCommand wal = inner.CreateCommand())
                {
                    wal.CommandText = "PRAGMA journal_mode=WAL";
                    wal.ExecuteNonQuery();
                }
                // SQL Server's default collation compares text without regard to case (and to trailing
                // spaces). TSql gives every text column this collation; BINARY, SQLite's own default,
                // is replaced too, for text that is not a column's.
                inner.CreateCollation(Collation, CompareText);
                inner.CreateCollation("BINARY", CompareText);
                inner.CreateFunction<object, int>("ISNUMERIC", IsNumeric, true);
            }
            catch (SqliteException e)
            {
                inner.Dispose();
                throw new SqlException(e.Message, e);
            }
            Inner = inner;
        }

        public Task OpenAsync()
        {
            try
            {
                Open();
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        public SqlTransaction BeginTransaction()
        {
            if (Inner == null)
            {
                throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            }
            return new SqlTransaction(Inner.BeginTransaction());
        }

        public void Dispose()
        {
            Inner?.Dispose();
            Inner = null;
        }

        private static int CompareText(string a, string b)
        {
            return string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        }

        private static int IsNumeric(object value)
        {
            if (value is long || value is double)
            {
                return 1;
            }
            if (value is string text)
            {
                bool number = double.TryParse(text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _);
                return number ? 1 : 0;
            }
            return 0;
        }
    }
}
