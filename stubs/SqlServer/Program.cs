// Stand-in for SQL Server (not SQL Server): a loopback TDS 7.4 listener for the unchanged System.Data.SqlClient
// of EKU_WcfService. It speaks PRELOGIN (no encryption), LOGIN7, SQL batches and RPC sp_executesql, and answers
// with result sets, row counts and errors; the statements run on SQLite through TSql.
// Start: dotnet run --project stubs/SqlServer -- PORT FILE.sql [FILE.sql ...]
// The database is in memory, or in the SQLite file that the environment variable EKU_STANDIN_DB names.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

var tsql = new TSql(Environment.GetEnvironmentVariable("EKU_STANDIN_DB") ?? ":memory:");
foreach (var file in args.Skip(1))
    tsql.Run(File.ReadAllText(file), new(), new());
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listens on " + listener.LocalEndpoint);
while (true) {
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, tsql).Serve());
}

class TdsSession {
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly TSql tsql;
    readonly MemoryStream reply = new();

    public TdsSession(TcpClient client, TSql tsql) {
        this.client = client;
        this.tsql = tsql;
        stream = client.GetStream();
    }

    public void Serve() {
        try {
            byte type;
            byte[] message;
            while (Read(out type, out message)) {
                switch (type) {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(); break;
                    case 0x01: Batch(message); break;
                    case 0x03: Rpc(message); break;
                    case 0x06: Done(0xFD, 0x20, 0); break;  // attention: acknowledged
                    default: Error(0x01, "Request type " + type + " not supported by the stand-in", 0xFD); break;
                }
                Send(0x04);
            }
        }
        catch (IOException) { }
        finally { client.Close(); }
    }

    /// <summary>One whole message: the packets up to the one whose status says end of message.</summary>
    bool Read(out byte type, out byte[] message) {
        var data = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true) {
            if (!ReadExactly(header)) { message = data.ToArray(); return false; }
            type = header[0];
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body)) { message = data.ToArray(); return false; }
            data.Write(body);
            if ((header[1] & 0x01) != 0) { message = data.ToArray(); return true; }
        }
    }

    bool ReadExactly(byte[] buffer) {
        try { stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    void Send(byte type) {
        var data = reply.ToArray();
        reply.SetLength(0);
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; packetId++) {
            int length = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
            if (length == 0) break;
        }
    }

    void Prelogin() {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS (off), terminator, then the values
        byte[] options = { 0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
                           0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
                           0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 };
        reply.Write(options);
    }

    /// <summary>
    /// Any LOGIN7 is accepted without being read: user, password, requested database and packet
    /// size are ignored, the database is always EKU and packets stay 4096 bytes, whereas SQL Server
    /// checks the login, failing it with error 18456, and switches to the requested database.
    /// </summary>
    void Login() {
        EnvChange(1, "EKU", "master");
        var collation = new MemoryStream();
        collation.WriteByte(0x07);
        collation.WriteByte((byte)Collation.Length);
        collation.Write(Collation);
        collation.WriteByte(0);
        Token(0xE3, collation.ToArray());
        EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        var ack = new MemoryStream();
        ack.WriteByte(0x01);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(ack, "SQL Server stand-in");
        ack.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
        Token(0xAD, ack.ToArray());
        Done(0xFD, 0, 0);
    }

    void EnvChange(byte kind, string value, string old) {
        var change = new MemoryStream();
        change.WriteByte(kind);
        BVarChar(change, value);
        BVarChar(change, old);
        Token(0xE3, change.ToArray());
    }

    void Token(byte token, byte[] data) {
        reply.WriteByte(token);
        reply.Write(BitConverter.GetBytes((ushort)data.Length));
        reply.Write(data);
    }

    static void BVarChar(Stream to, string text) {
        to.WriteByte((byte)text.Length);
        to.Write(Encoding.Unicode.GetBytes(text));
    }

    static int SkipHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

    void Batch(byte[] message) {
        int start = SkipHeaders(message);
        Execute(Encoding.Unicode.GetString(message, start, message.Length - start), new(), 0xFD);
    }

    /// <summary>RPC sp_executesql: the statement, the declarations, then the named parameters.</summary>
    void Rpc(byte[] message) {
        var r = new TdsReader(message, SkipHeaders(message));
        ushort nameLength = r.UInt16();
        string procedure = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.UInt16();
        var values = new List<(string Name, object? Value)>();
        while (r.More && r.Peek != 0x80 && r.Peek != 0xFF)
            values.Add((r.Chars(r.Byte()), TSql.Value(r.Parameter())));
        // Only sp_executesql runs; SQL Server also runs other procedures, which get error 2812
        // here, and sends back output parameter values, while this stub always returns status 0
        // and no output values.
        if (procedure.ToLowerInvariant() != "sp_executesql") {
            Error(2812, "Could not find stored procedure '" + procedure + "'.", 0xFE);
            return;
        }
        // The declaration text in the second parameter is skipped, so each value keeps the type it
        // was sent with, where SQL Server converts it to the declared type.
        Execute((string)values[0].Value!, values.Skip(2).ToList(), 0xFF);
        reply.WriteByte(0x79);
        reply.Write(BitConverter.GetBytes(0));
        Done(0xFE, 0, 0);
    }

    void Execute(string sql, List<(string, object?)> parameters, byte done) {
        var results = new List<Result>();
        SqlError? error = null;
        try { tsql.Run(sql, parameters, results); }
        catch (SqlError e) { error = e; }
        for (int i = 0; i < results.Count; i++) {
            if (results[i].Columns != null) ResultSet(results[i]);
            bool last = i == results.Count - 1 && error == null && done == 0xFD;
            Done(done, (ushort)((last ? 0 : 0x01) | (results[i].Affected >= 0 ? 0x10 : 0)), results[i].Affected,
                results[i].Columns != null ? (ushort)0xC1 : (ushort)0xC3);  // the client takes a SELECT's count only after its rows
        }
        if (error != null) Error(error.Number, error.Message, done);
        else if (results.Count == 0 && done == 0xFD) Done(0xFD, 0, 0);
    }

    void Error(int number, string text, byte done) {
        var error = new MemoryStream();
        error.Write(BitConverter.GetBytes(number));
        error.WriteByte(1);
        error.WriteByte(16);
        error.Write(BitConverter.GetBytes((ushort)text.Length));
        error.Write(Encoding.Unicode.GetBytes(text));
        BVarChar(error, "stand-in");
        BVarChar(error, "");
        error.Write(BitConverter.GetBytes(1));
        Token(0xAA, error.ToArray());
        Done(done, 0x02, 0);
    }

    void Done(byte token, ushort status, long count, ushort command = 0xC1) {
        reply.WriteByte(token);
        reply.Write(BitConverter.GetBytes(status));
        reply.Write(BitConverter.GetBytes(command));
        reply.Write(BitConverter.GetBytes(Math.Max(count, 0)));
    }

    /// <summary>COLMETADATA and ROWs; a column is BIGINT or FLOAT when all its values are such numbers, else NVARCHAR(MAX).</summary>
    void ResultSet(Result result) {
        var kinds = new char[result.Columns!.Length];
        reply.WriteByte(0x81);
        reply.Write(BitConverter.GetBytes((ushort)kinds.Length));
        for (int c = 0; c < kinds.Length; c++) {
            var present = result.Rows.Select(row => row[c]).Where(v => v != null).ToList();
            // Types come from this result's values alone, so datetimes, kept as text, reach the
            // client as NVARCHAR, decimals as FLOAT and an all-null column as NVARCHAR, where SQL
            // Server sends each column's declared type.
            kinds[c] = present.Count > 0 && present.All(v => v is long) ? 'i'
                : present.Count > 0 && present.All(v => v is long || v is double) ? 'f' : 's';
            reply.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
            if (kinds[c] == 'i') reply.Write(new byte[] { 0x26, 8 });
            else if (kinds[c] == 'f') reply.Write(new byte[] { 0x6D, 8 });
            else {
                reply.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                reply.Write(Collation);
            }
            BVarChar(reply, result.Columns[c]);
        }
        foreach (var row in result.Rows) {
            reply.WriteByte(0xD1);
            for (int c = 0; c < kinds.Length; c++) {
                var value = row[c];
                if (kinds[c] == 's') {
                    if (value == null) { reply.Write(BitConverter.GetBytes(ulong.MaxValue)); continue; }
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                    reply.Write(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0) {
                        reply.Write(BitConverter.GetBytes(text.Length));
                        reply.Write(text);
                    }
                    reply.Write(BitConverter.GetBytes(0));
                }
                else if (value == null) reply.WriteByte(0);
                else {
                    reply.WriteByte(8);
                    reply.Write(kinds[c] == 'i' ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes(Convert.ToDouble(value)));
                }
            }
        }
    }
}

/// <summary>Reads RPC parameters: a status byte, TYPE_INFO and the value.</summary>
class TdsReader {
    readonly byte[] data;
    int position;

    public TdsReader(byte[] data, int position) {
        this.data = data;
        this.position = position;
    }

    public bool More => position < data.Length;
    public byte Peek => data[position];
    public byte Byte() => data[position++];
    public ushort UInt16() { position += 2; return BitConverter.ToUInt16(data, position - 2); }
    int Int32() { position += 4; return BitConverter.ToInt32(data, position - 4); }
    byte[] Bytes(int count) { position += count; return data.AsSpan(position - count, count).ToArray(); }
    public string Chars(int count) => Encoding.Unicode.GetString(Bytes(count * 2));

    public object? Parameter() {
        Byte();
        byte type = Byte();
        switch (type) {
            case 0x26: case 0x68: case 0x6D: case 0x6F: {  // INTN, BITN, FLTN, DATETIMN
                Byte();
                int length = Byte();
                if (length == 0) return null;
                var value = Bytes(length);
                if (type == 0x6D) return length == 8 ? BitConverter.ToDouble(value) : BitConverter.ToSingle(value);
                if (type == 0x6F)
                    return length == 8 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(value)).AddMinutes(BitConverter.ToUInt16(value, 2));
                long number = 0;
                for (int i = length - 1; i >= 0; i--) number = (number << 8) | value[i];
                return length == 1 ? number : length == 2 ? (short)number : length == 4 ? (int)number : number;
            }
            case 0x6A: case 0x6C: {  // DECIMALN, NUMERICN
                Byte(); Byte();
                byte scale = Byte();
                int length = Byte();
                if (length == 0) return null;
                bool positive = Byte() == 1;
                var mantissa = Bytes(length - 1);
                var value = new decimal(BitConverter.ToInt32(mantissa, 0), length > 5 ? BitConverter.ToInt32(mantissa, 4) : 0, length > 9 ? BitConverter.ToInt32(mantissa, 8) : 0, !positive, scale);
                return value;
            }
            case 0xE7: case 0xA7: {  // NVARCHAR, VARCHAR, also MAX
                ushort max = UInt16();
                Bytes(5);
                Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                if (max != 0xFFFF) {
                    ushort length = UInt16();
                    return length == 0xFFFF ? null : encoding.GetString(Bytes(length));
                }
                position += 8;
                if (BitConverter.ToUInt64(data, position - 8) == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (int chunk; (chunk = Int32()) != 0;) text.Write(Bytes(chunk));
                return encoding.GetString(text.ToArray());
            }
            case 0x63: case 0x23: {  // NTEXT, TEXT
                Int32();
                Bytes(5);
                int length = Int32();
                return length < 0 ? null : (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(Bytes(length));
            }
            default:
                // Any other type, such as varbinary, date, datetime2, uniqueidentifier or a
                // table-valued parameter, ends the connection through the IOException caught in
                // Serve; SQL Server accepts these types.
                throw new IOException("Parameter type 0x" + type.ToString("X2") + " not supported by the stand-in");
        }
    }
}
