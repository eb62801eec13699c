// Stand-in for a robot controller: the binary real-time data exchange. Each packet is a 16-bit big-endian length
// (header included), an id byte and a body. Served: protocol version, controller version, output setup (a
// frequency and names; each name answered with its type or NOT_FOUND), input setup (names; a recipe id, 0 when a
// name is not served, and the types), start, pause, and input data packets; once started, output data packets at
// the requested frequency.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace RobotController;

sealed class Rtde(Controller controller, TcpClient client)
{
    readonly NetworkStream _s = client.GetStream();
    readonly object _write = new();
    readonly Dictionary<byte, (string[] Names, string[] Types)> _inputs = new();
    (string[] Names, string[] Types) _outputs = ([], []);
    double _frequency = 125;
    volatile bool _streaming;
    byte _nextRecipe = 1;

    public void Run()
    {
        using var _ = client;
        try
        {
            var head = new byte[3];
            while (true)
            {
                Read(head);
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(head) - 3];
                Read(body);
                Handle(head[2], body);
            }
        }
        // A closed connection or a packet it can't read ends this client, not the controller.
        catch (Exception) { }
        finally { _streaming = false; }
    }

    void Handle(byte id, byte[] body)
    {
        switch (id)
        {
            case (byte)'V':
                Send(id, [(byte)(body.Length >= 2 && BinaryPrimitives.ReadUInt16BigEndian(body) == 2 ? 1 : 0)]);
                break;
            case (byte)'v':
                var version = new byte[16];
                var parts = controller.Version.Split('.').Select(p => uint.TryParse(p, out uint v) ? v : 0).Concat([0u, 0u, 0u, 0u]).Take(4).ToArray();
                for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt32BigEndian(version.AsSpan(i * 4), parts[i]);
                Send(id, version);
                break;
            case (byte)'O':
                _frequency = BinaryPrimitives.ReadDoubleBigEndian(body);
                var names = Encoding.ASCII.GetString(body, 8, body.Length - 8).Split(',');
                _outputs = (names, names.Select(n => Controller.Outputs.GetValueOrDefault(n, Controller.NotFound)).ToArray());
                Send(id, [1, .. Encoding.ASCII.GetBytes(string.Join(',', _outputs.Types))]);
                break;
            case (byte)'I':
                var inputs = Encoding.ASCII.GetString(body).Split(',');
                var types = inputs.Select(n => Controller.Inputs.GetValueOrDefault(n, Controller.NotFound)).ToArray();
                byte recipe = types.Contains(Controller.NotFound) ? (byte)0 : _nextRecipe++;
                if (recipe != 0) _inputs[recipe] = (inputs, types);
                Send(id, [recipe, .. Encoding.ASCII.GetBytes(string.Join(',', types))]);
                break;
            case (byte)'S':
                Send(id, [1]);
                if (!_streaming) { _streaming = true; new Thread(Stream) { IsBackground = true }.Start(); }
                break;
            case (byte)'P':
                _streaming = false;
                Send(id, [1]);
                break;
            case (byte)'U':
                if (body.Length > 0 && _inputs.TryGetValue(body[0], out var input))
                    WriteInputs(input.Names, input.Types, body);
                break;
        }
    }

    void WriteInputs(string[] names, string[] types, byte[] body)
    {
        int at = 1;
        for (int i = 0; i < names.Length; i++)
        {
            switch (types[i])
            {
                case "BOOL": controller.Write(names[i], body[at] != 0); at += 1; break;
                case "INT32": controller.Write(names[i], BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(at))); at += 4; break;
                case "DOUBLE": controller.Write(names[i], BinaryPrimitives.ReadDoubleBigEndian(body.AsSpan(at))); at += 8; break;
            }
        }
    }

    void Stream()
    {
        var clock = Stopwatch.StartNew();
        double next = 0;
        try
        {
            while (_streaming)
            {
                next += 1 / Math.Max(1, _frequency);
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -0.5) next = clock.Elapsed.TotalSeconds;
                var (names, types) = _outputs;
                var data = new List<byte> { 1 };
                for (int i = 0; i < names.Length; i++)
                    if (types[i] != Controller.NotFound) Append(data, types[i], controller.Read(names[i]));
                Send((byte)'U', [.. data]);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
    }

    static void Append(List<byte> data, string type, object value)
    {
        var b = new byte[8];
        switch (type)
        {
            case "BOOL": data.Add((bool)value ? (byte)1 : (byte)0); break;
            case "INT32": BinaryPrimitives.WriteInt32BigEndian(b, Convert.ToInt32(value)); data.AddRange(b.Take(4)); break;
            case "UINT32": BinaryPrimitives.WriteUInt32BigEndian(b, Convert.ToUInt32(value)); data.AddRange(b.Take(4)); break;
            case "UINT64": BinaryPrimitives.WriteUInt64BigEndian(b, (ulong)value); data.AddRange(b); break;
            case "DOUBLE": BinaryPrimitives.WriteDoubleBigEndian(b, (double)value); data.AddRange(b); break;
            case "VECTOR6D":
                foreach (double d in (double[])value) { BinaryPrimitives.WriteDoubleBigEndian(b, d); data.AddRange(b); }
                break;
        }
    }

    void Send(byte id, byte[] body)
    {
        var packet = new byte[3 + body.Length];
        BinaryPrimitives.WriteUInt16BigEndian(packet, (ushort)packet.Length);
        packet[2] = id;
        body.CopyTo(packet, 3);
        lock (_write) _s.Write(packet);
    }

    void Read(byte[] buffer)
    {
        int at = 0;
        while (at < buffer.Length)
        {
            int n = _s.Read(buffer, at, buffer.Length - at);
            if (n <= 0) throw new IOException("closed");
            at += n;
        }
    }
}
