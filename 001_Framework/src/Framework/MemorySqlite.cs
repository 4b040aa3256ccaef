/*
 * Keeps small SQLite-like databases in memory, shared across connections through a static map
 * keyed by data source. A Connection parses its connection string, and Open attaches it to that
 * source's table dictionary, creating the dictionary on first use. ExecuteReader must come after
 * Open. It locks the dictionary and passes the trimmed SQL to Execute, which tests it against a
 * fixed list of anchored regexes in order. A match either changes a Table, returning the shared
 * empty Reader, or returns a Reader over a list of matching rows. Row values are object arrays
 * holding long or string values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Banco SQLite em memoria. Nao e um SQLite de verdade: implementa so CREATE/DROP/INSERT/SELECT/DELETE
// em formatos fixos, sobre tabelas sem tipos de coluna.
namespace Framework
{
    public static class MemorySqlite
    {
        /// <summary>
        /// Databases keyed by normalized data source, compared case-insensitively; data outlives
        /// Close and is removed only by Clear.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, Table>> s_Dbs
            = new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every pattern is anchored and expects single spaces exactly as written, so any other
        /// spacing or clause falls through to NotSupportedException.
        /// </summary>
        static readonly Regex RxCountMaster = new Regex(
            @"^SELECT COUNT\(\*\) FROM sqlite_master WHERE type='table' AND name='(\w+)'$", RegexOptions.IgnoreCase);
        static readonly Regex RxCreate = new Regex(@"^CREATE TABLE (\w+) \((.+)\)$", RegexOptions.IgnoreCase);
        static readonly Regex RxDrop = new Regex(@"^DROP TABLE (\w+)$", RegexOptions.IgnoreCase);
        static readonly Regex RxInsert = new Regex(@"^INSERT INTO (\w+) VALUES \((.*)\)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex RxDeleteAge = new Regex(
            @"^DELETE FROM (\w+) WHERE (-?\d+) - (\w+) >= (-?\d+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Backreferences force the same table and key column everywhere; group 3 is the row-count
        /// threshold, group 4 the ordering column and group 5 the offset.
        /// </summary>
        static readonly Regex RxKeepNewest = new Regex(
            @"^delete from (\w+) where \(select count\((\w+)\) from \1\)> (\d+) and \2 in \(select \2 from \1 order by (\w+) desc limit \(select count\(\2\) from \1\) offset (\d+)\)$",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Filter and ordering are both optional but, when present, must appear in this order.
        /// </summary>
        static readonly Regex RxSelect = new Regex(
            @"^SELECT \* FROM (\w+)(?: WHERE (-?\d+) - (\w+) < (-?\d+))?(?: ORDER BY (\w+) (ASC|DESC))?$",
            RegexOptions.IgnoreCase);

        public sealed class Connection : ISqliteConnection
        {
            readonly string m_Source;
            Dictionary<string, Table> m_Db;

            public Connection(string connectionString)
            {
                // The value runs up to the first ';', so "Data Source = C:\db\a.sqlite;Version=3"
                // gives "C:/db/a.sqlite"; both slash spellings then share one entry.
                var m = Regex.Match(connectionString ?? "", @"data source\s*=\s*([^;]+)", RegexOptions.IgnoreCase);
                if (!m.Success)
                    throw new ArgumentException("connection string sem data source: " + connectionString);
                m_Source = m.Groups[1].Value.Trim().Replace('\\', '/');
            }

            public void Open()
            {
                // s_Dbs is static and shared, so lookup and creation happen under one lock to keep
                // two Opens on the same source from making two dictionaries.
                lock (s_Dbs)
                {
                    if (!s_Dbs.TryGetValue(m_Source, out m_Db))
                        s_Dbs[m_Source] = m_Db = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
                }
            }

            public void Close()
            {
                // Only detaches this connection; the tables stay in s_Dbs, and a later
                // ExecuteReader throws until Open is called again.
                m_Db = null;
            }

            public ISqliteDataReader ExecuteReader(string sql)
            {
                if (m_Db == null)
                    throw new InvalidOperationException("Database is not open");
                // Locking the per-database dictionary serializes all connections to the same
                // source; SELECT results are built into a list inside the lock.
                lock (m_Db)
                    return Execute(m_Db, sql.Trim());
            }
        }

        /// <summary>
        /// Connections already open keep their old dictionary and will not see databases created
        /// after this.
        /// </summary>
        public static void Clear()
        {
            lock (s_Dbs)
                s_Dbs.Clear();
        }

        static ISqliteDataReader Execute(Dictionary<string, Table> db, string sql)
        {
            Match m;

            if ((m = RxCountMaster.Match(sql)).Success)
            {
                // Answers with 1L or 0L, the same long type the counting query would return.
                var rows = new List<object[]> { new object[] { db.ContainsKey(m.Groups[1].Value) ? 1L : 0L } };
                return new Reader(new[] { "COUNT(*)" }, rows);
            }

            if ((m = RxCreate.Match(sql)).Success)
            {
                var name = m.Groups[1].Value;
                if (db.ContainsKey(name))
                    throw new InvalidOperationException("table " + name + " already exists");
                // Each definition contributes only its first word, so "id INTEGER PRIMARY KEY, ts
                // INTEGER" gives columns id and ts; types and constraints are dropped.
                db[name] = new Table
                {
                    columns = m.Groups[2].Value.Split(',')
                        .Select(c => c.Trim().Split(' ')[0]).ToArray(),
                };
                return Reader.Empty;
            }

            if ((m = RxDrop.Match(sql)).Success)
            {
                if (!db.Remove(m.Groups[1].Value))
                    throw new InvalidOperationException("no such table: " + m.Groups[1].Value);
                return Reader.Empty;
            }

            if ((m = RxInsert.Match(sql)).Success)
            {
                var t = Get(db, m.Groups[1].Value);
                var vals = ParseValues(m.Groups[2].Value);
                // INSERT has no column list, so the value count must equal the column count
                // exactly.
                if (vals.Length != t.columns.Length)
                    throw new InvalidOperationException("table " + m.Groups[1].Value + " has " +
                        t.columns.Length + " columns but " + vals.Length + " values were supplied");
                t.rows.Add(vals);
                return Reader.Empty;
            }

            if ((m = RxDeleteAge.Match(sql)).Success)
            {
                var t = Get(db, m.Groups[1].Value);
                var now = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                var age = long.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                var c = Col(t, m.Groups[3].Value);
                // With now 1000 and age 100, a row whose column holds 900 is removed (100 >= 100)
                // and one holding 901 stays; non-numeric values count as 0.
                t.rows.RemoveAll(r => now - ToLong(r[c]) >= age);
                return Reader.Empty;
            }

            if ((m = RxKeepNewest.Match(sql)).Success)
            {
                var t = Get(db, m.Groups[1].Value);
                var keep = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                var key = Col(t, m.Groups[2].Value);
                var order = Col(t, m.Groups[4].Value);
                // Pruning runs only when the row count exceeds the threshold in group 3; the
                // offset in group 5 sets how many rows to keep.
                if (t.rows.Count > int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))
                {
                    // Rows past the newest `keep` are collected by key value. Removal then matches
                    // on key, so any kept row sharing a key with a dropped row also goes.
                    var drop = new HashSet<object>(t.rows.OrderByDescending(r => ToLong(r[order])).Skip(keep).Select(r => r[key]));
                    t.rows.RemoveAll(r => drop.Contains(r[key]));
                }
                return Reader.Empty;
            }

            if ((m = RxSelect.Match(sql)).Success)
            {
                var t = Get(db, m.Groups[1].Value);
                IEnumerable<object[]> rows = t.rows;
                if (m.Groups[2].Success)
                {
                    var now = long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                    var age = long.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                    var c = Col(t, m.Groups[3].Value);
                    // Strict complement of the age DELETE: with now 1000 and age 100, 901 passes
                    // and 900 does not. Evaluation is deferred until ToList below, still inside
                    // the lock.
                    rows = rows.Where(r => now - ToLong(r[c]) < age);
                }
                if (m.Groups[5].Success)
                {
                    var c = Col(t, m.Groups[5].Value);
                    // Sorting is numeric through ToLong, and LINQ ordering is stable, so equal
                    // values keep insertion order.
                    rows = m.Groups[6].Value.Equals("DESC", StringComparison.OrdinalIgnoreCase)
                        ? rows.OrderByDescending(r => ToLong(r[c]))
                        : rows.OrderBy(r => ToLong(r[c]));
                }
                return new Reader(t.columns, rows.ToList());
            }

            throw new NotSupportedException("MemorySqlite: comando nao suportado: " + sql);
        }

        static Table Get(Dictionary<string, Table> db, string name)
        {
            if (!db.TryGetValue(name, out var t))
                throw new InvalidOperationException("no such table: " + name);
            return t;
        }

        static int Col(Table t, string name)
        {
            // Column names match case-insensitively, the same way table names do.
            var i = Array.FindIndex(t.columns, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i < 0)
                throw new InvalidOperationException("no such column: " + name);
            return i;
        }

        static long ToLong(object o)
        {
            // Longs pass through; anything else is read back from its invariant string form, and
            // null or unparseable text becomes 0.
            return o is long l ? l
                : long.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : 0;
        }

        // Literais do INSERT: inteiros sem aspas e textos entre aspas simples, com '' como escape
        // de aspas dentro do texto.
        static object[] ParseValues(string s)
        {
            // For example, "1, 'it''s', x" yields 1L, "it's" and the string "x"; an empty list
            // yields no values.
            var list = new List<object>();
            var i = 0;
            while (i < s.Length)
            {
                // Separators are skipped in bulk, so "1,,2" yields two values, not three.
                while (i < s.Length && (s[i] == ' ' || s[i] == ','))
                    i++;
                if (i >= s.Length)
                    break;
                if (s[i] == '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                            throw new InvalidOperationException("unrecognized token: aspas sem fechar");
                        if (s[i] == '\'')
                        {
                            // A doubled quote inside text stands for one quote and does not end
                            // the literal.
                            if (i + 1 < s.Length && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    while (i < s.Length && s[i] == ' ')
                        i++;
                    // After a closing quote only spaces may come before the next comma, so "'a'b"
                    // is rejected.
                    if (i < s.Length && s[i] != ',')
                        throw new InvalidOperationException("near \"" + s.Substring(i) + "\": syntax error");
                    list.Add(sb.ToString());
                }
                else
                {
                    // Unquoted tokens end at the next comma; text that is not an integer, such as
                    // 12.5 or NULL, is kept as a raw string.
                    var c = s.IndexOf(',', i);
                    var raw = (c < 0 ? s.Substring(i) : s.Substring(i, c - i)).Trim();
                    i = c < 0 ? s.Length : c;
                    list.Add(long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                        ? (object)v : raw);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Column names plus rows; every row array has one slot per column, as INSERT enforces.
        /// </summary>
        sealed class Table
        {
            public string[] columns;
            public readonly List<object[]> rows = new List<object[]>();
        }

        sealed class Reader : ISqliteDataReader, IDisposable
        {
            /// <summary>
            /// One shared instance with no columns or rows, returned for every statement that
            /// produces no result; Read on it is always false.
            /// </summary>
            public static readonly Reader Empty = new Reader(new string[0], new List<object[]>());

            readonly string[] m_Cols;
            readonly List<object[]> m_Rows;
            int m_Pos = -1;

            public Reader(string[] cols, List<object[]> rows)
            {
                m_Cols = cols;
                m_Rows = rows;
            }

            public int FieldCount => m_Cols.Length;

            public bool Read()
            {
                // The position starts at -1, so the first Read moves to row 0.
                return ++m_Pos < m_Rows.Count;
            }

            public object GetValue(int i)
            {
                // Called before any Read, this returns the first row's value; with no rows it
                // throws on the list index.
                var r = m_Rows[m_Pos < 0 ? 0 : m_Pos];
                return r[i];
            }

            public string GetString(int i)
            {
                return Convert.ToString(GetValue(i), CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Rows live only in memory, so there is nothing to release.
            /// </summary>
            public void Close()
            {
            }

            /// <summary>
            /// Nothing to release; this exists so readers can be used in using blocks.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
