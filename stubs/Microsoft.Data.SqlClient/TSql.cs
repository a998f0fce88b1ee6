// Part of the SQL Server stand-in: rewrites the T-SQL that the app and the db/*.sql scripts send into
// SQLite's dialect, and gives parameter values the form in which they compare as SQL Server compares them.
// Rewritten: SELECT TOP n (also in a sub-query) becomes LIMIT n at the end of that SELECT; + next to a
// string literal joins strings (||); in CREATE and ALTER TABLE, INT IDENTITY(1,1) [PRIMARY KEY] becomes
// INTEGER PRIMARY KEY AUTOINCREMENT, and each text column (CHAR, VARCHAR, NCHAR, NVARCHAR, TEXT, NTEXT,
// with (n) or (MAX)) gets SqlConnection's case-blind collation, so that =, ORDER BY, GROUP BY and DISTINCT
// on it ignore case as under SQL Server's default collation; TRY_CAST becomes CAST, which in SQLite never fails
// (text that is no number gives 0, where SQL Server's TRY_CAST gives NULL).
// Taken by SQLite as they are: [bracketed] names, CAST(x AS float), the other T-SQL type names, comments.
// ISNUMERIC is added by SqlConnection.
using System.Globalization;

namespace Microsoft.Data.SqlClient
{
    internal static class TSql
    {
        private static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CHAR", "VARCHAR", "NCHAR", "NVARCHAR", "TEXT", "NTEXT"
        };

        public static string ToSqlite(string sql)
        {
            List<string> tokens = Tokenize(sql);
            var output = new List<string>();
            // Each SELECT TOP n still open: the bracket depth it stands at, and n.
            var limits = new Stack<KeyValuePair<int, string>>();
            int depth = 0;
            bool tableDefinition = false;
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                string previous = LastSignificant(output);
                int next = NextSignificant(tokens, i + 1);
                string nextToken = next < tokens.Count ? tokens[next] : "";
                if ((Is(token, "CREATE") || Is(token, "ALTER")) && Is(nextToken, "TABLE"))
                {
                    tableDefinition = true;
                }

                if (Is(token, "TOP") && (Is(previous, "SELECT") || Is(previous, "DISTINCT")))
                {
                    if (nextToken == "(")
                    {
                        int count = NextSignificant(tokens, next + 1);
                        int close = NextSignificant(tokens, count + 1);
                        if (close < tokens.Count && tokens[close] == ")")
                        {
                            limits.Push(new KeyValuePair<int, string>(depth, tokens[count]));
                            i = close;
                            continue;
                        }
                    }
                    else if (nextToken.Length > 0 && char.IsDigit(nextToken[0]))
                    {
                        limits.Push(new KeyValuePair<int, string>(depth, nextToken));
                        i = next;
                        continue;
                    }
                }
                else if (tableDefinition && (Is(token, "INT") || Is(token, "INTEGER")) && Is(nextToken, "IDENTITY"))
                {
                    output.Add("INTEGER PRIMARY KEY AUTOINCREMENT");
                    i = next;
                    int after = NextSignificant(tokens, i + 1);
                    if (after < tokens.Count && tokens[after] == "(")
                    {
                        int close = tokens.IndexOf(")", after);
                        i = close < 0 ? tokens.Count : close;
                        after = NextSignificant(tokens, i + 1);
                    }
                    int key = NextSignificant(tokens, after + 1);
                    if (after < tokens.Count && Is(tokens[after], "PRIMARY") && key < tokens.Count && Is(tokens[key], "KEY"))
                    {
                        i = key;
                    }
                    continue;
                }
                else if (tableDefinition && TextTypes.Contains(token) && previous != "(" && previous != ",")
                {
                    output.Add(token);
                    if (nextToken == "(")
                    {
                        int close = tokens.IndexOf(")", next);
                        close = close < 0 ? tokens.Count - 1 : close;
                        int size = NextSignificant(tokens, next + 1);
                        if (size < tokens.Count && !Is(tokens[size], "MAX"))
                        {
                            output.AddRange(tokens.GetRange(i + 1, close - i));
                        }
                        i = close;
                    }
                    output.Add(" COLLATE " + SqlConnection.Collation);
                    continue;
                }
                else if (Is(token, "TRY_CAST") && nextToken == "(")
                {
                    output.Add("CAST");
                    continue;
                }
                else if (token == "+" && (previous.StartsWith('\'') || nextToken.StartsWith('\'')))
                {
                    output.Add("||");
                    continue;
                }
                else if (token == "(")
                {
                    depth++;
                }
                else if (token == ")")
                {
                    CloseLimits(limits, depth, output);
                    depth--;
                }
                else if (token == ";")
                {
                    CloseLimits(limits, depth, output);
                    tableDefinition = false;
                }
                output.Add(token);
            }
            CloseLimits(limits, 0, output);
            return string.Concat(output);
        }

        // DateTime as text that sorts as SQL Server compares datetimes: a date alone (midnight) as
        // yyyy-MM-dd, as a DATE column holds it, so that it equals that day; otherwise with its time.
        // decimal as SQL Server writes it into a text column (its own scale).
        public static object ToSqliteValue(object value)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (value)
            {
                case DateTime date:
                    return date.TimeOfDay == TimeSpan.Zero ? date.ToString("yyyy-MM-dd", invariant) : date.ToString("yyyy-MM-dd HH:mm:ss.FFF", invariant);
                case decimal number:
                    return number.ToString(invariant);
                default:
                    return value;
            }
        }

        private static void CloseLimits(Stack<KeyValuePair<int, string>> limits, int depth, List<string> output)
        {
            while (limits.Count > 0 && limits.Peek().Key >= depth)
            {
                output.Add("\nLIMIT " + limits.Pop().Value);
            }
        }

        private static bool Is(string token, string word)
        {
            return string.Equals(token, word, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSignificant(string token)
        {
            return !char.IsWhiteSpace(token[0]) && !token.StartsWith("--") && !token.StartsWith("/*");
        }

        private static int NextSignificant(List<string> tokens, int from)
        {
            while (from < tokens.Count && !IsSignificant(tokens[from]))
            {
                from++;
            }
            return from;
        }

        private static string LastSignificant(List<string> output)
        {
            for (int i = output.Count - 1; i >= 0; i--)
            {
                if (IsSignificant(output[i]))
                {
                    return output[i];
                }
            }
            return "";
        }

        // Splits into whitespace runs, comments, quoted strings and names ('..', "..", [..]), words
        // (names, keywords, @parameters, numbers) and single other characters.
        private static List<string> Tokenize(string sql)
        {
            var tokens = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                int start = i;
                char c = sql[i];
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i]))
                    {
                        i++;
                    }
                }
                else if (c == '-' && next == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '/' && next == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] != close)
                        {
                            i++;
                        }
                        else if (i + 1 < sql.Length && sql[i + 1] == close)
                        {
                            i += 2;
                        }
                        else
                        {
                            i++;
                            break;
                        }
                    }
                }
                else if (IsWordChar(c))
                {
                    while (i < sql.Length && IsWordChar(sql[i]))
                    {
                        i++;
                    }
                }
                else
                {
                    i++;
                }
                tokens.Add(sql.Substring(start, i - start));
            }
            return tokens;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';
        }
    }
}
