// Stand-in for SQL Server for this project's data access code (System.Data.SqlClient, Dapper).
// A TDS 7.x listener that hands each statement to PostgreSQL: pre-login and login without encryption
// (the database comes from Initial Catalog, lowercased), SQL batches, RPC calls of sp_executesql and of
// stored procedures (PL/pgSQL functions, see the SQL stand-in contract in db/), several result sets,
// output parameters, row counts, errors as ERROR tokens, connection reset from the pool.
// T-SQL spellings are rewritten by Rewriter; IF/ELSE and USE are run here.
// Usage: TdsServer [port] [pgHost] [pgPort]   (defaults 1433, $PGHOST or 127.0.0.1, $PGPORT or 55432; user $PGUSER or postgres)
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Npgsql;
using NpgsqlTypes;

static class Program
{
    public static string PgBase;
    static int sessions = 50;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string host = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1";
        string pgPort = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("PGPORT") ?? "55432";
        string user = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres";
        // No pooling here: SqlClient pools its connections, and each one holds its own PostgreSQL session (temp tables).
        PgBase = $"Host={host};Port={pgPort};Username={user};Pooling=false;Include Error Detail=true";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"TDS stand-in listening on 127.0.0.1:{port}, PostgreSQL at {host}:{pgPort}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            int spid = Interlocked.Increment(ref sessions);
            new Thread(() => new Session(client, spid).Run()) { IsBackground = true }.Start();
        }
    }
}

class Session
{
    readonly TcpClient client;
    readonly NetworkStream net;
    readonly int spid;
    int packetSize = 4096;
    byte packetId;
    string loginDb, db;
    NpgsqlConnection pg;
    bool noCount;

    public Session(TcpClient client, int spid)
    {
        this.client = client;
        this.spid = spid;
        net = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = ReadMessage();
                if (data == null) break;
                if ((status & 0x18) != 0 && pg != null) Reset();
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    // Only the requested packet size and the database are read from the login; the
                    // user name and password are never checked, and PostgreSQL is always reached
                    // as PGUSER, unlike SQL Server, which authenticates each login.
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    // Messages are handled one at a time, so an attention is read only after the
                    // request it targets has finished, and nothing is cancelled; SQL Server stops
                    // the running request.
                    case 0x06:
                        var o = new TdsWriter();
                        o.Done(TdsWriter.TokDone, TdsWriter.DoneAttn, 0, 0);
                        Send(o);
                        break;
                    default:
                        var e = new TdsWriter();
                        e.Error(new SqlError(50000, $"TDS message type {type} is not supported by this stand-in."));
                        e.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
                        Send(e);
                        break;
                }
                if (pg != null && pg.FullState.HasFlag(System.Data.ConnectionState.Broken)) break;
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.WriteLine($"session {spid}: {ex}"); }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    (byte type, byte status, byte[] data) ReadMessage()
    {
        var ms = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0, first = 0;
        bool firstPacket = true;
        do
        {
            try { net.ReadExactly(header); }
            catch (EndOfStreamException) { return (0, 0, null); }
            type = header[0];
            status = header[1];
            if (firstPacket) { first = status; firstPacket = false; }
            int len = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            var body = new byte[len];
            net.ReadExactly(body);
            ms.Write(body);
        } while ((status & 1) == 0);
        return (type, first, ms.ToArray());
    }

    void Send(TdsWriter o, byte type = 0x04)
    {
        var data = o.Ms.ToArray();
        int max = packetSize - 8, pos = 0;
        do
        {
            int n = Math.Min(max, data.Length - pos);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(pos + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), (ushort)spid);
            packet[6] = ++packetId;
            Array.Copy(data, pos, packet, 8, n);
            net.Write(packet);
            pos += n;
        } while (pos < data.Length);
    }

    void PreLogin()
    {
        // Options: VERSION, ENCRYPTION = NOT_SUP (no TLS at all), INSTOPT, THREADID (empty), MARS = off.
        var o = new TdsWriter();
        byte[] opts = { 0, 1, 2, 3, 4 };
        int[] lens = { 6, 1, 1, 0, 1 };
        int offset = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            o.Byte(opts[i]);
            o.Bytes(new[] { (byte)(offset >> 8), (byte)offset, (byte)(lens[i] >> 8), (byte)lens[i] });
            offset += lens[i];
        }
        o.Byte(0xFF);
        o.Bytes(new byte[] { 16, 0, 0x10, 0x00, 0, 0 });
        o.Byte(2);
        o.Byte(0);
        o.Byte(0);
        Send(o);
    }

    bool Login(byte[] data)
    {
        int requested = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8));
        string field(int at)
        {
            int off = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            int len = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 2));
            return Encoding.Unicode.GetString(data, off, len * 2);
        }
        string database = field(68);
        // An empty database falls back to the PostgreSQL database named postgres, unlike SQL
        // Server, which uses the login's default database.
        if (database == "") database = "postgres";
        var o = new TdsWriter();
        try
        {
            Open(database);
        }
        catch (Exception ex)
        {
            o.Error(new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed. ({ex.Message})", 11));
            o.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
            Send(o);
            return false;
        }
        loginDb = database;
        o.EnvChange(1, database, "master");
        o.Info(5701, $"Changed database context to '{database}'.");
        o.EnvCollation();
        o.EnvChange(2, "us_english", "");
        o.LoginAck(0x74000004); // the client (corefx SqlClient in Mono) speaks TDS 7.4
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        o.EnvChange(4, packetSize.ToString(), "4096");
        o.Done(TdsWriter.TokDone, 0, 0, 0);
        Send(o);
        return true;
    }

    void Open(string database)
    {
        var next = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Program.PgBase) { Database = database.ToLowerInvariant() }.ConnectionString);
        next.Open();
        pg?.Dispose();
        pg = next;
        db = database;
    }

    /// <summary>A pooled connection is being reused: back to the login database, temp tables gone.</summary>
    void Reset()
    {
        // Only NOCOUNT, the current database and temp tables are reset here; SQL Server's
        // connection reset also returns the other SET options to their defaults.
        noCount = false;
        if (!string.Equals(db, loginDb, StringComparison.OrdinalIgnoreCase)) Open(loginDb);
        else new NpgsqlCommand("DISCARD TEMP", pg).ExecuteNonQuery();
    }

    // ---- SQL batches ----

    void Batch(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        string sql = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
        var o = new TdsWriter();
        try
        {
            // The first failing statement ends the whole batch here; SQL Server goes on with the
            // next statement after statement-level errors such as a duplicate key.
            RunBatch(o, sql, new Dictionary<string, TdsParam>(), TdsWriter.TokDone);
        }
        catch (SqlError e)
        {
            Log(e, sql);
            o.Error(e);
            o.Done(TdsWriter.TokDone, TdsWriter.DoneError, 0, 0);
        }
        o.FinishBatch();
        Send(o);
    }

    static void Log(SqlError e, string sql) => Console.WriteLine($"error {e.Number}: {e.Message}\n  in: {sql.Trim()}");

    void RunBatch(TdsWriter o, string sql, Dictionary<string, TdsParam> vars, byte doneToken)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
            throw new SqlError(102, $"Incorrect syntax near line {errors[0].Line}: {errors[0].Message}");
        // ScriptDom splits the text at GO, so such a text runs here as several batches, while SQL
        // Server would reject GO as incorrect syntax.
        foreach (var batch in script.Batches)
            foreach (var st in batch.Statements)
                Exec(o, st, vars, doneToken);
    }

    void Exec(TdsWriter o, TSqlStatement st, Dictionary<string, TdsParam> vars, byte doneToken)
    {
        switch (st)
        {
            case IfStatement s:
                var args = new List<TdsParam>();
                string cond = Rewriter.Translate(s.Predicate, v => Bind(v, vars, args));
                bool yes;
                using (var cmd = Command($"SELECT CASE WHEN {cond} THEN 1 ELSE 0 END", args))
                    yes = Run(cmd, () => (int)cmd.ExecuteScalar()) == 1;
                if (yes) Exec(o, s.ThenStatement, vars, doneToken);
                else if (s.ElseStatement != null) Exec(o, s.ElseStatement, vars, doneToken);
                break;
            case BeginEndBlockStatement b:
                foreach (var inner in b.StatementList.Statements) Exec(o, inner, vars, doneToken);
                break;
            case UseStatement u:
                string old = db;
                try { Open(u.DatabaseName.Value); }
                catch (Exception ex) { throw new SqlError(911, $"Database '{u.DatabaseName.Value}' does not exist. ({ex.Message})"); }
                o.EnvChange(1, db, old);
                o.Info(5701, $"Changed database context to '{db}'.");
                o.Done(doneToken, TdsWriter.DoneMore, 0, 0);
                break;
            case PredicateSetStatement p:
                // Of all SET options only NOCOUNT takes effect; any other is acknowledged and
                // ignored, while SQL Server applies it.
                if ((p.Options & SetOptions.NoCount) != 0) noCount = p.IsOn;
                o.Done(doneToken, TdsWriter.DoneMore, 0, 0);
                break;
            default:
                var prms = new List<TdsParam>();
                string text = Rewriter.Translate(st, v => Bind(v, vars, prms));
                ushort code = st switch { InsertStatement => 0xC3, DeleteStatement => 0xC4, UpdateStatement => 0xC5, _ => 0 };
                using (var cmd = Command(text, prms))
                    Run(cmd, () => { Results(o, cmd, doneToken, code); return 0; });
                break;
        }
    }

    /// <summary>@name -> $n, binding the caller's value (names case-insensitive, trailing spaces ignored).</summary>
    static string Bind(string name, Dictionary<string, TdsParam> vars, List<TdsParam> bound)
    {
        if (!vars.TryGetValue(TdsParam.KeyOf(name), out var p))
            throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15);
        int i = bound.IndexOf(p);
        if (i < 0) { bound.Add(p); i = bound.Count - 1; }
        return "$" + (i + 1);
    }

    NpgsqlCommand Command(string sql, List<TdsParam> prms)
    {
        var cmd = new NpgsqlCommand(sql, pg);
        foreach (var p in prms)
        {
            object v = p.Value;
            if (v is DateTime dt && dt.Kind != DateTimeKind.Unspecified) v = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.PgType, Value = v });
        }
        return cmd;
    }

    /// <summary>Runs a PostgreSQL call; its errors become SQL Server errors. When PostgreSQL cannot place an
    /// untyped string parameter, the command is tried once more with its strings typed as text.</summary>
    static T Run<T>(NpgsqlCommand cmd, Func<T> f)
    {
        try { return f(); }
        catch (PostgresException e) when ((e.SqlState == "42P18" || e.SqlState == "42P08") && cmd != null && AsText(cmd)) { return Run(null, f); }
        catch (PostgresException e) { throw Map(e); }
        catch (NpgsqlException e) { throw new SqlError(50000, e.Message, 20); }
    }

    static bool AsText(NpgsqlCommand cmd)
    {
        bool any = false;
        foreach (NpgsqlParameter p in cmd.Parameters)
            if (p.NpgsqlDbType == NpgsqlDbType.Unknown) { p.NpgsqlDbType = NpgsqlDbType.Text; any = true; }
        return any;
    }

    static SqlError Map(PostgresException e)
    {
        int number = e.SqlState switch
        {
            "42P01" => 208, "42703" => 207, "42883" => 4121, "42601" => 102, "23505" => 2627, "23502" => 515,
            "23503" => 547, "22P02" => 245, "22012" => 8134, "21000" => 512, "22001" => 8152, _ => 50000
        };
        // A lost PostgreSQL session breaks the connection (class 20), so the client's pool drops it.
        byte cls = e.SqlState.StartsWith("57P") || e.SqlState.StartsWith("08") ? (byte)20 : (byte)16;
        return new SqlError(number, e.MessageText + (e.Detail != null ? " " + e.Detail : ""), cls);
    }

    /// <summary>Sends what one statement returns: a result set, or a DONE with the rows affected.</summary>
    void Results(TdsWriter o, NpgsqlCommand cmd, byte doneToken, ushort cmdCode)
    {
        using var rdr = cmd.ExecuteReader();
        do
        {
            if (rdr.FieldCount > 0)
            {
                int rows = ResultSet(o, rdr);
                o.Done(doneToken, (ushort)(TdsWriter.DoneMore | (noCount ? 0 : TdsWriter.DoneCount)), 0xC1, rows);
            }
            else
            {
                bool counted = cmdCode != 0 && !noCount && rdr.RecordsAffected >= 0;
                o.Done(doneToken, (ushort)(TdsWriter.DoneMore | (counted ? TdsWriter.DoneCount : 0)), cmdCode, counted ? rdr.RecordsAffected : 0);
            }
        } while (rdr.NextResult());
    }

    static int ResultSet(TdsWriter o, NpgsqlDataReader rdr)
    {
        var rows = new List<object[]>();
        while (rdr.Read())
        {
            var row = new object[rdr.FieldCount];
            rdr.GetValues(row);
            rows.Add(row);
        }
        var cols = new List<Col>();
        for (int i = 0; i < rdr.FieldCount; i++)
        {
            int k = i;
            cols.Add(Col.For(rdr.GetName(i), rdr.GetFieldType(i), rows.Select(r => r[k])));
        }
        o.ResultSet(cols, rows);
        return rows.Count;
    }

    // ---- RPC: sp_executesql and stored procedures ----

    void Rpc(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        var o = new TdsWriter();
        while (!r.End)
        {
            ushort nameLen = r.UShort();
            string name = nameLen == 0xFFFF ? null : r.Unicode(nameLen);
            int procId = nameLen == 0xFFFF ? r.UShort() : 0;
            r.UShort();
            var ps = new List<TdsParam>();
            while (!r.End && r.Peek() != 0xFF && r.Peek() != 0xFE && r.Peek() != 0x80) ps.Add(r.Param());
            if (!r.End) r.Byte();
            ushort more = r.End ? (ushort)0 : TdsWriter.DoneMore;
            try
            {
                // Of the system procedures called by id, only 10 (sp_executesql) is handled; the
                // others end in error 2812, while SQL Server runs them.
                if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                    ExecuteSql(o, ps);
                else if (string.Equals(name, "sp_reset_connection", StringComparison.OrdinalIgnoreCase))
                    Reset();
                else if (name != null)
                    CallProcedure(o, name, ps);
                else
                    throw new SqlError(2812, $"System procedure {procId} is not supported by this stand-in.");
                // The return status is always 0, whatever the function did, unlike SQL Server,
                // which sends the procedure's RETURN value.
                o.ReturnStatus(0);
                for (int i = 0; i < ps.Count; i++)
                    if (ps[i].IsOutput) o.ReturnValue(i, ps[i], ps[i].Value);
                o.Done(TdsWriter.TokDoneProc, more, 0, 0);
            }
            catch (SqlError e)
            {
                Log(e, name ?? "sp_executesql " + (ps.Count > 0 ? ps[0].Value : ""));
                o.Error(e, name ?? "");
                o.Done(TdsWriter.TokDoneProc, (ushort)(more | TdsWriter.DoneError), 0, 0);
            }
        }
        Send(o);
    }

    static void CheckNames(List<TdsParam> ps)
    {
        var seen = new HashSet<string>();
        foreach (var p in ps)
            if (p.Name != "" && !seen.Add(p.Key))
                throw new SqlError(8143, $"Parameter '{p.Name}' was supplied multiple times.");
    }

    void ExecuteSql(TdsWriter o, List<TdsParam> ps)
    {
        string sql = ps.Count > 0 ? ps[0].Value as string : null;
        if (sql == null) throw new SqlError(8144, "Procedure sp_executesql expects parameter '@statement'.");
        string decl = ps.Count > 1 ? ps[1].Value as string ?? "" : "";
        var args = ps.Skip(2).ToList();
        CheckNames(args);
        foreach (var p in args)
            if (p.IsDefault)
                throw new SqlError(8178, $"The parameterized query '({decl})' expects the parameter '{p.Name}', which was not supplied.");
        RunBatch(o, sql, args.ToDictionary(p => p.Key), TdsWriter.TokDoneInProc);
    }

    /// <summary>A procedure is a function: SELECT * FROM x(a => $1, ...) in a transaction; OUT refcursors rs1..rsN
    /// are sent as result sets in order, INOUT values go back to the output parameters, _rowcount is the count.</summary>
    void CallProcedure(TdsWriter o, string name, List<TdsParam> ps)
    {
        string proc = name.Split('.').Last().Trim('[', ']', '"').ToLowerInvariant();
        CheckNames(ps);
        var sig = new List<(string name, string mode, string type)>();
        using (var q = new NpgsqlCommand(
            @"SELECT a.name, a.mode, format_type(a.type, NULL) FROM pg_proc p,
                unnest(p.proargnames, coalesce(p.proargmodes::text[], array_fill('i'::text, array[cardinality(p.proargnames)])),
                       coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY AS a(name, mode, type, n)
              WHERE p.proname = $1 AND p.pronamespace = 'public'::regnamespace
                AND p.oid = (SELECT min(oid) FROM pg_proc WHERE proname = $1 AND pronamespace = 'public'::regnamespace)
              ORDER BY a.n", pg))
        {
            q.Parameters.Add(new NpgsqlParameter { Value = proc });
            using var r = q.ExecuteReader();
            while (r.Read()) sig.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
        }
        if (sig.Count == 0 && !ProcExists(proc))
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var args = new List<TdsParam>();
        var parts = new List<string>();
        foreach (var p in ps)
        {
            var arg = sig.FirstOrDefault(a => a.name == p.Key && (a.mode == "i" || a.mode == "b"));
            if (arg.name == null)
                throw new SqlError(8145, $"{p.Name} is not a parameter for procedure {name}.");
            if (p.IsDefault) continue;
            args.Add(p);
            parts.Add($"\"{arg.name}\" => ${args.Count}::{arg.type}"); // quoted: a name may be reserved ("limit")
        }
        // The whole call runs in one transaction, so a failure undoes every change it made; in SQL
        // Server, outside a transaction, statements that completed before an error keep their
        // effect.
        using var tx = pg.BeginTransaction(); // rolled back on dispose unless committed
        var outputs = new Dictionary<string, object>();
        using (var cmd = Command($"SELECT * FROM {proc}({string.Join(", ", parts)})", args))
        {
            Run<int>(null, () =>
            {
                using var r = cmd.ExecuteReader();
                if (r.Read())
                    for (int i = 0; i < r.FieldCount; i++) outputs[r.GetName(i)] = r.GetValue(i);
                return 0;
            });
        }
        foreach (var a in sig.Where(a => a.type == "refcursor" && (a.mode == "o" || a.mode == "b")))
        {
            if (!(outputs.GetValueOrDefault(a.name) is string cursor)) continue;
            using var fetch = new NpgsqlCommand("FETCH ALL FROM \"" + cursor.Replace("\"", "\"\"") + "\"", pg);
            Run<int>(null, () =>
            {
                using var r = fetch.ExecuteReader();
                int rows = ResultSet(o, r);
                o.Done(TdsWriter.TokDoneInProc, (ushort)(TdsWriter.DoneMore | TdsWriter.DoneCount), 0xC1, rows);
                return 0;
            });
        }
        if (outputs.GetValueOrDefault("_rowcount") is int count && !noCount)
            o.Done(TdsWriter.TokDoneInProc, TdsWriter.DoneMore | TdsWriter.DoneCount, 0xC3, count);
        tx.Commit();
        foreach (var p in ps)
            if (p.IsOutput && outputs.TryGetValue(p.Key, out var v)) p.Value = v;
    }

    bool ProcExists(string proc)
    {
        using var q = new NpgsqlCommand("SELECT count(*) FROM pg_proc WHERE proname = $1 AND pronamespace = 'public'::regnamespace", pg);
        q.Parameters.Add(new NpgsqlParameter { Value = proc });
        return (long)q.ExecuteScalar() > 0;
    }
}
