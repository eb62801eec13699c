/*
 * Runs a background loop that connects to a robot controller, streams a six-element wrench into
 * one input channel at the requested rate, and reports status through the send callback. Each
 * frame, Compute places spherical tips (the TCP point and configured probe points carried by the
 * tool frame) against configured oriented boxes, turns penetration depth and closing speed into
 * spring-damper forces, adds the configured hand wrench, clamps the totals, and rotates them into
 * the tool frame with the payload weight added. SetExternalForce sends one ASCII line over a fresh
 * TCP connection to the secondary port; Inject sends it with true at start and again on certain
 * conditions, and sends it with false on shutdown. ParseConfig builds an immutable MonitorConfig
 * with a signature string, and UpdateConfig swaps it in, flagging the velocity history for
 * clearing when the signature changes.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace App;

/// Injects simulated contact forces into the robot's external force/torque input over RTDE.
/// Supports multiple box bodies (each with its own pose, extent and spring stiffness) and a hand-held wrench.
internal sealed class RobotContactMonitor : IDisposable
{
    /// <summary>
    /// Hz is the requested streaming rate, G the gravity constant for payload weight, MaxForce (N)
    /// and MaxMoment (N·m) cap the norms of the summed force and moment, and DeepM (m) is the depth
    /// past which a hit marks the frame Deep.
    /// </summary>
    private const double Hz = 125, G = 9.82, MaxForce = 1000, MaxMoment = 100, DeepM = 0.02;
    private readonly string _host;
    private readonly string _id;
    private readonly int _rtdePort, _secPort;
    private readonly Action<JsonObject> _send;
    /// <summary>
    /// Written by UpdateConfig from another thread while the streaming thread reads it; Compute
    /// copies it into a local once, so each frame uses a single config.
    /// </summary>
    private volatile MonitorConfig _cfg;
    /// <summary>
    /// Set only by Dispose and polled by Run, Pause and Inject to stop.
    /// </summary>
    private volatile bool _end;
    private Thread? _thread;
    private volatile bool _resetHistory;   // re-zero velocity estimates after a geometry change
    /// <summary>
    /// Becomes true once any enable call returns no error; together with _disabled it decides
    /// whether Run sends a final disable on exit.
    /// </summary>
    private bool _enabledEver;
    /// <summary>
    /// True only when Inject left its loop after a disable task completed with a null (success)
    /// result.
    /// </summary>
    private bool _disabled;
    public JsonObject? Last { get; private set; }

    /// <summary>
    /// Last position and controller time per tip key; Compute differences consecutive samples to
    /// estimate tip velocity for damping, and it is touched only on the streaming thread.
    /// </summary>
    private readonly Dictionary<string, (double[] p, double t)> _prev = new();

    public RobotContactMonitor(string id, string host, int rtde, int sec, MonitorConfig cfg, Action<JsonObject> send)
    { _id = id; _host = host; _rtdePort = rtde; _secPort = sec; _cfg = cfg; _send = send; }

    public void Start()
    {
        // A background thread does not keep the process alive; Dispose stops it through _end.
        _thread = new Thread(Run) { IsBackground = true, Name = Resources.Messages.Jn() + _host };
        _thread.Start();
    }

    public void UpdateConfig(MonitorConfig cfg)
    {
        // Only the signature is compared, and it leaves out body centers, stiffness, damping and
        // the hand wrench, so changing only those keeps the velocity history.
        if (cfg.Sig != _cfg.Sig) _resetHistory = true;
        _cfg = cfg;
    }

    private void Report(string state, string detail, JsonObject? extra = null)
    {
        // When a row is passed in, the state fields are written into that same object, so the row
        // itself becomes the report; the callback receives a deep clone while Last keeps the
        // original.
        var o = extra ?? new JsonObject();
        o[Resources.Messages.bS()] = Resources.Messages.Fo(); o[Resources.Messages.Fe()] = _id; o[Resources.Messages.cS()] = state; o[Resources.Messages.cT()] = detail;
        Last = o;
        _send(o.DeepClone().AsObject());
    }

    private void Run()
    {
        // Retry loop: a failed setup waits 5 s and a thrown exception waits 2 s before
        // reconnecting, while a normal return from Inject ends the loop.
        while (!_end)
        {
            try
            {
                using var rtde = new ControllerConnection();
                rtde.Connect(_host, _rtdePort, 3000);
                var (setupId, types) = rtde.RequestChannelTypes(new[] { Resources.Messages.JO() });
                // A zero setup id, no returned type, or a first type other than the expected one
                // counts as a failed setup, reported with one of two messages depending on the
                // type seen.
                if (setupId == 0 || types.Length < 1 || types[0] != Resources.Messages.Jo())
                {
                    var type = types.Length != 0 ? types[0] : Resources.Messages.aF();
                    Report(Resources.Messages.iw(), type == Resources.Messages.JP()
                        ? Localizer.Pick(Resources.Messages.Jq(), Resources.Messages.JR())
                        : Localizer.Pick(Resources.Messages.Jp(), Resources.Messages.JQ()));
                    Pause(5000);
                    continue;
                }
                // Seven output channels are subscribed; Compute and Inject read them by the same
                // keys and fall back to defaults for most of them when absent.
                rtde.SubscribeChannels(Hz, new[] { Resources.Messages.iZ(), Resources.Messages.Jr(), Resources.Messages.JS(), Resources.Messages.IT(), Resources.Messages.Js(), Resources.Messages.JT(), Resources.Messages.Jt() });
                rtde.StartStreaming();
                var zeroWrench = new double[] { 0, 0, 0, 0, 0, 0 };
                // A zero wrench goes out before Inject starts the enable call, so the input
                // channel holds a defined value from the first frame.
                rtde.SendValues(setupId, types, new object[] { zeroWrench });
                Report(Resources.Messages.JU(), Localizer.Pick(Resources.Messages.Ju(), Resources.Messages.JV()));
                Inject(rtde, setupId, types);
                break;
            }
            catch (Exception ex) when (!_end)
            {
                Report(Resources.Messages.eR(), Localizer.Pick(
                    Resources.Messages.Jn() + _host + Resources.Messages.JB() + _rtdePort + Resources.Messages.Dq() + ex.Message + Resources.Messages.Jb(),
                    Resources.Messages.Jv() + _host + Resources.Messages.JB() + _rtdePort + Resources.Messages.Dq() + ex.Message + Resources.Messages.JC()));
                Pause(2000);
            }
            catch { break; }
        }
        // Wait bounds the call: the disable task has a 3000 ms connect/write timeout plus a 150 ms
        // delay, so 3500 ms covers one full attempt.
        if (_enabledEver && !_disabled) SetExternalForce(false).Wait(3500);   // best-effort disable on exit
        Report(Resources.Messages.cm(), Localizer.Pick(Resources.Messages.JW(), Resources.Messages.Jw()));
    }

    /// <summary>
    /// Sleeps in 50 ms steps so Dispose is noticed within about 50 ms; for example 5000 ms is at
    /// most 100 steps, and anything under 50 ms does not sleep.
    /// </summary>
    private void Pause(int ms) { for (int i = 0; i < ms / 50 && !_end; i++) Thread.Sleep(50); }

    /// <summary>
    /// Each iteration blocks on ReadValues, so the loop is paced by the controller's stream; an
    /// exception from it propagates to Run, which reconnects and calls Inject again.
    /// </summary>
    private void Inject(ControllerConnection rtde, byte setupId, string[] types)
    {
        var enableTask = SetExternalForce(true);
        bool enableOk = false;
        string? enableErr = null;
        // uint.MaxValue means no value seen yet, so the first value read never counts as a
        // transition to 2.
        uint safety = uint.MaxValue;
        long lastStatus = 0;
        // lastMove is 0 while measured and commanded force agree, otherwise the time the mismatch
        // began; armedAt restarts whenever an enable call finishes.
        long armedAt = Environment.TickCount64, lastMove = 0;
        int frameCount = 0; long fpsStart = Environment.TickCount64; double fps = 0;
        Task<string?>? disableTask = null;
        long exitAt = long.MaxValue;
        long disableQueuedAt = 0;
        const long StopHoldoffMs = 1500;
        while (true)
        {
            var input = rtde.ReadValues();
            long now = Environment.TickCount64;
            if (_end && disableTask == null)
            {
                disableTask = SetExternalForce(false);
                disableQueuedAt = now;
            }
            // During shutdown contacts and the hand wrench are dropped and only the payload weight
            // is sent, until 200 ms after the disable task finishes or 4000 ms after it was
            // queued.
            if (disableTask != null)
            {
                rtde.SendValues(setupId, types, new object[] { ToolWeightWrench(input) });
                if (disableTask.IsCompleted && exitAt == long.MaxValue) exitAt = now + 200;
                if (now >= exitAt) break;
                if (now - disableQueuedAt > 4000) break;       // never wedge the shutdown
                continue;
            }
            // The enable result is taken once; an error string stays in enableErr and is shown as
            // the state until a later enable call succeeds.
            if (enableTask != null && enableTask.IsCompleted)
            {
                enableErr = enableTask.Result;
                enableOk = enableErr == null;
                _enabledEver |= enableOk;
                enableTask = null;
                armedAt = now;
            }
            // A missing value counts as 0. A change to 2 from an earlier seen value re-sends
            // enable if no enable call is pending.
            uint s = input.TryGetValue(Resources.Messages.Jt(), out var sv) ? Convert.ToUInt32(sv) : 0;
            if (s != safety)
            {
                if (s == 2 && safety != uint.MaxValue && enableTask == null) enableTask = SetExternalForce(true);   // recovered: re-arm
                safety = s;
            }

            var result = Compute(input);
            // The computed wrench is sent every frame, whether or not enable has succeeded.
            rtde.SendValues(setupId, types, new object[] { result.Sensor });

            frameCount++;
            // Frames are counted over windows of at least one second; for example 125 frames in
            // 1000 ms gives 125.
            if (now - fpsStart >= 1000) { fps = frameCount * 1000.0 / (now - fpsStart); frameCount = 0; fpsStart = now; }

            var measured = input.TryGetValue(Resources.Messages.JT(), out var mv) ? (double[])mv! : null;
            // moving is true when the measured force matches the commanded base force within the
            // tolerance in Matches.
            bool moving = measured != null && Matches(measured, result.TotalBase);
            if (moving || !enableOk) lastMove = 0;
            else if (lastMove == 0) lastMove = now;
            // Example: a mismatch starting at 10000 ms re-sends enable after 11500 ms if the last
            // enable finished more than 3000 ms earlier, so a lasting mismatch repeats it roughly
            // every 3 s.
            if (enableOk && lastMove > 0 && now - lastMove > 1500 && now - armedAt > 3000 && enableTask == null) enableTask = SetExternalForce(true);

            // Status goes out at most every 100 ms, and the state is chosen in order: enable
            // error, not yet enabled, mismatch beyond the 1500 ms hold-off, otherwise normal.
            if (now - lastStatus >= 100)
            {
                lastStatus = now;
                string state; string detail;
                if (enableErr != null) { state = Resources.Messages.aw(); detail = enableErr; }
                else if (!enableOk) { state = Resources.Messages.JU(); detail = Localizer.Pick(Resources.Messages.JX(), Resources.Messages.Jx()); }
                else if (lastMove > 0 && now - lastMove > StopHoldoffMs) { state = Resources.Messages.Gz(); detail = Localizer.Pick(Resources.Messages.JY(), Resources.Messages.Jy()); }
                else { state = Resources.Messages.BT(); detail = Localizer.Pick(Resources.Messages.JZ(), Resources.Messages.Jz()); }
                var row = new JsonObject
                {
                    [Resources.Messages.jA()] = RoundArray(result.ContactBase, 2),
                    [Resources.Messages.ja()] = RoundArray(result.HandBase, 2),
                    [Resources.Messages.jB()] = RoundArray(result.TotalBase, 2),
                    [Resources.Messages.jb()] = measured == null ? null : RoundArray(measured, 2),
                    [Resources.Messages.jC()] = moving,
                    [Resources.Messages.Je()] = Math.Round(fps),
                    [Resources.Messages.jc()] = result.Deep,
                    [Resources.Messages.jD()] = result.Clamped,
                    [Resources.Messages.IT()] = input.TryGetValue(Resources.Messages.IT(), out var sv2) ? (JsonNode)Math.Round((double)sv2!, 3) : null,
                    [Resources.Messages.jd()] = s == 2,
                    [Resources.Messages.jE()] = new JsonArray(result.Hits.Select(h => (JsonNode?)new JsonObject
                        { [Resources.Messages.xv()] = h.Probe, [Resources.Messages.Sq()] = h.Body, [Resources.Messages.jF()] = RoundArray(h.Position, 5), [Resources.Messages.iQ()] = RoundArray(h.Force, 2), [Resources.Messages.nS()] = Math.Round(h.Depth * 1000, 2) }).ToArray()),
                };
                Report(state, detail, row);
            }
        }
        // If the loop ended through the 4000 ms bound or with a disable error, this stays false
        // and Run tries disabling once more.
        _disabled = disableTask is { IsCompleted: true, Result: null };
    }

    private static bool Matches(double[] a, double[] b)
    {
        // Only the first three elements, the forces, are compared. Example: commanded (0,0,100)
        // gives a tolerance of 0.5 + 3 = 3.5 N, so a measured (0,0,97) with distance 3 matches.
        double d = Math.Sqrt(Square(a[0] - b[0]) + Square(a[1] - b[1]) + Square(a[2] - b[2]));
        double m = Math.Sqrt(Square(b[0]) + Square(b[1]) + Square(b[2]));
        return d <= 0.5 + 0.03 * m;
    }
    private static double Square(double x) => x * x;

    /// <summary>
    /// Returns null on success; connect and write errors, including the 3000 ms cancellation,
    /// become a localized message that names the host and port instead of faulting the task.
    /// </summary>
    private Task<string?> SetExternalForce(bool on) => Task.Run(async () =>
    {
        string line = Resources.Messages.abF() + (on ? Resources.Messages.Gw() : Resources.Messages.Zf()) + Resources.Messages.ZG();
        try
        {
            using var tc = new TcpClient();
            using var cts = new CancellationTokenSource(3000);
            await tc.ConnectAsync(_host, _secPort, cts.Token);
            var bytes = System.Text.Encoding.ASCII.GetBytes(line);
            await tc.GetStream().WriteAsync(bytes, cts.Token);
            await tc.GetStream().FlushAsync(cts.Token);
            // Waits 150 ms after flushing before the client is disposed.
            await Task.Delay(150);
            return null;
        }
        catch (Exception ex)
        {
            return Localizer.Pick(
                Resources.Messages.Zg() + _host + Resources.Messages.JB() + _secPort + Resources.Messages.MI() + ex.Message + Resources.Messages.ZH() + _secPort + Resources.Messages.Zh(),
                Resources.Messages.Zg() + _host + Resources.Messages.JB() + _secPort + Resources.Messages.Mj() + ex.Message + Resources.Messages.ZI() + _secPort + Resources.Messages.Zi());
        }
    });

    private static double[] ToolWeightWrench(Dictionary<string, object?> input)
    {
        // The gravity force (0,0,-G·mass) in base coordinates is expressed in tool axes through
        // the transposed tool rotation; for example 2 kg with the tool aligned to base gives
        // (0,0,-19.64) N.
        var w = MulTransposed(ToolFrame(input).rot, new double[] { 0, 0, -G * PayloadMass(input) });
        var m = input.TryGetValue(Resources.Messages.Js(), out var mv) ? (double[])mv! : new double[3];
        // The moment is the three-element vector read from that channel (zero when absent) crossed
        // with the weight; a vector of (0.1,0,0) m with the force above gives (0,1.964,0) N·m.
        var tm = Cross(m, w);
        return new[] { w[0], w[1], w[2], tm[0], tm[1], tm[2] };
    }

    /// <summary>
    /// A missing value gives mass 0, so the weight wrench is zero.
    /// </summary>
    private static double PayloadMass(Dictionary<string, object?> input) => input.TryGetValue(Resources.Messages.IT(), out var v) ? (double)v! : 0;

    /// <summary>Tool frame: rotation matrix (row-major, tool → base) and position [x,y,z] m.</summary>
    private static (double[] rot, double[] pos) ToolFrame(Dictionary<string, object?> input)
    {
        // The frame is the first pose with the second pose's offset removed: rotation R1·R2ᵀ and
        // position p1 − R1·R2ᵀ·p2. With the second pose absent (all zeros) it equals the first
        // pose.
        var te = (double[])input[Resources.Messages.Jr()]!;
        var ti = input.TryGetValue(Resources.Messages.JS(), out var tiv) ? (double[])tiv! : new double[6];
        var teRotation = AxisAngleToMatrix(te[3], te[4], te[5]);
        var tiRotation = AxisAngleToMatrix(ti[3], ti[4], ti[5]);
        var rel = MulTransposed3(teRotation, tiRotation);
        var posRel = Mul(rel, new[] { ti[0], ti[1], ti[2] });
        return (rel, new[] { te[0] - posRel[0], te[1] - posRel[1], te[2] - posRel[2] });
    }

    /// <summary>
    /// Contacts, hand-held wrench and tool weight → SENSOR wrench (N / N·m).
    /// </summary>
    private ContactResult Compute(Dictionary<string, object?> input)
    {
        var cfg = _cfg;
        var r = new ContactResult();
        // A missing time reads as 0, so consecutive differences are 0 and fail the 1e-4 check,
        // leaving every velocity zero.
        double t = input.TryGetValue(Resources.Messages.iZ(), out var tv) ? (double)tv! : 0;
        if (_resetHistory) { _prev.Clear(); _resetHistory = false; }   // frame/geometry changed: drop stale velocity history
        var (toolRot, toolPos) = ToolFrame(input);
        var te = (double[])input[Resources.Messages.Jr()]!;
        var tips = new List<(string key, double[] p, double r)>();
        // The TCP tip sits at the first pose's position rather than the computed tool origin, and
        // is skipped when its radius is zero.
        if (cfg.TcpProbe && cfg.TcpRadius > 0) tips.Add((Resources.Messages.fi(), new[] { te[0], te[1], te[2] }, cfg.TcpRadius));
        foreach (var probe in cfg.Probes)
        {
            // Probe positions are given in tool axes and are rotated and offset into base
            // coordinates.
            var lp = Mul(toolRot, probe.Position);
            tips.Add((probe.Key, new[] { toolPos[0] + lp[0], toolPos[1] + lp[1], toolPos[2] + lp[2] }, probe.Radius));
        }
        var fsum = new double[3]; var msum = new double[3];
        foreach (var (key, p, radius) in tips)
        {
            var v = new double[3];
            // Velocity is estimated only when the previous sample is between 0.1 ms and 100 ms old
            // (at 125 Hz about 8 ms); after a gap or reset the first frame has zero velocity and
            // so no damping.
            if (_prev.TryGetValue(key, out var pv) && t - pv.t > 1e-4 && t - pv.t < 0.1)
                for (int i = 0; i < 3; i++) v[i] = (p[i] - pv.p[i]) / (t - pv.t);
            _prev[key] = (p, t);
            foreach (var body in cfg.Bodies)
            {
                var hit = IntersectBox(p, radius, body);
                if (hit == null) continue;
                var (cp, n, depth) = hit.Value;
                var closing = -(v[0] * n[0] + v[1] * n[1] + v[2] * n[2]);   // depth rate, + = pressing deeper
                // Example: raw stiffness 10 gives 10000 N/m and damping 110; depth 0.002 m closing
                // at 0.05 m/s gives 20 + 5.5 = 25.5 N. Withdrawing fast enough gives 0, and such a
                // hit is neither summed nor listed.
                var fmag = Math.Max(0, body.Stiffness * depth + body.Damping * closing);  // spring + damper, N
                if (fmag <= 0) continue;
                var f = new[] { fmag * n[0], fmag * n[1], fmag * n[2] };
                // Each contact moment is taken about the tool origin, the same point the sensor
                // wrench uses.
                var m = Cross(new[] { cp[0] - toolPos[0], cp[1] - toolPos[1], cp[2] - toolPos[2] }, f);
                for (int i = 0; i < 3; i++) { fsum[i] += f[i]; msum[i] += m[i]; }
                if (depth > DeepM) r.Deep = true;
                r.Hits.Add(new ContactHit(key, body.Key, cp, f, depth));
            }
        }
        r.ContactBase = new[] { fsum[0], fsum[1], fsum[2], msum[0], msum[1], msum[2] };
        // A missing hand wrench is zeros; with HandTool set, its force and moment are given in
        // tool axes and rotated into base.
        var hand = cfg.Hand ?? new double[6];
        var hf = new[] { hand[0], hand[1], hand[2] };
        var hm = new[] { hand[3], hand[4], hand[5] };
        if (cfg.HandTool) { hf = Mul(toolRot, hf); hm = Mul(toolRot, hm); }
        r.HandBase = new[] { hf[0], hf[1], hf[2], hm[0], hm[1], hm[2] };
        var ft = new[] { fsum[0] + hf[0], fsum[1] + hf[1], fsum[2] + hf[2] };
        var tm = new[] { msum[0] + hm[0], msum[1] + hm[1], msum[2] + hm[2] };
        // The non-short-circuit | runs both clamps; they apply to the sum of contacts and hand, so
        // a 2000 N total is scaled by 0.5 to 1000 N.
        r.Clamped |= ClampNorm(ft, MaxForce) | ClampNorm(tm, MaxMoment);
        r.TotalBase = new[] { ft[0], ft[1], ft[2], tm[0], tm[1], tm[2] };
        var weight = ToolWeightWrench(input);

        var fTool = MulTransposed(toolRot, ft);
        var mTool = MulTransposed(toolRot, tm);
        r.Sensor = new[] { fTool[0] + weight[0], fTool[1] + weight[1], fTool[2] + weight[2],
                           mTool[0] + weight[3], mTool[1] + weight[4], mTool[2] + weight[5] };
        // Each non-finite element is replaced by zero on its own, so the controller never receives
        // NaN or infinity.
        for (int i = 0; i < 6; i++) if (!double.IsFinite(r.Sensor[i])) r.Sensor[i] = 0;
        // The reported base wrenches get their moments moved from the tool origin to the first
        // pose's position, while the sensor wrench keeps moments about the tool origin.
        var toolToTe = new[] { te[0] - toolPos[0], te[1] - toolPos[1], te[2] - toolPos[2] };
        r.ContactBase = ShiftMoment(r.ContactBase, toolToTe);
        r.HandBase = ShiftMoment(r.HandBase, toolToTe);
        r.TotalBase = ShiftMoment(r.TotalBase, toolToTe);
        return r;
    }

    private static double[] ShiftMoment(double[] wrench, double[] offset)
    {
        // Moment about the new point is M − offset × F, where offset runs from the old point to
        // the new one.
        var shift = Cross(offset, new[] { wrench[0], wrench[1], wrench[2] });
        return new[] { wrench[0], wrench[1], wrench[2], wrench[3] - shift[0], wrench[4] - shift[1], wrench[5] - shift[2] };
    }

    private static bool ClampNorm(double[] v, double max)
    {
        // Scales the first three elements in place to length max and reports whether it did; a
        // zero vector or one within the limit is left untouched.
        double m = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        if (m <= max || m == 0) return false;
        for (int i = 0; i < 3; i++) v[i] *= max / m;
        return true;
    }

    /// <summary>Sphere–box contact. Returns contact point, outward normal and penetration depth,
    /// or null when the box is farther than the probe reach.</summary>
    internal static (double[] point, double[] normal, double depth)? IntersectBox(double[] o, double reach, ContactBody b)
    {
        // The probe center is moved into the box frame by subtracting the translation, applying
        // the transposed rotation, then subtracting Center.
        double[] l = { o[0] - b.Translation[0], o[1] - b.Translation[1], o[2] - b.Translation[2] };   // world → box local
        double[] p = MulTransposed(b.Rot, l);
        for (int i = 0; i < 3; i++) p[i] -= b.Center[i];                     // → box-center frame
        // Per-axis rejection against the box grown by reach; corner cases that pass here can still
        // fail the later depth check.
        if (Math.Abs(p[0]) > b.HalfSize[0] + reach || Math.Abs(p[1]) > b.HalfSize[1] + reach || Math.Abs(p[2]) > b.HalfSize[2] + reach) return null;
        var snap = new double[3];
        bool inside = true;
        for (int i = 0; i < 3; i++) { snap[i] = Math.Clamp(p[i], -b.HalfSize[i], b.HalfSize[i]); if (Math.Abs(p[i]) > b.HalfSize[i]) inside = false; }
        var outward = new double[3];
        double dist;
        // Outside: the normal runs from the nearest box point toward the probe. Example with half
        // size 0.1, p=(0,0,0.103) and reach 0.005: dist 0.003, depth 0.002, normal +z. A center
        // exactly on the surface returns null.
        if (!inside)
        {
            var diff = new[] { p[0] - snap[0], p[1] - snap[1], p[2] - snap[2] };
            dist = Math.Sqrt(diff[0] * diff[0] + diff[1] * diff[1] + diff[2] * diff[2]);
            if (dist < 1e-12) return null;
            for (int i = 0; i < 3; i++) outward[i] = diff[i] / dist;
        }
        else
        {
            // Inside: the face with the least clearance wins, ties going to the lower axis; dist
            // is minus that clearance, so p=(0,0,0.09) with half size 0.1 and reach 0.005 gives
            // depth 0.015 through +z.
            int axis = 0;
            double best = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                double d = b.HalfSize[i] - Math.Abs(p[i]);
                if (d < best - 1e-12) { best = d; axis = i; }
            }
            double s = p[axis] >= 0 ? 1 : -1;
            outward[axis] = s;
            snap[axis] = s * b.HalfSize[axis];
            dist = -best;
        }
        double depth = reach - dist;
        if (depth <= 0) return null;
        // The snapped point and the normal go back through Center, rotation and translation, so
        // the point is in world coordinates.
        for (int i = 0; i < 3; i++) snap[i] += b.Center[i];                  // back to box-local
        var pw = Mul(b.Rot, snap);                                          // box-local → world
        return (new[] { pw[0] + b.Translation[0], pw[1] + b.Translation[1], pw[2] + b.Translation[2] }, Mul(b.Rot, outward), depth);
    }

    internal static double[] AxisAngleToMatrix(double rx, double ry, double rz)
    {
        // Rodrigues formula for a rotation vector, returned row-major; angles below 1e-12 give the
        // identity. Example: (0,0,π/2) gives rows (0,−1,0), (1,0,0), (0,0,1).
        double theta = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        if (theta < 1e-12) return new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        double ux = rx / theta, uy = ry / theta, uz = rz / theta;
        double ct = Math.Cos(theta), st = Math.Sin(theta), k = 1 - ct;
        return new[] { ct + ux * ux * k, ux * uy * k - uz * st, ux * uz * k + uy * st,
                       uy * ux * k + uz * st, ct + uy * uy * k, uy * uz * k - ux * st,
                       uz * ux * k - uy * st, uz * uy * k + ux * st, ct + uz * uz * k };
    }

    /// <summary>
    /// Multiplies a row-major 3×3 matrix by a 3-vector.
    /// </summary>
    private static double[] Mul(double[] m, double[] x) =>
        new[] { m[0] * x[0] + m[1] * x[1] + m[2] * x[2],
                m[3] * x[0] + m[4] * x[1] + m[5] * x[2],
                m[6] * x[0] + m[7] * x[1] + m[8] * x[2] };

    private static double[] MulTransposed(double[] m, double[] x) =>  // row-major inverse (transpose)
        new[] { m[0] * x[0] + m[3] * x[1] + m[6] * x[2],
                m[1] * x[0] + m[4] * x[1] + m[7] * x[2],
                m[2] * x[0] + m[5] * x[1] + m[8] * x[2] };

    /// <summary>
    /// Returns a·bᵀ for row-major 3×3 matrices: element (i,j) is row i of a dotted with row j of b.
    /// </summary>
    private static double[] MulTransposed3(double[] a, double[] b)
    {
        var r = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = a[i * 3 + 0] * b[j * 3 + 0]
                             + a[i * 3 + 1] * b[j * 3 + 1]
                             + a[i * 3 + 2] * b[j * 3 + 2];
        }
        return r;
    }

    private static double[] Cross(double[] u, double[] v) => new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };

    private static JsonArray RoundArray(double[] a, int digits) => new(a.Select(v => (JsonNode?)Math.Round(v, digits)).ToArray());

    /// <summary>
    /// Entries that fail validation are skipped rather than rejected; the result carries a
    /// placeholder signature that is replaced at the end.
    /// </summary>
    public static MonitorConfig ParseConfig(JsonObject doc)
    {
        var probes = new List<ProbePoint>();
        foreach (var n in doc[Resources.Messages.je()]?.AsArray() ?? new JsonArray())
        {
            var p = ParseVector(n?[Resources.Messages.jF()], 3);
            double radius = (double?)n?[Resources.Messages.jf()] ?? 0;
            // A probe needs a three-element position and a radius strictly between 0 and 1 m; a
            // missing key gets a default key.
            if (p != null && radius > 0 && radius < 1) probes.Add(new ProbePoint((string?)n![Resources.Messages.jG()] ?? Resources.Messages.aZ(), p, radius));
        }
        var bodies = new List<ContactBody>();
        foreach (var n in doc[Resources.Messages.jg()]?.AsArray() ?? new JsonArray())
        {
            // The 16-element matrix is read column-major: rotation rows come from elements 0,4,8 /
            // 1,5,9 / 2,6,10 and the translation from 12 to 14.
            var m = ParseVector(n?[Resources.Messages.jH()], 16);
            var center = ParseVector(n?[Resources.Messages.jh()], 3);
            var dims = ParseVector(n?[Resources.Messages.jI()], 3);
            double rawStiffness = (double?)n?[Resources.Messages.ji()] ?? 1;
            if (m != null && center != null && dims != null && dims.All(v => v > 0) && rawStiffness > 0)
            {
                // Raw stiffness defaults to 1 and is capped at 1000 before scaling by 1000, so 5
                // becomes 5000 N/m with damping 10 + 50 = 60.
                var stiffness = Math.Min(rawStiffness, 1000) * 1000;
                bodies.Add(new ContactBody((string?)n![Resources.Messages.jG()] ?? Resources.Messages.aZ(), new[] { m[0], m[4], m[8], m[1], m[5], m[9], m[2], m[6], m[10] },
                    new[] { m[12], m[13], m[14] }, center, dims, stiffness, 10 + 0.01 * stiffness));
            }
        }
        var hand = ParseVector(doc[Resources.Messages.ja()], 6) ?? new double[6];
        var tip = doc[Resources.Messages.fi()] as JsonObject;
        // TCP probe defaults to on and its radius is read in millimetres, so the default 5 becomes
        // 0.005 m, clamped to 0–0.5 m; the hand wrench defaults to zeros and HandTool to off.
        var cfg = new MonitorConfig((bool?)tip?[Resources.Messages.cn()] ?? true, Math.Clamp(((double?)tip?[Resources.Messages.jf()] ?? 5) / 1000.0, 0, 0.5),
            probes.ToArray(), bodies.ToArray(), hand, (bool?)doc[Resources.Messages.jJ()] ?? false, Resources.Messages.aF());
        // The signature joins probe keys, positions and radii, body keys, translations, rotations
        // and half sizes, and the TCP settings; UpdateConfig compares only this string.
        var sig = string.Join(Resources.Messages.cH(), probes.Select(p => p.Key + Resources.Messages.JB() + string.Join(Resources.Messages.NO(), p.Position.Select(v => v.ToString(Resources.Messages.xW(), CultureInfo.InvariantCulture))) + Resources.Messages.JB() + p.Radius)) + Resources.Messages.cM() +
            string.Join(Resources.Messages.cH(), bodies.Select(o => o.Key + Resources.Messages.JB() + string.Join(Resources.Messages.NO(), o.Translation.Concat(o.Rot).Concat(o.HalfSize).Select(v => v.ToString(Resources.Messages.xW(), CultureInfo.InvariantCulture))))) + Resources.Messages.cM() +
            cfg.TcpProbe.ToString() + cfg.TcpRadius.ToString(CultureInfo.InvariantCulture);
        return cfg with { Sig = sig };
    }

    public void Dispose()
    {
        // Inject notices _end on its next frame and bounds its own shutdown at 4000 ms; Join also
        // waits at most 4000 ms.
        _end = true;
        try { _thread?.Join(4000); } catch { }
    }

    internal static double[]? ParseVector(JsonNode? n, int dim)
    {
        // Null elements become 0 and a missing node becomes empty; AsArray throws when the node is
        // not a JSON array.
        var x = n?.AsArray().Select(j => j != null ? (double)j : 0).ToArray() ?? Array.Empty<double>();
        // Returns null unless there are exactly dim elements and all are finite.
        return x.Length != dim || x.Any(v => !double.IsFinite(v)) ? null : x;
    }

    public sealed record ProbePoint(string Key, double[] Position, double Radius);
    public sealed record ContactBody(string Key, double[] Rot, double[] Translation, double[] Center, double[] HalfSize, double Stiffness, double Damping);
    public sealed record MonitorConfig(bool TcpProbe, double TcpRadius, ProbePoint[] Probes, ContactBody[] Bodies, double[] Hand, bool HandTool, string Sig);
    private sealed record ContactHit(string Probe, string Body, double[] Position, double[] Force, double Depth);
    /// <summary>
    /// Per-frame output of Compute: the sensor wrench plus base-frame wrenches and hit details used
    /// only for status reports.
    /// </summary>
    private sealed class ContactResult
    {
        public double[] Sensor = null!, ContactBase = null!, HandBase = null!, TotalBase = null!;
        public bool Deep, Clamped;
        public List<ContactHit> Hits = new();
    }
}
