// SqlServer stand-in: a SQL Server replacement for local runs and tests. It speaks just enough TDS 7.4 for
// Mono's System.Data.SqlClient (prelogin without TLS, SQL login, SQL batches, result sets as text) and runs
// each statement, translated by TSql.Translate, on PostgreSQL + PostGIS as the login's own PostgreSQL role.
// Usage: SqlServer [--port 1433] [--pg-host 127.0.0.1] [--pg-port 5432]
#nullable enable
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

static class Program
{
    public static string PgHost = "127.0.0.1";
    public static int PgPort = 5432;

    static int Main(string[] args)
    {
        int port = 1433;
        for (int i = 0; i < args.Length; i += 2)
        {
            string? value = i + 1 < args.Length ? args[i + 1] : null;
            if (args[i] == "--port" && int.TryParse(value, out int p)) port = p;
            else if (args[i] == "--pg-host" && value != null) PgHost = value;
            else if (args[i] == "--pg-port" && int.TryParse(value, out int pp)) PgPort = pp;
            else
            {
                Console.Error.WriteLine("usage: SqlServer [--port N] [--pg-host HOST] [--pg-port N]");
                return 2;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{port}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true; // answers go out at once, not held back waiting for the client's delayed ACK
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

// One TDS connection, with its own PostgreSQL connection.
class Session(TcpClient client)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
    readonly NetworkStream net = client.GetStream();
    NpgsqlConnection? pg;
    int packetSize = 4096;

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = Receive();
                switch (type)
                {
                    case 0x12: Send(PreloginReply()); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(data, (status & 0x18) != 0); break; // 0x08/0x10: reset connection
                    // Attention is only acknowledged with a DONE that carries the attention bit.
                    // Each batch runs to its end before the next message is read, so nothing is
                    // cancelled here, whereas SQL Server stops the running request.
                    case 0x06: var attention = new Tds(); attention.Done(0x20, 0); Send(attention.ToArray()); break;
                    // SqlClient sends RPC requests for commands with parameters and for
                    // stored-procedure calls. SQL Server runs them, but here they get this error.
                    default:
                        var t = new Tds();
                        t.Error(50000, 16, $"TDS request type {type} is not supported by this stand-in.");
                        t.Done(2, 0);
                        Send(t.ToArray());
                        break;
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException) { }
        catch (Exception e) { Console.WriteLine("connection ended: " + e.Message); }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    // A whole TDS message: the packets up to the one with the end-of-message status bit.
    (byte type, byte status, byte[] data) Receive()
    {
        var body = new MemoryStream();
        var head = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            net.ReadExactly(head);
            if (first) (type, status) = (head[0], head[1]);
            int length = head[2] << 8 | head[3];
            if (length < 8) throw new IOException("bad TDS packet");
            var buffer = new byte[length - 8];
            net.ReadExactly(buffer);
            body.Write(buffer);
            if ((head[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    void Send(byte[] payload)
    {
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, payload.Length - offset);
            bool last = offset + n == payload.Length;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            net.Write(payload, offset, n);
            offset += n;
        } while (offset < payload.Length);
    }

    // VERSION, ENCRYPTION = NOT_SUP (no TLS), INSTOPT = 0, MARS = off
    static byte[] PreloginReply()
    {
        // SQL Server offers TLS at prelogin and encrypts at least the login, whereas this reply
        // turns TLS down, so the login and every later packet cross the socket without it.
        var options = new (byte token, byte[] value)[] { (0, new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        var head = new MemoryStream();
        var data = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach (var (token, value) in options)
        {
            head.Write(new byte[] { token, (byte)(offset >> 8), (byte)offset, 0, (byte)value.Length });
            data.Write(value);
            offset += value.Length;
        }
        head.WriteByte(0xFF);
        data.WriteTo(head);
        return head.ToArray();
    }

    // LOGIN7: checked by logging in to PostgreSQL as that user, with that password, to that database.
    bool Login(byte[] d)
    {
        int U16(int at) => d[at] | d[at + 1] << 8;
        string Field(int at) => Encoding.Unicode.GetString(d, U16(at), U16(at + 2) * 2);
        string user = Field(40), database = Field(68);
        var pw = new byte[U16(46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = d[U16(44) + i] ^ 0xA5;
            pw[i] = (byte)(b << 4 | b >> 4);
        }
        int size = BitConverter.ToInt32(d, 8);
        packetSize = size is >= 512 and <= 32767 ? size : 4096;
        var t = new Tds();
        try
        {
            var csb = new NpgsqlConnectionStringBuilder
            {
                Host = Program.PgHost, Port = Program.PgPort, Username = user, Password = Encoding.Unicode.GetString(pw),
                Database = database == "" ? null : database, Pooling = false,
                Options = "-c search_path=dbo,sys,public -c DateStyle=ISO,MDY -c TimeZone=UTC",
            };
            pg = new NpgsqlConnection(csb.ConnectionString);
            pg.Open();
            Setup();
        }
        catch (Exception e)
        {
            // The PostgreSQL reason is added to the message, whereas SQL Server sends the client
            // only the bare login-failed text.
            t.Error(18456, 14, $"Login failed for user '{user}'. {Message(e)}");
            t.Done(2, 0);
            Send(t.ToArray());
            return false;
        }
        t.EnvChange(1, pg.Database, "master");
        t.Token(0xE3, w => { w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0); });
        t.Token(0xAD, w =>
        {
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 0x04 }); // TDS 7.4
            Tds.BVarChar(w, "SqlServer stand-in");
            w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
        });
        t.EnvChange(4, packetSize.ToString(), packetSize.ToString());
        // No requested feature is acknowledged, whereas SQL Server acknowledges the extensions it
        // supports.
        if ((d[27] & 0x10) != 0) t.Raw(0xAE, 0xFF); // FEATUREEXTACK: none
        t.Done(0, 0);
        Send(t.ToArray());
        return true;
    }

    // Schema dbo at every login (it may have been dropped), the helpers in schema sys once per database.
    void Setup()
    {
        using var tx = pg!.BeginTransaction();
        Execute("SELECT pg_advisory_xact_lock(1433143314)");
        Execute("CREATE SCHEMA IF NOT EXISTS dbo");
        using var check = new NpgsqlCommand("SELECT count(*) FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
            "WHERE n.nspname = 'sys' AND p.proname = $1", pg) { Parameters = { new() { Value = TSql.SetupMarker } } };
        if ((long)check.ExecuteScalar()! == 0) Execute(TSql.Setup);
        tx.Commit();
    }

    void Execute(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, pg);
        cmd.ExecuteNonQuery();
    }

    void Batch(byte[] d, bool reset)
    {
        int skip = d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS
        if (skip < 4 || skip > d.Length) skip = 0;
        string sql = Encoding.Unicode.GetString(d, skip, d.Length - skip);
        var t = new Tds();
        try
        {
            if (reset) Execute("DISCARD ALL");
            Run(sql, t);
        }
        catch (Exception e)
        {
            string oneLine = Regex.Replace(sql, @"\s+", " ").Trim();
            Console.WriteLine($"failed: {Message(e)} | {(oneLine.Length > 300 ? oneLine[..300] + " ..." : oneLine)}");
            t = new Tds();
            // Every failure goes out as error 50000, severity 16, with PostgreSQL's text, whereas
            // SQL Server sends its own number for each error.
            t.Error(50000, 16, Message(e));
            t.Done(2, 0);
        }
        Send(t.ToArray());
    }

    void Run(string tsql, Tds t)
    {
        var (sql, names) = TSql.Translate(tsql);
        // PostgreSQL can't index a view (SQL Server's indexed views): accepted and skipped.
        var index = Regex.Match(sql, @"^CREATE\s+(?:UNIQUE\s+)?INDEX\s+(?:""[^""]*""|\w+)\s*ON\s*((?:""[^""]*""|[\w.])+)", RegexOptions.IgnoreCase);
        if (index.Success)
        {
            using var kind = new NpgsqlCommand("SELECT relkind::text FROM pg_class WHERE oid = to_regclass($1)", pg)
                { Parameters = { new() { Value = index.Groups[1].Value } } };
            if (kind.ExecuteScalar() as string == "v")
            {
                t.Done(0, 0);
                return;
            }
        }
        // Every result column comes as PostgreSQL's text (so PostGIS types and all others pass as well).
        using var cmd = new NpgsqlCommand(sql, pg) { AllResultTypesAreUnknown = true };
        using var r = cmd.ExecuteReader();
        do
        {
            if (r.FieldCount == 0) continue;
            // Without names from the translation, columns carry PostgreSQL's names. Any unquoted
            // or bracketed name comes back in lower case, whereas SQL Server returns each name as
            // it was declared.
            t.ColMetadata(r.FieldCount, i => names != null && names.Count == r.FieldCount ? names[i] : r.GetName(i) == "?column?" ? "" : r.GetName(i), Collation);
            long rows = 0;
            while (r.Read())
            {
                t.Raw(0xD1);
                for (int i = 0; i < r.FieldCount; i++) t.Plp(r.IsDBNull(i) ? null : Text(r.GetDataTypeName(i), r.GetString(i)));
                rows++;
            }
            t.Done(0x11, rows); // more, count
            names = null; // they are the first result's
        } while (r.NextResult());
        t.Done((ushort)(r.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(0, r.RecordsAffected));
    }

    // Dates in the ISO 8601 round-trip format (DateTimeOffset.Parse on the client gets the instant back), bool as True/False.
    static string Text(string type, string value)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (type == "timestamp with time zone" && DateTimeOffset.TryParse(value, invariant, DateTimeStyles.None, out var dto))
            return dto.ToString("o", invariant);
        if (type == "boolean") return value == "t" ? "True" : "False";
        return value;
    }

    static string Message(Exception e) => e is PostgresException pe ? pe.MessageText : e.Message;
}

// TDS tokens, written little-endian into a buffer.
class Tds
{
    readonly MemoryStream ms = new();
    readonly BinaryWriter w;

    public Tds() { w = new BinaryWriter(ms); }

    public byte[] ToArray() => ms.ToArray();

    public void Raw(params byte[] bytes) => w.Write(bytes);

    // A token with a 2-byte length before its body.
    public void Token(byte token, Action<BinaryWriter> body)
    {
        var inner = new Tds();
        body(inner.w);
        var bytes = inner.ToArray();
        w.Write(token);
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    public static void BVarChar(BinaryWriter w, string s)
    {
        if (s.Length > 255) s = s[..255];
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    public void EnvChange(byte type, string value, string old) =>
        Token(0xE3, b => { b.Write(type); BVarChar(b, value); BVarChar(b, old); });

    public void Error(int number, byte severity, string message)
    {
        if (message.Length > 4000) message = message[..4000];
        Token(0xAA, b =>
        {
            b.Write(number);
            b.Write((byte)1); // state
            b.Write(severity);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(b, "SqlServer");
            BVarChar(b, "");
            b.Write(1); // line
        });
    }

    public void Done(ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    // Every column as nullable nvarchar(max).
    public void ColMetadata(int count, Func<int, string> name, byte[] collation)
    {
        // SQL Server describes each column with its own type. Clients reading these results get
        // strings for numbers, dates and bit alike, with bit sent as True or False.
        w.Write((byte)0x81);
        w.Write((ushort)count);
        for (int i = 0; i < count; i++)
        {
            w.Write(0u); // user type
            w.Write((ushort)0x0001); // nullable
            w.Write((byte)0xE7);
            w.Write((ushort)0xFFFF);
            w.Write(collation);
            BVarChar(w, name(i));
        }
    }

    // A PLP value: total length, one chunk, terminator; NULL as the all-ones length.
    public void Plp(string? value)
    {
        if (value == null)
        {
            w.Write(ulong.MaxValue);
            return;
        }
        var bytes = Encoding.Unicode.GetBytes(value);
        w.Write((ulong)bytes.Length);
        if (bytes.Length > 0)
        {
            w.Write(bytes.Length);
            w.Write(bytes);
        }
        w.Write(0);
    }
}
