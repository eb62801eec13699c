namespace App;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Interacts with a running URScript to synchronize inputs and outputs.
/// </summary>
sealed class ControllerConnection : IDisposable
{
    /// <summary>
    /// Sets the callback for receiving synchronous log.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>
    /// Connects to a script already running on the controller.
    /// </summary>
    public void Connect(string ip, int port, int timeoutMilliseconds)
    {
        Task task = _tcp.ConnectAsync(ip, port);
        if (!task.Wait(timeoutMilliseconds))
            throw new TimeoutException($"Connection to {ip}:{port} timed out. Script must be running and port open to control it (waited {timeoutMilliseconds} ms).");
        if (task.IsFaulted)
            throw task.Exception!.InnerException!;

        _tcp.NoDelay = true;
        // This timeout applies to every blocking read, including ReadValues waiting for the next
        // data packet. A read that waits longer than 3000 ms throws IOException.
        _tcp.ReceiveTimeout = 3000;
        _stream = _tcp.GetStream();

        // Protocol version.
        byte[] body = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(body, 2);
        SendPacket(RequestProtocolVersion, body);
        var version = ReceivePacket();
        // The reply must carry the same id and have 1 in its first byte, otherwise setup stops
        // before any channel is registered.
        if (version.id != RequestProtocolVersion|| version.body.Length < 1 || version.body[0] != 1)
            throw new InvalidOperationException("Controller does not support script execution control protocol version 1.");

        // Controller version.
        SendPacket(GetUrControlVersion, []);
        var controllerVersion = ReceivePacket();
        if (controllerVersion.id == GetUrControlVersion && controllerVersion.body.Length >= 16)
            ControllerVersion = string.Join(".",
                BinaryPrimitives.ReadUInt32BigEndian(controllerVersion.body.AsSpan()),
                BinaryPrimitives.ReadUInt32BigEndian(controllerVersion.body.AsSpan(4)),
                BinaryPrimitives.ReadUInt32BigEndian(controllerVersion.body.AsSpan(8)),
                BinaryPrimitives.ReadUInt32BigEndian(controllerVersion.body.AsSpan(12)));
    }

    /// <summary>
    /// Gets or sets the version number of controller.
    /// </summary>
    public string ControllerVersion { get; private set; } = "not-connected";

    /// <summary>
    /// Connects a URScript to interact with a different script already running on the controller.
    /// Specifies and tests outputs; returns names of outputs not accepted, which is empty once all are accepted.
    /// Input may contain duplicates; unaccepted outputs are logged.
    /// </summary>
    public string[] SubscribeChannels(double period, IEnumerable<string> outputs)
    {
        var queue = outputs.ToList();

        // At most three rounds are tried, after which setup throws.
        for (int c = 0; c < 3; ++c) // try a few times in case of bad timing
        {
            // Send request.
            byte[] body = new byte[8 + Encoding.ASCII.GetByteCount(string.Join(',', queue))];
            // Body layout is an 8-byte big-endian period followed by comma-separated ASCII names.
            // Period 0.002 with names "a,b" gives 8 + 3 = 11 bytes.
            BinaryPrimitives.WriteDoubleBigEndian(body, period);
            Encoding.ASCII.GetBytes(string.Join(',', queue), 0, string.Join(',', queue).Length, body, 8);
            SendPacket(SetupOutputs, body);

            // Read and decode response.
            var response = ReceivePacket();
            if (response.id != SetupOutputs || response.body.Length < 1)
                throw new InvalidOperationException("Reply does not match controller protocol.");
            // The first reply byte is skipped. The rest is one comma-separated type per requested
            // name, in request order.
            var types = Encoding.ASCII.GetString(response.body, 1, response.body.Length - 1).Split(',');

            // Drop outputs the controller answered as not found.
            var rejected = new List<string>();
            // Bounded by both lists, so a reply with more or fewer types than names never indexes
            // past either one.
            for (int i = 0; i < types.Length && i < queue.Count; ++i)
            {
                if (types[i] is "NOT_FOUND")
                {
                    rejected.Add(queue[i]);
                }
            }

            // log and try again without rejected outputs, until all are accepted or out of tries
            if (rejected.Count == 0)
            {
                // ReadValues decodes incoming data packets by these names and types, position by
                // position.
                _names = queue.ToArray();
                _types = types;
                return [.. rejected];
            }
            Log?.Invoke("Controller did not accept these outputs, trying again without them: " + string.Join(",", rejected));
            queue.RemoveAll(rejected.Contains);
        }
        throw new InvalidOperationException("Controller did not accept any outputs; script execution control is unavailable.");
    }

    /// <summary>
    /// Connects a URScript to interact with a different script already running on the controller.
    /// Specifies and tests inputs; returns ID and names of accepted inputs.
    /// </summary>
    public (byte, string[]) RequestChannelTypes(IEnumerable<string> inputs)
    {
        SendPacket(0x49, Encoding.ASCII.GetBytes(string.Join(',', inputs)));
        var response = ReceivePacket();
        if (response.id != 0x49 || response.body.Length < 1)
            throw new InvalidOperationException("Reply does not match controller protocol.");
        // The first reply byte is the id that SendValues needs. The rest is the comma-separated
        // type list, which SendValues takes as its names argument.
        return (response.body[0], Encoding.ASCII.GetString(response.body, 1, response.body.Length - 1).Split(','));
    }

    /// <summary>
    /// Sends a regular update to the controller.  Must match id and names from setup.
    /// </summary>
    public void SendValues(byte id, string[] names, object[] values)
    {
        // A data packet body starts with the id byte, followed by the values in the same order as
        // the types.
        var data = new List<byte>() { id };
        byte[] scratch = new byte[8];

        // Append data.
        for (int i = 0; i < names.Length; ++i)
        {
            switch (names[i])
            {
                case "BOOL":
                    // values[i] must be a boxed bool, otherwise the cast throws
                    // InvalidCastException.
                    data.Add((bool)values[i] ? (byte)1 : (byte)0);
                    break;
                case "BYTE":
                    data.Add(Convert.ToByte(values[i]));
                    break;
                case "UINT32":
                    BinaryPrimitives.WriteUInt32BigEndian(scratch, Convert.ToUInt32(values[i]));
                    // Only the first 4 bytes of the 8-byte scratch buffer are sent for 32-bit
                    // values.
                    data.AddRange(scratch.Take(4));
                    break;
                case "INT32":
                    BinaryPrimitives.WriteInt32BigEndian(scratch, Convert.ToInt32(values[i]));
                    data.AddRange(scratch.Take(4));
                    break;
                case "DOUBLE":
                    BinaryPrimitives.WriteDoubleBigEndian(scratch, Convert.ToDouble(values[i]));
                    data.AddRange(scratch);
                    break;
                case "VECTOR6D":
                    // Every double in the array is written, 8 bytes each, so 6 doubles add 48
                    // bytes. The array length is not checked here.
                    var doubles = (double[])values[i];
                    foreach (var d in doubles)
                    {
                        BinaryPrimitives.WriteDoubleBigEndian(scratch, d);
                        data.AddRange(scratch);
                    }
                    break;
                default:
                    throw new InvalidOperationException($"Unknown distinct input {names[i]}; cannot process it.");
            }
        }

        // protect from race conditions when updating frequently
        lock (_sendLock)
        {
            // Only data packets go through this lock. Other sends do not take it.
            SendPacket(DataPackage, [.. data]);
        }
    }

    /// <summary>
    /// Actually starts execution of URScript on the controller.  First two writes must be completed non-blocked.
    /// </summary>
    public void StartStreaming()
    {
        SendPacket(Start, []);
        var response = ReceivePacket();
        if (response.id != Start || response.body.Length < 1 || response.body[0] != 1)
            throw new InvalidOperationException("Script did not start successfully.");
    }

    /// <summary>
    /// Receives regular return updates from the controller running the script until a data packet arrives, discarding text.
    /// </summary>
    public Dictionary<string, object> ReadValues()
    {
        (byte id, byte[] body) packet;
        while (true)
        {
            // Packet ids other than text and data fall through the switch and are skipped.
            packet = ReceivePacketQuietly();
            switch (packet.id)
            {
                case TextMessage: // text from controller, do nothing.
                    Log?.Invoke("URScript message: " + MessageText(packet.body));
                    break;
                case DataPackage: // decode according to specification
                    var data = new Dictionary<string, object>(_names.Length);
                    int i = 1; // skip id
                    // Widths per type are DOUBLE 8, VECTOR3D 24, VECTOR6D 48, six 32-bit ints 24,
                    // INT32/UINT32 4, UINT64 8, and BYTE/BOOL 1. A body shorter than the sum
                    // throws instead of returning partial data.
                    for (int j = 0; j < _names.Length; ++j)
                    {
                        switch (_types[j])
                        {
                            case "DOUBLE":
                                data[_names[j]] = BinaryPrimitives.ReadDoubleBigEndian(packet.body.AsSpan(i));
                                i += 8;
                                break;
                            case "VECTOR3D":
                            case "VECTOR6D":
                                int num = _types[j] == "VECTOR6D" ? 6 : 3;
                                var doubles = new double[num];
                                for (int k = 0; k < num; ++k)
                                {
                                    doubles[k] = BinaryPrimitives.ReadDoubleBigEndian(packet.body.AsSpan(i));
                                    i += 8;
                                }
                                data[_names[j]] = doubles;
                                break;
                            case "VECTOR6INT32":
                                int[] ints = new int[6];
                                for (int k = 0; k < 6; ++k)
                                {
                                    ints[k] = BinaryPrimitives.ReadInt32BigEndian(packet.body.AsSpan(i));
                                    i += 4;
                                }
                                data[_names[j]] = ints;
                                break;
                            case "VECTOR6UINT32":
                                uint[] uints = new uint[6];
                                for (int k = 0; k < 6; ++k)
                                {
                                    uints[k] = BinaryPrimitives.ReadUInt32BigEndian(packet.body.AsSpan(i));
                                    i += 4;
                                }
                                data[_names[j]] = uints;
                                break;
                            case "INT32":
                                data[_names[j]] = BinaryPrimitives.ReadInt32BigEndian(packet.body.AsSpan(i));
                                i += 4;
                                break;
                            case "UINT32":
                                data[_names[j]] = BinaryPrimitives.ReadUInt32BigEndian(packet.body.AsSpan(i));
                                i += 4;
                                break;
                            case "UINT64":
                                data[_names[j]] = BinaryPrimitives.ReadUInt64BigEndian(packet.body.AsSpan(i));
                                i += 8;
                                break;
                            case "BYTE":
                                data[_names[j]] = packet.body[i];
                                i += 1;
                                break;
                            case "BOOL":
                                // Any nonzero byte decodes as true.
                                data[_names[j]] = packet.body[i] == 0 ? false : true;
                                i += 1;
                                break;
                            default:
                                throw new InvalidOperationException("Unknown type " + _types[j]);
                        }
                    }
                    return data;
            }
        }
    }

    /// <summary>
    /// Decodes 1-prefix ASCII text from a packet.
    /// </summary>
    static string MessageText(byte[] body)
    {
        try
        {
            // The first byte is the text length. If it overruns the body, the fallback decodes the
            // whole body including that byte. An empty body lands in the fallback and yields an
            // empty string.
            return Encoding.ASCII.GetString(body, 1, body[0]);
        }
        catch
        {
            return Encoding.ASCII.GetString(body);
        }
    }

    /// <summary>
    /// Takes a packet, constructs and sends it.
    /// </summary>
    void SendPacket(byte id, byte[] data)
    {
        // Assemble packet.
        byte[] buffer = new byte[3 + data.Length];
        // The 16-bit length includes the header, so a packet can be at most 65535 bytes. For
        // example, 2 data bytes give a length of 5.
        BinaryPrimitives.WriteUInt16BigEndian(buffer, (ushort)buffer.Length);
        buffer[2] = id;
        data.CopyTo(buffer, 3);
        _stream!.Write(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Reads a packet and decomposes it.
    /// </summary>
    (byte id, byte[] body) ReceivePacket()
    {
        // Read through text messages and data packages until a reply arrives.
        byte id;
        byte[] body;
        while (true)
        {
            (id, body) = ReceivePacketQuietly();

            switch (id)
            {
                case TextMessage: // read text message from controller
                    Log?.Invoke("URScript message: " + MessageText(body));
                    break;

                // Data packets that arrive while a reply is awaited are dropped.
                case DataPackage: // regular update, not a reply
                    break;

                default:
                    return (id, body);
            }
        }
    }

    /// <summary>
    /// Reads a packet and decomposes it, passing on text messages.
    /// </summary>
    (byte, byte[]) ReceivePacketQuietly()
    {
        // Read size and id.
        ReceiveBytes(_head, 3);
        // The length field counts the 3-byte header as well, so a length of 11 means an 8-byte
        // body. A length of exactly 3 gives an empty body, and anything below 3 is rejected.
        int bodySize = BinaryPrimitives.ReadUInt16BigEndian(_head) - 3;
        if (bodySize < 0)
            throw new InvalidOperationException("Body too small for basic metadata.");

        // Read body.
        byte[] body = new byte[bodySize];
        ReceiveBytes(body, bodySize);

        return (_head[2], body);
    }

    /// <summary>
    /// Reads a specified number of bytes from the network stream into a buffer.
    /// </summary>
    void ReceiveBytes(byte[] buffer, int n)
    {
        int offset = 0;
        while (offset < n)
        {
            // Read may return fewer bytes than asked for, so keep reading until n bytes arrive. A
            // return of 0 means the controller closed the socket.
            int count = _stream!.Read(buffer, offset, n - offset);
            if (count <= 0)
                throw new IOException("Connection to controller closed.");
            offset += count;
        }
    }

    /// <summary>
    /// Disconnects from the controller.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Pause is sent only if the stream was opened. Any failure is swallowed so the socket
            // is still closed.
            if (_stream != null)
                SendPacket(Pause, []);
        }
        catch
        {
        }
        try
        {
            _tcp.Dispose();
        }
        catch
        {
        }
    }

    readonly TcpClient _tcp = new();
    NetworkStream? _stream;
    string[] _names = [];
    string[] _types = [];
    const byte RequestProtocolVersion = 0x56;               // 'V'
    const byte GetUrControlVersion = 0x76;                  // 'v'
    const byte TextMessage = 0x4D;                          // 'M'
    const byte DataPackage = 0x55;                          // 'U'
    const byte SetupOutputs = 0x4F;                         // 'O'
    const byte Start = 0x53;                                // 'S'
    const byte Pause = 0x50;                                // 'P'
    /// <summary>
    /// This header buffer is reused by every receive, so packets must never be read from two
    /// threads at once.
    /// </summary>
    readonly byte[] _head = new byte[3];
    readonly object _sendLock = new();
}
