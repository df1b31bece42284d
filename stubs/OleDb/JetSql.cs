// A stand-in for System.Data.OleDb that hands on to SQLite, for running the plug-in off Windows.
// This file turns the Jet SQL the plug-in writes into SQLite statements. It is compiled into the
// plug-in only off Windows; on Windows the real System.Data.OleDb and the Access engine are used.

namespace System.Data.OleDb
{
    using System.Text.RegularExpressions;

    internal static class JetSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // The SQLite statement for a Jet one: @@IDENTITY is last_insert_rowid(), and a text column
        // added by ALTER TABLE compares without case, as in Jet. The rest SQLite runs as it is
        // ([names], '...' literals, ? markers).
        internal static string Translate(string sql)
        {
            if (Regex.IsMatch(sql, @"^\s*SELECT\s+@@IDENTITY\s*$", Options))
            {
                return "SELECT last_insert_rowid()";
            }
            if (Regex.IsMatch(sql, @"^\s*ALTER\s+TABLE\s.*\sTEXT\s*(\(\s*\d+\s*\))?\s*$", Options))
            {
                return sql + " COLLATE NOCASE";
            }
            return sql;
        }

        // True for INSERT, UPDATE and DELETE: they need the write lock. ALTER TABLE does not take
        // it (see OleDbConnection.BeforeStatement).
        internal static bool TakesWriteLock(string sql)
        {
            return !Regex.IsMatch(sql, @"^\s*(SELECT|ALTER)\b", Options);
        }
    }
}
