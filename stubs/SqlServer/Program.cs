// A stand-in for SQL Server, for this project's tests and local runs.
// It speaks the small subset of TDS 7.4 that Mono's System.Data.SqlClient needs (PRELOGIN without TLS,
// LOGIN7, SQL batches, sp_executesql RPCs, transaction-manager requests) and runs the SQL on SQLite,
// one SQLite file per database, translating the bits of T-SQL the project uses that SQLite lacks.
// Usage: SqlServer [--port N] [--data DIR] [--init name=script.sql]... (several scripts for one name run in turn)
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = 1433;
string dataDir = "./sqldata";
var inits = new List<(string Name, string Script)>();
for (int i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
    switch (args[i])
    {
        case "--port": port = int.Parse(Next()); break;
        case "--data": dataDir = Next(); break;
        case "--init":
            var kv = Next().Split('=', 2);
            if (kv.Length != 2) throw new ArgumentException("--init takes name=path.sql");
            inits.Add((kv[0], kv[1]));
            break;
        default:
            Console.Error.WriteLine("usage: SqlServer [--port N] [--data DIR] [--init name=path.sql]...");
            return 2;
    }
}

Directory.CreateDirectory(dataDir);
foreach (var scripts in inits.GroupBy(x => x.Name.ToLowerInvariant()))
    Sql.InitDatabase(dataDir, scripts.Key, scripts.Select(x => x.Script).ToArray());

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"listening on 127.0.0.1:{port}");
int spid = 50;
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    int id = Interlocked.Increment(ref spid);
    _ = Task.Run(() => new Session(client, dataDir, id).Run());
}

// SQLite side: files, T-SQL translation, value conversion.
static class Sql
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public static string PathFor(string dataDir, string db)
    {
        if (!Regex.IsMatch(db, @"^[\w.-]+$") || db.StartsWith('.'))
            throw new ArgumentException($"bad database name '{db}'");
        return Path.Combine(dataDir, db.ToLowerInvariant() + ".db"); // names are case-insensitive, as on SQL Server
    }

    public static SqliteConnection Open(string path)
    {
        var conn = new SqliteConnection($"Data Source={path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    // Creates database `name` from T-SQL scripts, run in turn, if it does not exist yet.
    public static void InitDatabase(string dataDir, string name, string[] scripts)
    {
        string path = PathFor(dataDir, name);
        if (File.Exists(path)) return;
        try
        {
            using var conn = Open(path);
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = Translate(string.Join("\n", scripts.Select(File.ReadAllText)));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        catch
        {
            SqliteConnection.ClearAllPools();
            foreach (var f in new[] { path, path + "-wal", path + "-shm" }) File.Delete(f);
            throw;
        }
        Console.WriteLine($"created database {name} from {string.Join(", ", scripts)}");
    }

    // Rewrites the T-SQL the project uses into SQLite SQL. String literals, [names] and comments are
    // copied untouched; only the code between them is rewritten.
    public static string Translate(string sql)
    {
        var result = new StringBuilder();
        var code = new StringBuilder();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i], n = i + 1 < sql.Length ? sql[i + 1] : '\0';
            string close = c switch { '\'' => "'", '[' => "]", '"' => "\"", '-' when n == '-' => "\n", '/' when n == '*' => "*/", _ => null };
            if (close == null) { code.Append(c); i++; continue; }
            if (c == '\'' && code.Length > 0 && code[^1] is 'N' or 'n' && (code.Length == 1 || !IsWord(code[^2])))
                code.Length--; // N'...' is just '...' to SQLite
            result.Append(TranslateCode(code.ToString()));
            code.Clear();
            int end = sql.IndexOf(close, i + 1, StringComparison.Ordinal);
            // a doubled quote or bracket inside a literal escapes it
            while (end >= 0 && close.Length == 1 && close != "\n" && end + 1 < sql.Length && sql[end + 1] == close[0])
                end = sql.IndexOf(close, end + 2, StringComparison.Ordinal);
            end = end < 0 ? sql.Length : end + close.Length;
            result.Append(sql, i, end - i);
            i = end;
        }
        result.Append(TranslateCode(code.ToString()));
        return result.ToString();
    }

    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#';

    static string TranslateCode(string s)
    {
        const RegexOptions I = RegexOptions.IgnoreCase;
        s = Regex.Replace(s, @"\bgetdate\s*\(\s*\)", "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))", I);
        s = Regex.Replace(s, @"@@identity\b", "last_insert_rowid()", I);
        s = Regex.Replace(s, @"\b(big)?int\s+identity\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null|\s+null|\s+primary\s+key(\s+(non)?clustered)?)*",
            "INTEGER PRIMARY KEY AUTOINCREMENT", I);
        // SQL Server matches parameter names without regard to case; SQLite does not.
        return Regex.Replace(s, @"(?<![@\w])@\w+", m => m.Value.ToLowerInvariant());
    }

    // A parameter value as it is stored in SQLite.
    public static object ToSqlite(object v) => v switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        Guid g => g.ToString("D"),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        _ => v,
    };

    public static DateTime? ParseDate(object v) =>
        v is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    public static Guid? ParseGuid(object v) => v switch
    {
        string s when Guid.TryParse(s, out var g) => g,
        byte[] b when b.Length == 16 => new Guid(b),
        _ => null,
    };
}

// Result column kinds, chosen from the declared SQLite column type.
enum Kind { Int, BigInt, Bit, Float, DateTime, Guid, NVarChar }

// One TDS client connection, with its own SQLite connection.
class Session
{
    // Token and status values from MS-TDS.
    const byte ColMetadata = 0x81, Row = 0xD1, Error = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD, ReturnStatus = 0x79;
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10;
    const ushort CmdSelect = 0xC1, CmdInsert = 0xC3;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, CP1252, case-insensitive
    static readonly Encoding Latin1 = Encoding.Latin1; // single-byte data in code page 1252 (Latin1 is close enough)

    readonly TcpClient client;
    readonly NetworkStream net;
    readonly string dataDir;
    readonly int spid;
    readonly MemoryStream outBuf = new();
    readonly BinaryWriter w;
    SqliteConnection db;
    int packetSize = 4096;
    byte packetId;
    long tranId;       // current transaction descriptor, 0 when none
    long nextTranId;

    public Session(TcpClient client, string dataDir, int spid)
    {
        this.client = client;
        net = client.GetStream();
        this.dataDir = dataDir;
        this.spid = spid;
        w = new BinaryWriter(outBuf, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, msg) = ReadMessage();
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(msg); break;
                    case 0x01: Batch(msg); break;
                    case 0x03: Rpc(msg); break;
                    case 0x0E: TransactionManager(msg); break;
                    default: WriteError($"TDS packet type {type} is not supported by this stand-in"); WriteDone(Done, DoneError, 0, 0); break;
                }
                Send();
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine($"spid {spid}: {e}"); }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // Reads one message, reassembled from packets until the end-of-message status bit. Other status
    // bits (such as RESETCONNECTION on a pooled connection's first request) are ignored.
    (byte Type, byte[] Data) ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        do
        {
            net.ReadExactly(header);
            var part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            body.Write(part);
        } while ((header[1] & 1) == 0);
        return (header[0], body.ToArray());
    }

    // Sends the buffered tokens as one tabular-result message split at the packet size.
    void Send()
    {
        var data = outBuf.ToArray();
        outBuf.SetLength(0);
        int chunk = packetSize - 8, offset = 0;
        do
        {
            int n = Math.Min(chunk, data.Length - offset);
            bool last = offset + n == data.Length;
            var packet = new byte[n + 8];
            packet[0] = 4;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            packet[4] = (byte)(spid >> 8); packet[5] = (byte)spid;
            packet[6] = ++packetId;
            Array.Copy(data, offset, packet, 8, n);
            net.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    /// <summary>
    /// The reply ignores the client's PRELOGIN options and always reports encryption as not
    /// supported (value 2), where SQL Server negotiates encryption and may require TLS.
    /// </summary>
    void PreLogin()
    {
        // option table: token, offset, length; then the data
        byte[][] values = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, BitConverter.GetBytes(spid), new byte[] { 0 } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.Write((byte)i);
            w.Write((byte)(offset >> 8)); w.Write((byte)offset);
            w.Write((byte)0); w.Write((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var v in values) w.Write(v);
    }

    /// <summary>
    /// Only the packet size and database name are read from LOGIN7; the user name and password are
    /// never checked, so any login succeeds if the database file opens, unlike SQL Server, which
    /// authenticates the login.
    /// </summary>
    void Login(byte[] msg)
    {
        int requested = BitConverter.ToInt32(msg, 8);
        string database = Ucs2(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70));
        // An empty database name always falls back to master in this stub, where SQL Server uses
        // the login's default database.
        if (database == "") database = "master";
        try
        {
            db = Sql.Open(Sql.PathFor(dataDir, database));
        }
        catch (Exception e)
        {
            WriteError($"Cannot open database \"{database}\" requested by the login. {e.Message}", 4060, 11);
            WriteDone(Done, DoneError, 0, 0);
            return;
        }
        WriteEnvChange(1, database, "master");
        WriteEnvChange(7, Collation, Array.Empty<byte>());
        int oldSize = packetSize;
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        WriteEnvChange(4, packetSize.ToString(), oldSize.ToString());
        const string prog = "Microsoft SQL Server";
        w.Write(LoginAck);
        w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteBVarChar(prog);
        w.Write(new byte[] { 11, 0, 0x08, 0x34 }); // 11.0.2100
        WriteDone(Done, 0, 0, 0);
    }

    void Batch(byte[] msg)
    {
        int headers = BitConverter.ToInt32(msg, 0);
        Execute(Ucs2(msg, headers, (msg.Length - headers) / 2), new List<(string, object)>(), false);
    }

    void Rpc(byte[] msg)
    {
        int p = BitConverter.ToInt32(msg, 0);
        int nameLength = BitConverter.ToUInt16(msg, p); p += 2;
        string proc;
        if (nameLength == 0xFFFF) { proc = BitConverter.ToUInt16(msg, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(msg, p); p += 2; }
        else { proc = Ucs2(msg, p, nameLength); p += nameLength * 2; }
        p += 2; // option flags
        var values = new List<(string Name, object Value)>();
        try
        {
            while (p < msg.Length && msg[p] != 0x80 && msg[p] != 0xFF) // stop at a batch separator
            {
                string name = Ucs2(msg, p + 1, msg[p]); p += 1 + msg[p] * 2;
                p++; // status flags
                values.Add((name, ReadValue(msg, ref p)));
            }
            // Only sp_executesql runs here; any other procedure name or ID gets an error, where
            // SQL Server would execute the named stored procedure.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || values[0].Value is not string)
                throw new NotSupportedException($"only sp_executesql is supported, got {proc}");
        }
        catch (Exception e)
        {
            WriteError(e.Message);
            WriteDone(DoneProc, DoneError, 0, 0);
            return;
        }
        // The second argument, the parameter declaration list, is skipped and never parsed, so
        // values keep their wire types and are not checked against declarations as SQL Server
        // does.
        Execute((string)values[0].Value, values.Skip(2).ToList(), true);
    }

    // Reads one RPC parameter's TYPE_INFO and value.
    static object ReadValue(byte[] m, ref int p)
    {
        byte type = m[p++];
        if (type is 0x26 or 0x68 or 0x6D or 0x6F or 0x24) // INTN, BITN, FLTN, DATETIMN, GUID: max length byte
        {
            p++;
            int len = m[p++];
            int at = p; p += len;
            if (len == 0) return DBNull.Value;
            return type switch
            {
                0x26 => len switch { 1 => (long)m[at], 2 => BitConverter.ToInt16(m, at), 4 => BitConverter.ToInt32(m, at), _ => BitConverter.ToInt64(m, at) },
                0x68 => m[at] != 0 ? 1L : 0L,
                0x6D => len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at),
                0x6F => ToDateTime(m, at),
                _ => new Guid(m.AsSpan(at, 16)),
            };
        }
        if (type is 0xE7 or 0xA7 or 0xAF) // NVARCHAR, VARCHAR, CHAR: USHORT max length + collation
        {
            int max = BitConverter.ToUInt16(m, p);
            p += 2 + 5;
            var enc = type == 0xE7 ? Encoding.Unicode : Latin1;
            if (max == 0xFFFF) // PLP: total length, then chunks until a zero-length one
            {
                if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return DBNull.Value; }
                p += 8;
                var bytes = new MemoryStream();
                for (int len; (len = BitConverter.ToInt32(m, p)) != 0; p += 4 + len) bytes.Write(m, p + 4, len);
                p += 4;
                return enc.GetString(bytes.ToArray());
            }
            int n = BitConverter.ToUInt16(m, p); p += 2;
            if (n == 0xFFFF) return DBNull.Value;
            p += n;
            return enc.GetString(m, p - n, n);
        }
        if (type == 0x63) // NTEXT: LONG max length + collation, LONG length
        {
            p += 4 + 5;
            int n = BitConverter.ToInt32(m, p); p += 4;
            if (n == -1) return DBNull.Value;
            p += n;
            return Encoding.Unicode.GetString(m, p - n, n);
        }
        throw new NotSupportedException($"parameter type 0x{type:X2} is not supported by this stand-in");
    }

    static DateTime ToDateTime(byte[] m, int at) =>
        new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0));

    void TransactionManager(byte[] msg)
    {
        int p = BitConverter.ToInt32(msg, 0);
        int request = BitConverter.ToUInt16(msg, p); p += 2;
        try
        {
            switch (request)
            {
                // Only begin, commit and rollback are handled, and the isolation level and name
                // sent with a begin are ignored; BEGIN IMMEDIATE blocks other writers to the whole
                // database file, where SQL Server honours the isolation level and locks only what
                // statements touch.
                case 5: Begin(); break;
                case 7 or 8:
                    p += 1 + msg[p] * 2; // transaction name
                    bool beginNew = p < msg.Length && (msg[p] & 1) != 0;
                    if (request == 8) Rollback();
                    else
                    {
                        try { Exec("COMMIT"); WriteTranEnd(9); }
                        catch { Rollback(); throw; }
                    }
                    if (beginNew) Begin();
                    break;
                default: throw new NotSupportedException($"transaction request {request} is not supported by this stand-in");
            }
            WriteDone(Done, 0, 0, 0);
        }
        catch (Exception e)
        {
            WriteError(e.Message);
            WriteDone(Done, DoneError, 0, 0);
        }
    }

    void Begin()
    {
        Exec("BEGIN IMMEDIATE");
        tranId = ++nextTranId;
        w.Write(EnvChange); w.Write((ushort)(1 + 1 + 8 + 1)); w.Write((byte)8);
        w.Write((byte)8); w.Write(tranId); w.Write((byte)0);
    }

    void Rollback()
    {
        try { Exec("ROLLBACK"); } catch (SqliteException) { } // SQLite may have rolled back already
        WriteTranEnd(10);
    }

    void WriteTranEnd(byte type) // ENVCHANGE commit (9) or rollback (10): old value is the descriptor
    {
        if (tranId == 0) return;
        w.Write(EnvChange); w.Write((ushort)(1 + 1 + 1 + 8)); w.Write(type);
        w.Write((byte)0); w.Write((byte)8); w.Write(tranId);
        tranId = 0;
    }

    void Exec(string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // Runs a batch or an sp_executesql statement and writes its results.
    void Execute(string sql, List<(string Name, object Value)> parameters, bool rpc)
    {
        byte done = rpc ? DoneInProc : Done;
        long affected = -1;
        ushort status = 0;
        try
        {
            using var cmd = db.CreateCommand();
            // The statement runs as SQLite SQL after Translate's few rewrites, so T-SQL beyond
            // them fails or behaves as SQLite does rather than as SQL Server would.
            cmd.CommandText = Sql.Translate(sql);
            foreach (var (name, value) in parameters)
            {
                string n = name.ToLowerInvariant();
                if (!cmd.Parameters.Contains(n)) cmd.Parameters.AddWithValue(n, Sql.ToSqlite(value));
            }
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0) WriteResultSet(reader, done);
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        catch (Exception e)
        {
            // Every failure goes out as error 50000 at severity 16 with SQLite's message, where
            // SQL Server sends its own error numbers and texts.
            WriteError(e.Message);
            status = DoneError;
        }
        if (rpc)
        {
            // Row counts are always tagged with the INSERT command code, whatever the statement
            // was, where SQL Server reports the statement's own command.
            if (affected >= 0) WriteDone(DoneInProc, DoneMore | DoneCount, CmdInsert, affected);
            w.Write(ReturnStatus); w.Write(status == 0 ? 0 : 1);
            WriteDone(DoneProc, status, 0, 0);
        }
        else if (affected >= 0) WriteDone(Done, (ushort)(status | DoneCount), CmdInsert, affected);
        else WriteDone(Done, status, 0, 0);
    }

    void WriteResultSet(SqliteDataReader r, byte done)
    {
        int count = r.FieldCount;
        var kinds = new Kind[count];
        w.Write(ColMetadata);
        w.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            string declared;
            try { declared = r.GetDataTypeName(i).ToLowerInvariant(); } catch (InvalidOperationException) { declared = "text"; }
            // Column types come only from SQLite's declared type, so computed columns and
            // unmatched types such as decimal go out as NVARCHAR(max), where SQL Server sends each
            // expression's real type.
            kinds[i] = declared.Contains("bigint") ? Kind.BigInt
                : declared.Contains("int") ? Kind.Int
                : declared.Contains("bit") ? Kind.Bit
                : declared.Contains("float") || declared.Contains("real") || declared.Contains("double") ? Kind.Float
                : declared.Contains("datetime") ? Kind.DateTime
                : declared.Contains("uniqueidentifier") ? Kind.Guid
                : Kind.NVarChar;
            w.Write(0u);          // user type
            w.Write((ushort)1);   // flags: nullable
            switch (kinds[i])
            {
                case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case Kind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case Kind.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break; // NVARCHAR(max)
            }
            string colName = r.GetName(i);
            WriteBVarChar(colName.Length > 128 ? colName[..128] : colName);
        }
        long rows = 0;
        while (r.Read())
        {
            w.Write(Row);
            for (int i = 0; i < count; i++) WriteValue(kinds[i], r.IsDBNull(i) ? null : r.GetValue(i));
            rows++;
        }
        WriteDone(done, DoneMore | DoneCount, CmdSelect, rows);
    }

    void WriteValue(Kind kind, object v)
    {
        switch (kind)
        {
            case Kind.Int or Kind.BigInt or Kind.Bit or Kind.Float:
                if (v is not (long or double)) { w.Write((byte)0); return; }
                if (kind == Kind.Int) { w.Write((byte)4); w.Write(unchecked((int)Convert.ToInt64(v))); }
                else if (kind == Kind.BigInt) { w.Write((byte)8); w.Write(Convert.ToInt64(v)); }
                else if (kind == Kind.Bit) { w.Write((byte)1); w.Write((byte)(Convert.ToDouble(v) != 0 ? 1 : 0)); }
                else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                return;
            case Kind.DateTime:
                if (Sql.ParseDate(v) is not DateTime d) { w.Write((byte)0); return; }
                long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0); // 1/300 s
                int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                w.Write((byte)8); w.Write(days); w.Write((uint)ticks);
                return;
            case Kind.Guid:
                if (Sql.ParseGuid(v) is not Guid g) { w.Write((byte)0); return; }
                w.Write((byte)16); w.Write(g.ToByteArray());
                return;
            default: // PLP: total length, one chunk, terminator
                if (v == null) { w.Write(ulong.MaxValue); return; }
                string s = v is byte[] b ? "0x" + Convert.ToHexString(b) : Convert.ToString(v, CultureInfo.InvariantCulture);
                var bytes = Encoding.Unicode.GetBytes(s);
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                return;
        }
    }

    void WriteDone(byte token, ushort status, ushort curCmd, long rows)
    {
        w.Write(token); w.Write(status); w.Write(curCmd); w.Write(rows);
    }

    void WriteError(string message, int number = 50000, byte severity = 16)
    {
        if (message.Length > 2000) message = message[..2000];
        const string server = "sqlite-standin";
        w.Write(Error);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(number); w.Write((byte)1); w.Write(severity);
        w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
        WriteBVarChar(server);
        WriteBVarChar("");
        w.Write(1); // line number
    }

    void WriteEnvChange(byte type, string newValue, string oldValue)
    {
        w.Write(EnvChange);
        w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        w.Write(type);
        WriteBVarChar(newValue);
        WriteBVarChar(oldValue);
    }

    void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write(EnvChange);
        w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
        w.Write(type);
        w.Write((byte)newValue.Length); w.Write(newValue);
        w.Write((byte)oldValue.Length); w.Write(oldValue);
    }

    void WriteBVarChar(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static string Ucs2(byte[] m, int offset, int chars) => Encoding.Unicode.GetString(m, offset, chars * 2);
}
