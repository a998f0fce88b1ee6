// Stands in for SqlClient's SqlTransaction: a transaction on the connection's SQLite file. Commit keeps
// its changes; Dispose without Commit rolls them back.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlTransaction : IDisposable
    {
        internal SqlTransaction(SqliteTransaction inner)
        {
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }

        public void Commit()
        {
            try
            {
                Inner.Commit();
            }
            catch (SqliteException e)
            {
                throw new SqlException(e.Message, e);
            }
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }
}
