/*
 * Drives the robot jobs through hub messages: sessions on StandIn controllers, safety scenes read
 * over SFTP or from a controller API, guided motion, reading and uploading programs, host scans,
 * the simulator time step, and the licence gate. All tests share one ProgramHost. Each test opens
 * its own hub with HubAsync and sets up its own StandIn controllers and SSH host, then waits for
 * hub messages matched by session id through Is or by request id through Reply. Confirmations
 * shown as message boxes on the program's display are answered through Answer, which has to run
 * after the request is sent and before its reply is awaited.
 */
using System.Text.Json.Nodes;
using App;
using App.Tests;
using Xunit;
using M = Resources.Messages;

/// <summary>One program for the robot jobs, started as a user starts it.</summary>
public sealed class RobotProgram : IDisposable
{
    /// <summary>
    /// xunit creates this once for RobotJobTests and disposes it after the last test, so the
    /// program keeps running between tests.
    /// </summary>
    public ProgramHost Host { get; } = new();
    public void Dispose() => Host.Dispose();
}

/// <summary>The robot jobs, each through the hub's WebSocket messages, against the stand-in controller.</summary>
public class RobotJobTests(RobotProgram program) : IClassFixture<RobotProgram>
{
    readonly ProgramHost _host = program.Host;

    // A page's hub; sessions of an earlier test are retired first, so none finds a later stand-in on a reused port.
    async Task<HubClient> HubAsync()
    {
        var hub = await _host.ConnectHubAsync();
        await hub.SendAsync(new JsonObject { [M.bS()] = M.VE() });
        return hub;
    }

    /// <summary>
    /// A session's messages carry their type under M.bS() and the session id under M.Fe().
    /// </summary>
    static bool Is(JsonObject m, string type, string id) => (string?)m[M.bS()] == type && (string?)m[M.Fe()] == id;
    /// <summary>
    /// ToString is used for the type so that a message whose M.bS() is not a string does not throw,
    /// as the string cast does on a non-string value.
    /// </summary>
    static Func<JsonObject, bool> Reply(string req) => m => (string?)m[M.bU()] == req && m[M.bS()]?.ToString() is string t && t == M.aC();
    static double[] Numbers(JsonNode? node) => node!.AsArray().Select(n => (double)n!).ToArray();

    [Fact]
    public async Task SessionsConnectReportTheirControllerAndLeaveWhenDisconnectedOrNotKept()
    {
        using var a = new StandIn();
        using var b = new StandIn();
        using var hub = await HubAsync();
        await hub.SendAsync(a.Connect("a1"));
        await hub.SendAsync(b.Connect("b1"));
        // A copy of a's connect with a blank host and its own request id gets a direct reply
        // carrying M.VU() under M.cT().
        var empty = a.Connect("e1");
        empty[M.NJ()] = " ";
        empty[M.bU()] = "empty";
        await hub.SendAsync(empty);
        Assert.Equal(M.VU(), (string?)(await hub.WaitForAsync(Reply("empty")))[M.cT()]);
        // Each session must send its info, a value of 7 under M.mt(), a pose, a full signal set
        // and a clock reading; the clock must lie between 0.85 and 1.15, within 15% of 1.
        foreach (var id in new[] { "a1", "b1" })
        {
            var info = await hub.WaitForAsync(m => Is(m, M.FN(), id) && m[M.NC()] != null);
            Assert.Equal(M.mb(), (string?)info[M.VV()]);
            Assert.Equal("10.1.0", (string?)info[M.eO()]);
            Assert.Equal(7, (int)(await hub.WaitForAsync(m => Is(m, M.en(), id)))[M.mt()]!);
            var pose = await hub.WaitForAsync(m => Is(m, M.cZ(), id));
            Assert.Equal(new[] { 0, -1.57, 1.57, -1.57, -1.57, 0 }, Numbers(pose[M.mV()]));
            var signals = await hub.WaitForAsync(m => Is(m, M.Fk(), id) && (bool)m[M.Fm()]!);
            // The full signal set, flagged by M.Fm() true, includes register 64, which starts at
            // 0.
            Assert.Equal(0, (double)signals[M.FM()]![M.ZR() + 64]!);
            Assert.InRange((double)(await hub.WaitForAsync(m => Is(m, M.FQ(), id)))[M.iQ()]!, 0.85, 1.15);
        }
        // A script on the controller switches a tool output; the flange signal follows.
        using (var script = new System.Net.Sockets.TcpClient(a.Host, a.Secondary))
            script.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(M.Ze() + M.ZD() + M.ZF() + 1 + M.cG() + M.Gw() + M.ZG()));
        // The wait ends only when a's signal report shows flange-out-1 at 1, read as a number.
        await hub.WaitForAsync(m => Is(m, M.Fk(), "a1") && (double?)m[M.FM()]!["flange-out-1"] == 1);
        // Keeping b1 retires a1; a page that syncs afterwards is told of b1 alone.
        await hub.SendAsync(new JsonObject { [M.bS()] = M.VE(), [M.GA()] = new JsonArray("b1") });
        // The retired session is reported with M.cm() under M.Ni().
        await hub.WaitForAsync(m => Is(m, M.Ni(), "a1") && (string?)m[M.Ni()] == M.cm());
        using var page = await _host.ConnectHubAsync();
        // A page connecting only now is told of b1 alone; nothing it receives mentions a1.
        await page.SendAsync(new JsonObject { [M.bS()] = M.VD() });
        await page.WaitForAsync(m => Is(m, M.cZ(), "b1"));
        Assert.DoesNotContain(page.Received, m => (string?)m[M.Fe()] == "a1");
        // M.VG() ends the session named under M.Fe(), which is reported the same way.
        await hub.SendAsync(new JsonObject { [M.bS()] = M.VG(), [M.Fe()] = "b1" });
        await hub.WaitForAsync(m => Is(m, M.Ni(), "b1") && (string?)m[M.Ni()] == M.cm());
    }

    [Fact]
    public async Task TheSafetySceneAndItsLabelsAreFetchedOverSftpOrReadFromTheApi()
    {
        using var ssh = new SshHost();
        string ini = string.Join('\n',
            $"[{M.nG()}]", $"{M.nT()}=1.25", $"[{M.OF()}]", $"{M.nT()}=0.75",
            $"[{M.OB()}0]", $"{M.en()}={M.OE().ToUpperInvariant()}", $"{M.OC()}=[0.4, 0, 0.2]", $"{M.Oc()}=0.05", $"{M.Bu()}=press",
            $"[{M.OB()}1]", $"{M.en()}={M.Ob()}", $"{M.OC()}=[1, 1, 1]",
            $"[{M.OB()}2]", $"{M.en()}={M.nM()}", $"{M.OC()}=[0, 0.5, 0]",
            $"[{M.Of()}]", $"{M.OL()}{M.Ow()}=120", $"[{M.Og()}]", $"{M.nQ()}=cell-7",
            $"[{M.OH()}]", $"{M.Oh()}=[[0.1, 0.2, 0.3, 0.4], [0, 0, 0, 0]]", $"{M.OI()}=[conveyor, x]");
        // a.installation wraps the ini in XML, next to a label list whose middle entry is empty;
        // b.installation is bare ini with a different M.nQ() value.
        File.WriteAllText(Path.Combine(ssh.Home, "a.installation"), $"<r><{M.ON()}><{M.On()} {M.Dd()}=\"feeder,,clamp\"/></{M.ON()}><{M.nE()}>{ini}</{M.nE()}></r>");
        File.WriteAllText(Path.Combine(ssh.Home, "b.installation"), $"[{M.nG()}]\n[{M.Og()}]\n{M.nQ()}=other");
        // The older controller has no API, so its scene is read over SFTP; the current arm is read
        // through its API.
        using var older = new StandIn(version: "5.11.1", api: false);
        using var arm = new StandIn();
        using var hub = await HubAsync();
        // o1 points the SSH port at the SshHost and o2 at a free port where nothing listens; both
        // use the older controller.
        foreach (var (id, port) in new[] { ("o1", ssh.Port), ("o2", StandIn.FreePort()) })
        {
            var connect = older.Connect(id);
            connect[M.Ms()] = SshHost.User;
            connect[M.Vv()] = port;
            await hub.SendAsync(connect);
            // A connect to the older controller draws an M.FF() message for its session; waiting
            // for it means the session exists before M.Hz() is sent.
            await hub.WaitForAsync(m => (string?)m[M.bS()] == M.FF() && (string?)m[M.Fe()] == id);
            await hub.SendAsync(new JsonObject { [M.bS()] = M.Hz(), [M.Fe()] = id });
        }
        var scene = await hub.WaitForAsync(m => Is(m, M.Hz(), "o1"));
        // The scene names the file it was read from: a.installation, whose ini carries cell-7.
        Assert.Equal("a.installation", (string?)scene[M.hC()]);
        Assert.Equal("cell-7", (string?)scene[M.nQ()]);
        Assert.Equal(["press " + M.nL(), "press " + M.nl(), M.nK() + "3 " + M.nM()],
            scene[M.OK()]!.AsArray().Select(f => $"{f![M.Bu()]} {f[M.en()]}"));
        // Of the two names under M.OI(), only conveyor comes through.
        Assert.Equal("conveyor", (string?)Assert.Single(scene[M.Ok()]!.AsArray())![M.Bu()]);
        // 0.75 is the M.nT() value of the M.OF() section, not the 1.25 of M.nG().
        Assert.Equal(0.75, (double)scene[M.nP()]![M.nl()]![M.ns()]!);
        Assert.True((bool)scene[M.Fk()]![M.OL()]!);
        var labels = (await hub.WaitForAsync(m => Is(m, M.Fn(), "o1")))[M.Za()]!.AsObject();
        // The empty middle entry of feeder,,clamp is skipped, which leaves two labels.
        Assert.Equal(["feeder", "clamp"], labels.Select(l => (string?)l.Value));
        // With no SSH server on the port, the refresh reports its error.
        Assert.NotNull((await hub.WaitForAsync(m => Is(m, M.Hz(), "o2")))[M.aw()]);

        // A current controller's scene comes from the loaded program through its API.
        await hub.SendAsync(arm.Connect("s1"));
        // The info carries M.hC() once the loaded program is known, and only then is the scene
        // requested.
        await hub.WaitForAsync(m => Is(m, M.FN(), "s1") && m[M.hC()] != null);
        await hub.SendAsync(new JsonObject { [M.bS()] = M.Hz(), [M.Fe()] = "s1" });
        var api = await hub.WaitForAsync(m => Is(m, M.Hz(), "s1"));
        // The API scene keeps its shapes in order, repeated names included.
        Assert.Equal(["floor", "wall", "wall", "fence", "cone", "gripper"], api[M.OK()]!.AsArray().Select(f => (string?)f![M.Bu()]));
        // This label comes from the loaded program and is keyed by M.oJ() plus out0.
        Assert.Equal("gripper closed", (string?)(await hub.WaitForAsync(m => Is(m, M.Fn(), "s1")))[M.Za()]![M.oJ() + "out0"]);
    }

    [Fact]
    public async Task GuidedMotionMovesTheJointsTowardTheTargetsSent()
    {
        using var arm = new StandIn();
        using var hub = await HubAsync();
        await hub.SendAsync(arm.Connect("g1"));
        await hub.WaitForAsync(m => Is(m, M.FN(), "g1") && m[M.NC()] != null);
        // The session must report M.mR() under M.Ni() before any target is sent.
        await hub.WaitForAsync(m => Is(m, M.Ni(), "g1") && (string?)m[M.Ni()] == M.mR());
        // Each target turns guidance on with M.cn() true and carries six joint values and 1.0
        // under M.Ke().
        JsonObject Target(params double[] q) => new() { [M.bS()] = M.Fp(), [M.Fe()] = "g1", [M.cn()] = true, [M.mV()] = new JsonArray(q.Select(v => (JsonNode)v).ToArray()), [M.Ke()] = 1.0 };
        foreach (double[] target in new[] { new[] { 0.3, -1.57, 1.57, -1.57, -1.57, 0 }, new[] { 0.1, -1.3, 1.4, -1.57, -1.2, 0.4 } })
        {
            // The page keeps sending its target; the session stops when it hears nothing for 1.5 s.
            for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(250))
            {
                await hub.SendAsync(Target(target));
                var pose = hub.OfType(M.cZ()).LastOrDefault(m => (string?)m[M.Fe()] == "g1");
                // A pose counts as arrived when every joint is within 0.001 rad of the target; on
                // timeout, the assertion prints the session's messages other than its signal
                // reports.
                if (pose != null && Numbers(pose[M.mV()]).Zip(target).All(p => Math.Abs(p.First - p.Second) < 1e-3)) break;
                Assert.True(DateTime.UtcNow < until, string.Join("\n", hub.Received.Where(m => m[M.Fe()]?.ToString() == "g1" && m[M.bS()]?.ToString() != M.Fk()).Select(m => m.ToJsonString())));
            }
        }
        // The motion must have produced at least one M.mX() message with a non-empty M.JE() list.
        Assert.Contains(hub.Received, m => Is(m, M.mX(), "g1") && m[M.JE()]!.AsArray().Count > 0);
        // A target more than 90° from the command is dropped.
        await hub.SendAsync(Target(2.2, -1.3, 1.4, -1.57, -1.2, 0.4));
        await hub.WaitForAsync(m => Is(m, M.Fp(), "g1") && (bool?)m[M.Kf()] == true);
        // M.cn() false ends guidance, which is answered with M.cm() under M.cS().
        await hub.SendAsync(new JsonObject { [M.bS()] = M.Fp(), [M.Fe()] = "g1", [M.cn()] = false });
        await hub.WaitForAsync(m => Is(m, M.Fp(), "g1") && (string?)m[M.cS()] == M.cm());
    }

    [Fact]
    public async Task ProgramStateIsReadAndMovesAreUploadedOnceTheWindowConfirms()
    {
        using var arm = new StandIn();
        using var hub = await HubAsync();
        // Every request names the StandIn's host, its API and dashboard ports, and the program
        // name or null.
        JsonObject Request(string type, string req, string? name) => new()
        {
            [M.bS()] = type, [M.bU()] = req, [M.NJ()] = arm.Host, [M.Nj()] = arm.Api, [M.Vt()] = arm.Dashboard, [M.hC()] = name,
        };
        async Task<JsonObject> Ask(JsonObject request, bool? confirm = null)
        {
            await hub.SendAsync(request);
            // Answer blocks until the box is answered, so the reply is awaited only afterwards,
            // with 60 s allowed.
            if (confirm is bool yes) Answer(yes);
            return await hub.WaitForAsync(Reply((string)request[M.bU()]!), 60000);
        }
        var state = await Ask(Request(M.VI(), "st1", null));
        Assert.True((bool)state[M.BT()]!, (string?)state[M.cT()]);
        // The controller lists the programs demo and pick, with demo loaded.
        Assert.Equal(["demo", "pick"], state[M.Ya()]!.AsArray().Select(n => (string?)n));
        Assert.Equal("demo", (string?)state[M.YB()]);
        Assert.Equal(["flange", "gripper"], state[M.La()]!.AsArray().Select(f => (string?)f![M.Bu()]));

        // A point in a folder also gets above under M.kv(); a point outside any folder gets null
        // for both.
        JsonObject Point(string name, string? folder, params double[] pose) => new()
        {
            [M.Bu()] = name, [M.cZ()] = new JsonArray(pose.Select(v => (JsonNode)v).ToArray()), [M.ie()] = folder, [M.vL()] = 1, [M.kv()] = folder == null ? null : "above",
        };
        var upload = Request(M.Vi(), "up1", "pick");
        upload[M.vG()] = "Stack";
        upload[M.vj()] = new JsonArray(Point("p1", "approach", 0.4, 0.1, 0.3, 0, 3.14, 0), Point("p2", null, 0.4, 0.1, 0.2, 0, 3.14, 0));
        // The first upload to pick writes both points and reports M.vM() false.
        var first = await Ask(upload, true);
        Assert.True((bool)first[M.BT()]!, (string?)first[M.cT()]);
        Assert.Equal((2, false), ((int)first[M.vl()]!, (bool)first[M.vM()]!));
        upload[M.bU()] = "up2";
        // Uploading again, now with one point, reports 1 and M.vM() true, because Stack was
        // written before.
        upload[M.vj()]!.AsArray().RemoveAt(1);
        var again = await Ask(upload, true);
        Assert.Equal((true, 1, true), ((bool)again[M.BT()]!, (int)again[M.vl()]!, (bool)again[M.vM()]!));
        // Refused in the message box, nothing is written.
        upload[M.bU()] = "up3";
        upload[M.hC()] = "demo";
        Assert.Equal(M.aBi(), (string?)(await Ask(upload, false))[M.cT()]);
        // The loaded program is switched out for the upload and loaded again.
        upload[M.bU()] = "up4";
        var loaded = await Ask(upload, true);
        Assert.True((bool)loaded[M.BT()]!, (string?)loaded[M.cT()]);
        Assert.Contains(M.YJ() + "demo" + M.yF(), loaded[M.Gy()]!.AsArray().Select(l => (string?)l));
        var pick = await Ask(Request(M.VI(), "st2", "pick"));
        // Reading pick afterwards shows Stack under M.YC(), while demo stays the loaded program.
        Assert.Equal(["Stack"], pick[M.YC()]!.AsArray().Select(n => (string?)n));
        Assert.Equal("demo", (string?)pick[M.YB()]);
        // With the host blanked, the request is answered with M.vE() and no confirmation is asked
        // for.
        var noHost = Request(M.VI(), "st3", null);
        noHost[M.NJ()] = "";
        Assert.Equal(M.vE(), (string?)(await Ask(noHost))[M.cT()]);
    }

    // The confirmation is a message box on the window's display: focus it, then Yes (left of the default No) or No.
    void Answer(bool yes)
    {
        // A box just shown may not take the focus yet.
        for (int attempt = 0; ; attempt++)
        {
            // search --sync makes xdotool wait until a visible window titled M.wT() or M.wt()
            // exists, and the first one found is taken.
            string window = _host.Xdotool("search", "--sync", "--onlyvisible", "--name", $"^({M.wT()}|{M.wt()})$").Item2.Split('\n')[0];
            var (focused, error) = _host.Xdotool("windowfocus", "--sync", window);
            // Exit code 0 means the window took the focus; otherwise the loop retries 200 ms apart
            // and fails with the returned text on the eleventh failed try.
            if (focused == 0) break;
            Assert.True(attempt < 10, error);
            Thread.Sleep(200);
        }
        // Yes presses Left, then Return; No presses Return alone. --clearmodifiers releases any
        // held modifier keys first, and the exit code must be 0.
        Assert.Equal(0, _host.Xdotool(["key", "--clearmodifiers", .. yes ? new[] { "Left", "Return" } : ["Return"]]).Item1);
    }

    [Fact]
    public async Task ScanningAHostFindsTheControllerServicesThatAnswer()
    {
        using var arm = new StandIn("127.0.0.2", standardPorts: true);
        using var hub = await HubAsync();
        // Three scans are sent together: the StandIn's address, a loopback address where nothing
        // listens, and a blank host.
        foreach (var (req, host) in new[] { ("sc1", "127.0.0.2"), ("sc2", "127.0.0.3"), ("sc3", " ") })
            await hub.SendAsync(new JsonObject { [M.bS()] = M.Vm(), [M.bU()] = req, [M.NJ()] = host });
        // Found blocks on the reply with that request id and returns its M.aBj() object.
        JsonObject Found(string req) => hub.WaitForAsync(m => (string?)m[M.bU()] == req).GetAwaiter().GetResult()[M.aBj()]!.AsObject();
        var found = Found("sc1");
        Assert.Equal((80, 30004, 29999), ((int)found[M.Nj()]!, (int)found[M.NK()]!, (int)found[M.Vt()]!));
        Assert.Equal("10.1.0", (string?)found[M.eO()]);
        // Nothing answers on another loopback address (SSH is left out: a machine may run its own sshd).
        var none = Found("sc2");
        // None of the three ports is reported for 127.0.0.3.
        Assert.Equal((null, null, null), (none[M.Nj()], none[M.NK()], none[M.Vt()]));
        // A blank host gets an empty object, with no keys at all.
        Assert.Empty(Found("sc3"));
    }

    [Fact]
    public async Task TheSimulatorTimeStepSetOverSshScalesTheControllerClock()
    {
        using var ssh = new SshHost();
        // The StandIn takes its time step from a file in the SSH host's home, named by
        // SimulatorControl.StepFile for its RTDE port.
        using var sim = new StandIn(stepFile: rtde => Path.Combine(ssh.Home, SimulatorControl.StepFile(rtde)));
        using var hub = await HubAsync();
        await hub.SendAsync(sim.Connect("t1"));
        JsonObject Step(string req, string host, double factor) => new()
        {
            [M.bS()] = M.Vh(), [M.bU()] = req, [M.NJ()] = host, [M.vA()] = factor, [M.NK()] = sim.Rtde, [M.Vv()] = ssh.Port, [M.Ms()] = SshHost.User,
        };
        // A factor of 3 is refused with M.vb(), and an empty host with M.va().
        await hub.SendAsync(Step("bad", sim.Host, 3));
        Assert.Equal(M.vb(), (string?)(await hub.WaitForAsync(Reply("bad")))[M.cT()]);
        await hub.SendAsync(Step("nohost", "", 2));
        Assert.Equal(M.va(), (string?)(await hub.WaitForAsync(Reply("nohost")))[M.cT()]);
        // 2 and 0.5 are both accepted; the session's clock must then settle within 10% of the
        // factor within 30 s, that is 1.8 to 2.2 and then 0.45 to 0.55.
        foreach (double factor in new[] { 2, 0.5 })
        {
            await hub.SendAsync(Step("x" + factor, sim.Host, factor));
            var reply = await hub.WaitForAsync(Reply("x" + factor));
            Assert.True((bool)reply[M.BT()]!, (string?)reply[M.cT()]);
            await hub.WaitForAsync(m => Is(m, M.FQ(), "t1") && Math.Abs((double)m[M.iQ()]! - factor) < 0.1 * factor, 30000);
            // An M.Fq() message with the same reading, not tied to a session id, must follow
            // within 10 s.
            await hub.WaitForAsync(m => (string?)m[M.bS()] == M.Fq() && Math.Abs((double)m[M.iQ()]! - factor) < 0.1 * factor, 10000);
        }
    }

    [Fact]
    public async Task LicenceGatedRobotJobsStopAtTheirRefusal()
    {
        using var arm = new StandIn();
        using var older = new StandIn(version: "5.11.1", api: false);
        using var hub = await HubAsync();
        await hub.SendAsync(arm.Connect("l1"));
        await hub.SendAsync(older.Connect("l2"));
        // The current controller's session reaches M.mR(), so it is live when the refusals below
        // are checked.
        await hub.WaitForAsync(m => Is(m, M.Ni(), "l1") && (string?)m[M.Ni()] == M.mR());
        // The older controller family is refused once it is recognised by its dashboard version.
        await hub.WaitForAsync(m => (string?)m[M.bS()] == M.FF() && (string?)m[M.NI()] == M.mC() && (string?)m[M.Fe()] == "l2");
        // After the refusal, the older controller's session is ended with M.cm().
        await hub.WaitForAsync(m => Is(m, M.Ni(), "l2") && (string?)m[M.Ni()] == M.cm());
        // Register and signal writes and links are dropped without a word.
        await hub.SendAsync(new JsonObject { [M.bS()] = M.VM(), [M.Fe()] = "l1", [M.nr()] = 64, [M.VX()] = true });
        await hub.SendAsync(new JsonObject { [M.bS()] = M.Ve(), [M.Fe()] = "l1", [M.Vx()] = M.Fi() + 65, [M.VX()] = true });
        await hub.SendAsync(new JsonObject { [M.bS()] = M.Vd(), [M.Vd()] = new JsonArray(new JsonObject { [M.vD()] = "l1", [M.pu()] = M.Zr() + 47, [M.vd()] = "l1", [M.Vx()] = M.Fi() + 66 }) });
        // A secondary command is answered with the refusal; force monitor and conveyor send their lock notice.
        await hub.SendAsync(new JsonObject { [M.bS()] = M.af(), [M.bU()] = "sec", [M.Fe()] = "l1", [M.jG()] = "x 1", [M.VX()] = true });
        var refused = await hub.WaitForAsync(Reply("sec"));
        // The secondary command gets an answer, with M.BT() false and M.FI() under M.FF().
        Assert.Equal((false, M.FI()), ((bool)refused[M.BT()]!, (string?)refused[M.FF()]));
        foreach (var feature in new[] { M.Fo(), M.FP() })
        {
            await hub.SendAsync(new JsonObject { [M.bS()] = feature, [M.Fe()] = "l1", [M.cn()] = true });
            // Each feature's notice names that feature under M.NI() and the session under M.Fe().
            await hub.WaitForAsync(m => (string?)m[M.bS()] == M.FF() && (string?)m[M.NI()] == feature && (string?)m[M.Fe()] == "l1");
        }
        // The 1.5 s pause gives any effect of the dropped writes time to appear before the
        // received messages are checked.
        await Task.Delay(1500);
        // No M.FO() or feature message reached l1, and no signal report shows a register at a
        // non-zero value.
        Assert.DoesNotContain(hub.Received, m => Is(m, M.FO(), "l1") || Is(m, M.Fo(), "l1") || Is(m, M.FP(), "l1")
            || Is(m, M.Fk(), "l1") && m[M.FM()]!.AsObject().Any(s => s.Key.StartsWith(M.ZR()) && (double)s.Value! != 0));
    }
}
