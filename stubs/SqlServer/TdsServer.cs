/*
 * Stand-in for SQL Server: the part of TDS 7.4 that System.Data.SqlClient uses here. It answers
 * PRELOGIN without encryption, accepts any LOGIN7 and keeps its database name, and runs each RPC
 * request on Procedures, answering rows affected, a RETURN value, one selected row or an error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs.SqlServer;

public sealed class TdsServer : IDisposable
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private static readonly byte[] PreloginReply =
    {
        0, 0, 26, 0, 6, // VERSION
        1, 0, 32, 0, 1, // ENCRYPTION
        2, 0, 33, 0, 1, // INSTOPT
        3, 0, 34, 0, 0, // THREADID
        4, 0, 34, 0, 1, // MARS
        0xFF,
        0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
        0x02, // encryption not supported
        0x00,
        0x00,
    };

    private readonly TcpListener _listener;
    private readonly TextWriter? _log;

    public TdsServer(int port, TextWriter? log = null)
    {
        _log = log;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Procedures Procedures { get; } = new();

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var database = "master";
        try
        {
            while (true)
            {
                var (type, payload) = await ReadMessageAsync(stream);
                byte[] reply;
                switch (type)
                {
                    case 0x12:
                        reply = PreloginReply;
                        break;
                    case 0x10:
                        var name = Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 68), BitConverter.ToUInt16(payload, 70) * 2);
                        database = name.Length > 0 ? name : database;
                        reply = LoginReply(database);
                        break;
                    case 0x03:
                        reply = Rpc(database, payload);
                        break;
                    // Any other message type, a plain SQL text batch among them, ends the
                    // connection here, where SQL Server would run it.
                    default:
                        throw new NotSupportedException($"TDS message type 0x{type:X2}");
                }
                await SendAsync(stream, reply);
            }
        }
        catch (IOException)
        {
            // the client closed the connection
        }
        catch (Exception exception)
        {
            _log?.WriteLine($"{database}: connection dropped: {exception.Message}");
        }
    }

    private static async Task<(byte Type, byte[] Payload)> ReadMessageAsync(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            await stream.ReadExactlyAsync(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], payload.ToArray());
            }
        }
    }

    private static async Task SendAsync(Stream stream, byte[] payload)
    {
        // Packets are at most 4096 bytes whatever size the client asked for at login, while SQL
        // Server uses the packet size agreed in the login exchange.
        const int MaxBody = 4096 - 8;
        for (var offset = 0; ; offset += MaxBody)
        {
            var length = Math.Min(MaxBody, payload.Length - offset);
            var last = offset + length == payload.Length;
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = 1;
            Array.Copy(payload, offset, packet, 8, length);
            await stream.WriteAsync(packet);
            if (last)
            {
                return;
            }
        }
    }

    private static byte[] LoginReply(string database)
    {
        var buffer = new MemoryStream();
        var w = new BinaryWriter(buffer);
        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, database); BVarChar(t, "master"); });
        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 1, 0, 0, 0 }); });
        Done(w, 0xFD, 0, 0);
        return buffer.ToArray();
    }

    private byte[] Rpc(string database, byte[] payload)
    {
        var r = new BinaryReader(new MemoryStream(payload));
        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
        var procedure = Chars(r, r.ReadUInt16());
        r.ReadUInt16(); // option flags
        var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = Chars(r, r.ReadByte()).TrimStart('@');
            // Status flags are read and dropped, so an output parameter never gets a value back,
            // unlike SQL Server, which returns one after the call.
            r.ReadByte(); // status flags
            parameters[name] = ReadValue(r);
        }

        var buffer = new MemoryStream();
        var w = new BinaryWriter(buffer);
        try
        {
            var result = Procedures.Run(database, procedure, parameters);
            _log?.WriteLine($"{database} {procedure} {Procedures.Show(parameters)} -> {result.Outcome}");
            if (result.Column != null)
            {
                w.Write((byte)0x81);
                w.Write((ushort)1);
                w.Write(0); // user type
                w.Write((ushort)1); // nullable
                w.Write((byte)0xE7);
                w.Write((ushort)8000);
                w.Write(Collation);
                BVarChar(w, result.Column);
                w.Write((byte)0xD1);
                var value = Encoding.Unicode.GetBytes(result.Value!);
                w.Write((ushort)value.Length);
                w.Write(value);
                Done(w, 0xFF, 0x10, 1);
            }
            w.Write((byte)0x79);
            w.Write(result.Return);
            Done(w, 0xFE, 0x10, result.Rows);
        }
        catch (SqlError error)
        {
            _log?.WriteLine($"{database} {procedure} {Procedures.Show(parameters)} -> error {error.Number}: {error.Message}");
            Token(w, 0xAA, t =>
            {
                t.Write(error.Number);
                // State 1 and class 16 are sent for every error. SQL Server sends each error's own
                // values, such as class 14 for a duplicate key (2627).
                t.Write((byte)1); // state
                t.Write((byte)16); // class
                t.Write((ushort)error.Message.Length);
                t.Write(Encoding.Unicode.GetBytes(error.Message));
                BVarChar(t, "stand-in");
                BVarChar(t, procedure);
                t.Write(1); // line
            });
            Done(w, 0xFE, 0x02, 0);
        }
        return buffer.ToArray();
    }

    private static object? ReadValue(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0xE7: // NVARCHAR
                var maxLength = r.ReadUInt16();
                r.ReadBytes(5); // collation
                if (maxLength != 0xFFFF)
                {
                    var length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return null;
                }
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) != 0;)
                {
                    text.Write(r.ReadBytes(chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
                r.ReadBytes(2); // max length, precision
                var scale = r.ReadByte();
                var size = r.ReadByte();
                if (size == 0)
                {
                    return null;
                }
                var negative = r.ReadByte() == 0;
                var magnitude = new byte[16];
                r.ReadBytes(size - 1).CopyTo(magnitude, 0);
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
            case 0x26 or 0x68 or 0x6F: // INTN, BITN, DATETIMN
                r.ReadByte(); // max length
                var bytes = r.ReadBytes(r.ReadByte());
                return bytes.Length == 0 ? null : type switch
                {
                    0x68 => bytes[0] != 0,
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddTicks(BitConverter.ToUInt32(bytes, 4) * TimeSpan.TicksPerSecond / 300),
                    _ => bytes.Length == 8 ? BitConverter.ToInt64(bytes) : (object)BitConverter.ToInt32(bytes),
                };
            // A parameter of any type not handled above drops the connection instead of reaching
            // the procedure, while SQL Server accepts every parameter type.
            default:
                throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
    }

    private static string Chars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

    private static void BVarChar(BinaryWriter w, string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer));
        w.Write(token);
        w.Write((ushort)buffer.Length);
        w.Write(buffer.ToArray());
    }

    private static void Done(BinaryWriter w, byte token, ushort status, long rows)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0); // current command
        w.Write(rows);
    }
}
