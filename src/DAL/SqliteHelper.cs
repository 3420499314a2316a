/*
 * Gives every data-access class one local SQLite database with positional @p0, @p1 parameters. The
 * first call that needs a connection runs EnsureDatabase, which applies schema.sql and adds
 * columns that older database files lack. Every public entry point takes one static lock and opens
 * a fresh connection, so database work in the process runs one call at a time. Values are
 * converted on the way in by ToDb and on the way out by FromDb, and Query<T> maps result columns
 * onto same-named members by reflection. Run and RunScalar use a connection handed out by Tran and
 * take no lock of their own.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace VELLENO.DAL
{
    /// <summary>
    /// 本地库 Data\ZALTENIA.db（exe 目录下）的连接和参数化查询，所有 DAL 共用。
    /// SQL 里的参数按位置写作 @p0、@p1 …；同一进程内的库操作串行执行。
    /// </summary>
    public static class SqliteHelper
    {
        /// <summary>
        /// One lock is shared by EnsureDatabase and every method that opens a connection. C# lock
        /// is reentrant, so EnsureDatabase can run from Open while the caller already holds it.
        /// </summary>
        private static readonly object locker = new object();
        /// <summary>
        /// Set only after EnsureDatabase finishes without throwing; until then every Open repeats
        /// the whole schema setup.
        /// </summary>
        private static bool ready;

        /// <summary>
        /// Recomputed from the application base directory on every access; nothing is cached.
        /// </summary>
        public static string DataDir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"); } }
        public static string DbFile { get { return Path.Combine(DataDir, "ZALTENIA.db"); } }
        public static string SchemaFile { get { return Path.Combine(DataDir, "schema.sql"); } }

        /// <summary>
        /// 建 Data 目录和库文件，执行 schema.sql；已有的表缺列时补上
        /// </summary>
        public static void EnsureDatabase()
        {
            lock (locker)
            {
                Directory.CreateDirectory(DataDir);
                // If schema.sql is missing this throws before ready is set, and the next Open
                // tries again.
                string schema = File.ReadAllText(SchemaFile);
                // Running the schema on an empty in-memory database yields the full expected set
                // of tables and columns, which is then compared with the file database table by
                // table.
                using (SqliteConnection conn = Connect(DbFile))
                using (SqliteConnection mem = Connect(":memory:"))
                {
                    // The schema runs against the existing file on every setup, so its statements
                    // must succeed when the tables already exist.
                    Run(conn, schema);
                    Run(mem, schema);
                    // Table names come from the in-memory copy and exclude SQLite's internal
                    // tables, whose names begin with sqlite.
                    foreach (object[] t in Rows(mem, "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%'"))
                    {
                        string table = (string)t[0];
                        List<string> have = new List<string>();
                        foreach (object[] c in Rows(conn, "PRAGMA table_info(" + table + ")"))
                        {
                            have.Add(((string)c[1]).ToLower());
                        }
                        foreach (object[] c in Rows(mem, "PRAGMA table_info(" + table + ")"))
                        {
                            // Example: if the schema gives SetUp the columns Id, Address and Port
                            // but the file has only Id and Address, this runs ALTER TABLE SetUp
                            // ADD COLUMN Port with Port's declared type. Columns that exist only
                            // in the file are left alone.
                            if (!have.Contains(((string)c[1]).ToLower()))
                            {
                                // 表名、列名来自 schema.sql 本身
                                Run(conn, "ALTER TABLE " + table + " ADD COLUMN " + c[1] + " " + c[2]);
                            }
                        }
                    }
                }
                ready = true;
            }
        }

        /// <summary>
        /// Opens at once; the caller owns the connection and must dispose it.
        /// </summary>
        private static SqliteConnection Connect(string file)
        {
            SqliteConnection conn = new SqliteConnection("Data Source=" + file + ";Version=3;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Not locked itself; every caller already holds locker, so the ready check and the setup
        /// cannot race.
        /// </summary>
        private static SqliteConnection Open()
        {
            if (!ready)
            {
                EnsureDatabase();
            }
            return Connect(DbFile);
        }

        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] args)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, ToDb(args[i]));
            }
            return cmd;
        }

        /// <summary>
        /// Examples: true becomes 1L, an enum becomes its integer value, and ulong.MaxValue is
        /// stored as -1L by reinterpreting the bits. A DateTime becomes invariant text with
        /// milliseconds, which FromDb parses back.
        /// </summary>
        private static object ToDb(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is ulong) return unchecked((long)(ulong)v);
            if (v is Enum) return Convert.ToInt64(v);
            return v;
        }

        /// <summary>
        /// Reads every row into memory before the reader is disposed. Database NULLs stay as DBNull
        /// in the arrays.
        /// </summary>
        private static List<object[]> Rows(SqliteConnection conn, string sql, params object[] args)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand cmd = Command(conn, sql, args))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>在给定连接（事务）上执行一条语句</summary>
        public static int Run(SqliteConnection conn, string sql, params object[] args)
        {
            // This overload checks no lock and no ready flag; it is meant for the connection given
            // to a Tran body or used in EnsureDatabase.
            using (SqliteCommand cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>在给定连接（事务）上取第一行第一列</summary>
        public static object RunScalar(SqliteConnection conn, string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(conn, sql, args))
            {
                object v = cmd.ExecuteScalar();
                // A NULL value and a query with no rows both come back as null.
                return v is DBNull ? null : v;
            }
        }

        /// <summary>执行一条语句，返回影响的行数</summary>
        public static int Exec(string sql, params object[] args)
        {
            // Each call opens and closes its own connection under the lock. The affected-row count
            // is passed back unchanged, which punchDAL relies on to decide between update and
            // insert.
            lock (locker)
            {
                using (SqliteConnection conn = Open())
                {
                    return Run(conn, sql, args);
                }
            }
        }

        /// <summary>在一个事务里执行多条语句；失败时回滚并返回 false</summary>
        public static bool Tran(Action<SqliteConnection> body)
        {
            // The body runs on the same connection as the transaction, while the lock is held.
            // Exceptions thrown while opening, before the try, are not caught and reach the
            // caller.
            lock (locker)
            {
                using (SqliteConnection conn = Open())
                using (SqliteTransaction tr = conn.BeginTransaction())
                {
                    // Any exception from the body or from Commit is rolled back, logged and turned
                    // into false, so callers see no exception.
                    try
                    {
                        body(conn);
                        tr.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        LogHelper.ErrorLog("本地库批量写入失败", ex);
                        return false;
                    }
                }
            }
        }

        /// <summary>第一行第一列；没有行时为 null</summary>
        public static object Scalar(string sql, params object[] args)
        {
            lock (locker)
            {
                using (SqliteConnection conn = Open())
                using (SqliteCommand cmd = Command(conn, sql, args))
                {
                    object v = cmd.ExecuteScalar();
                    return v is DBNull ? null : v;
                }
            }
        }

        /// <summary>第一行第一列的文本；没有值时为 ""</summary>
        public static string Text(string sql, params object[] args)
        {
            // Both NULL and no row give "", so a caller cannot tell them apart.
            object v = Scalar(sql, args);
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Exists(string sql, params object[] args)
        {
            // A row whose first column is NULL counts as absent, the same as no row.
            return Scalar(sql, args) != null;
        }

        /// <summary>第一列的全部值，逗号连接</summary>
        public static string Csv(string sql, params object[] args)
        {
            List<string> list = new List<string>();
            foreach (object[] row in Query(sql, args))
            {
                // Query keeps NULLs as DBNull, so both null and DBNull are skipped. Example:
                // values 3, NULL, 5 give "3,5".
                if (row[0] != null && !(row[0] is DBNull)) list.Add(Convert.ToString(row[0], CultureInfo.InvariantCulture));
            }
            return string.Join(",", list);
        }

        public static List<object[]> Query(string sql, params object[] args)
        {
            lock (locker)
            {
                using (SqliteConnection conn = Open())
                {
                    return Rows(conn, sql, args);
                }
            }
        }

        /// <summary>查询并按列名填到 T 的同名属性或字段上</summary>
        public static List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            // Members are resolved once from the column names before rows are read. Columns with
            // no matching member are skipped, and members with no column keep whatever new T()
            // gave them.
            List<T> list = new List<T>();
            lock (locker)
            {
                using (SqliteConnection conn = Open())
                using (SqliteCommand cmd = Command(conn, sql, args))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    MemberInfo[] members = new MemberInfo[r.FieldCount];
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        members[i] = Member(typeof(T), r.GetName(i));
                    }
                    while (r.Read())
                    {
                        T item = new T();
                        for (int i = 0; i < members.Length; i++)
                        {
                            if (members[i] != null) Set(item, members[i], r.GetValue(i));
                        }
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        private static MemberInfo Member(Type t, string name)
        {
            const BindingFlags f = BindingFlags.Public | BindingFlags.Instance;
            // Exact-case public property first, then field, then the same two lookups ignoring
            // case. Example: column "address" finds property Address on the second pass.
            MemberInfo m = (MemberInfo)t.GetProperty(name, f) ?? t.GetField(name, f);
            return m ?? (MemberInfo)t.GetProperty(name, f | BindingFlags.IgnoreCase) ?? t.GetField(name, f | BindingFlags.IgnoreCase);
        }

        private static void Set(object item, MemberInfo m, object v)
        {
            PropertyInfo p = m as PropertyInfo;
            if (p != null)
            {
                // Read-only properties are skipped silently.
                if (p.CanWrite) p.SetValue(item, FromDb(v, p.PropertyType), null);
            }
            else
            {
                FieldInfo f = (FieldInfo)m;
                f.SetValue(item, FromDb(v, f.FieldType));
            }
        }

        /// <summary>库里的值转成属性的类型；转不了时取默认值</summary>
        private static object FromDb(object v, Type type)
        {
            // def is the zero value for a non-nullable value type (0, false, DateTime.MinValue)
            // and null for everything else, including Nullable<T>.
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            object def = type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (v == null || v is DBNull) return def;
            try
            {
                // If the stored value is not a byte array, this yields null.
                if (t == typeof(byte[])) return v as byte[];
                if (t == typeof(string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
                string s = v as string;
                // Blank or whitespace-only text maps to the default instead of failing a parse.
                if (s != null && s.Trim() == "") return def;
                // Parses the text ToDb wrote. A non-string, non-DateTime value leaves s null, the
                // parse throws, and the catch returns the default.
                if (t == typeof(DateTime)) return v is DateTime ? v : DateTime.Parse(s, CultureInfo.InvariantCulture);
                // Text counts as true only for "1" or "true" in any case; numbers count as true
                // when they are non-zero.
                if (t == typeof(bool)) return s != null ? (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) : Convert.ToInt64(v) != 0;
                // Reverses the ToDb bit reinterpretation: a stored -1 comes back as
                // 18446744073709551615.
                if (t == typeof(ulong)) return unchecked((ulong)Convert.ToInt64(v, CultureInfo.InvariantCulture));
                if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(v, CultureInfo.InvariantCulture));
                // Any conversion that fails is caught below. Example: the text "abc" read into an
                // int gives 0.
                return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return def;
            }
        }

        /// <summary>
        /// 把一组 id（逗号分隔的文本或集合，"3_" 前缀去掉）追加到参数表 args，返回 IN (...) 里的 "@p3,@p4"；
        /// 没有 id 时返回 "NULL"（IN (NULL) 不匹配任何行）
        /// </summary>
        public static string In(List<object> args, object ids)
        {
            // A string is split on commas and any other IEnumerable is walked directly. Anything
            // else, such as a single number, leaves items null and yields "NULL".
            IEnumerable items = ids as string != null ? ((string)ids).Split(',') : ids as IEnumerable;
            List<string> names = new List<string>();
            if (items != null)
            {
                foreach (object o in items)
                {
                    string s = o == null ? "" : o.ToString().Trim();
                    if (s.StartsWith("3_")) s = s.Substring(2);
                    if (s == "") continue;
                    long n;
                    // Example: args already holds three values and ids is "3_12, 7,abc", so 12L,
                    // 7L and "abc" are appended and "@p3,@p4,@p5" is returned. Names come from
                    // args.Count, so args must already hold exactly the earlier parameters in
                    // order. Numeric text is added as long and other text is kept as a string.
                    args.Add(long.TryParse(s, out n) ? (object)n : s);
                    names.Add("@p" + (args.Count - 1));
                }
            }
            return names.Count == 0 ? "NULL" : string.Join(",", names);
        }
    }
}
