// Stand-in for Microsoft SQL Server, for running the service here. It speaks as much of TDS 7.4
// (the protocol of System.Data.SqlClient) as the service uses, on 127.0.0.1, and hands every
// statement to one SQLite database file. No login is checked.
// Usage: SqlServer PORT DATABASE-FILE [SQL-FILE ...]; the SQL files (schema.sql, then data) run
// when the database file is new.
// Translated, and nothing more: "select top N ..." (LIMIT N), "int identity(s,i)" (a rowid key),
// and GETDATE(), local time now in the form "yyyy/MM/dd HH:mm:ss" that the service writes its
// datetimes in, so that the two compare.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var port = int.Parse(args[0]);
var database = args[1];
if (!File.Exists(database))
{
    using var setup = Open();
    foreach (var file in args.Skip(2))
    {
        using var command = setup.CreateCommand();
        command.CommandText = Translate(File.ReadAllText(file));
        command.ExecuteNonQuery();
    }
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port} serving {database}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

SqliteConnection Open()
{
    var connection = new SqliteConnection($"Data Source={database}");
    connection.Open();
    connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
    return connection;
}

string Translate(string sql)
{
    sql = Regex.Replace(sql, @"\bselect\s+top\s+(\d+)\s+([^;]*)", "select $2 limit $1", RegexOptions.IgnoreCase);
    return Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", "integer", RegexOptions.IgnoreCase);
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    using var db = Open();
    try
    {
        while (true)
        {
            var (type, message) = Receive(stream);
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
                Prelogin(reply);
            else if (type == 0x10)
                Login(reply);
            else if (type == 0x01 || type == 0x03)
                Execute(db, message, type == 0x03, reply);
            else
                Done(reply, 0xFD, 0, 0);
            Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }
    catch (IOException)
    {
        // The client closed the connection (EndOfStreamException is an IOException).
    }
}

// A message is one or more packets: an 8-byte header (type, status with bit 0 on the last
// packet, big-endian length including the header), then the payload.
(byte, byte[]) Receive(Stream stream)
{
    var message = new MemoryStream();
    byte[] header;
    do
    {
        header = new byte[8];
        stream.ReadExactly(header);
        var payload = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(payload);
        message.Write(payload);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

void Send(Stream stream, byte[] message)
{
    const int size = 4096 - 8;
    for (var offset = 0; offset == 0 || offset < message.Length; offset += size)
    {
        var length = Math.Min(size, message.Length - offset);
        var last = offset + length >= message.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0]);
        stream.Write(message, offset, length);
    }
}

void Prelogin(BinaryWriter w)
{
    // VERSION, ENCRYPTION 2 (not supported: no TLS follows), INSTOPT, THREADID, MARS off.
    byte[][] options = [[15, 0, 7, 208, 0, 0], [2], [0], [0, 0, 0, 0], [0]];
    var offset = options.Length * 5 + 1;
    for (var i = 0; i < options.Length; i++)
    {
        w.Write([(byte)i, 0, (byte)offset, 0, (byte)options[i].Length]);
        offset += options[i].Length;
    }
    w.Write((byte)0xFF);
    foreach (var option in options)
        w.Write(option);
}

void Login(BinaryWriter w)
{
    Token(w, 0xE3, t => { t.Write((byte)1); Name(t, Path.GetFileNameWithoutExtension(database)); Name(t, "master"); });
    Token(w, 0xE3, t => { t.Write((byte)7); t.Write([5, 9, 4, 208, 0, 52]); t.Write((byte)0); });
    Token(w, 0xAD, t => { t.Write((byte)1); t.Write([0x74, 0, 0, 4]); Name(t, "SQL Server stand-in"); t.Write([15, 0, 7, 208]); });
    Token(w, 0xE3, t => { t.Write((byte)4); Name(t, "4096"); Name(t, "4096"); });
    Done(w, 0xFD, 0, 0);
}

void Execute(SqliteConnection db, byte[] message, bool rpc, BinaryWriter w)
{
    try
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS, whose first DWORD is its own length
        var parameters = new List<(string Name, string? Value)>();
        string sql;
        if (rpc)
        {
            // sp_executesql: the statement, the declarations, then each named parameter.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
                throw new NotSupportedException("only sp_executesql is served");
            r.ReadUInt16();
            while (r.BaseStream.Position < message.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                if (r.ReadByte() != 0xE7)
                    throw new NotSupportedException("only NVARCHAR parameters are served");
                var max = r.ReadUInt16();
                r.ReadBytes(5);
                parameters.Add((name, max == 0xFFFF ? ReadLong(r) : ReadShort(r)));
            }
            sql = parameters[0].Value!;
            parameters.RemoveRange(0, 2);
        }
        else
        {
            sql = Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position));
        }
        using var command = db.CreateCommand();
        command.CommandText = Translate(sql);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
        var results = new BinaryWriter(new MemoryStream());
        int affected;
        using (var reader = command.ExecuteReader())
        {
            do
            {
                if (reader.FieldCount > 0)
                    Result(reader, results, rpc ? (byte)0xFF : (byte)0xFD);
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        w.Write(((MemoryStream)results.BaseStream).ToArray());
        Done(w, rpc ? (byte)0xFE : (byte)0xFD, affected < 0 ? (ushort)0 : (ushort)0x10, Math.Max(affected, 0));
    }
    catch (Exception e)
    {
        // An ERROR token and DONE_ERROR, which the client throws as a SqlException.
        Token(w, 0xAA, t =>
        {
            t.Write(50000);
            t.Write([1, 16]);
            t.Write((ushort)e.Message.Length);
            t.Write(Encoding.Unicode.GetBytes(e.Message));
            Name(t, "SQL Server stand-in");
            Name(t, "");
            t.Write(1);
        });
        Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0);
    }
}

string? ReadShort(BinaryReader r)
{
    var length = r.ReadUInt16();
    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
}

// PLP: the total length (all ones for NULL), then chunks, each with its length, up to an empty one.
string? ReadLong(BinaryReader r)
{
    if (r.ReadUInt64() == ulong.MaxValue)
        return null;
    var bytes = new List<byte>();
    for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
        bytes.AddRange(r.ReadBytes((int)chunk));
    return Encoding.Unicode.GetString(bytes.ToArray());
}

// A column whose values are all integers goes out as BIGINT, all numbers as FLOAT, else NVARCHAR.
void Result(SqliteDataReader reader, BinaryWriter w, byte done)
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
    w.Write((ushort)reader.FieldCount);
    for (var i = 0; i < reader.FieldCount; i++)
    {
        var values = rows.Select(row => row[i]).Where(value => value is not DBNull).ToList();
        kinds[i] = values.Count > 0 && values.All(value => value is long) ? (byte)0x26
            : values.Count > 0 && values.All(value => value is long or double) ? (byte)0x6D : (byte)0xE7;
        w.Write(0u);
        w.Write((ushort)1); // nullable
        w.Write(kinds[i]);
        if (kinds[i] == 0xE7)
            w.Write([64, 31, 9, 4, 208, 0, 52]); // 8000 bytes at most, and the collation
        else
            w.Write((byte)8);
        Name(w, reader.GetName(i));
    }
    foreach (var row in rows)
    {
        w.Write((byte)0xD1);
        for (var i = 0; i < row.Length; i++)
        {
            if (row[i] is DBNull)
                w.Write(kinds[i] == 0xE7 ? [255, 255] : new byte[] { 0 });
            else if (kinds[i] == 0x26)
                w.Write([8, .. BitConverter.GetBytes((long)row[i])]);
            else if (kinds[i] == 0x6D)
                w.Write([8, .. BitConverter.GetBytes(Convert.ToDouble(row[i]))]);
            else
            {
                var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture)!);
                w.Write((ushort)text.Length);
                w.Write(text);
            }
        }
    }
    Done(w, done, 0x11, rows.Count); // DONE_MORE | DONE_COUNT
}

void Done(BinaryWriter w, byte token, ushort status, long count)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(count);
}

// A token with a USHORT length before its body.
void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
{
    var t = new BinaryWriter(new MemoryStream());
    body(t);
    var bytes = ((MemoryStream)t.BaseStream).ToArray();
    w.Write(token);
    w.Write((ushort)bytes.Length);
    w.Write(bytes);
}

// B_VARCHAR: a length in characters, then UTF-16LE.
void Name(BinaryWriter w, string name)
{
    w.Write((byte)name.Length);
    w.Write(Encoding.Unicode.GetBytes(name));
}
