// Stand-in for Microsoft SQL Server, which no registry serves: a small TDS 7.4 server on 127.0.0.1
// that runs what this project's SqlClient code sends on SQLite, one file per database
// (<folder>/<database>.db). It answers PRELOGIN without TLS, LOGIN7, SQL batches, RPC sp_executesql
// and the SqlBulkCopy exchange (metadata batch, insert bulk, bulk-load rows), and translates the
// T-SQL the project uses into SQLite. Usage: dotnet SqlServer.dll <port> <folder> [<database>=<script.sql> ...]
// where each <database>=<script.sql> runs that T-SQL script (batches split on GO lines) before listening.
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

/// <summary>
/// Runs one background thread per accepted client, and each thread has its own Session and SQLite
/// connection, so sessions share nothing but the database files on disk. A Session reads whole TDS
/// messages, answers each by message type, and hands SQL text through Sql (splitting and dialect
/// translation) to SQLite. Reader decodes client values and Tds encodes replies. Unlike SQL Server,
/// it performs no authentication and no encryption, and it supports only the request shapes handled
/// below.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Directory.CreateDirectory(args[1]);
        foreach (var a in args.Skip(2)) new Session(null, args[1]).Script(a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1));
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => { try { new Session(client, args[1]).Run(); } catch (Exception e) { Console.Error.WriteLine("session ended: " + e.Message); } finally { client.Close(); } }) { IsBackground = true }.Start();
        }
    }
}

enum Kind { Int, BigInt, Bit, Float, DateTime, NVarChar, VarBinary }

class Column
{
    public string Name; public Kind Kind; public int Len = 4000; public bool Max, Identity;
    public Column(string name, Kind kind) { Name = name; Kind = kind; }

    // A declared SQL type ("varchar (50)", "bit", "image", "INTEGER"): its name and its length, if any.
    public static readonly Regex Declared = new(@"^\s*\[?(\w+)\]?\s*(?:\(\s*(-?\d+))?");

    // Maps a declared SQL type to the type sent back.
    public static Column FromDeclared(string name, string decl)
    {
        var m = Declared.Match(decl ?? "");
        string t = m.Groups[1].Value.ToLowerInvariant();
        int len = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        switch (t)
        {
            case "int": case "integer": case "smallint": case "tinyint": return new Column(name, Kind.Int);
            case "bigint": return new Column(name, Kind.BigInt);
            case "bit": return new Column(name, Kind.Bit);
            // decimal, numeric, money and smallmoney come back as 8-byte float, unlike SQL Server,
            // which sends its exact decimal and money types, so such values can lose precision
            // here.
            case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney": case "double": return new Column(name, Kind.Float);
            // date and datetime2 columns are sent as plain datetime, unlike SQL Server, which
            // sends its own date and datetime2 types with their wider range and precision.
            case "datetime": case "smalldatetime": case "date": case "datetime2": return new Column(name, Kind.DateTime);
            case "image": case "blob": return new Column(name, Kind.VarBinary) { Max = true };
            case "varbinary": case "binary": return new Column(name, Kind.VarBinary) { Len = len <= 0 ? 8000 : len, Max = len <= 0 || len > 8000 };
            case "text": case "ntext": return new Column(name, Kind.NVarChar) { Max = true };
            // Any unlisted type falls through to nvarchar, so uniqueidentifier columns are sent as
            // text rather than as the GUID type SQL Server uses.
            default: return new Column(name, Kind.NVarChar) { Len = len == 0 ? 4000 : len, Max = len < 0 || len > 4000 };
        }
    }
}

class Result
{
    public List<Column> Columns; public List<object[]> Rows = new(); public int Affected = -1;
}

class Session
{
    readonly NetworkStream net;
    readonly string folder;
    SqliteConnection db;
    bool fmtOnly;
    string bulkTable;
    int packetSize = 4096;

    public Session(TcpClient c, string folder) { net = c?.GetStream(); this.folder = folder; }

    public void Script(string database, string path)
    {
        db = Open(Path.Combine(folder, database + ".db"));
        foreach (var batch in Regex.Split(File.ReadAllText(path), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            Batch(batch, null, new Tds(), false);
        db.Close();
    }

    public void Run()
    {
        while (true)
        {
            var (type, data) = ReadMessage();
            if (type < 0) { db?.Dispose(); return; }
            var w = new Tds();
            switch (type)
            {
                case 0x12: PreLogin(w); break;
                case 0x10: Login(data, w); break;
                case 0x01: Batch(Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)), null, w, false); break;
                case 0x03: Rpc(data, w); break;
                case 0x07: BulkLoad(data, w); break;
                case 0x06: w.Done(0xFD, 0x20, 0); break;
                default: w.Done(0xFD, 0, 0); break;
            }
            Send(w.ToArray());
        }
    }

    (int, byte[]) ReadMessage()
    {
        var ms = new MemoryStream();
        int type;
        while (true)
        {
            var h = new byte[8];
            if (!ReadFull(h)) return (-1, null);
            type = h[0];
            var body = new byte[((h[2] << 8) | h[3]) - 8];
            if (!ReadFull(body)) return (-1, null);
            ms.Write(body);
            if ((h[1] & 1) != 0) break;
        }
        return (type, ms.ToArray());
    }

    bool ReadFull(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int r = net.Read(b, n, b.Length - n);
            if (r <= 0) return false;
            n += r;
        }
        return true;
    }

    void Send(byte[] payload)
    {
        int max = packetSize - 8, id = 1;
        for (int off = 0; off < payload.Length || off == 0; off += max)
        {
            int n = Math.Min(max, payload.Length - off);
            bool last = off + n >= payload.Length;
            var h = new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, (byte)id++, 0 };
            net.Write(h);
            net.Write(payload, off, n);
            if (last) break;
        }
    }

    static int HeadersLength(byte[] d) => d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;

    void PreLogin(Tds w)
    {
        // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS, then the terminator.
        byte[][] values = { new byte[] { 14, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int off = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.B((byte)i); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)values[i].Length);
            off += values[i].Length;
        }
        w.B(0xFF);
        foreach (var v in values) w.Bytes(v);
    }

    void Login(byte[] d, Tds w)
    {
        packetSize = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        // The user name and password in LOGIN7 are never checked, and SQLite creates the database
        // file on first use, unlike SQL Server, which checks credentials and refuses a login to a
        // database that does not exist.
        string database = Field(68);
        if (database == "") database = "master";
        db = Open(Path.Combine(folder, database + ".db"));
        w.EnvChange(1, database, "master");
        w.B(0xE3); w.U16(8); w.B(7); w.B(5); w.Bytes(Tds.Collation); w.B(0);
        w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        var ack = new Tds();
        ack.B(1); ack.Bytes(new byte[] { 0x74, 0, 0, 4 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 14, 0, 0x0F, 0xA0 });
        w.B(0xAD); w.U16(ack.Length); w.Bytes(ack.ToArray());
        if ((d[27] & 0x10) != 0) { w.B(0xAE); w.B(0xFF); }
        w.Done(0xFD, 0, 0);
    }

    static SqliteConnection Open(string path)
    {
        var c = new SqliteConnection("Data Source=" + path);
        c.Open();
        // SQL Server's default collation: case-insensitive, trailing spaces ignored.
        c.CreateCollation("SQLSERVER", (x, y) => string.Compare(x.TrimEnd(' '), y.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        c.CreateFunction("getdate", () => Tds.Text(DateTime.Now));
        c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        // It returns a random GUID just as newid does, unlike SQL Server, where successive values
        // from newsequentialid increase.
        c.CreateFunction("newsequentialid", () => Guid.NewGuid().ToString().ToUpperInvariant());
        c.CreateFunction("isnull", (object a, object b) => a ?? b);
        c.CreateFunction("len", (string s) => s?.TrimEnd().Length);
        // It returns the unquoted, lowercased name whether or not such an object exists, unlike
        // SQL Server, which returns an integer id, or NULL when the object is missing.
        c.CreateFunction("object_id", (string n) => Sql.Unquote(n).ToLowerInvariant());
        c.CreateFunction("sqltype", (string t) => { string b = Column.Declared.Match(t ?? "").Groups[1].Value.ToLowerInvariant(); return b == "integer" ? "int" : b; });
        c.CreateFunction("sqllen", (string t) =>
        {
            var m = Column.Declared.Match(t ?? "");
            string b = m.Groups[1].Value.ToLowerInvariant();
            if (b == "image" || b == "text") return (long?)2147483647;
            if (b == "ntext") return 1073741823;
            if (b.Contains("char") || b.Contains("binary")) return m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 1;
            return null;
        });
        return c;
    }

    // ---- requests ----

    void Rpc(byte[] d, Tds w)
    {
        var r = new Reader(d, HeadersLength(d));
        int nameLen = r.U16();
        string name = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLen);
        r.U16();
        var pars = new List<(string, object)>();
        while (r.Pos < d.Length)
        {
            string pname = r.Chars(r.B());
            r.B();
            var ti = r.TypeInfo(false);
            pars.Add((pname, r.Value(ti)));
        }
        if (!name.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || pars.Count == 0)
        {
            w.Error("Could not find stored procedure '" + name + "'.");
            w.Done(0xFE, 0x02, 0);
            return;
        }
        var sqlParams = new List<SqliteParameter>();
        for (int i = 2; i < pars.Count; i++) sqlParams.Add(new SqliteParameter(pars[i].Item1, Storage(pars[i].Item2) ?? DBNull.Value));
        Batch((string)pars[0].Item2, sqlParams, w, true);
    }

    void Batch(string text, List<SqliteParameter> pars, Tds w, bool rpc)
    {
        var tableVars = new List<string>();
        bool failed = false;
        try
        {
            var stmts = Sql.Split(text);
            for (int i = 0; i < stmts.Count; i++)
            {
                Result res;
                try { res = Execute(stmts[i], pars, tableVars, out bool skipNext); if (skipNext) i++; }
                catch (Exception e)
                {
                    Console.Error.WriteLine("FAILED: " + stmts[i] + "\n  " + e.Message);
                    w.Error(e.Message + " (statement: " + stmts[i].Trim() + ")");
                    failed = true;
                    // The whole batch stops at the first failing statement, unlike SQL Server,
                    // which carries on with the next statement after many statement-level errors,
                    // such as a key violation.
                    break;
                }
                if (res == null) continue;
                if (res.Columns != null) w.ResultSet(res, fmtOnly);
                bool counted = res.Affected >= 0 || res.Columns != null;
                w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(0x01 | (counted ? 0x10 : 0)), res.Columns != null ? res.Rows.Count : Math.Max(res.Affected, 0), (ushort)(res.Columns != null ? 0xC1 : 0));
            }
        }
        finally
        {
            foreach (var t in tableVars) Run("DROP TABLE IF EXISTS temp." + t, null);
        }
        if (rpc) { w.B(0x79); w.I32(0); }
        w.Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(failed ? 0x02 : 0), 0);
    }

    // Runs one T-SQL statement; null when it has nothing to report.
    Result Execute(string stmt, List<SqliteParameter> pars, List<string> tableVars, out bool skipNext)
    {
        skipNext = false;
        string s = stmt.Trim();
        Match m;
        if (s.Length == 0) return null;
        if ((m = Regex.Match(s, @"^SET\s+FMTONLY\s+(ON|OFF)", RegexOptions.IgnoreCase)).Success) { fmtOnly = m.Groups[1].Value.ToUpperInvariant() == "ON"; return null; }
        // SET options other than FMTONLY are accepted and ignored. So SET NOCOUNT ON still leaves
        // row counts in the DONE tokens, unlike SQL Server.
        if (Regex.IsMatch(s, @"^SET\s", RegexOptions.IgnoreCase)) return new Result();
        if ((m = Regex.Match(s, @"^IF\s+(NOT\s+)?EXISTS\s*(\(.*\))$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            var r = Run("SELECT EXISTS " + Sql.Translate(m.Groups[2].Value, tableVars), pars);
            skipNext = ((long)r.Rows[0][0] != 0) == m.Groups[1].Success;
            return null;
        }
        if ((m = Regex.Match(s, @"^exec\w*\s+[\w\.\[\]]*sp_tablecollations\w*\s+N?'(.*)'", RegexOptions.IgnoreCase)).Success)
            return Run("SELECT cid + 1 AS colid, name, CAST(NULL AS BLOB) AS tds_collation, CAST(NULL AS TEXT) AS collation_name FROM pragma_table_info('" + Sql.Unquote(m.Groups[1].Value).Replace("'", "''") + "')", null);
        if ((m = Regex.Match(s, @"^insert\s+bulk\s+((?:\[[^\]]*\]|[\w\.])+)", RegexOptions.IgnoreCase)).Success)
        {
            bulkTable = Sql.Unquote(m.Groups[1].Value);
            return new Result();
        }
        if ((m = Regex.Match(s, @"^dbcc\s+checkident\s*\(\s*'?\[?([^,\]']+)\]?'?\s*,\s*RESEED\s*,\s*(\d+)", RegexOptions.IgnoreCase)).Success)
        {
            var p = new List<SqliteParameter> { new("@n", Sql.Unquote(m.Groups[1].Value)), new("@v", long.Parse(m.Groups[2].Value)) };
            if ((long)Run("SELECT COUNT(*) FROM sqlite_master WHERE name = 'sqlite_sequence'", null).Rows[0][0] > 0)
                Run("UPDATE sqlite_sequence SET seq = @v WHERE lower(name) = lower(@n)", p);
            return new Result();
        }
        if ((m = Regex.Match(s, @"^DECLARE\s+@(\w+)\s+table\s*\((.*)\)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            tableVars.Add("tv_" + m.Groups[1].Value);
            var defs = Sql.SplitTop(m.Groups[2].Value, ',').Select(def =>
            {
                var c = Regex.Match(def, @"^\s*(\[?\w+\]?)\s+as\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return c.Success ? c.Groups[1].Value + " AS (" + c.Groups[2].Value + ")" : Regex.Replace(def, @"\bdefault\s+(\w+\s*\(\s*\))", "DEFAULT ($1)", RegexOptions.IgnoreCase);
            });
            Run("CREATE TEMP TABLE tv_" + m.Groups[1].Value + " (" + Sql.Translate(string.Join(",", defs), tableVars) + ")", null);
            return new Result();
        }
        if ((m = Regex.Match(s, @"^ALTER\s+TABLE\s+(\S+)\s+ADD\s+(?!COLUMN\b)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            foreach (var def in Sql.SplitTop(m.Groups[2].Value, ','))
                Run(Sql.Translate("ALTER TABLE " + m.Groups[1].Value + " ADD COLUMN " + def, tableVars), null);
            return new Result();
        }
        var res = Run(Sql.Translate(s, tableVars), pars);
        if (fmtOnly) res.Rows.Clear();
        return res;
    }

    Result Run(string sql, List<SqliteParameter> pars)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        if (pars != null)
            foreach (var p in pars)
                if (Regex.IsMatch(sql, Regex.Escape(p.ParameterName) + @"\b", RegexOptions.IgnoreCase))
                    cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value));
        using var rd = cmd.ExecuteReader();
        var res = new Result();
        if (rd.FieldCount == 0) { res.Affected = rd.RecordsAffected; return res; }
        var schema = rd.GetSchemaTable();
        res.Columns = new List<Column>();
        var declared = new Dictionary<string, Dictionary<string, (string, bool)>>();
        for (int i = 0; i < rd.FieldCount; i++)
        {
            string table = schema.Rows[i]["BaseTableName"] as string, col = schema.Rows[i]["BaseColumnName"] as string;
            Column c = null;
            if (!string.IsNullOrEmpty(table) && !string.IsNullOrEmpty(col))
            {
                if (!declared.TryGetValue(table, out var cols)) declared[table] = cols = TableColumns(table);
                if (cols.TryGetValue(col, out var info))
                {
                    c = Column.FromDeclared(rd.GetName(i), info.Item1);
                    c.Identity = info.Item2;
                }
            }
            res.Columns.Add(c);
        }
        while (rd.Read())
        {
            var row = new object[rd.FieldCount];
            rd.GetValues(row);
            res.Rows.Add(row);
        }
        for (int i = 0; i < res.Columns.Count; i++)
        {
            var vals = res.Rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
            var c = res.Columns[i] ?? (vals.Count == 0 ? new Column(rd.GetName(i), Kind.NVarChar)
                : vals.All(v => v is long) ? new Column(rd.GetName(i), vals.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? Kind.Int : Kind.BigInt)
                : vals.All(v => v is long || v is double) ? new Column(rd.GetName(i), Kind.Float)
                : vals.All(v => v is byte[]) ? new Column(rd.GetName(i), Kind.VarBinary) { Max = true }
                : new Column(rd.GetName(i), Kind.NVarChar));
            if (c.Kind == Kind.NVarChar && vals.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > c.Len)) c.Max = true;
            if (c.Kind == Kind.VarBinary && vals.Any(v => v is byte[] b && b.Length > c.Len)) c.Max = true;
            res.Columns[i] = c;
        }
        return res;
    }

    Dictionary<string, (string, bool)> TableColumns(string table)
    {
        var d = new Dictionary<string, (string, bool)>(StringComparer.OrdinalIgnoreCase);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT name, type, pk FROM pragma_table_info(@t)";
        cmd.Parameters.AddWithValue("@t", table);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) d[rd.GetString(0)] = (rd.GetString(1), rd.GetInt64(2) == 1 && rd.GetString(1).ToUpperInvariant() == "INTEGER");
        return d;
    }

    // A value as SQLite stores it: bits as 1/0, dates as 'yyyy-MM-dd HH:mm:ss[.fff]' text.
    static object Storage(object v) => v switch
    {
        bool b => b ? 1L : 0L,
        DateTime t => Tds.Text(t),
        decimal m => (double)m,
        _ => v
    };

    void BulkLoad(byte[] d, Tds w)
    {
        var r = new Reader(d, 0);
        var cols = new List<(string, TypeInfo)>();
        int count = 0;
        try
        {
            using var tx = db.BeginTransaction();
            SqliteCommand ins = null;
            while (r.Pos < d.Length)
            {
                byte token = r.B();
                if (token == 0x81)
                {
                    int n = r.U16();
                    for (int i = 0; i < n; i++)
                    {
                        r.I32(); r.U16();
                        var ti = r.TypeInfo(true);
                        cols.Add((r.Chars(r.B()), ti));
                    }
                    ins = db.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT INTO [" + bulkTable + "] (" + string.Join(", ", cols.Select(c => "[" + c.Item1 + "]")) + ") VALUES (" + string.Join(", ", cols.Select((c, i) => "@p" + i)) + ")";
                }
                else if (token == 0xD1)
                {
                    ins.Parameters.Clear();
                    for (int i = 0; i < cols.Count; i++) ins.Parameters.AddWithValue("@p" + i, Storage(r.Value(cols[i].Item2)) ?? DBNull.Value);
                    ins.ExecuteNonQuery();
                    count++;
                }
                else break;
            }
            tx.Commit();
            w.Done(0xFD, 0x10, count);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("FAILED bulk load into " + bulkTable + ": " + e.Message);
            w.Error(e.Message);
            w.Done(0xFD, 0x02, 0);
        }
    }
}

// T-SQL to SQLite: statement splitting and the dialect differences the project meets.
static class Sql
{
    static readonly Regex Token = new(@"\s+|--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|""[^""]*""|@@?\w+|\w+|.", RegexOptions.Singleline);
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "DECLARE", "DBCC", "EXEC", "EXECUTE", "IF", "SET", "TRUNCATE" };

    public static string Unquote(string name)
    {
        name = name.Trim().Trim('\'');
        var parts = Regex.Matches(name, @"\[([^\]]*)\]|([^\.\[\]]+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
        // Only the last part of a dotted name is kept. Names that differ only in their schema or
        // database prefix therefore address the same SQLite table, unlike SQL Server.
        return parts.Count == 0 ? name : parts[^1].StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? parts[^1].Substring(4) : parts[^1];
    }

    // Splits a batch into statements: at ';' and at a statement keyword at depth 0 that cannot
    // continue the current statement. "IF [NOT] EXISTS (...)" ends as a statement of its own.
    public static List<string> Split(string text)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        int depth = 0;
        string first = null, prev = null;
        bool sawSet = false, sawSelect = false, inIf = false;
        void Flush() { if (cur.ToString().Trim().Length > 0) list.Add(cur.ToString()); cur.Clear(); first = null; sawSet = sawSelect = inIf = false; }
        foreach (Match m in Token.Matches(text))
        {
            string t = m.Value;
            if (char.IsWhiteSpace(t[0]) || t.StartsWith("--") || t.StartsWith("/*")) { cur.Append(t[0] == '-' || t[0] == '/' ? " " : t); continue; }
            if (t == ";" && depth == 0) { Flush(); prev = null; continue; }
            if (depth == 0 && Starts.Contains(t) && first != null)
            {
                string u = t.ToUpperInvariant();
                bool cont = (u == "SELECT" && ((first == "INSERT" && !sawSelect) || prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT"))
                    || (u == "SET" && first == "UPDATE" && !sawSet)
                    || ((u == "DELETE" || u == "UPDATE") && prev == "ON");
                if (!cont) Flush();
            }
            if (t == "(") depth++;
            if (t == ")") depth--;
            cur.Append(t);
            string up = t.ToUpperInvariant();
            if (first == null) { first = up; inIf = up == "IF"; }
            else if (depth == 0 && up == "SET") sawSet = true;
            else if (depth == 0 && up == "SELECT") sawSelect = true;
            if (inIf && t == ")" && depth == 0) Flush();
            prev = up;
        }
        Flush();
        return list;
    }

    public static List<string> SplitTop(string text, char sep)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        int depth = 0;
        foreach (Match m in Token.Matches(text))
        {
            if (m.Value == "(") depth++;
            if (m.Value == ")") depth--;
            if (depth == 0 && m.Value == sep.ToString()) { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(m.Value);
        }
        if (cur.ToString().Trim().Length > 0) parts.Add(cur.ToString());
        return parts;
    }

    const string SysObjects = "(SELECT lower(name) AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS xtype, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM sqlite_master WHERE type IN ('table', 'view'))";
    const string SysColumns = "(SELECT p.name AS name, lower(m.name) AS object_id, p.cid + 1 AS column_id FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";
    const string InfoColumns = "(SELECT m.name COLLATE NOCASE AS TABLE_NAME, 'dbo' AS TABLE_SCHEMA, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, sqltype(p.type) AS DATA_TYPE, sqllen(p.type) AS CHARACTER_MAXIMUM_LENGTH, CASE p.\"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' ORDER BY m.name, p.cid)";

    public static string Translate(string s, List<string> tableVars)
    {
        var toks = Token.Matches(s).Select(m => m.Value).ToList();
        var sb = new StringBuilder();
        var words = toks.Where(t => !char.IsWhiteSpace(t[0])).ToList();
        bool insertNoInto = words.Count > 1 && words[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase) && !words[1].Equals("INTO", StringComparison.OrdinalIgnoreCase);
        for (int i = 0; i < toks.Count; i++)
        {
            string t = toks[i].StartsWith("N'") ? toks[i].Substring(1) : toks[i], u = t.ToUpperInvariant();
            string next = toks.Skip(i + 1).FirstOrDefault(x => !char.IsWhiteSpace(x[0]));
            if ((u == "DBO" || u == "[DBO]") && next == ".") { i = toks.IndexOf(".", i); continue; }
            if (t.StartsWith("'") && (u == "'TRUE'" || u == "'FALSE'")) t = u == "'TRUE'" ? " 1 " : " 0 ";
            else if (t.StartsWith("[") && u.StartsWith("[DBO.")) t = "[" + t.Substring(5);
            else if (u == "@@TRANCOUNT") t = "0";
            else if (u == "@@IDENTITY" || u == "SCOPE_IDENTITY") t = "last_insert_rowid";
            else if (u == "@@ROWCOUNT") t = "changes()";
            else if (t.StartsWith("@") && tableVars.Contains("tv_" + t.Substring(1))) t = "tv_" + t.Substring(1);
            else if (u == "SYSOBJECTS") t = SysObjects;
            else if (u == "SYS" && next == "." && toks.Skip(i + 1).Where(x => !char.IsWhiteSpace(x[0])).Skip(1).FirstOrDefault()?.ToUpperInvariant() == "COLUMNS") { t = SysColumns; i = toks.FindIndex(i + 1, x => x.ToUpperInvariant() == "COLUMNS"); }
            else if (u == "INFORMATION_SCHEMA" && next == ".") { t = InfoColumns; i = toks.FindIndex(i + 1, x => x.ToUpperInvariant() == "COLUMNS"); }
            sb.Append(t);
            if (insertNoInto && u == "INSERT") sb.Append(" INTO");
        }
        string r = sb.ToString();
        // T-SQL "UPDATE T SET ... FROM T WHERE ...": in SQLite that FROM would join T with itself.
        var upd = Regex.Match(r, @"^\s*UPDATE\s+\[?(\w+)\]?\s+SET\s", RegexOptions.IgnoreCase);
        if (upd.Success) r = Regex.Replace(r, @"\bFROM\s+\[?" + upd.Groups[1].Value + @"\]?(?=\s+WHERE\b|\s*$)", "", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(r, @"^\s*(CREATE|ALTER)\s+TABLE", RegexOptions.IgnoreCase))
        {
            r = Regex.Replace(r, @"\[(int|bigint|smallint|tinyint|bit|varchar|nvarchar|char|nchar|text|ntext|datetime|date|image|varbinary|binary|uniqueidentifier|float|real|decimal|numeric|money)\]", "$1", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\(\s*max\s*\)", "(-1)", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\b(TEXTIMAGE_)?ON\s*\[?PRIMARY\]?", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\bWITH\s*\([^)]*\)", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\bCOLLATE\s+\w+", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, @"\bn?(var)?char\b(\s*\(\s*-?\d+\s*\))?", "$0 COLLATE SQLSERVER", RegexOptions.IgnoreCase);
            string identity = @"\b(?:big|small)?int\s+identity\b(\s*\(\s*\d+\s*,\s*\d+\s*\))?";
            if (Regex.IsMatch(r, identity, RegexOptions.IgnoreCase))
            {
                r = Regex.Replace(r, identity, "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                r = Regex.Replace(r, @",?\s*(CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY\s+(NON)?CLUSTERED\s*\([^)]*\)", "", RegexOptions.IgnoreCase);
            }
            r = Regex.Replace(r, @"\b(NON)?CLUSTERED\b", "", RegexOptions.IgnoreCase);
        }
        return r;
    }
}

// Parses what the client sends: TYPE_INFO and values (RPC parameters, bulk-load rows).
record TypeInfo(byte Type, int MaxLen, byte Scale);

class Reader
{
    readonly byte[] d; public int Pos;
    public Reader(byte[] d, int pos) { this.d = d; Pos = pos; }
    public byte B() => d[Pos++];
    public int U16() { int v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(d, Pos); Pos += 4; return v; }
    public byte[] Bytes(int n) { var b = d.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    public TypeInfo TypeInfo(bool colMetadata)
    {
        byte t = B();
        switch (t)
        {
            case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3B: case 0x3E: case 0x3D: case 0x3A: case 0x7A: case 0x3C: return new(t, 0, 0);
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: return new(t, B(), 0);
            case 0x6A: case 0x6C: { int len = B(); B(); return new(t, len, B()); }
            case 0x28: return new(t, 3, 0);
            case 0x29: case 0x2A: case 0x2B: return new(t, 0, B());
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: { int len = U16(); Bytes(5); return new(t, len, 0); }
            case 0xA5: case 0xAD: return new(t, U16(), 0);
            case 0x23: case 0x63: case 0x22:
                {
                    int len = I32();
                    if (t != 0x22) Bytes(5);
                    if (colMetadata) { int parts = B(); for (int i = 0; i < parts; i++) Chars(U16()); }
                    return new(t, len, 0);
                }
            default: throw new InvalidOperationException("unsupported TDS type 0x" + t.ToString("X2"));
        }
    }

    public object Value(TypeInfo ti)
    {
        byte t = ti.Type;
        int fixedLen = t switch { 0x1F => 0, 0x30 => 1, 0x32 => 1, 0x34 => 2, 0x38 => 4, 0x7F => 8, 0x3B => 4, 0x3E => 8, 0x3D => 8, 0x3A => 4, 0x7A => 4, 0x3C => 8, _ => -1 };
        if (fixedLen == 0) return null;
        byte[] v;
        if (fixedLen > 0) v = Bytes(fixedLen);
        else if (t is 0xA7 or 0xAF or 0xE7 or 0xEF or 0xA5 or 0xAD)
        {
            if (ti.MaxLen == 0xFFFF) v = Plp();
            else { int len = U16(); v = len == 0xFFFF ? null : Bytes(len); }
        }
        else if (t is 0x23 or 0x63 or 0x22)
        {
            int len = I32();
            v = len == -1 ? null : Bytes(len);
        }
        else { int len = B(); v = len == 0 ? null : Bytes(len); }
        if (v == null) return null;
        switch (t)
        {
            case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                return v.Length switch { 1 => (long)v[0], 2 => (long)BitConverter.ToInt16(v), 4 => (long)BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
            case 0x32: case 0x68: return v[0] != 0;
            case 0x3B: case 0x3E: case 0x6D: return v.Length == 4 ? (double)BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
            case 0x3D: case 0x3A: case 0x6F:
                return v.Length == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2))
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
            case 0x7A: case 0x3C: case 0x6E:
                return v.Length == 4 ? BitConverter.ToInt32(v) / 10000m : ((long)BitConverter.ToInt32(v) << 32 | BitConverter.ToUInt32(v, 4)) / 10000m;
            case 0x6A: case 0x6C:
                {
                    var mag = new System.Numerics.BigInteger(v.AsSpan(1), true);
                    return (decimal)mag / (decimal)Math.Pow(10, ti.Scale) * (v[0] == 1 ? 1 : -1);
                }
            case 0x24: return new Guid(v).ToString().ToUpperInvariant();
            case 0x28: return new DateTime(1, 1, 1).AddDays(v[0] | v[1] << 8 | v[2] << 16);
            case 0x2A:
                {
                    long ticks = 0; for (int i = v.Length - 4; i >= 0; i--) ticks = ticks << 8 | v[i];
                    return new DateTime(1, 1, 1).AddDays(v[^3] | v[^2] << 8 | v[^1] << 16).AddTicks(ticks * (long)Math.Pow(10, 7 - ti.Scale));
                }
            case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(v);
            case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(v);
            case 0xA5: case 0xAD: case 0x22: return v;
            default: throw new InvalidOperationException("unsupported TDS type 0x" + t.ToString("X2"));
        }
    }

    byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(d, Pos); Pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

// Builds what the server sends: tokens of a tabular result.
class Tds
{
    // The server's collation (SQL_Latin1_General_CP1_CI_AS), sent at login and with each text column.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream ms = new();
    public int Length => (int)ms.Length;
    public byte[] ToArray() => ms.ToArray();
    public void B(byte b) => ms.WriteByte(b);
    public void Bytes(byte[] b) => ms.Write(b);
    public void U16(int v) => ms.Write(BitConverter.GetBytes((ushort)v));
    public void I32(int v) => ms.Write(BitConverter.GetBytes(v));
    public void I64(long v) => ms.Write(BitConverter.GetBytes(v));
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public static string Text(DateTime t) => t.ToString(t.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    public void EnvChange(byte type, string now, string old)
    {
        B(0xE3); U16(3 + 2 * (now.Length + old.Length)); B(type); BVarChar(now); BVarChar(old);
    }

    public void Done(byte token, ushort status, long count, ushort command = 0) { B(token); U16(status); U16(command); I64(count); }

    public void Error(string msg)
    {
        if (msg.Length > 2000) msg = msg.Substring(0, 2000);
        var e = new Tds();
        // Every failure uses the same error number, 50000, with state 1 and severity 16, unlike
        // SQL Server, which gives each kind of error its own number and severity. Clients that
        // branch on error numbers cannot tell failures apart here.
        e.I32(50000); e.B(1); e.B(16); e.USVarChar(msg); e.BVarChar("SqlServer"); e.BVarChar(""); e.I32(1);
        B(0xAA); U16(e.Length); Bytes(e.ToArray());
    }

    public void ResultSet(Result r, bool metadataOnly)
    {
        B(0x81); U16(r.Columns.Count);
        foreach (var c in r.Columns)
        {
            I32(0);
            U16(c.Identity ? 0x19 : 0x09);
            switch (c.Kind)
            {
                case Kind.Int: B(0x26); B(4); break;
                case Kind.BigInt: B(0x26); B(8); break;
                case Kind.Bit: B(0x68); B(1); break;
                case Kind.Float: B(0x6D); B(8); break;
                case Kind.DateTime: B(0x6F); B(8); break;
                case Kind.NVarChar: B(0xE7); U16(c.Max ? 0xFFFF : c.Len * 2); Bytes(Collation); break;
                case Kind.VarBinary: B(0xA5); U16(c.Max ? 0xFFFF : c.Len); break;
            }
            BVarChar(c.Name);
        }
        if (metadataOnly) return;
        foreach (var row in r.Rows)
        {
            B(0xD1);
            for (int i = 0; i < row.Length; i++) Value(r.Columns[i], row[i]);
        }
    }

    void Value(Column c, object v)
    {
        if (v == DBNull.Value || v == null) { Null(c); return; }
        switch (c.Kind)
        {
            case Kind.Int: case Kind.BigInt:
                if (!long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out long l)) { Null(c); return; }
                if (c.Kind == Kind.Int) { B(4); I32((int)l); } else { B(8); I64(l); }
                return;
            case Kind.Bit:
                bool bit = v is string s ? s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || s.Trim() == "1" : Convert.ToDouble(v) != 0;
                B(1); B((byte)(bit ? 1 : 0)); return;
            case Kind.Float:
                B(8); ms.Write(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); return;
            case Kind.DateTime:
                string text = Convert.ToString(v, CultureInfo.InvariantCulture);
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
                    && !DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) { Null(c); return; }
                var since = t - new DateTime(1900, 1, 1);
                B(8); I32(since.Days); ms.Write(BitConverter.GetBytes((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 0.3))); return;
            case Kind.NVarChar:
                Var(Encoding.Unicode.GetBytes(v is byte[] raw ? Encoding.UTF8.GetString(raw) : Convert.ToString(v, CultureInfo.InvariantCulture)), c.Max); return;
            case Kind.VarBinary:
                Var(v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)), c.Max); return;
        }
    }

    void Var(byte[] b, bool plp)
    {
        if (!plp) { U16(b.Length); Bytes(b); return; }
        I64(b.Length);
        if (b.Length > 0) { I32(b.Length); Bytes(b); }
        I32(0);
    }

    void Null(Column c)
    {
        if (c.Kind is Kind.NVarChar or Kind.VarBinary) { if (c.Max) I64(-1); else U16(0xFFFF); }
        else B(0);
    }
}
