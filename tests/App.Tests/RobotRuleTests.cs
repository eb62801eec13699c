/*
 * Checks the robot-side building blocks one at a time, with no running program. The controller
 * link is tested against a loopback socket that plays the controller from a script and keeps every
 * packet the client sends. The contact spring is tested through its private compute step, and the
 * servo profile by stepping it. The move uploader is tested on a hand-built program tree. Scene
 * kinds are read both from settings JSON and from a gzip-compressed safety file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using App;
using Xunit;
using M = Resources.Messages;

/// <summary>The rules the robot jobs rest on.</summary>
public class RobotRuleTests
{
    [Fact]
    public void TheDataExchangeFramesItsPacketsAndDropsOnlyTheNamesTheControllerDoesNotServe()
    {
        // Port 0 lets the system pick a free port, which the client reads back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A scripted controller: each request is kept as sent, each answer is the protocol's.
        var server = Task.Run(() =>
        {
            // The script is strictly ordered: each Read blocks for the client's next request, so
            // the answers below only work if the client sends its requests in this order.
            using var client = listener.AcceptTcpClient();
            var s = client.GetStream();
            var requests = new List<byte[]>();
            void Read()
            {
                var head = new byte[3];
                s.ReadExactly(head);
                // The first two header bytes are a big-endian length that counts the whole packet,
                // header included, so only Length - 3 body bytes remain to be read.
                var packet = new byte[BinaryPrimitives.ReadUInt16BigEndian(head)];
                head.CopyTo(packet, 0);
                s.ReadExactly(packet, 3, packet.Length - 3);
                requests.Add(packet);
            }
            // An answer's length is body plus 3 and is written into the low byte only, so scripted
            // bodies must stay under 253 bytes.
            void Send(char id, params byte[] body) => s.Write([0, (byte)(body.Length + 3), (byte)id, .. body]);
            byte[] Text(string text) => Encoding.ASCII.GetBytes(text);
            byte[] Double(double d) { var b = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, d); return b; }
            Read(); Send('V', 1);
            Read(); Send('M', [5, .. Text("hello")]); Send('v', 0, 0, 0, 5, 0, 0, 0, 11, 0, 0, 0, 1, 0, 0, 0, 2);
            // The second answered type is NOT_FOUND, so the client must subscribe again without
            // that name.
            Read(); Send('O', [1, .. Text("DOUBLE,NOT_FOUND,BOOL,VECTOR6D")]);
            // A stray data packet comes before the new subscription answer, and the client has to
            // pass over it.
            Read(); Send('U', 1, 0); Send('O', [1, .. Text("DOUBLE,BOOL,VECTOR6D")]);
            Read(); Send('S', 1);
            // Recipe 1, then one double, a bool byte and six doubles, in the order the three kept
            // names were subscribed.
            Send('U', [1, .. Double(2.5), 1, .. Enumerable.Range(1, 6).SelectMany(i => Double(i / 10.0))]);
            Read(); Send('I', [3, .. Text("INT32,DOUBLE")]);
            // The last two requests are the value packet and the closing 'P', which only disposing
            // can send because no other call follows SendValues.
            Read(); Read();
            return requests;
        });
        using (var rc = new ControllerConnection())
        {
            // The port is read from the listener, and 3000 is passed as the last argument.
            rc.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 3000);
            Assert.Equal("5.11.1.2", rc.ControllerVersion);
            Assert.Empty(rc.SubscribeChannels(125, ["t", "gone", "flag", "q"]));
            rc.StartStreaming();
            var values = rc.ReadValues();
            Assert.Equal(["t", "flag", "q"], values.Keys);
            Assert.Equal(2.5, values["t"]);
            Assert.Equal(true, values["flag"]);
            Assert.Equal([0.1, 0.2, 0.3, 0.4, 0.5, 0.6], (double[])values["q"]);
            var (id, types) = rc.RequestChannelTypes(["count", "speed"]);
            Assert.Equal(3, id);
            Assert.Equal([M.NU(), M.Nu()], types);
            rc.SendValues(id, types, [7, 1.5]);
        }
        var sent = server.Result;
        // The length counts the header: a 2-byte body gives 5.
        Assert.Equal([0, 5, (byte)'V', 0, 2], sent[0]);
        // Request 2 is the first subscription: its body starts with the 125 Hz rate as a
        // big-endian double at offset 3, and the names follow from offset 11.
        Assert.Equal(125, BinaryPrimitives.ReadDoubleBigEndian(sent[2].AsSpan(3)));
        Assert.Equal("t,gone,flag,q", Encoding.ASCII.GetString(sent[2], 11, sent[2].Length - 11));
        // The second subscription sends only the served names, with the rate in the same place.
        Assert.Equal("t,flag,q", Encoding.ASCII.GetString(sent[3], 11, sent[3].Length - 11));
        // Length 16 is 3 header bytes plus the recipe id 3, the 32-bit integer 7 and 1.5 as a
        // big-endian double (3F F8 then six zero bytes).
        Assert.Equal([0, 16, (byte)'U', 3, 0, 0, 0, 7, 0x3F, 0xF8, 0, 0, 0, 0, 0, 0], sent[6]);
        Assert.Equal([0, 3, (byte)'P'], sent[7]);
    }

    [Fact]
    public void AContactPushesBackWithItsSpringAndTheSumIsClampedBeforeTheToolWeightIsAdded()
    {
        // A box of half-size 0.1 m at the origin, touched by the tool point's own 5 mm probe from above.
        var compute = typeof(RobotContactMonitor).GetMethod("Compute", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Builds one box contact from a 16-number identity matrix, an origin centre, half-sizes of
        // 0.1 and the given stiffness, then runs the private compute step on a tool pose at height
        // z with the given mass.
        object Contact(double stiffness, double z, double mass)
        {
            var box = new JsonObject
            {
                [M.jH()] = new JsonArray(1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0),
                [M.jh()] = new JsonArray(0.0, 0.0, 0.0), [M.jI()] = new JsonArray(0.1, 0.1, 0.1), [M.ji()] = stiffness,
            };
            var config = RobotContactMonitor.ParseConfig(new JsonObject { [M.jg()] = new JsonArray(box) });
            var monitor = new RobotContactMonitor("f", "h", 0, 0, config, _ => { });
            var input = new Dictionary<string, object?> { [M.Jr()] = new double[] { 0, 0, z, 0, 0, 0 }, [M.iZ()] = 1.0, [M.IT()] = mass };
            return compute.Invoke(monitor, [input])!;
        }
        // Reads a public field of the compute result by reflection, because its type is not
        // reachable from here.
        T Field<T>(object result, string name) => (T)result.GetType().GetField(name)!.GetValue(result)!;
        // 2 mm into a 5000 N/m face: 10 N straight up.
        var light = Contact(5, 0.103, 0);
        Assert.Equal(10, Field<double[]>(light, "TotalBase")[2], 9);
        Assert.False(Field<bool>(light, "Clamped"));
        // 5 mm into the stiffest face: 5000 N clamped to 1000 N; a 2 kg tool's weight is added to the sensor after.
        var hard = Contact(1000, 0.1, 2);
        Assert.True(Field<bool>(hard, "Clamped"));
        Assert.Equal(1000, Field<double[]>(hard, "TotalBase")[2], 9);
        // The sensor value is worked out from the clamped total: 1000 - 2 × 9.82 = 980.36 N, not
        // 5000 minus the weight.
        Assert.Equal(1000 - 2 * 9.82, Field<double[]>(hard, "Sensor")[2], 9);
    }

    [Fact]
    public void TheServoProfileKeepsToItsSpeedAndAccelerationAndStopsOnTheTarget()
    {
        // Joint 3's target of 0.002 is shorter than one full-speed step plus the ramp, so it tests
        // landing before top speed is reached.
        double[] pos = new double[6], vel = new double[6], target = [1, -0.5, 0, 0.002, 0, 0.3];
        const double dt = 0.008, vmax = 0.5, amax = 2;
        // The longest path is 1 rad at 0.5 rad/s, about 2.25 s with the ramps, so 1000 steps of 8
        // ms (8 s) always leave time to arrive.
        for (int step = 0; step < 1000; step++)
        {
            double[] was = pos.ToArray(), wasVel = vel.ToArray();
            // MoveTowards changes pos and vel in place, which is why copies are taken first.
            ServoSession.MoveTowards(pos, vel, target, dt, vmax, amax);
            for (int j = 0; j < 6; j++)
            {
                // One step may move at most vmax × dt = 0.004, with 1e-12 allowed for rounding.
                Assert.InRange(Math.Abs(pos[j] - was[j]), 0, vmax * dt + 1e-12);
                // Never past the target; the velocity ramps, but for the step that lands on the target.
                Assert.True((target[j] - was[j]) * (target[j] - pos[j]) >= 0);
                // Velocity may change by at most amax × dt = 0.016 per step.
                if (pos[j] != target[j]) Assert.InRange(Math.Abs(vel[j] - wasVel[j]), 0, amax * dt + 1e-12);
            }
        }
        // The end must match exactly and the velocity must be zero, so the last step has to set
        // the target itself rather than come near it.
        Assert.Equal(target, pos);
        Assert.Equal(new double[6], vel);
    }

    /// <summary>
    /// Builds a tree node with a type, an optional single key and text, an id and child nodes, the
    /// shape ApplyMoves reads and writes.
    /// </summary>
    static JsonObject Node(string type, string id, string? key = null, string? text = null, params JsonObject[] children) => new()
    {
        [M.kq()] = new JsonObject { [M.ab()] = type, [M.kT()] = key == null ? new JsonObject() : new JsonObject { [key] = text } },
        [M.kw()] = id,
        [M.kQ()] = new JsonArray(children),
    };

    [Fact]
    public void MovesGoIntoTheOperationsFolderAndReplaceItsBlockWhereItStood()
    {
        // The main sequence starts with a single child "c1"; the move block must come in after it.
        var main = Node(M.lm(), "main", null, null, Node(M.ku(), "c1", M.kv(), "start"));
        var document = new JsonObject
        {
            [M.hC()] = new JsonObject { [M.kp()] = new JsonObject { [M.kQ()] = new JsonArray(main), [M.kq()] = new JsonObject { [M.kT()] = new JsonObject() } } },
            [M.Hy()] = new JsonObject
            {
                [M.HZ()] = new JsonObject { [M.kX()] = new JsonObject { [M.kx()] = new JsonObject
                {
                    [M.kZ()] = new JsonObject { [M.kz()] = "t1" },
                    [M.LA()] = new JsonArray(new JsonObject { [M.Bu()] = "g", [M.La()] = new JsonArray(new JsonObject { [M.Fe()] = "t1", [M.Bu()] = "tool" }) }),
                } } },
            },
        };
        ProgramBuilder.RobotPoint Point(string name, string? folder, int group, string? comment = null) =>
            new() { Name = name, Folder = folder, Group = group, Comment = comment, Pose = [0.4, 0.1, 0.3, 0, 3.14, 0] };
        var result = new ProgramBuilder.UploadResult();
        // Points a and b share group 1 and c and d share group 2; d's folder is blank and group 0
        // is used later with no folder.
        ProgramBuilder.ApplyMoves(document, new() { Operation = "Pick", Points = [Point("a", "approach", 1, "above"), Point("b", "approach", 1), Point("c", "lift", 2), Point("d", " ", 2)] }, result);
        var children = main[M.kQ()]!.AsArray();
        // "c2" is added after the block so that the second upload can show it replaces the block
        // in place instead of appending.
        children.Add(Node(M.ku(), "c2", M.kv(), "end"));
        var block = children[1]!;
        Assert.Equal(M.kW() + "Pick", (string?)block[M.kq()]![M.kT()]![M.kV()]);
        // A folder per run of the same group, the comment before its move, a blank folder back in the block.
        Assert.Equal([M.kU(), M.kU(), M.kR()], block[M.kQ()]!.AsArray().Select(n => (string?)n![M.kq()]![M.ab()]));
        Assert.Equal([M.ku(), M.kR(), M.kR()], block[M.kQ()]![0]![M.kQ()]!.AsArray().Select(n => (string?)n![M.kq()]![M.ab()]));
        // The first upload replaces nothing, and CountMoves sees all four moves in the document.
        Assert.Equal((4, false, 4), (result.Moves, result.Replaced, ProgramBuilder.CountMoves(document)));
        JsonArray Waypoints() => document[M.hC()]![M.kp()]![M.kq()]![M.kT()]![M.Lg()]![M.LH()]!.AsArray();
        Assert.Equal(4, Waypoints().Count);

        // Another operation that names this one as an alias takes its place, and its waypoints.
        var again = new ProgramBuilder.UploadResult();
        // The alias "pick" is lower case while the stored operation is "Pick", so matching ignores
        // case here.
        ProgramBuilder.ApplyMoves(document, new() { Operation = "Place", Aliases = ["pick"], Points = [Point("a", null, 0)] }, again);
        // The block stays at index 1 between the two comment nodes.
        Assert.Equal([M.kv(), M.kV(), M.kv()], children.Select(n => n![M.kq()]![M.kT()]!.AsObject().Single().Key));
        Assert.Equal(M.kW() + "Place", (string?)children[1]![M.kq()]![M.kT()]![M.kV()]);
        Assert.Equal((true, 1), (again.Replaced, ProgramBuilder.CountMoves(document)));
        // Each waypoint name is the operation, a separator and the point name.
        Assert.Equal((string?)Waypoints().Single()![M.Bu()], "Place" + M.kn() + "a");
    }

    /// <summary>
    /// Builds one settings entry with a kind, a name and a position whose x is given, plus 0.02 as
    /// a further value.
    /// </summary>
    static JsonObject Signal(string kind, string name, double x) => new()
    {
        [M.OZ()] = kind,
        [M.Bu()] = name,
        [M.Oz()] = new JsonObject
        {
            [M.oB()] = new JsonObject(), // zero: the cone falls back to its other vector
            [M.ob()] = new JsonObject { [M.oj()] = new JsonObject { [M.gP()] = x }, [M.oK()] = 0.02 },
        },
    };

    [Fact]
    public void SceneKindsAreToldApartByTheirMarkersWhateverTheirCase()
    {
        // Nine entries: a kind in upper case, a combined kind, kinds that give nothing and a blank
        // kind.
        var settings = new JsonObject
        {
            [M.Oy()] = new JsonObject
            {
                [M.OK()] = new JsonArray(Signal(M.nL(), "floor", 1), Signal(M.OE().ToUpperInvariant(), "wall", 2), Signal(M.Oe(), "fence", 3),
                    Signal(M.nL() + M.Oe(), "corner", 4), Signal(M.nM(), "cone", 5), Signal(M.Ob(), "unused", 6), Signal(M.cm(), "off", 7),
                    Signal(M.GJ(), "spare", 8), Signal("", "blank", 9)),
            },
        };
        var document = new JsonObject { [M.Hy()] = new JsonObject { [M.HZ()] = new JsonObject { [M.Hz()] = new JsonObject { [M.hA()] = settings } } } };
        var scene = SceneConverter.BuildScene(document, "p");
        // The upper-cased kind and the combined kind each give two entries, while the last four
        // signals give none.
        Assert.Equal(["floor " + M.nL(), "wall " + M.nL(), "wall " + M.nl(), "fence " + M.nl(), "corner " + M.nL(), "corner " + M.nl(), "cone " + M.nM()],
            scene[M.OK()]!.AsArray().Select(s => $"{s![M.Bu()]} {s[M.en()]}"));

        // The same kinds in a controller's general safety file, gzip-compressed: first, second and third vectors.
        string ini = $"[{M.nf()}]\n{M.ni()}0=[0.1, 0, 0, 0.05]\n[{M.nJ()}]\n{M.ni()}0=[0.2, 0, 0, 0.05, 1]\n[{M.nj()}]\n{M.ni()}1=[0, 0, 0]\n{M.ni()}2=[0, 0.3, 0, 0.05, 0, 0]";
        var zipped = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream is disposed, and
        // disposing it writes the last compressed block before ToArray.
        using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest, true)) gzip.Write(Encoding.UTF8.GetBytes(ini));
        // Four entries across three sections become three fixtures.
        var fixtures = ProfileConverter.FromBytes(zipped.ToArray(), "f")[M.OK()]!.AsArray();
        Assert.Equal([M.nL(), M.nl(), M.nM()], fixtures.Select(f => (string?)f![M.en()]));
        Assert.Equal([false, true, false], fixtures.Select(f => (bool)f![M.lD()]!));
        Assert.Equal([true, true, false], fixtures.Select(f => (bool)f![M.fh()]!));
    }
}
