// Stands in for SqlClient's SqlDataReader: reads the SQLite rows and gives each value the .NET type that
// SQL Server would give for the column's declared T-SQL type (INT as int, DECIMAL as decimal, FLOAT as
// double, DATE and DATETIME as DateTime, text as string, NULL as DBNull.Value).
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;
        private readonly SqliteCommand command;

        internal SqlDataReader(SqliteDataReader reader, SqliteCommand command)
        {
            this.reader = reader;
            this.command = command;
        }

        public bool HasRows => reader.HasRows;

        public int FieldCount => reader.FieldCount;

        public object this[string name]
        {
            get
            {
                int ordinal;
                try
                {
                    ordinal = reader.GetOrdinal(name);
                }
                catch (ArgumentException)
                {
                    throw new IndexOutOfRangeException(name);
                }
                return GetValue(ordinal);
            }
        }

        public bool Read()
        {
            try
            {
                return reader.Read();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        /// <summary>
        /// This stub runs Read synchronously on the calling thread, unlike SqlClient's asynchronous
        /// read.
        /// </summary>
        public Task<bool> ReadAsync()
        {
            return SqlCommand.Run(Read);
        }

        public string GetName(int ordinal)
        {
            return reader.GetName(ordinal);
        }

        public object GetValue(int ordinal)
        {
            object value = reader.GetValue(ordinal);
            if (value is DBNull)
            {
                return value;
            }
            string type = reader.GetDataTypeName(ordinal).ToUpperInvariant();
            CultureInfo invariant = CultureInfo.InvariantCulture;
            // Only declared types starting with INT become int. BIGINT stays long, as in
            // SqlClient, but SMALLINT, TINYINT and BIT also come back as long, where SqlClient
            // gives short, byte and bool.
            if (type.StartsWith("INT") && value is long number && number >= int.MinValue && number <= int.MaxValue)
            {
                return (int)number;
            }
            if ((type.StartsWith("DECIMAL") || type.StartsWith("NUMERIC")) && (value is long || value is double))
            {
                return Convert.ToDecimal(value, invariant);
            }
            if ((type.StartsWith("FLOAT") || type.StartsWith("REAL")) && (value is long || value is double))
            {
                return Convert.ToDouble(value, invariant);
            }
            if (type.StartsWith("DATE"))
            {
                return value is string text && DateTime.TryParse(text, invariant, DateTimeStyles.None, out DateTime date) ? date : value;
            }
            if (type.Contains("CHAR") || type.Contains("TEXT"))
            {
                return Convert.ToString(value, invariant);
            }
            return value;
        }

        public void Close()
        {
            reader.Dispose();
            command.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
