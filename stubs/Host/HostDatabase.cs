// stand-in for the host platform: the host database (one SQLite database through Microsoft.Data.Sqlite)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Kingdee.BOS.ServiceHelper;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.Host
{
    using Convert = System.Convert;

    /// <summary>
    /// The host database. The file comes from the environment variable <c>BF_HOST_DB</c>; without it
    /// the process has one in-memory database. The tables of <c>schema.sql</c> are created on first
    /// use. Every call runs under one lock on one open connection, and readers are read to the end
    /// before they are handed out, so background work may use the database at the same time.
    /// </summary>
    public static class HostDatabase
    {
        public const string EnvironmentVariable = "BF_HOST_DB";

        private static readonly object Sync = new object();
        private static SqliteConnection _connection;

        /// <summary>The database file in use, or null for the in-memory database.</summary>
        public static string FilePath { get; private set; }

        // ------------------------------------------------------------------ connection and schema

        private static SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    Open();
                    CreateTables();
                }
                return _connection;
            }
        }

        private static void Open()
        {
            string file = Environment.GetEnvironmentVariable(EnvironmentVariable);
            FilePath = string.IsNullOrWhiteSpace(file) ? null : Path.GetFullPath(file);
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = FilePath ?? ":memory:",
                Mode = FilePath == null ? SqliteOpenMode.Memory : SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            };
            _connection = new SqliteConnection(builder.ToString());
            _connection.Open();
        }

        private static void CreateTables()
        {
            using (var cmd = _connection.CreateCommand())
            {
                cmd.CommandText = SchemaSql;
                cmd.ExecuteNonQuery();
            }
            FormRegistry.OnTablesCreated();
        }

        /// <summary>The text of schema.sql (embedded in the assembly, or next to it).</summary>
        public static string SchemaSql
        {
            get
            {
                Assembly asm = typeof(HostDatabase).Assembly;
                string name = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("schema.sql", StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    using (var reader = new StreamReader(asm.GetManifestResourceStream(name), Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
                string path = Path.Combine(AppContext.BaseDirectory, "schema.sql");
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("The host database schema (schema.sql) was not found.", path);
                }
                return File.ReadAllText(path, Encoding.UTF8);
            }
        }

        /// <summary>
        /// Drops everything and recreates an empty database with the tables of schema.sql. The
        /// setting is read again, so a test may point <c>BF_HOST_DB</c> somewhere else first.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                if (_connection != null)
                {
                    _connection.Dispose();
                    _connection = null;
                }
                Open();
                if (FilePath != null)
                {
                    var objects = new List<string>();
                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "SELECT type, name FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%'";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                objects.Add($"DROP {reader.GetString(0).ToUpperInvariant()} IF EXISTS \"{reader.GetString(1).Replace("\"", "\"\"")}\"");
                            }
                        }
                    }
                    foreach (string drop in objects)
                    {
                        using (var cmd = _connection.CreateCommand())
                        {
                            cmd.CommandText = drop;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                CreateTables();
            }
        }

        // ------------------------------------------------------------------ execution

        /// <summary>Runs a statement (or several, separated by ';'); returns the rows changed.</summary>
        public static int Execute(string sql, IEnumerable<SqlParam> ps = null)
        {
            lock (Sync)
            {
                using (var cmd = CreateCommand(sql, ps))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The first column of the first row; null when there is no row or the value is NULL.</summary>
        public static object ExecuteScalar(string sql, IEnumerable<SqlParam> ps = null)
        {
            lock (Sync)
            {
                using (var cmd = CreateCommand(sql, ps))
                {
                    object value = cmd.ExecuteScalar();
                    return value is DBNull ? null : value;
                }
            }
        }

        /// <summary>
        /// A reader over the results (one result set per SELECT), read to the end first. NULL comes
        /// back as DBNull, INTEGER as long, REAL as double, TEXT as string.
        /// </summary>
        public static IDataReader ExecuteReader(string sql, IEnumerable<SqlParam> ps = null)
        {
            return ExecuteDataSet(sql, ps).CreateDataReader();
        }

        /// <summary>The results as a DataSet: one DataTable (columns of type object) per result set; at least one table.</summary>
        public static DataSet ExecuteDataSet(string sql, IEnumerable<SqlParam> ps = null)
        {
            var ds = new DataSet();
            lock (Sync)
            {
                using (var cmd = CreateCommand(sql, ps))
                using (var reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            ds.Tables.Add(ReadTable(reader, "Table" + (ds.Tables.Count == 0 ? "" : ds.Tables.Count.ToString())));
                        }
                    }
                    while (reader.NextResult());
                }
            }
            if (ds.Tables.Count == 0)
            {
                ds.Tables.Add(new DataTable("Table"));
            }
            return ds;
        }

        /// <summary>The rows of the first result set; keys ignore case, NULL is null.</summary>
        public static List<Dictionary<string, object>> Query(string sql, IEnumerable<SqlParam> ps = null)
        {
            var rows = new List<Dictionary<string, object>>();
            lock (Sync)
            {
                using (var cmd = CreateCommand(sql, ps))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.FieldCount == 0 && reader.NextResult())
                    {
                    }
                    while (reader.FieldCount > 0 && reader.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = reader.GetName(i);
                            if (!row.ContainsKey(name))
                            {
                                object value = reader.GetValue(i);
                                row[name] = value is DBNull ? null : value;
                            }
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>True when the table exists (name compared without case).</summary>
        public static bool TableExists(string tableName)
        {
            return Convert.ToInt64(ExecuteScalar("SELECT count(1) FROM sqlite_master WHERE type = 'table' AND lower(name) = lower(@name)",
                new[] { new SqlParam("@name", KDDbType.String, tableName) })) > 0;
        }

        /// <summary>The column names of a table, in order (empty when the table does not exist).</summary>
        public static List<string> GetColumns(string tableName)
        {
            return Query("SELECT name FROM pragma_table_info(@name)", new[] { new SqlParam("@name", KDDbType.String, tableName) })
                .Select(r => Convert.ToString(r["name"])).ToList();
        }

        private static DataTable ReadTable(SqliteDataReader reader, string name)
        {
            var table = new DataTable(name);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                string unique = column;
                for (int n = 1; table.Columns.Contains(unique); n++)
                {
                    unique = column + n;
                }
                table.Columns.Add(unique, typeof(object));
            }
            table.BeginLoadData();
            var values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            table.EndLoadData();
            table.AcceptChanges();
            return table;
        }

        private static SqliteCommand CreateCommand(string sql, IEnumerable<SqlParam> ps)
        {
            var cmd = Connection.CreateCommand();
            cmd.CommandText = RewriteSql(sql);
            if (ps != null)
            {
                foreach (SqlParam p in ps)
                {
                    if (p == null || string.IsNullOrEmpty(p.Name))
                    {
                        continue;
                    }
                    string pname = "@:$".IndexOf(p.Name[0]) >= 0 ? p.Name : "@" + p.Name;
                    if (cmd.Parameters.Contains(pname))
                    {
                        cmd.Parameters[pname].Value = ToDbValue(p.Value, p.DbType);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue(pname, ToDbValue(p.Value, p.DbType));
                    }
                }
            }
            return cmd;
        }

        // ------------------------------------------------------------------ values

        /// <summary>Date text as stored: <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
        public static string FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A parameter value as stored: blank strings as one space, dates as ISO text, bool as 1/0,
        /// enums as ints, decimals as REAL, a Udt list as a JSON array; null as NULL.
        /// </summary>
        public static object ToDbValue(object value, KDDbType dbType)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            if (dbType == KDDbType.Udt)
            {
                return ToJsonArray(value);
            }
            object v = ToDbValue(value);
            switch (dbType)
            {
                case KDDbType.String:
                case KDDbType.AnsiString:
                    if (!(v is string))
                    {
                        v = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                        if (string.IsNullOrWhiteSpace((string)v))
                        {
                            v = " ";
                        }
                    }
                    return v;
                case KDDbType.Int32:
                case KDDbType.Int64:
                    if (v is string s && long.TryParse(s.Trim(), out long l))
                    {
                        return l;
                    }
                    if (v is double d && Math.Floor(d) == d)
                    {
                        return (long)d;
                    }
                    return v;
                case KDDbType.Decimal:
                    if (v is string ds && double.TryParse(ds.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv))
                    {
                        return dv;
                    }
                    return v is long lv ? (double)lv : v;
                default:
                    return v;
            }
        }

        /// <summary>A value as stored, without a type hint (see <see cref="ToDbValue(object, KDDbType)"/>).</summary>
        public static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return DBNull.Value;
                case string s:
                    return string.IsNullOrWhiteSpace(s) ? " " : s;
                case bool b:
                    return b ? 1L : 0L;
                case Enum e:
                    return Convert.ToInt64(e, System.Globalization.CultureInfo.InvariantCulture);
                case DateTime dt:
                    return FormatDate(dt);
                case DateTimeOffset dto:
                    return FormatDate(dto.LocalDateTime);
                case decimal m:
                    return (double)m;
                case float f:
                    return (double)f;
                case double _:
                case long _:
                case byte[] _:
                    return value;
                case int _:
                case short _:
                case byte _:
                case sbyte _:
                case ushort _:
                case uint _:
                case ulong _:
                    return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
                case Guid g:
                    return g.ToString();
                case char c:
                    return c == ' ' || char.IsWhiteSpace(c) ? " " : c.ToString();
                default:
                    string text = value.ToString();
                    return string.IsNullOrWhiteSpace(text) ? " " : text;
            }
        }

        private static string ToJsonArray(object value)
        {
            IEnumerable items = value is string ? new[] { value } : value as IEnumerable ?? new[] { value };
            var list = new List<object>();
            foreach (object item in items)
            {
                object v = item is DBNull ? null : item;
                switch (v)
                {
                    case null:
                    case string _:
                    case long _:
                    case double _:
                        break;
                    case bool b:
                        v = b ? 1L : 0L;
                        break;
                    case Enum _:
                    case int _:
                    case short _:
                    case byte _:
                    case uint _:
                    case ulong _:
                        v = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case decimal _:
                    case float _:
                        v = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case DateTime dt:
                        v = FormatDate(dt);
                        break;
                    default:
                        v = v.ToString();
                        break;
                }
                list.Add(v);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(list);
        }

        /// <summary>"(@i0, @i1, ...)" with a parameter a value added to the list ("(NULL)" for no values); the type from the value unless given.</summary>
        public static string InList<T>(List<SqlParam> ps, IEnumerable<T> values, KDDbType? type = null)
        {
            List<string> names = new List<string>();
            foreach (T value in values ?? Enumerable.Empty<T>())
            {
                string name = "@i" + ps.Count;
                ps.Add(new SqlParam(name, type ?? (value is long ? KDDbType.Int64 : KDDbType.String), value));
                names.Add(name);
            }
            return "(" + (names.Count == 0 ? "NULL" : string.Join(", ", names)) + ")";
        }

        // ------------------------------------------------------------------ Udt list parameters

        /// <summary>
        /// SQL that lists the values of a <c>KDDbType.Udt</c> parameter (a list of ids) as one column
        /// FID of a table aliased <c>b</c>, e.g. <c>SELECT b.FID FROM (...) b</c>; the caller appends
        /// <c>WHERE b.FID = ...</c> or joins it. <paramref name="type"/> 1 lists the ids as integers,
        /// anything else as text. <paramref name="count"/> (the list's size) is not needed here.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int type, bool isDistinct = false)
        {
            string name = string.IsNullOrEmpty(paramName) || "@:$".IndexOf(paramName[0]) >= 0 ? paramName : "@" + paramName;
            string cast = type == 1 ? "INTEGER" : "TEXT";
            return $"SELECT {(isDistinct ? "DISTINCT " : "")}b.FID FROM (SELECT CAST(value AS {cast}) AS FID FROM json_each({name})) b";
        }

        // ------------------------------------------------------------------ dialect rewrites

        private static readonly RegexOptions Ri = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex SelectInto = new Regex(@"\bselect\s+\*\s+into\s+([\w\.\[\]""#]+)\s+from\b", Ri);
        private static readonly Regex SelectTop = new Regex(@"\bselect\s+top\s+(\d+)\s", Ri);
        private static readonly Regex GetDate = new Regex(@"^getdate\s*\(\s*\)$", Ri);

        /// <summary>
        /// Rewrites the dialect pieces SQLite lacks, and nothing else: <c>SELECT TOP n</c> -> <c>... LIMIT n</c>;
        /// <c>to_char(x,'yyyy-mm-dd')</c> -> <c>strftime('%Y-%m-%d', x)</c>; <c>datediff(dd,a,GETDATE())</c>
        /// -> whole days from a to today; <c>SELECT * INTO t FROM ...</c> -> <c>CREATE TABLE t AS SELECT * FROM ...</c>.
        /// </summary>
        public static string RewriteSql(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            sql = SelectInto.Replace(sql, m => $"CREATE TABLE {m.Groups[1].Value} AS SELECT * FROM");
            sql = RewriteTop(sql);
            sql = RewriteCalls(sql, "to_char", args =>
                args.Count == 2 && args[1].Trim().ToLowerInvariant() == "'yyyy-mm-dd'" ? $"strftime('%Y-%m-%d', {args[0]})" : null);
            sql = RewriteCalls(sql, "datediff", args =>
                args.Count == 3 && args[0].Trim().ToLowerInvariant() == "dd" && GetDate.IsMatch(args[2].Trim())
                    ? $"CAST(julianday(date('now','localtime')) - julianday(date({args[1].Trim()})) AS INTEGER)" : null);
            return sql;
        }

        /// <summary>Marks the characters inside '...' string literals.</summary>
        private static bool[] LiteralMask(string sql)
        {
            var mask = new bool[sql.Length];
            bool inside = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    mask[i] = true;
                    if (inside && i + 1 < sql.Length && sql[i + 1] == '\'')
                    {
                        mask[++i] = true;
                        continue;
                    }
                    inside = !inside;
                    continue;
                }
                mask[i] = inside;
            }
            return mask;
        }

        /// <summary>
        /// Index where the statement or parenthesised subquery that contains <paramref name="from"/>
        /// ends: a ')' closing the enclosing parenthesis, a ';' at the same level, or the end (before
        /// trailing blanks).
        /// </summary>
        private static int StatementEnd(string sql, int from, bool[] mask)
        {
            int depth = 0;
            for (int i = from; i < sql.Length; i++)
            {
                if (mask[i])
                {
                    continue;
                }
                char c = sql[i];
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    if (depth == 0)
                    {
                        return i;
                    }
                    depth--;
                }
                else if (c == ';' && depth == 0)
                {
                    return i;
                }
            }
            int end = sql.Length;
            while (end > from && char.IsWhiteSpace(sql[end - 1]))
            {
                end--;
            }
            return end;
        }

        private static string RewriteTop(string sql)
        {
            bool[] mask = LiteralMask(sql);
            var matches = SelectTop.Matches(sql).Cast<Match>().Where(m => !mask[m.Index]).Reverse().ToList();
            foreach (Match m in matches)
            {
                mask = LiteralMask(sql);
                string n = m.Groups[1].Value;
                int end = StatementEnd(sql, m.Index + m.Length, mask);
                sql = sql.Substring(0, m.Index) + "select "
                    + sql.Substring(m.Index + m.Length, end - (m.Index + m.Length)).TrimEnd()
                    + " LIMIT " + n + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// Rewrites every call <c>name(arg, ...)</c> outside string literals, innermost and last
        /// first; the rewriter gets the arguments split at top-level commas and returns the new text,
        /// or null to keep the call as it is.
        /// </summary>
        private static string RewriteCalls(string sql, string name, Func<List<string>, string> rewrite)
        {
            var regex = new Regex(@"\b" + Regex.Escape(name) + @"\s*\(", Ri);
            bool[] mask = LiteralMask(sql);
            var starts = regex.Matches(sql).Cast<Match>().Where(m => !mask[m.Index]).Reverse().ToList();
            foreach (Match m in starts)
            {
                mask = LiteralMask(sql);
                int open = m.Index + m.Length - 1;
                var args = new List<string>();
                int depth = 0, argStart = open + 1, close = -1;
                for (int i = open + 1; i < sql.Length && close < 0; i++)
                {
                    if (mask[i])
                    {
                        continue;
                    }
                    switch (sql[i])
                    {
                        case '(':
                            depth++;
                            break;
                        case ')':
                            if (depth == 0)
                            {
                                args.Add(sql.Substring(argStart, i - argStart).Trim());
                                close = i;
                            }
                            else
                            {
                                depth--;
                            }
                            break;
                        case ',':
                            if (depth == 0)
                            {
                                args.Add(sql.Substring(argStart, i - argStart).Trim());
                                argStart = i + 1;
                            }
                            break;
                    }
                }
                if (close < 0)
                {
                    continue;
                }
                string replacement = rewrite(args);
                if (replacement != null)
                {
                    sql = sql.Substring(0, m.Index) + replacement + sql.Substring(close + 1);
                }
            }
            return sql;
        }
    }
}
