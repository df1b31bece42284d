// A stand-in for System.Data.OleDb that hands on to SQLite, for running the plug-in off Windows.
// This file turns the Jet SQL the plug-in writes into SQLite statements. It is compiled into the
// plug-in only off Windows; on Windows the real System.Data.OleDb and the Access engine are used.

namespace System.Data.OleDb
{
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;

    internal static class JetSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(\[[^\]]*\]|[^\s(]+)";

        // Translates one Jet statement into the SQLite statements that do the same (none when
        // SQLite has nothing to do). Parameter markers (? and @name, bound by position as Jet
        // does) become @p0, @p1, ...; markers gets their number.
        internal static List<string> Translate(string sql, out int markers)
        {
            List<string> literals = new List<string>();
            string s = Mask(sql ?? "", literals, out markers).Trim().TrimEnd(';').TrimEnd();
            List<string> result = new List<string>();

            s = Regex.Replace(s, @"@@IDENTITY\b", "last_insert_rowid()", Options);
            s = Regex.Replace(s, @"^DELETE\s+(?:\S+\.)?\*\s*FROM\b", "DELETE FROM", Options);
            s = Regex.Replace(s, @"\b(UCASE|LCASE|LEN|MID|NZ)\s*\(", m => Function(m.Groups[1].Value) + "(", Options);
            s = s.Replace("&", "||");
            Match top = Regex.Match(s, @"^SELECT\s+(DISTINCT\s+)?TOP\s+(\d+)\s+(?!\s|PERCENT\b)", Options);
            if (top.Success)
            {
                s = "SELECT " + top.Groups[1].Value + s.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;
            }

            Match create = Regex.Match(s, @"^CREATE\s+TABLE\s+" + Name + @"\s*\((.*)\)$", Options);
            Match alter = Regex.Match(s, @"^ALTER\s+TABLE\s+" + Name + @"\s+(ADD|ALTER)\s+(?:COLUMN\s+)?(.*)$", Options);
            if (create.Success)
            {
                List<string> parts = SplitTop(create.Groups[2].Value);
                bool counter = false;
                for (int i = 0; i < parts.Count; i++)
                {
                    parts[i] = ColumnDef(parts[i], true, ref counter);
                }
                if (counter)
                {
                    // The autonumber column is the primary key already.
                    parts.RemoveAll(p => Regex.IsMatch(p, @"^(CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY\s*\(", Options));
                }
                result.Add("CREATE TABLE " + create.Groups[1].Value + " (" + string.Join(", ", parts) + ")");
            }
            else if (alter.Success && alter.Groups[2].Value.ToUpperInvariant() == "ALTER")
            {
                // A change of column type: SQLite columns hold any type, nothing to do.
            }
            else if (alter.Success && !Regex.IsMatch(alter.Groups[3].Value, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN)\b", Options))
            {
                // Jet adds several columns in one statement, SQLite one a statement.
                bool counter = false;
                foreach (string part in SplitTop(alter.Groups[3].Value))
                {
                    result.Add("ALTER TABLE " + alter.Groups[1].Value + " ADD COLUMN " + ColumnDef(part, false, ref counter));
                }
            }
            else
            {
                result.Add(s);
            }

            for (int i = 0; i < result.Count; i++)
            {
                result[i] = Regex.Replace(result[i], "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
            }
            return result;
        }

        // True for statements that change the file (they need the write lock).
        internal static bool IsWrite(string sql)
        {
            return !Regex.IsMatch(sql, @"^[\s(]*(SELECT|PRAGMA|WITH|EXPLAIN|VALUES)\b", Options);
        }

        // True for CREATE, ALTER and DROP.
        internal static bool IsSchemaChange(string sql)
        {
            return Regex.IsMatch(sql, @"^\s*(CREATE|ALTER|DROP)\b", Options);
        }

        // Takes the text literals ('...' and "...", both Jet string delimiters) out of the SQL,
        // leaving \u0001n\u0002 in their place, and numbers the parameter markers.
        private static string Mask(string sql, List<string> literals, out int markers)
        {
            StringBuilder sb = new StringBuilder();
            markers = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char ch = sql[i];
                if (ch == '\'' || ch == '"')
                {
                    StringBuilder literal = new StringBuilder();
                    int j = i + 1;
                    for (; j < sql.Length; j++)
                    {
                        if (sql[j] == ch)
                        {
                            if (j + 1 < sql.Length && sql[j + 1] == ch)
                            {
                                literal.Append(ch);
                                j++;
                                continue;
                            }
                            break;
                        }
                        literal.Append(sql[j]);
                    }
                    literals.Add("'" + literal.ToString().Replace("'", "''") + "'");
                    sb.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                    i = j;
                }
                else if (ch == '[')
                {
                    int j = sql.IndexOf(']', i);
                    j = j < 0 ? sql.Length - 1 : j;
                    sb.Append(sql, i, j - i + 1);
                    i = j;
                }
                else if (ch == '?')
                {
                    sb.Append("@p").Append(markers++);
                }
                else if (ch == '@' && i + 1 < sql.Length && sql[i + 1] == '@')
                {
                    sb.Append("@@");
                    i++;
                }
                else if (ch == '@' && i + 1 < sql.Length && (char.IsLetter(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    int j = i + 1;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_'))
                    {
                        j++;
                    }
                    sb.Append("@p").Append(markers++);
                    i = j - 1;
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        // Splits at the commas that are not inside parentheses or brackets.
        private static List<string> SplitTop(string text)
        {
            List<string> parts = new List<string>();
            int depth = 0;
            bool bracket = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (bracket)
                {
                    bracket = ch != ']';
                }
                else if (ch == '[')
                {
                    bracket = true;
                }
                else if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                }
                else if (ch == ',' && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start).Trim());
            return parts;
        }

        // One column of a CREATE TABLE or ALTER TABLE ADD: an autonumber becomes SQLite's
        // INTEGER PRIMARY KEY AUTOINCREMENT, and text compares without case, as in Jet.
        private static string ColumnDef(string def, bool create, ref bool counter)
        {
            if (Regex.IsMatch(def, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK)\b", Options))
            {
                return def;
            }
            Match m = Regex.Match(def, @"^(\[[^\]]*\]|\S+)\s+(\w+)(\s*\(\s*\d+\s*(?:,\s*\d+\s*)?\))?(.*)$", Options);
            if (!m.Success)
            {
                return def;
            }
            string type = m.Groups[2].Value.ToUpperInvariant();
            string rest = Regex.Replace(m.Groups[4].Value, @"\s+WITH\s+COMP(RESSION)?\b", "", Options);
            if (type == "COUNTER" || type == "AUTOINCREMENT" || type == "IDENTITY")
            {
                counter = true;
                rest = Regex.Replace(rest, @"\s*\b(NOT\s+NULL|PRIMARY\s+KEY|CONSTRAINT\s+\S+\s+PRIMARY\s+KEY)\b", "", Options);
                return m.Groups[1].Value + (create ? " INTEGER PRIMARY KEY AUTOINCREMENT" : " INTEGER") + rest;
            }
            bool text = Regex.IsMatch(type, "^(TEXT|MEMO|NOTE|CHAR|CHARACTER|VARCHAR|NCHAR|NVARCHAR|NTEXT|STRING|LONGTEXT|LONGCHAR|ALPHANUMERIC)$");
            if (text && rest.IndexOf("COLLATE", StringComparison.OrdinalIgnoreCase) < 0)
            {
                rest = " COLLATE NOCASE" + rest;
            }
            return m.Groups[1].Value + " " + m.Groups[2].Value + m.Groups[3].Value + rest;
        }

        private static string Function(string jet)
        {
            switch (jet.ToUpperInvariant())
            {
                case "UCASE": return "UPPER";
                case "LCASE": return "LOWER";
                case "LEN": return "LENGTH";
                case "MID": return "SUBSTR";
                default: return "IFNULL";
            }
        }
    }
}
