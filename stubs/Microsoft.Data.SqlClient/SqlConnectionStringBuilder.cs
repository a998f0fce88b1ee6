// Stands in for SqlClient's SqlConnectionStringBuilder: reads a connection string and sets the database
// (Initial Catalog, also written Database).
using System.Data.Common;

namespace Microsoft.Data.SqlClient
{
    public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string InitialCatalog
        {
            get
            {
                if (TryGetValue("Initial Catalog", out object value) || TryGetValue("Database", out value))
                {
                    return value.ToString();
                }
                return "";
            }
            set
            {
                Remove("Database");
                this["Initial Catalog"] = value;
            }
        }
    }
}
