// Stand-in for the Access database engine (DAO): only the members the program calls, with the work handed to SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using Mono.Data.Sqlite;

namespace Microsoft.Office.Interop.Access.Dao
{
    public class DBEngine
    {
        static DBEngine() { SqliteFunction.RegisterFunction(typeof(ValFunction)); }

        /// <summary>Opens an .mdb (really a SQLite file). Exclusive and the password in Connect are ignored.</summary>
        public Database OpenDatabase(string Name, object Options = null, object ReadOnly = null, object Connect = null)
        {
            if (!File.Exists(Name)) throw new FileNotFoundException("Could not find file '" + Name + "'.", Name);
            bool ro = ReadOnly != null && !(ReadOnly is Missing) && Convert.ToBoolean(ReadOnly);
            return new Database(Name, ro);
        }
    }

    /// <summary>Access's Val() as a SQLite function: VAL(x).</summary>
    [SqliteFunction(Name = "VAL", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ValFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return args[0] == null || args[0] is DBNull ? 0.0 : Conversion.Val(Convert.ToString(args[0], CultureInfo.InvariantCulture));
        }
    }

    public class Property
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class Database
    {
        internal readonly SqliteConnection cn;
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        internal Database(string name, bool readOnly)
        {
            cn = new SqliteConnection("Data Source=" + name + ";Version=3;FailIfMissing=True" + (readOnly ? ";Read Only=True" : ""));
            cn.Open();
            string version = cn.ServerVersion;
            using (var f = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var b = new byte[100];
                if (f.Read(b, 0, 100) == 100)
                {
                    int n = b[96] << 24 | b[97] << 16 | b[98] << 8 | b[99];
                    if (n > 0) version = n / 1000000 + "." + n / 1000 % 1000 + "." + n % 1000;
                }
            }
            Properties.Add(new Property { Name = "Name", Value = name });
            Properties.Add(new Property { Name = "Updatable", Value = !readOnly });
            // Version is the SQLite version, taken from the file header or the connection. DAO
            // reports the Jet/ACE database format version here instead.
            Properties.Add(new Property { Name = "Version", Value = version });
        }

        public List<Property> Properties { get; } = new List<Property>();

        /// <summary>A table name gives a table-type recordset (Index/Seek work); anything else is run as Access SQL.</summary>
        public Recordset OpenRecordset(string Name, object Type = null)
        {
            if (IsTable(Name)) return new Recordset(this, "select rowid, * from " + Q(Name), null, Name, true);
            var ps = new List<Parameter>();
            return Query(Translate(Name, ps), ps);
        }

        /// <summary>The query is not saved in the file, whatever the name.</summary>
        public QueryDef CreateQueryDef(string Name, string SQLText) { return new QueryDef(this, SQLText); }

        public void Close() { cn.Close(); }

        static readonly Regex singleTable = new Regex(@"^\s*select\s.*?\sfrom\s+(\[[^\]]+\]|""[^""]+""|\w+)(\s+(as\s+)?\w+)?\s*((where|order|limit)\b.*)?$", I);

        // A SELECT from one table also reads the rowid (hidden) so that the recordset can write back.
        internal Recordset Query(string sql, List<Parameter> ps)
        {
            var m = singleTable.Match(sql);
            // A join, UNION, DISTINCT or GROUP BY query, or one not reading a single real table,
            // gives a read-only recordset in this stub. DAO can update through many join queries.
            string table = m.Success && !Regex.IsMatch(sql, @"\b(join|union|distinct|group\s+by)\b", I) ? m.Groups[1].Value.Trim('[', ']', '"') : null;
            if (table != null && !IsTable(table)) table = null;
            if (table != null) sql = Regex.Replace(sql, @"^\s*select\s", "select rowid, ", I);
            return new Recordset(this, sql, ps, table, false);
        }

        internal int Exec(string sql, IEnumerable<Parameter> ps, params object[] values)
        {
            using (var c = Cmd(sql, ps, values)) return c.ExecuteNonQuery();
        }

        internal object Scalar(string sql, params object[] values)
        {
            using (var c = Cmd(sql, null, values)) return c.ExecuteScalar();
        }

        // Parameters: the named ones (declared in PARAMETERS) as @name, then the values as @p0, @p1, ...
        internal SqliteCommand Cmd(string sql, IEnumerable<Parameter> ps, params object[] values)
        {
            var c = cn.CreateCommand();
            c.CommandText = sql;
            foreach (var p in ps ?? new Parameter[0])
                c.Parameters.AddWithValue("@" + p.Name, ToDb(Conv(p.Value, Kind(p.Type))));
            for (int i = 0; i < values.Length; i++) c.Parameters.AddWithValue("@p" + i, ToDb(values[i]));
            return c;
        }

        internal bool IsTable(string name)
        {
            return Convert.ToInt64(Scalar("select count(*) from sqlite_master where type = 'table' and lower(name) = lower(@p0)", name)) > 0;
        }

        internal static string Q(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        // Index "Part" of table "ProdCsgn" is the SQLite index "ProdCsgn.Part" (or just "Part"); "PrimaryKey" falls back to the key columns.
        internal List<string> IndexColumns(string table, string index)
        {
            var cols = new List<string>();
            var name = Scalar("select name from sqlite_master where type = 'index' and lower(tbl_name) = lower(@p0) and lower(name) in (lower(@p0 || '.' || @p1), lower(@p1))", table, index) as string;
            string sql = name != null ? "pragma index_info(" + Q(name) + ")" : "pragma table_info(" + Q(table) + ")";
            var keyed = new List<KeyValuePair<long, string>>();
            using (var c = Cmd(sql, null))
            using (var r = c.ExecuteReader())
                while (r.Read())
                    if (name != null) keyed.Add(new KeyValuePair<long, string>(Convert.ToInt64(r["seqno"]), r["name"].ToString()));
                    else if (Convert.ToInt64(r["pk"]) > 0) keyed.Add(new KeyValuePair<long, string>(Convert.ToInt64(r["pk"]), r["name"].ToString()));
            if (name == null && !index.Equals("PrimaryKey", StringComparison.OrdinalIgnoreCase) || keyed.Count == 0)
                throw new Exception("'" + index + "' isn't an index in this table.");
            return keyed.OrderBy(k => k.Key).Select(k => k.Value).ToList();
        }

        // ---- Access SQL -> SQLite SQL ----

        static readonly Regex literal = new Regex("'(?:[^']|'')*'");

        /// <summary>Translates Access SQL; a leading PARAMETERS clause is removed and its names are added to ps.</summary>
        internal static string Translate(string sql, List<Parameter> ps)
        {
            var m = Regex.Match(sql, @"^\s*PARAMETERS\s+([^;]*);", I);
            if (m.Success)
            {
                foreach (var decl in m.Groups[1].Value.Split(','))
                {
                    var t = decl.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, 2);
                    ps.Add(new Parameter { Name = t[0].Trim('[', ']'), Type = t.Length > 1 ? t[1] : "" });
                }
                sql = sql.Substring(m.Length);
            }
            var sb = new StringBuilder();
            int last = 0;
            foreach (Match lit in literal.Matches(sql))
            {
                string outside = Outside(sql.Substring(last, lit.Index - last), ps), text = lit.Value;
                sb.Append(outside);
                if (Regex.IsMatch(outside, @"\blike\s*$", I))
                {
                    bool escape = text.IndexOfAny(new[] { '_', '%' }) >= 0;
                    if (escape) text = text.Replace("_", "\\_").Replace("%", "\\%");
                    text = text.Replace('*', '%').Replace('?', '_') + (escape ? " ESCAPE '\\'" : "");
                }
                sb.Append(text);
                last = lit.Index + lit.Length;
            }
            sb.Append(Outside(sql.Substring(last), ps));
            sql = sb.ToString();
            var top = Regex.Match(sql, @"^(\s*select\s+(distinct\s+)?)top\s+(\d+)\s+", I);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd(' ', ';', '\t', '\r', '\n') + " LIMIT " + top.Groups[3].Value;
            return sql;
        }

        // Translation of SQL text outside string literals.
        static string Outside(string s, List<Parameter> ps)
        {
            s = Regex.Replace(s, "#([^#]+)#", m =>
            {
                var d = ParseDate(m.Groups[1].Value);
                return "'" + (d.HasValue ? Iso(d.Value) : m.Groups[1].Value) + "'";
            });
            s = s.Replace("&", "||");
            s = Regex.Replace(s, @"(?<=(=|<>)\s*)\b(true|yes|false|no)\b(?![\w\]""])", m => Regex.IsMatch(m.Value, "^(true|yes)$", I) ? "1" : "0", I);
            s = Regex.Replace(s, @"(?<![\w\[""])group\b(?!\s+by\b)(?![\]""])", "\"$0\"", I);
            foreach (var p in ps)
                s = Regex.Replace(s, @"(?<![\w@\[\.""])" + Regex.Escape(p.Name) + @"(?![\w\]""])", "@" + p.Name, I);
            return s;
        }

        // ---- values ----

        static readonly string[] dateFormats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "d/MMM/yyyy", "d-MMM-yyyy", "d MMM yyyy", "d/MMM/yyyy H:mm:ss" };

        internal static DateTime? ParseDate(string s)
        {
            DateTime d;
            s = s.Trim();
            if (DateTime.TryParseExact(s, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        internal static string Iso(DateTime d)
        {
            return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static readonly string[] kinds = { "bBIT|YESNO|BOOL", "dDATE|TIME", "sCHAR|TEXT|MEMO|CLOB|STRING", "fDOUB|CURR|SINGLE|REAL|FLOA|NUM|DEC|MONEY", "iINT|LONG|COUNTER|BYTE|SHORT|AUTOINC" };

        /// <summary>Declared type -> b(ool), d(ate), s(tring), f(loat), i(nt), or '\0' (value as it comes).</summary>
        internal static char Kind(string type)
        {
            type = (type ?? "").ToUpperInvariant();
            foreach (var k in kinds) if (Regex.IsMatch(type, k.Substring(1))) return k[0];
            return '\0';
        }

        /// <summary>Converts a value to the .NET type for a column kind (DBNull for null/Missing).</summary>
        internal static object Conv(object v, char kind)
        {
            if (v == null || v is DBNull || v is Missing) return DBNull.Value;
            string s = v as string;
            switch (kind)
            {
                case 'b':
                    if (v is bool) return v;
                    if (s == null) return Convert.ToDouble(v) != 0;
                    s = s.Trim().ToLowerInvariant();
                    return s == "true" || s == "yes" || s == "on" || !(s == "false" || s == "no" || s == "off") && Conversion.Val(s) != 0;
                case 'd':
                    if (v is DateTime) return v;
                    if (s == null) return DateTime.FromOADate(Convert.ToDouble(v));
                    var d = ParseDate(s);
                    return d.HasValue ? (object)d.Value : DBNull.Value;
                case 'i':
                    double n = s != null ? Conversion.Val(s) : v is bool ? ((bool)v ? -1 : 0) : Convert.ToDouble(v);
                    n = Math.Round(n);
                    return n >= int.MinValue && n <= int.MaxValue ? (object)(int)n : (long)n;
                case 'f':
                    return s != null ? Conversion.Val(s) : v is bool ? ((bool)v ? -1.0 : 0.0) : Convert.ToDouble(v);
                case 's':
                    return Convert.ToString(v, CultureInfo.CurrentCulture);
                default:
                    return v is decimal ? Convert.ToDouble(v) : v;
            }
        }

        /// <summary>.NET value -> the form stored in SQLite (bool 1/0, date ISO text).</summary>
        internal static object ToDb(object v)
        {
            // A true value is written as 1, whereas Access stores a Yes/No true as -1. As a
            // result, SQL comparing such a column with -1 finds no rows here.
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is DateTime) return Iso((DateTime)v);
            return v ?? DBNull.Value;
        }

        /// <summary>Orders values as an Access index does: nulls lowest, numbers numerically, text ignoring case.</summary>
        internal static int Compare(object a, object b)
        {
            bool na = a == null || a is DBNull, nb = b == null || b is DBNull;
            if (na || nb) return na == nb ? 0 : na ? -1 : 1;
            if (a is DateTime && b is DateTime) return ((DateTime)a).CompareTo((DateTime)b);
            if (a is string || b is string || a is DateTime || b is DateTime)
                return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.OrdinalIgnoreCase);
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        }
    }

    public class Field
    {
        internal Recordset rs;
        internal int index;
        public string Name { get; set; }
        /// <summary>The value typed by the column's declared type; set only between Edit/AddNew and Update.</summary>
        public object Value { get { return rs.Get(index); } set { rs.Set(index, value); } }
    }

    public class Fields
    {
        internal readonly List<Field> list = new List<Field>();
        public Field this[string name]
        {
            get
            {
                var f = list.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new Exception("Item not found in this collection.");
                return f;
            }
        }
        public Field this[int index] { get { return list[index]; } }
        public int Count { get { return list.Count; } }
    }

    public class Parameter
    {
        internal string Type;
        internal string Name;
        public object Value { get; set; }
    }

    public class Parameters
    {
        internal readonly List<Parameter> list = new List<Parameter>();
        public Parameter this[string name]
        {
            get
            {
                var p = list.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new Exception("Item not found in this collection.");
                return p;
            }
        }
        public Parameter this[int index] { get { return list[index]; } }
    }

    public class QueryDef
    {
        readonly Database db;
        readonly string sql;

        internal QueryDef(Database db, string text)
        {
            this.db = db;
            sql = Database.Translate(text, Parameters.list);
        }

        /// <summary>The parameters declared in the PARAMETERS clause, in order.</summary>
        public Parameters Parameters { get; } = new Parameters();
        public Recordset OpenRecordset(object Type = null) { return db.Query(sql, Parameters.list); }
        /// <summary>Runs an action query.</summary>
        public void Execute(object Options = null) { db.Exec(sql, Parameters.list); }
    }

    /// <summary>All rows are held in memory. A table or one-table SELECT writes back by rowid.</summary>
    public class Recordset
    {
        class Row { public long Id; public object[] V; }

        readonly Database db;
        readonly string table;       // table written back to, or null (read-only)
        readonly bool isTable;       // table-type: Index and Seek allowed
        readonly char[] kinds;
        List<Row> rows = new List<Row>();
        int pos;
        bool deleted, adding;
        object[] buffer;             // values being edited (Edit/AddNew)
        bool[] changed;
        string index;
        int[] indexFields;

        internal Recordset(Database db, string sql, List<Parameter> ps, string table, bool isTable)
        {
            this.db = db;
            this.table = table;
            this.isTable = isTable;
            Fields = new Fields();
            using (var c = db.Cmd(sql, ps))
            using (var r = c.ExecuteReader())
            {
                int skip = table != null ? 1 : 0;
                kinds = new char[r.FieldCount - skip];
                for (int i = 0; i < kinds.Length; i++)
                {
                    Fields.list.Add(new Field { rs = this, index = i, Name = r.GetName(i + skip) });
                    kinds[i] = Database.Kind(r.GetDataTypeName(i + skip));
                }
                while (r.Read())
                {
                    var row = new Row { Id = skip == 1 ? r.GetValue(0) as long? ?? 0 : 0, V = new object[kinds.Length] };
                    for (int i = 0; i < kinds.Length; i++) row.V[i] = Database.Conv(Raw(r, i + skip), kinds[i]);
                    rows.Add(row);
                }
            }
        }

        // Mono.Data.Sqlite converts by the declared type itself and throws on a malformed date: then take the text.
        static object Raw(SqliteDataReader r, int i)
        {
            try { return r.GetValue(i); }
            catch { try { return r.GetString(i); } catch { return DBNull.Value; } }
        }

        public Fields Fields { get; private set; }
        public bool NoMatch { get; private set; }
        public bool EOF { get { return pos >= rows.Count; } }
        /// <summary>
        /// This is the number of rows held, all of which are read when the recordset opens. A DAO
        /// dynaset instead counts only the rows accessed so far until MoveLast.
        /// </summary>
        public int RecordCount { get { return rows.Count; } }

        /// <summary>Table-type only: orders the rows by the named index and moves to the first.</summary>
        public string Index
        {
            get { return index; }
            set
            {
                if (!isTable) throw new Exception("Operation is not supported for this type of object.");
                indexFields = db.IndexColumns(table, value).Select(c => Fields.list.FindIndex(f => string.Equals(f.Name, c, StringComparison.OrdinalIgnoreCase))).ToArray();
                index = value;
                Sort();
                pos = 0;
                deleted = false;
                buffer = null;
            }
        }

        int CompareKeys(object[] row, object[] keys)
        {
            for (int k = 0; k < keys.Length; k++)
            {
                int c = Database.Compare(row[indexFields[k]], keys[k]);
                if (c != 0) return c;
            }
            return 0;
        }

        void Sort()
        {
            if (indexFields != null)
                rows = rows.OrderBy(r => r.V, Comparer<object[]>.Create((a, b) =>
                {
                    foreach (int i in indexFields)
                    {
                        int c = Database.Compare(a[i], b[i]);
                        if (c != 0) return c;
                    }
                    return 0;
                })).ToList();
        }

        // First row (from lo) whose keys compare >= 0 (or > 0 when strict); rows are in index order.
        int Bound(object[] keys, bool strict)
        {
            int lo = 0, hi = rows.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2, c = CompareKeys(rows[mid].V, keys);
                if (strict ? c > 0 : c >= 0) hi = mid; else lo = mid + 1;
            }
            return lo;
        }

        /// <summary>Finds by the current Index: "=", "&gt;=", "&gt;" give the first match, "&lt;=", "&lt;" the last. Missing keys are ignored.</summary>
        public void Seek(string Comparison, object Key1, params object[] Keys)
        {
            if (indexFields == null) throw new Exception("Operation is not supported for this type of object.");
            var keys = new[] { Key1 }.Concat(Keys ?? new object[0]).TakeWhile(k => !(k is Missing)).Take(indexFields.Length)
                .Select((k, j) => Database.Conv(k, kinds[indexFields[j]])).ToArray();
            int lower = Bound(keys, false), upper = Bound(keys, true), found;
            switch (Comparison.Trim())
            {
                case "=": found = lower < upper ? lower : -1; break;
                case ">": found = upper; break;
                case "<": found = lower - 1; break;
                case "<=": found = upper - 1; break;
                default: found = lower; break;
            }
            NoMatch = found < 0 || found >= rows.Count;
            pos = NoMatch ? rows.Count : found;
            deleted = false;
            buffer = null;
        }

        Row Current
        {
            get
            {
                if (deleted || EOF) throw new Exception("No current record.");
                return rows[pos];
            }
        }

        internal object Get(int i) { return buffer != null ? buffer[i] : Current.V[i]; }

        internal void Set(int i, object value)
        {
            if (buffer == null) throw new Exception("Update without AddNew or Edit.");
            string s = value as string;
            if (s != null && "dfi".IndexOf(kinds[i]) >= 0 && !(kinds[i] == 'd' ? Database.ParseDate(s).HasValue : Information.IsNumeric(s)))
                throw new Exception("Data type conversion error.");
            buffer[i] = Database.Conv(value, kinds[i]);
            changed[i] = true;
        }

        void Move(int p)
        {
            pos = Math.Max(0, Math.Min(p, rows.Count));
            deleted = false;
            buffer = null;
        }

        /// <summary>
        /// On an empty recordset these moves just leave EOF true. DAO raises "No current record"
        /// for MoveFirst or MoveLast with no rows.
        /// </summary>
        public void MoveFirst() { Move(0); }
        public void MoveLast(int Options = 0) { Move(rows.Count - 1); }

        /// <summary>After Delete, moves to the row that followed the deleted one.</summary>
        public void MoveNext()
        {
            if (EOF) throw new Exception("No current record.");
            Move(deleted ? pos : pos + 1);
        }

        /// <summary>Returns object[field, row] for up to NumRows rows (default 1) from the current one, moving past them.</summary>
        public object GetRows(object NumRows = null)
        {
            int n = NumRows == null || NumRows is Missing ? 1 : Convert.ToInt32(NumRows);
            int k = deleted ? 0 : Math.Max(0, Math.Min(n, rows.Count - pos));
            var a = new object[kinds.Length, k];
            for (int r = 0; r < k; r++)
                for (int f = 0; f < kinds.Length; f++) a[f, r] = rows[pos + r].V[f];
            Move(pos + k);
            return a;
        }

        void CheckUpdatable()
        {
            if (table == null) throw new Exception("Database or object is read-only.");
        }

        public void Edit()
        {
            CheckUpdatable();
            buffer = (object[])Current.V.Clone();
            changed = new bool[kinds.Length];
            adding = false;
        }

        public void AddNew()
        {
            CheckUpdatable();
            buffer = Enumerable.Repeat<object>(DBNull.Value, kinds.Length).ToArray();
            changed = new bool[kinds.Length];
            adding = true;
        }

        /// <summary>Writes the edited/new row. After AddNew the new row is added to the recordset (in index order for a
        /// table with Index set, else at the end) and the current row stays the one current before AddNew.</summary>
        public void Update(int UpdateType = 1, bool Force = false)
        {
            if (buffer == null) throw new Exception("Update without AddNew or Edit.");
            var cols = Enumerable.Range(0, kinds.Length).Where(i => changed[i]).ToList();
            var values = cols.Select(i => buffer[i]).ToList();
            var names = cols.Select(i => Database.Q(Fields.list[i].Name)).ToList();
            var set = cols.Select((c, j) => "@p" + j).ToList();
            if (adding)
            {
                // Access fills COUNTER (AutoNumber) columns itself.
                using (var c = db.Cmd("pragma table_info(" + Database.Q(table) + ")", null))
                using (var r = c.ExecuteReader())
                    while (r.Read())
                        if (r["type"].ToString().ToUpperInvariant().Contains("COUNTER") && !names.Contains(Database.Q(r["name"].ToString()), StringComparer.OrdinalIgnoreCase))
                        {
                            names.Add(Database.Q(r["name"].ToString()));
                            // A COUNTER column gets the table's current maximum plus one, so a
                            // number freed by deleting the highest row is given out again. An
                            // Access AutoNumber does not reuse it before the database is
                            // compacted.
                            set.Add("(select ifnull(max(" + Database.Q(r["name"].ToString()) + "), 0) + 1 from " + Database.Q(table) + ")");
                        }
                db.Exec("insert into " + Database.Q(table) + (names.Count == 0 ? " default values" : " (" + string.Join(", ", names) + ") values (" + string.Join(", ", set) + ")"), null, values.ToArray());
                var row = new Row { Id = Convert.ToInt64(db.Scalar("select last_insert_rowid()")), V = buffer };
                using (var c = db.Cmd("select * from " + Database.Q(table) + " where rowid = @p0", null, row.Id))
                using (var r = c.ExecuteReader())
                    if (r.Read())
                        for (int j = 0; j < r.FieldCount; j++)
                        {
                            int i = Fields.list.FindIndex(f => string.Equals(f.Name, r.GetName(j), StringComparison.OrdinalIgnoreCase));
                            if (i >= 0) row.V[i] = Database.Conv(Raw(r, j), kinds[i]);
                        }
                Row current = EOF || deleted ? null : rows[pos];
                rows.Add(row);
                Sort();
                if (current != null) pos = rows.IndexOf(current);
                else if (!deleted) pos = rows.Count;
            }
            else if (cols.Count > 0)
            {
                values.Add(Current.Id);
                db.Exec("update " + Database.Q(table) + " set " + string.Join(", ", names.Select((n, j) => n + " = @p" + j)) + " where rowid = @p" + cols.Count, null, values.ToArray());
                Row current = Current;
                current.V = buffer;
                Sort();
                pos = rows.IndexOf(current);
            }
            buffer = null;
        }

        /// <summary>Deletes the current row; there is no current row until the next move.</summary>
        public void Delete()
        {
            CheckUpdatable();
            db.Exec("delete from " + Database.Q(table) + " where rowid = @p0", null, Current.Id);
            rows.RemoveAt(pos);
            deleted = true;
            buffer = null;
        }

        /// <summary>
        /// Only the edit buffer is dropped, and the rows stay readable and writable afterwards. A
        /// closed DAO Recordset raises an error on any further use.
        /// </summary>
        public void Close() { buffer = null; }
    }
}
