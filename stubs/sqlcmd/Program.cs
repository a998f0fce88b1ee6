// Stands in for SQL Server's command-line tool sqlcmd, going through the SqlClient stand-in (so the same
// STANDIN_DATA folder applies):
//   sqlcmd -d DATABASE -i FILE    runs a script; lines that hold only GO end a batch
//   sqlcmd -d DATABASE -Q "SQL"   runs one statement; a SELECT prints a line of column names, then its
//                                 rows, values tab-separated (NULL for NULL); anything else prints
//                                 "(n rows affected)"
// -S SERVER, -U USER and -P PASSWORD are accepted and ignored. On an error it prints the message to
// standard error and exits with 1.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace SqlCmd
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string database = null;
            string file = null;
            string query = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-d":
                        database = value;
                        break;
                    case "-i":
                        file = value;
                        break;
                    case "-Q":
                        query = value;
                        break;
                    case "-S":
                    case "-U":
                    case "-P":
                        break;
                    default:
                        value = null;
                        break;
                }
                if (value == null)
                {
                    return Usage();
                }
            }
            if (database == null || (file == null) == (query == null))
            {
                return Usage();
            }

            try
            {
                using (var connection = new SqlConnection(new SqlConnectionStringBuilder("") { InitialCatalog = database }.ConnectionString))
                {
                    connection.Open();
                    if (file != null)
                    {
                        // Only a line that holds nothing but GO splits batches here, so a GO
                        // followed by a repeat count, which sqlcmd accepts, stays inside the batch
                        // text. The first failing batch also ends the run, where sqlcmd by default
                        // reports the error and goes on with the next batch.
                        foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        {
                            if (batch.Trim() != "")
                            {
                                using (var command = new SqlCommand(batch, connection))
                                {
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    else if (Regex.IsMatch(query, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
                    {
                        // Only a query whose text begins with SELECT prints rows; one that starts
                        // with WITH or a comment goes to ExecuteNonQuery and prints a row count,
                        // whereas sqlcmd prints every result set.
                        PrintRows(connection, query);
                    }
                    else
                    {
                        using (var command = new SqlCommand(query, connection))
                        {
                            Console.WriteLine("(" + command.ExecuteNonQuery() + " rows affected)");
                        }
                    }
                }
                return 0;
            }
            catch (Exception e) when (e is SqlException || e is IOException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void PrintRows(SqlConnection connection, string query)
        {
            using (var command = new SqlCommand(query, connection))
            using (SqlDataReader reader = command.ExecuteReader())
            {
                var fields = new string[reader.FieldCount];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = reader.GetName(i);
                }
                Console.WriteLine(string.Join("\t", fields));
                while (reader.Read())
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        fields[i] = Format(reader.GetValue(i));
                    }
                    Console.WriteLine(string.Join("\t", fields));
                }
            }
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case DBNull:
                    return "NULL";
                case DateTime date:
                    return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: sqlcmd -d DATABASE (-i FILE | -Q \"SQL\") [-S SERVER] [-U USER] [-P PASSWORD]");
            return 1;
        }
    }
}
