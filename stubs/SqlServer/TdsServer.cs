// Part of the SQL Server stand-in (see Program.cs): answers the TDS messages that
// System.Data.SqlClient sends with Encrypt=False (PRELOGIN, LOGIN7 and RPC calls of procedures
// with NVARCHAR parameters) and ends the connection on anything else.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SqlServerStandIn;

public class TdsServer(Database database, int port)
{
    private const byte Prelogin = 0x12, Login7 = 0x10, Rpc = 0x03, Reply = 0x04;
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, payload) = await ReadMessage(stream);
                    var reply = type switch
                    {
                        Prelogin => PreloginReply(),
                        Login7 => LoginReply(),
                        Rpc => RpcReply(payload),
                        _ => throw new NotSupportedException($"TDS message type 0x{type:X2}")
                    };
                    var header = new byte[8];
                    header[0] = Reply;
                    header[1] = 0x01; // end of message
                    BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(reply.Length + 8));
                    header[6] = 1; // packet id
                    await stream.WriteAsync(header.Concat(reply).ToArray());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"connection ended: {e.Message}");
            }
        }
    }

    // Joins the payloads of a message's packets, up to the one with the end-of-message bit.
    private static async Task<(byte Type, byte[] Payload)> ReadMessage(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            await stream.ReadExactlyAsync(header);
            var data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            await stream.ReadExactlyAsync(data);
            payload.Write(data);
        } while ((header[1] & 0x01) == 0);
        return (header[0], payload.ToArray());
    }

    private static byte[] PreloginReply() =>
    [
        // token, offset and length of each option, then the end of the table
        0x00, 0, 26, 0, 6, // VERSION
        0x01, 0, 32, 0, 1, // ENCRYPTION
        0x02, 0, 33, 0, 1, // INSTOPT
        0x03, 0, 34, 0, 4, // THREADID
        0x04, 0, 38, 0, 1, // MARS
        0xFF,
        16, 0, 0, 0, 0, 0, // version 16.0
        0x02,              // encryption not supported
        0,                 // INSTOPT
        0, 0, 0, 0,        // THREADID
        0                  // MARS off
    ];

    private static byte[] LoginReply()
    {
        var reply = new MemoryStream();
        var writer = new BinaryWriter(reply);
        // ENVCHANGE of the collation, which the client needs before it sends string parameters
        writer.Write((byte)0xE3);
        writer.Write((ushort)8);
        writer.Write([7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0]);
        var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        writer.Write((byte)0xAD); // LOGINACK
        writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        writer.Write((byte)1);
        writer.Write([0x74, 0x00, 0x00, 0x04]); // TDS 7.4
        writer.Write((byte)(name.Length / 2));
        writer.Write(name);
        writer.Write([16, 0, 0, 0]);
        WriteDone(writer, 0xFD, 0, 0);
        return reply.ToArray();
    }

    private byte[] RpcReply(byte[] payload)
    {
        var reader = new BinaryReader(new MemoryStream(payload));
        reader.BaseStream.Position = reader.ReadUInt32(); // skips the headers block
        var nameLength = reader.ReadUInt16();
        if (nameLength == 0xFFFF)
            throw new NotSupportedException("a procedure called by id");
        var procedure = ReadUnicode(reader, nameLength * 2);
        reader.ReadUInt16(); // option flags
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var name = ReadUnicode(reader, reader.ReadByte() * 2).TrimStart('@');
            reader.ReadByte(); // status flags
            if (reader.ReadByte() != 0xE7)
                throw new NotSupportedException($"parameter {name} is not NVARCHAR");
            var maxLength = reader.ReadUInt16();
            reader.ReadBytes(5); // collation
            parameters[name] = maxLength == 0xFFFF ? ReadPartlyLengthPrefixed(reader) : ReadLengthPrefixed(reader);
        }

        var row = database.Execute(procedure, parameters);
        Console.WriteLine($"{procedure} {JsonSerializer.Serialize(parameters)}");
        Console.WriteLine($"  leaves {(row == null ? "no row" : JsonSerializer.Serialize(row))}");

        var reply = new MemoryStream();
        var writer = new BinaryWriter(reply);
        writer.Write((byte)0x79); // RETURNSTATUS
        writer.Write(0);
        WriteDone(writer, 0xFE, 0x0010, row == null ? 0 : 1); // DONEPROC with a row count
        return reply.ToArray();
    }

    private static string ReadLengthPrefixed(BinaryReader reader)
    {
        var length = reader.ReadUInt16();
        return length == 0xFFFF ? null : ReadUnicode(reader, length);
    }

    // NVARCHAR(MAX): a total length, all ones for NULL, then chunks up to a zero length.
    private static string ReadPartlyLengthPrefixed(BinaryReader reader)
    {
        if (reader.ReadUInt64() == ulong.MaxValue)
            return null;
        var value = new MemoryStream();
        for (var length = reader.ReadInt32(); length != 0; length = reader.ReadInt32())
            value.Write(reader.ReadBytes(length));
        return Encoding.Unicode.GetString(value.ToArray());
    }

    private static string ReadUnicode(BinaryReader reader, int byteCount) =>
        Encoding.Unicode.GetString(reader.ReadBytes(byteCount));

    private static void WriteDone(BinaryWriter writer, byte token, ushort status, long rowCount)
    {
        writer.Write(token);
        writer.Write(status);
        writer.Write((ushort)0); // command
        writer.Write(rowCount);
    }
}
