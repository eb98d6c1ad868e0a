// Stand-in for SQL Server, which can't run here. It answers SQL Server Browser requests on UDP 1434
// and speaks TDS on 127.0.0.1 (port 1433, or the SQLSERVER_PORT setting), handing the SQL to SQLite.
// Sign-in is not rebuilt: any user and password is accepted.
// Usage: SqlServer <data file> [script.sql ...]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Fills the SQLite data file named by the first argument from the given scripts, which are split
// into batches at GO lines and rewritten by ToSqlite. It then serves that file. A background
// thread answers Browser requests, and each accepted TCP client gets its own background thread
// running a Session, which sends one reply per TDS message from a SQLite connection it opens at
// login.
int port = int.TryParse(Environment.GetEnvironmentVariable("SQLSERVER_PORT"), out int setting) ? setting : 1433;
using (var db = new SqliteConnection("Data Source=" + args[0]))
{
    db.Open();
    foreach (string script in args.Skip(1))
        foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (batch.Trim().Length == 0) continue;
            using var command = db.CreateCommand();
            command.CommandText = Session.ToSqlite(batch);
            command.ExecuteNonQuery();
        }
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
new Thread(() => Session.Browser(port)) { IsBackground = true }.Start();
Console.WriteLine("Serving " + args[0] + " on 127.0.0.1:" + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
}

class Session
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    SqliteConnection db;
    long transactions;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    /// <summary>The few T-SQL names that the project's SQL uses, in SQLite's words.</summary>
    public static string ToSqlite(string sql)
    {
        sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
    }

    /// <summary>SQL Server Browser: answers an instance request (CLNT_UCAST_INST) with the TCP port.</summary>
    public static void Browser(int port)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        while (true)
        {
            IPEndPoint from = null;
            byte[] request = udp.Receive(ref from);
            if (request.Length == 0 || request[0] != 0x04) continue;
            string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
            byte[] text = Encoding.ASCII.GetBytes("ServerName;localhost;InstanceName;" + instance + ";IsClustered;No;Version;16.0.0.0;tcp;" + port + ";;");
            byte[] response = [0x05, (byte)text.Length, (byte)(text.Length >> 8), .. text];
            udp.Send(response, response.Length, from);
        }
    }

    public void Run()
    {
        try
        {
            for (byte[] message; (message = Receive(out byte type)) != null;)
                if (!Handle(type, message)) break;
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    // Reads one message, joining its packets; null once the client has gone.
    byte[] Receive(out byte type)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (stream.ReadAtLeast(header, 8, false) < 8) return null;
            type = header[0];
            byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    // Sends one reply message (type 4), split into packets.
    void Send(MemoryStream reply)
    {
        byte[] data = reply.ToArray();
        int at = 0;
        byte id = 1;
        do
        {
            int length = Math.Min(PacketSize - 8, data.Length - at);
            bool last = at + length == data.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0, .. data.AsSpan(at, length)]);
            at += length;
        } while (at < data.Length);
    }

    // Handles one message; false when the connection is to be closed.
    bool Handle(byte type, byte[] message)
    {
        var reply = new MemoryStream();
        var w = new BinaryWriter(reply);
        bool open = true;
        switch (type)
        {
            case 0x12: // PRELOGIN: version, encryption not supported, instance OK, no MARS
                w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                break;
            case 0x10: // LOGIN7
                open = Login(message, w);
                break;
            case 0x01: // SQL batch, after its ALL_HEADERS
                int headers = BitConverter.ToInt32(message, 0);
                Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), [], 0xFD);
                break;
            case 0x03: // RPC
                Rpc(message, w);
                break;
            case 0x0E: // transaction manager request
                Transaction(message, w);
                break;
            default: // attention and anything else: done
                Done(w, 0xFD, type == 0x06 ? 0x20 : 0, 0);
                break;
        }
        Send(reply);
        return open;
    }

    bool Login(byte[] m, BinaryWriter w)
    {
        string Text(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        // Only LOGIN7's attach-file field picks the data file, so a login that gives just a
        // database name fails with error 5120.
        string file = Text(82);
        try
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Unable to open the physical file \"" + file + "\".");
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
        }
        catch (Exception e)
        {
            Error(w, 5120, e.Message);
            Done(w, 0xFD, 0x02, 0);
            return false;
        }
        EnvChange(w, 1, Path.GetFileNameWithoutExtension(file));
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        // This is always 4096, whatever packet size the client asked for; SQL Server answers with
        // the client's size.
        EnvChange(w, 4, PacketSize.ToString());
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new[] { m[7], m[6], m[5], m[4] }); // the client's TDS version
            BVarChar(t, "Microsoft SQL Server");
            t.Write(new byte[] { 16, 0, 0, 0 });
        });
        Done(w, 0xFD, 0, 0);
        return true;
    }

    // RPC call of sp_executesql: @stmt, the parameter declaration, then the parameters.
    void Rpc(byte[] m, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(m));
        try
        {
            r.ReadBytes(r.ReadInt32() - 4);
            int nameLength = r.ReadUInt16();
            string proc = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            // Only sp_executesql runs here, where SQL Server would run any stored procedure. Each
            // parameter's status byte is skipped, so output parameters get no values back.
            if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Could not find stored procedure '" + proc + "'.");
            r.ReadUInt16();
            var values = new List<(string, object)>();
            while (r.BaseStream.Position < m.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add((name, ReadValue(r)));
            }
            if (values.Count - 2 > 2100) throw new NotSupportedException("The request has more than the 2100 parameters that a request may have.");
            Execute(w, (string)values[0].Item2, values.Skip(2), 0xFF);
        }
        catch (Exception e)
        {
            Error(w, 2812, e.Message);
            Done(w, 0xFE, 0x02, 0);
            return;
        }
        Done(w, 0xFE, 0, 0);
    }

    // Begin (5), commit (7) or rollback (8) of a local transaction, after the request's ALL_HEADERS. The reply's
    // ENVCHANGE (8, 9 or 10) carries the transaction's 8-byte descriptor as the new value on begin, else as the old.
    void Transaction(byte[] m, BinaryWriter w)
    {
        int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
        try
        {
            using var command = db.CreateCommand();
            // Only begin, commit and rollback are carried out. A savepoint request, which SQL
            // Server accepts, gets error 3902, and the isolation level and name in a begin request
            // are not read.
            command.CommandText = request switch { 5 => "BEGIN", 7 => "COMMIT", 8 => "ROLLBACK", _ => throw new NotSupportedException("Transaction request " + request + " is not supported.") };
            command.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Error(w, 3902, e.Message);
            Done(w, 0xFD, 0x02, 0);
            return;
        }
        byte[] descriptor = [8, .. BitConverter.GetBytes(request == 5 ? ++transactions : transactions)];
        Token(w, 0xE3, t =>
        {
            t.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
            t.Write(request == 5 ? descriptor : [0]);
            t.Write(request == 5 ? [0] : descriptor);
        });
        Done(w, 0xFD, 0, 0);
    }

    // A parameter's TYPE_INFO and value, for the types that the service binds.
    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        // Only these four types are read. Any other parameter type, which SQL Server would take,
        // ends the call with error 2812.
        switch (type)
        {
            case 0xE7: // NVARCHAR, or NVARCHAR(MAX) sent as PLP chunks
                bool plp = r.ReadUInt16() == 0xFFFF;
                r.ReadBytes(5);
                if (!plp)
                {
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) != 0;) text.Write(r.ReadBytes(chunk));
                return Encoding.Unicode.GetString(text.ToArray());
            case 0x63: // NTEXT
                r.ReadBytes(4 + 5);
                int size = r.ReadInt32();
                return size == -1 ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(size));
            case 0x26: // INTN
                r.ReadByte();
                return r.ReadByte() switch { 0 => DBNull.Value, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
            case 0x6F: // DATETIMN: days since 1900 and 1/300 seconds
                r.ReadByte();
                if (r.ReadByte() == 0) return DBNull.Value;
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }
    }

    // Runs the SQL on SQLite and writes its result sets, DONE tokens and any error.
    void Execute(BinaryWriter w, string sql, IEnumerable<(string, object)> parameters, byte done)
    {
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = ToSqlite(sql);
            foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
            using var reader = command.ExecuteReader();
            do
                if (reader.FieldCount > 0) Rows(w, reader, done);
            while (reader.NextResult());
            if (done == 0xFD) Done(w, 0xFD, 0x10, Math.Max(0, reader.RecordsAffected));
        }
        catch (SqliteException e)
        {
            // Every SQLite error goes out as number 50000, not as SQL Server's own error numbers.
            Error(w, 50000, e.Message);
            Done(w, done, 0x02, 0);
        }
    }

    // COLMETADATA and ROW tokens for one result set: integer, float or text columns as SQLite returns them.
    static void Rows(BinaryWriter w, SqliteDataReader reader, byte done)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var kinds = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (int c = 0; c < kinds.Length; c++)
        {
            var values = rows.Select(row => row[c]).Where(value => value is not DBNull).ToList();
            // Column types come from the values, not from the declared types SQL Server would
            // report. A column that is all NULL or holds any text or blob becomes NVARCHAR;
            // otherwise any double makes it FLOAT, and anything else becomes BIGINT.
            kinds[c] = values.Count == 0 || values.Any(value => value is string or byte[]) ? (byte)0xE7 : values.Any(value => value is double) ? (byte)0x6D : (byte)0x26;
            w.Write(0);
            w.Write((ushort)1); // nullable
            w.Write(kinds[c]);
            if (kinds[c] == 0xE7) { w.Write((ushort)8000); w.Write(Collation); }
            else w.Write((byte)8);
            BVarChar(w, reader.GetName(c));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < kinds.Length; c++)
            {
                if (row[c] is DBNull) { if (kinds[c] == 0xE7) w.Write((ushort)0xFFFF); else w.Write((byte)0); continue; }
                if (kinds[c] == 0x26) { w.Write((byte)8); w.Write(Convert.ToInt64(row[c])); }
                else if (kinds[c] == 0x6D) { w.Write((byte)8); w.Write(Convert.ToDouble(row[c])); }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                }
            }
        }
        Done(w, done == 0xFD ? (byte)0xFD : (byte)0xFF, 0x11, rows.Count);
    }

    static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data));
        w.Write(type);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    static void BVarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    static void EnvChange(BinaryWriter w, byte type, string value) =>
        Token(w, 0xE3, t => { t.Write(type); BVarChar(t, value); BVarChar(t, ""); });

    static void Error(BinaryWriter w, int number, string message) => Token(w, 0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write((byte)16);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(t, "localhost");
        BVarChar(t, "");
        t.Write(1);
    });

    static void Done(BinaryWriter w, byte token, int status, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
