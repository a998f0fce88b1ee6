// Stands in for SqlClient's SqlException: every failure of the SQLite stand-in surfaces as one, with the
// underlying message.
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlException : DbException
    {
        internal SqlException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
