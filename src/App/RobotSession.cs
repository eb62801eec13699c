/*
 * Keeps one live link to a robot controller and reports everything it learns as JSON messages
 * through the send callback. Connect starts a background setup that settles Flavor. The
 * Messages.mb() flavor polls status and the loaded program over the HTTP ApiClient, and the
 * Messages.mC() flavor polls the same facts through the dashboard TcpCommandClient. In both cases
 * a background thread streams controller values, diffs them into a shared signal table and emits
 * state, pose, motion and tempo messages. The latest message of each kind is cached under one lock
 * so GetSnapshots can replay it to a new listener. Commands, input and register writes, and the
 * optional force, conveyor and guide helpers are started on demand, and Dispose cancels the shared
 * stop token that ends every loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Buffers;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// One instance per robot. The streaming thread, the status or dashboard loop, thread-pool tasks
/// and callers all share _info, _signals and the cached messages, so every read or write of them
/// goes through _lock.
/// </summary>
internal sealed class RobotSession : IDisposable
{
    /// <summary>
    /// Number of register bits per direction. The streaming list subscribes names suffixed 64 to
    /// 95, and the same count is passed to the register writer and to
    /// RegisterKeys.EnumerateRegisterBits.
    /// </summary>
    public const int Registers = 32;
    const double RtdeHz = 125;
    /// <summary>
    /// Smallest gap between pose messages: 1000/60 ≈ 16.67 ms, so at most about 60 pose messages a
    /// second while frames arrive at RtdeHz (about 8 ms apart).
    /// </summary>
    const double PoseMinMs = 1000.0 / 60;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so that only one SyncSafetyAsync runs at a time
    /// and overlapping calls return at once.
    /// </summary>
    int _safetySyncBusy;
    readonly Action<JsonObject> _send;
    /// <summary>
    /// Gets the list of keys whose values changed, after _signals has been updated and the lock
    /// released.
    /// </summary>
    readonly Action<RobotSession, List<string>> _signalsChanged;
    readonly ApiClient _api;
    Thread _rtdeThread;
    ConnectionMonitor _writer;
    RobotContactMonitor _force;
    ConveyorController _conveyor;
    ServoSession _guide;
    SignalWatcher _tool;
    RobotStatus _status;
    readonly TcpCommandClient _dash;
    /// <summary>
    /// The _last* fields hold the newest message of each kind. They are replaced under _lock and
    /// copied out by GetSnapshots.
    /// </summary>
    JsonObject _lastState;
    JsonObject _lastInfo;
    JsonObject _lastSafety;
    JsonObject _lastLabels;
    JsonObject _lastPose;
    JsonObject _lastInputs;
    JsonObject _lastTempo;
    bool _disposed;
    /// <summary>
    /// Serialized _info from the last publish. PublishInfo compares against it to skip identical
    /// info messages.
    /// </summary>
    string _lastInfoText;
    JsonObject _lastConn;
    /// <summary>
    /// UTC time of the last background safety refresh in the dashboard loop. MinValue forces one in
    /// the first round.
    /// </summary>
    DateTime _safetyRefreshedAt = DateTime.MinValue;
    /// <summary>
    /// Cancelled by Dispose, and by the status loop when a late flavor switch is rejected. It ends
    /// the streaming thread, both polling loops, the request timeouts and the retry delays.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly object _lock = new();
    /// <summary>
    /// Latest value per signal key. Boolean inputs are stored as 1 or 0.
    /// </summary>
    readonly Dictionary<string, double> _signals = new();
    /// <summary>
    /// Info document built up by the polling loops. Only deep copies of it leave the class, through
    /// PublishInfo.
    /// </summary>
    readonly JsonObject _info = new();
    /// <summary>
    /// Last value requested through the secondary port per key, with its UTC ticks. SetInputValue
    /// uses it to suppress a repeat within 1 s.
    /// </summary>
    readonly Dictionary<string, (bool Value, long Ticks)> _inputSent = new();
    /// <summary>
    /// UTC ticks of the last error notice per input key, which limits notices to one every 30 s per
    /// key.
    /// </summary>
    readonly Dictionary<string, long> _inputWarned = new();
    public string Id { get; }
    public string Host { get; }
    public int ApiPort { get; }
    public int RtdePort { get; }
    public int DashPort { get; }
    public string SshUser { get; set; }
    public string Flavor { get; private set; }
    public int SshPort { get; set; } = 22;
    /// <summary>
    /// Does no network work. A dash port of zero or below falls back to 29999. A flavor other than
    /// Messages.mb() or Messages.mC() becomes null, which makes InitializeAsync detect it. _info is
    /// seeded with its type and the session id.
    /// </summary>
    public RobotSession(string id, string host, int apiPort, int rtdePort, int dashPort, string flavor, Action<JsonObject> send, Action<RobotSession, List<string>> signalsChanged)
    {
        Id = id;
        Host = host.Trim();
        ApiPort = apiPort;
        RtdePort = rtdePort;
        DashPort = dashPort > 0 ? dashPort : 29999;
        Flavor = flavor == Messages.mb() || flavor == Messages.mC() ? flavor : null;
        _dash = new TcpCommandClient(Host, DashPort);
        _send = send;
        _signalsChanged = signalsChanged;
        _api = new ApiClient(Host, ApiPort, 8);
        _info[Messages.bS()] = Messages.FN();
        _info[Messages.Fe()] = Id;
    }
    /// <summary>
    /// Set true by the streaming thread once streaming starts, and false on a stream error or on
    /// thread exit. SetGuideTarget refuses to start a guide while it is false.
    /// </summary>
    public bool Online { get; private set; }

    /// <summary>
    /// Controller time elapsed per wall-clock second, as last measured by UpdateTempo. It is 0 when
    /// unknown or after a disconnect.
    /// </summary>
    public double Tempo { get; private set; }
    public Action<RobotSession> TempoChanged { get; set; }
    /// <summary>
    /// Measures over windows of at least 2 s of wall time. Example: if controller time advanced 1.9
    /// s over a 2.0 s window, ratio = 0.95. The first completed window after a reset is discarded,
    /// as are non-finite ratios and ratios below 0.2. A ratio within 3% of the current Tempo is
    /// also ignored: with Tempo 1.0, a ratio of 1.02 sends nothing while 0.96 publishes. The window
    /// state lives in the caller's locals, so each new connection starts fresh.
    /// </summary>
    void UpdateTempo(double controllerTime, double now, ref double windowStart, ref double timeAtStart, ref int skip)
    {
        // A negative windowStart marks a new connection. This call only seeds the window.
        if (windowStart < 0)
        {
            windowStart = now;
            timeAtStart = controllerTime;
            return;
        }
        double dt = now - windowStart;
        if (dt < 2)
            return;
        double ratio = (controllerTime - timeAtStart) / dt;
        windowStart = now;
        timeAtStart = controllerTime;
        if (skip++ == 0 || !double.IsFinite(ratio) || ratio < 0.2)
            return;
        if (Tempo > 0 && Math.Abs(ratio - Tempo) < 0.03 * Tempo)
            return;
        Tempo = ratio;
        var tempoMessage = new JsonObject { [Messages.bS()] = Messages.FQ(), [Messages.Fe()] = Id, [Messages.iQ()] = Math.Round(ratio, 3) };
        lock (_lock)
            _lastTempo = tempoMessage;
        // A clone is sent so the receiver never holds the cached _lastTempo object.
        _send(tempoMessage.DeepClone().AsObject());
        TempoChanged?.Invoke(this);
    }
    /// <summary>
    /// Publishes a connecting state under the lock and does nothing once disposed. All network work
    /// happens in InitializeAsync on the thread pool, so Connect returns at once.
    /// </summary>
    public void Connect()
    {
        lock (_lock)
        {
            if (_disposed) return;
            string key = Messages.mc();
            string line1 = $"{Messages.mD()}{Host}{Messages.md()}{ApiPort}{Messages.mE()}{RtdePort}{Messages.me()}";
            string line2 = $"{Messages.mF()}{Host}{Messages.mf()}{ApiPort}{Messages.mE()}{RtdePort}{Messages.me()}";
            SetConnection(key, Localizer.Pick(line1, line2));
        }
        _ = Task.Run(InitializeAsync);
    }

    /// <summary>
    /// Settles the flavor, then runs one of two paths until stop. For Messages.mC() it starts the
    /// streaming thread and runs DashboardPollAsync. Otherwise it fetches RobotStatus over the API,
    /// then starts the streaming thread and runs StatusLoopAsync. An undecided (null) flavor takes
    /// the API path, and StatusLoopAsync retries detection later.
    /// </summary>
    async Task InitializeAsync()
    {
        try
        {
            if (Flavor == null)
                Flavor = await DetectFlavorAsync();
            // An unlicensed Messages.mC() controller ends setup here. RejectUnlicensed has already
            // reported the state, and no thread is started.
            if (Flavor == Messages.mC() && RejectUnlicensed())
                return;
            if (Flavor == Messages.mC())
            {
                _status = new RobotStatus();
                lock (_lock)
                {
                    _info[Messages.VV()] = Messages.mC();
                    _info[Messages.yn()] = _status.ToJson();
                }
                PublishInfo();
                _rtdeThread = new Thread(RtdeLoop) { IsBackground = true, Name = Messages.mv() + Host + Messages.JB() + RtdePort };
                _rtdeThread.Start();
                // DashboardPollAsync runs until stop. The return keeps execution from reaching the
                // second thread start below.
                await DashboardPollAsync();
                return;
            }
            lock (_lock)
                _info[Messages.VV()] = Messages.mb();
            _status = await RobotStatus.FetchAsync(_api, _stop.Token);
            lock (_lock)
                _info[Messages.yn()] = _status.ToJson();
            PublishInfo();
            // The SignalWatcher is only created when the fetched status reports IsFlanschActive.
            // It feeds single boolean signals through SetSignal.
            if (_status.IsFlanschActive)
            {
                _tool = new SignalWatcher(_api.Root, SetSignal);
                _tool.Start();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during setup ends it without starting the streaming thread or a status
            // loop.
            return;
        }
        catch
        {
            // Any other setup failure, such as a failed status fetch, leaves a default RobotStatus
            // so streaming and the status loop still start.
            _status = new RobotStatus();
        }
        _rtdeThread = new Thread(RtdeLoop) { IsBackground = true, Name = Messages.mv() + Host + Messages.JB() + RtdePort };
        _rtdeThread.Start();
        await StatusLoopAsync();
    }

    async Task<string> DetectFlavorAsync()
    {
        // A successful API answer within 2.5 s settles the flavor. Otherwise the dashboard version
        // is asked for, and a major version below 10 selects Messages.mC(). Null means undecided.
        // Errors are ignored unless the session is stopping.
        if ((await RequestPathAsync(Messages.Vc(), 2500))?.Ok ?? false)
            return Messages.mb();
        try
        {
            string version = TcpCommandClient.ParseVersion(await _dash.SendCommandAsync(Messages.xi(), 2000, _stop.Token));
            if (version != null && TcpCommandClient.ParseMajorVersion(version) < 10)
                return Messages.mC();
        }
        catch when (!_stop.IsCancellationRequested) { }
        return null;
    }

    /// <summary>
    /// Runs on its own background thread. It subscribes one channel list, then reconnects in an
    /// outer loop with a 3 s pause after each failure. Each frame updates tempo, the signal table,
    /// the state message, motion batches and the throttled pose message.
    /// </summary>
    void RtdeLoop()
    {
        // The first 23 names are fixed channels. Below, Messages.iZ() is read as controller time,
        // jQ/Jr/JS as pose, speed and force arrays, jq/mG/Jt/mg as state fields, mH as a scaling
        // value, and mN/mn/mO as joint, tool and target speeds.
        var wanted = new List<string>
        {
            Messages.iZ(), Messages.jQ(), Messages.Jr(), Messages.JS(), Messages.jq(), Messages.mG(), Messages.Jt(), Messages.mg(),
            Messages.mH(), Messages.mh(), Messages.mI(), Messages.mi(), Messages.mJ(), Messages.mj(), Messages.mK(), Messages.mk(),
            Messages.mL(), Messages.ml(), Messages.mM(), Messages.mm(), Messages.mN(), Messages.mn(), Messages.mO()
        };
        // Adds 32 + 32 names with suffixes 64 to 95, then 48 + 48 with suffixes 0 to 47, then 24 +
        // 24 with suffixes 24 to 47. With the 23 fixed names that makes 231 channels.
        for (int i = 0; i < Registers; i++)
            wanted.Add(Messages.mo() + (64 + i));
        for (int i = 0; i < Registers; i++)
            wanted.Add(Messages.mP() + (64 + i));
        for (int i = 0; i < 48; i++)
            wanted.Add(Messages.jr() + i);
        for (int i = 0; i < 48; i++)
            wanted.Add(Messages.mp() + i);
        for (int i = 24; i < 48; i++)
            wanted.Add(Messages.jo() + i);
        for (int i = 24; i < 48; i++)
            wanted.Add(Messages.mQ() + i);
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // The using disposes the connection whenever the inner loop throws, before the
                // retry delay.
                using var rtde = new ControllerConnection();
                rtde.Connect(Host, RtdePort, 3000);
                rtde.SubscribeChannels(RtdeHz, wanted);
                rtde.StartStreaming();
                // Online becomes true only after the subscription and stream start have succeeded.
                Online = true;
                lock (_lock)
                    _info[Messages.mq()] = rtde.ControllerVersion;
                SetConnection(Messages.mR(), Localizer.Pick(Messages.mr(), Messages.mS()) + (rtde.ControllerVersion.Length > 0 ? Messages.ms() + rtde.ControllerVersion : Messages.aF()));
                // These locals are reset on every reconnect. The first frame after a reconnect
                // therefore sends every signal, a state message and a pose, whatever was sent
                // before.
                double[] lastPose = null, lastSpeed = null, lastForce = null;
                string lastStateKey = null;
                // While true, the change filter is bypassed and the signal message is flagged as a
                // full first set.
                bool first = true;
                var clock = Stopwatch.StartNew();
                double lastPoseMs = double.NegativeInfinity;
                var motionBuffer = new JsonArray();
                bool moving = false;
                double lastMotionSend = 0;
                double tempoWindowStart = -1, tempoTimeAtStart = 0;
                int tempoSkip = 0;
                while (!_stop.IsCancellationRequested)
                {
                    Dictionary<string, object> values = rtde.ReadValues();
                    // Controller time must arrive as a double. The cast throws otherwise, which
                    // the outer catch treats like a connection error.
                    if (values.TryGetValue(Messages.iZ(), out object controllerTime))
                        UpdateTempo((double)controllerTime, clock.Elapsed.TotalSeconds, ref tempoWindowStart, ref tempoTimeAtStart, ref tempoSkip);
                    var changed = new List<string>();
                    var changedJson = new JsonObject();
                    lock (_lock)
                    {
                        // Keys with the special prefix are compared with a 0.0005 tolerance and
                        // rounded to 4 places, and all others must match exactly. Example: old
                        // 1.2340 and new 1.2344 are skipped, while new 1.2346 is stored and sent
                        // as 1.2346.
                        foreach (var (key, value) in RegisterKeys.EnumerateRegisterBits(values, _status?.IsSchrankActive ?? false, Registers))
                        {
                            bool special = RegisterKeys.HasSpecialPrefix(key);
                            if (!first && _signals.TryGetValue(key, out double old) && Math.Abs(old - value) <= (special ? 0.0005 : 0))
                                continue;
                            _signals[key] = value;
                            changed.Add(key);
                            changedJson[key] = special ? Math.Round(value, 4) : value;
                        }
                    }
                    // A signal message goes out only when some key changed. The callback runs
                    // after the lock is released.
                    if (changed.Count > 0)
                    {
                        _send(new JsonObject { [Messages.bS()] = Messages.Fk(), [Messages.Fe()] = Id, [Messages.Fm()] = first, [Messages.FM()] = changedJson });
                        _signalsChanged(this, changed);
                    }
                    first = false;
                    // The four state fields and the formatted scaling value form one key. A change
                    // in any of them sends a new state message, and an unchanged key sends
                    // nothing.
                    string stateKey = string.Join(Messages.cH(), new[]
                    {
                        ReadString(values, Messages.jq()),
                        ReadString(values, Messages.mG()),
                        ReadString(values, Messages.Jt()),
                        ReadString(values, Messages.mg()),
                        values.TryGetValue(Messages.mH(), out object scale) ? ((double)scale).ToString(Messages.mT(), CultureInfo.InvariantCulture) : Messages.aF()
                    });
                    if (stateKey != lastStateKey)
                    {
                        lastStateKey = stateKey;
                        var state = new JsonObject
                        {
                            [Messages.bS()] = Messages.en(),
                            [Messages.Fe()] = Id,
                            [Messages.mt()] = ReadInt(values, Messages.jq()),
                            [Messages.mU()] = ReadInt(values, Messages.mG()),
                            [Messages.mu()] = ReadInt(values, Messages.Jt()),
                            [Messages.cx()] = ReadInt(values, Messages.mg()),
                            [Messages.Ke()] = values.TryGetValue(Messages.mH(), out object scaling) ? (JsonNode)Math.Round((double)scaling, 3) : null
                        };
                        lock (_lock)
                            _lastState = state;
                        _send(state);
                    }
                    double nowMs = clock.Elapsed.TotalMilliseconds;
                    CollectMotion(values, nowMs, motionBuffer, ref moving, ref lastMotionSend);
                    // Written as a negated comparison. Because lastPoseMs starts at negative
                    // infinity, the gap is infinite and the first frame always passes.
                    if (!(nowMs - lastPoseMs < PoseMinMs))
                    {
                        // Every frame must carry the pose channel. A missing key throws, and the
                        // outer catch treats it as a stream failure and reconnects.
                        var pose = (double[])values[Messages.jQ()];
                        double[] speed = values.TryGetValue(Messages.Jr(), out object speedValue) ? (double[])speedValue : null;
                        double[] force = values.TryGetValue(Messages.JS(), out object forceValue) ? (double[])forceValue : null;
                        // A missing speed or force array never counts as a change, because
                        // HasChanged returns false for a null current array.
                        if (HasChanged(pose, lastPose, 1e-06) || HasChanged(speed, lastSpeed, 1e-07) || HasChanged(force, lastForce, 1e-07))
                        {
                            // The reference values only move when a message is sent. Slow drift
                            // therefore adds up against the last sent pose until it crosses the
                            // tolerance.
                            lastPose = pose;
                            lastSpeed = speed;
                            lastForce = force;
                            lastPoseMs = nowMs;
                            var poseMessage = new JsonObject
                            {
                                [Messages.bS()] = Messages.cZ(),
                                [Messages.Fe()] = Id,
                                [Messages.mV()] = ToJsonArray(pose),
                                [Messages.fi()] = ToJsonArray(speed),
                                [Messages.cm()] = ToJsonArray(force)
                            };
                            lock (_lock)
                                _lastPose = poseMessage;
                            _send(poseMessage);
                        }
                    }
                }
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                // Reached only while not stopping: the session goes offline, tempo is cleared, the
                // error is reported, and the loop waits 3 s before reconnecting. Cancelling the
                // delay makes Wait throw, which the empty catch absorbs.
                Online = false;
                ResetTempo();
                string key = Messages.eR();
                string line1 = $"{Messages.mv()}{Host}{Messages.JB()}{RtdePort}{Messages.Dq()}{DescribeError(ex)}{Messages.mW()}";
                string line2 = $"{Messages.mv()}{Host}{Messages.JB()}{RtdePort}{Messages.Dq()}{DescribeError(ex)}{Messages.mw()}";
                SetConnection(key, Localizer.Pick(line1, line2));
                try { Task.Delay(3000, _stop.Token).Wait(); } catch { }
            }
            catch { break; }
        }
        // Also reached through the bare catch, which ends the loop on any exception raised while
        // stop is requested.
        Online = false;
        ResetTempo();
    }

    /// <summary>
    /// Records motion only while joints or the target move, plus one last sample on the frame where
    /// motion stops. A sample holds time (4 places), tool linear speed ×1000, tool rotation speed
    /// converted from radians to degrees, target linear speed ×1000, then each joint speed in
    /// degrees. Batches are flushed at most every 40 ms while moving, about five frames at 125 Hz,
    /// and at once when motion stops.
    /// </summary>
    void CollectMotion(Dictionary<string, object> values, double nowMs, JsonArray buffer, ref bool moving, ref double lastSend)
    {
        if (!values.TryGetValue(Messages.mN(), out object jointValue) || jointValue is not double[] jointSpeeds)
            return;
        double[] tcpSpeed = values.TryGetValue(Messages.mn(), out object tcpValue) ? tcpValue as double[] : null;
        double[] targetSpeed = values.TryGetValue(Messages.mO(), out object targetValue) ? targetValue as double[] : null;
        // Motion means any joint speed above 0.0001 or a target linear speed above 1e-05.
        bool isMoving = jointSpeeds.Any(x => Math.Abs(x) > 0.0001) || LinearMagnitude(targetSpeed) > 1e-05;
        if (!isMoving && !moving)
            return;
        moving = isMoving;
        var sample = new JsonArray(
            Math.Round(values.TryGetValue(Messages.iZ(), out object time) ? (double)time : nowMs / 1000, 4),
            Math.Round(LinearMagnitude(tcpSpeed) * 1000, 2),
            Math.Round(RotationMagnitude(tcpSpeed) * 57.29577951308232, 2),
            Math.Round(LinearMagnitude(targetSpeed) * 1000, 2));
        foreach (double joint in jointSpeeds)
            sample.Add(Math.Round(joint * 57.29577951308232, 2));
        buffer.Add(sample);
        if (isMoving && nowMs - lastSend < 40)
            return;
        lastSend = nowMs;
        var batch = new JsonArray();
        // Iterates a copy because nodes are removed while looping. Each node must leave the buffer
        // before joining the batch, since a JsonNode can have only one parent.
        foreach (JsonNode node in buffer.ToArray())
        {
            buffer.Remove(node);
            batch.Add(node);
        }
        _send(new JsonObject { [Messages.bS()] = Messages.mX(), [Messages.Fe()] = Id, [Messages.JE()] = batch });
    }

    /// <summary>
    /// Does nothing when Tempo is already 0, so repeated reconnect failures do not fire
    /// TempoChanged again.
    /// </summary>
    void ResetTempo()
    {
        if (Tempo == 0)
            return;
        Tempo = 0;
        lock (_lock)
            _lastTempo = null;
        TempoChanged?.Invoke(this);
    }

    /// <summary>
    /// A timeout and a refused connection get fixed localized texts. Other socket errors use the
    /// socket message. An AggregateException is unwrapped recursively through its first inner
    /// exception.
    /// </summary>
    static string DescribeError(Exception ex)
    {
        if (ex is TimeoutException)
            return Localizer.Pick(Messages.mx(), Messages.mY());
        if (ex is SocketException socket)
        {
            if (socket.SocketErrorCode != SocketError.ConnectionRefused)
                return socket.Message;
            return Localizer.Pick(Messages.my(), Messages.mZ());
        }
        if (ex is AggregateException aggregate && aggregate.InnerException != null)
            return DescribeError(aggregate.InnerException);
        return ex.Message;
    }

    /// <summary>
    /// The request is cancelled after ms or on stop. Any failure while not stopping yields null.
    /// While stopping, the exception propagates to the caller.
    /// </summary>
    async Task<ApiClient.ApiResponse> RequestPathAsync(string path, int ms = 3000)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        cts.CancelAfter(ms);
        try { return await _api.GetAsync(path, cts.Token); }
        catch when (!_stop.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Runs once a second until stop. It fetches identity until the robot path answers OK, then
    /// refreshes mode and the loaded program each round, and refreshes labels when the program
    /// changes.
    /// </summary>
    async Task StatusLoopAsync()
    {
        string lastProgram = null;
        bool apiOk = false;
        bool triedFirstProgram = false;
        int round = 0;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                if (!apiOk)
                {
                    ApiClient.ApiResponse robot = await RequestPathAsync(Messages.Vc());
                    ApiClient.ApiResponse version = await RequestPathAsync(Messages.yk());
                    lock (_lock)
                    {
                        if (robot?.Ok ?? false)
                        {
                            _info[Messages.hb()] = (string)robot.Json?[Messages.hb()];
                            _info[Messages.NC()] = (string)robot.Json?[Messages.yL()];
                        }
                        if (version?.Ok == true)
                            _info[Messages.eO()] = (string)version.Json?[Messages.yl()];
                    }
                    // A failed identity fetch is retried next round. Any caught exception also
                    // clears apiOk.
                    apiOk = robot?.Ok ?? false;
                    // On every fifth round (4, 9, 14, ...) without identity, detection runs again.
                    // If it finds Messages.mC(), the session switches to the dashboard path for
                    // good.
                    if (!apiOk && round % 5 == 4 && await DetectFlavorAsync() == Messages.mC())
                    {
                        Flavor = Messages.mC();
                        if (RejectUnlicensed())
                        {
                            // Cancelling the shared token also stops the streaming thread, so
                            // nothing keeps running for an unlicensed controller.
                            _stop.Cancel();
                            return;
                        }
                        lock (_lock)
                        {
                            _info[Messages.VV()] = Messages.mC();
                            _info.Remove(Messages.yM());
                        }
                        // The dashboard loop takes over in place. Returning afterwards keeps the
                        // API loop from resuming.
                        await DashboardPollAsync();
                        return;
                    }
                }
                ApiClient.ApiResponse mode = await RequestPathAsync(Messages.YA());
                ApiClient.ApiResponse loaded = await RequestPathAsync(Messages.YY());
                // Keeps the previous program name when the load request fails, so one failed poll
                // does not clear it.
                string program = loaded?.Ok == true ? (string)loaded.Json?[Messages.Bu()] : lastProgram;
                lock (_lock)
                {
                    // Bitwise OR of two bools: the session counts as reachable if either the mode
                    // request or the identity fetch succeeded.
                    _info[Messages.ym()] = (mode?.Ok ?? false) | apiOk;
                    if (mode?.Ok ?? false)
                        _info[Messages.lK()] = (string)mode.Json?[Messages.cS()];
                    _info[Messages.hC()] = program;
                }
                if (program != null && program != lastProgram)
                {
                    lastProgram = program;
                    try { await RefreshLabelsAsync(program, false); }
                    catch when (!_stop.IsCancellationRequested) { }
                }
                else if (program == null && !triedFirstProgram)
                {
                    triedFirstProgram = true;
                    try
                    {
                        List<string> names = await _api.GetNamesAsync(_stop.Token);
                        if (names.Count > 0)
                            await RefreshLabelsAsync(names[0], false);
                    }
                    catch when (!_stop.IsCancellationRequested) { }
                }
                PublishInfo();
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    _info[Messages.ym()] = false;
                    _info[Messages.yM()] = DescribeError(ex);
                }
                PublishInfo();
                apiOk = false;
            }
            // The round counter advances on errors too, which keeps the fifth-round detection
            // schedule.
            round++;
            try { await Task.Delay(1000, _stop.Token); }
            catch { return; }
        }
    }

    /// <summary>
    /// Used only once Flavor is Messages.mC(). Once a second it reads mode, program and the
    /// optional remote flag over the dashboard port, and it reads identity until a version comes
    /// back. Any failure marks the session unreachable with a port-specific error.
    /// </summary>
    async Task DashboardPollAsync()
    {
        bool identified = false;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                if (!identified)
                {
                    // The version reply is required, and a failure throws into the general catch.
                    // Serial and model below are optional and stay null when their commands fail.
                    string version = TcpCommandClient.ParseVersion(await _dash.SendCommandAsync(Messages.xi(), 3000, _stop.Token));
                    string serial = null;
                    string model = null;
                    try { serial = TcpCommandClient.NormalizeSerialNumber(await _dash.SendCommandAsync(Messages.xJ(), 3000, _stop.Token), version); }
                    catch when (!_stop.IsCancellationRequested) { }
                    try { model = await _dash.SendCommandAsync(Messages.xj(), 3000, _stop.Token); }
                    catch when (!_stop.IsCancellationRequested) { }
                    lock (_lock)
                    {
                        _info[Messages.eO()] = version;
                        _info[Messages.hb()] = serial;
                        _info[Messages.NC()] = model;
                        // A major version of 3 overrides the status Schrank value with
                        // Messages.yN() and republishes the status JSON.
                        if (TcpCommandClient.ParseMajorVersion(version) == 3)
                        {
                            _status.Schrank = Messages.yN();
                            _info[Messages.yn()] = _status.ToJson();
                        }
                    }
                    // Identification repeats each round until a version is returned. A failure in
                    // any later round resets it.
                    identified = version != null;
                }
                // _safetyRefreshedAt starts at MinValue, so the first round refreshes at once. Later
                // refreshes run every 30 s in the background, and SyncSafetyAsync drops any that
                // overlap.
                if (DateTime.UtcNow - _safetyRefreshedAt > TimeSpan.FromSeconds(30))
                {
                    _safetyRefreshedAt = DateTime.UtcNow;
                    _ = Task.Run(() => RefreshLabelsAsync(null, false));
                }
                // Mode and program are required. Only the remote query below is allowed to fail
                // alone.
                string mode = TcpCommandClient.ParseReplyValue(await _dash.SendCommandAsync(Messages.lK(), 3000, _stop.Token));
                string program = TcpCommandClient.ExtractPayload(await _dash.SendCommandAsync(Messages.xK(), 3000, _stop.Token));
                string remote = null;
                try { remote = await _dash.SendCommandAsync(Messages.yO(), 2000, _stop.Token); }
                catch when (!_stop.IsCancellationRequested) { }
                lock (_lock)
                {
                    _info[Messages.ym()] = true;
                    _info.Remove(Messages.yM());
                    _info[Messages.lK()] = mode;
                    _info[Messages.hC()] = program;
                    // The remote flag is only stored for the two recognized replies. Any other
                    // reply removes it, so a stale value never lingers.
                    if (remote == Messages.DH() || remote == Messages.DX())
                        _info[Messages.cw()] = remote == Messages.DH();
                    else
                        _info.Remove(Messages.cw());
                }
                PublishInfo();
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                lock (_lock)
                {
                    _info[Messages.ym()] = false;
                    _info[Messages.yM()] = Localizer.Pick(Messages.yo(), Messages.yP()) + DashPort + Messages.bP() + DescribeError(ex);
                }
                PublishInfo();
                identified = false;
            }
            try { await Task.Delay(1000, _stop.Token); }
            catch { return; }
        }
    }

    /// <summary>
    /// For Messages.mC() this delegates to SyncSafetyAsync. Otherwise it reads the program (the
    /// current one when null) through the API, builds a scene and a flat label list from it, caches
    /// both, then sends clones. An empty program name or a null object sends nothing.
    /// </summary>
    public async Task RefreshLabelsAsync(string program = null, bool force = false)
    {
        if (Flavor == Messages.mC())
        {
            await SyncSafetyAsync(force);
            return;
        }
        if (program == null)
            program = await _api.GetCurrentNameAsync(_stop.Token);
        if (string.IsNullOrEmpty(program))
            return;
        JsonObject raw = await _api.GetObjectAsync(program, _stop.Token);
        if (raw == null)
            return;
        JsonObject scene = SceneConverter.BuildScene(raw, program);
        scene[Messages.bS()] = Messages.Hz();
        scene[Messages.Fe()] = Id;
        var labels = new JsonObject { [Messages.bS()] = Messages.Fn(), [Messages.Fe()] = Id, [Messages.Za()] = SceneConverter.FlattenStrings(raw) };
        lock (_lock)
        {
            _lastSafety = scene;
            _lastLabels = labels;
        }
        _send(scene.DeepClone().AsObject());
        _send(labels.DeepClone().AsObject());
    }

    /// <summary>
    /// Only one run at a time. It reads the program name from _info, fetches the first JSON file
    /// over SFTP on the thread pool, splits off the labels, and sends the safety part only when it
    /// differs from the cached one or force is set. A fetch failure sends a safety message that
    /// carries only the error text.
    /// </summary>
    async Task SyncSafetyAsync(bool force = false)
    {
        if (Interlocked.Exchange(ref _safetySyncBusy, 1) == 1)
            return;
        try
        {
            try
            {
                string program;
                lock (_lock)
                    program = (string)_info[Messages.hC()];
                JsonObject safety;
                try
                {
                    // The token passed to Task.Run only prevents a start after cancellation. It
                    // does not interrupt a fetch that is already running.
                    safety = await Task.Run(() => SftpFetcher.FetchFirstFileJson(Host, SshPort, SftpFetcher.BuildLoginList(Host, SshUser, null), program), _stop.Token);
                }
                catch (Exception ex) when (!_stop.IsCancellationRequested)
                {
                    _send(new JsonObject { [Messages.bS()] = Messages.Hz(), [Messages.Fe()] = Id, [Messages.aw()] = ex.Message });
                    return;
                }
                safety[Messages.bS()] = Messages.Hz();
                safety[Messages.Fe()] = Id;
                string previous;
                lock (_lock)
                    previous = _lastSafety?.ToJsonString();
                // The labels are removed before the comparison, so a labels-only change does not
                // resend safety. They are sent separately whenever present.
                var labels = safety[Messages.Fn()] as JsonObject;
                safety.Remove(Messages.Fn());
                if (force || previous != safety.ToJsonString())
                {
                    lock (_lock)
                        _lastSafety = safety;
                    _send(safety.DeepClone().AsObject());
                }
                if (labels != null && labels.Count > 0)
                {
                    var labelMessage = new JsonObject { [Messages.bS()] = Messages.Fn(), [Messages.Fe()] = Id, [Messages.Za()] = labels };
                    lock (_lock)
                        _lastLabels = labelMessage;
                    _send(labelMessage.DeepClone().AsObject());
                }
            }
            catch (OperationCanceledException) { }
        }
        finally { Interlocked.Exchange(ref _safetySyncBusy, 0); }
    }

    /// <summary>
    /// Skips publishing when the serialized info is unchanged. One deep copy is cached for
    /// snapshots and another is sent, so the receiver and the cache never share the live _info
    /// object.
    /// </summary>
    void PublishInfo()
    {
        JsonObject info;
        lock (_lock)
        {
            string text = _info.ToJsonString();
            if (text == _lastInfoText)
                return;
            _lastInfoText = text;
            info = _info.DeepClone().AsObject();
            _lastInfo = info;
        }
        _send(info.DeepClone().AsObject());
    }

    /// <summary>
    /// Returns null on success and an error text otherwise. The action is lowercased. Messages.yp()
    /// loads the named program. The four mode actions are sent as a mode change, except that
    /// Messages.yS() becomes Messages.ys() when the current mode state equals Messages.Jm(). Any
    /// other action returns an error naming it.
    /// </summary>
    public async Task<string> ExecuteActionAsync(string action, string name)
    {
        if (Flavor == Messages.mC())
            return await DashboardCommandAsync(action, name);
        action = (action ?? Messages.aF()).ToLowerInvariant();
        ApiClient.ApiResponse response;
        if (action == Messages.yp())
        {
            if (string.IsNullOrEmpty(name))
                return Localizer.Pick(Messages.yQ(), Messages.yq());
            response = await _api.PutJsonAsync(Messages.YY(), new JsonObject { [Messages.Bu()] = name }, default);
        }
        else if (action == Messages.yS() || action == Messages.yT() || action == Messages.yt() || action == Messages.ys())
        {
            if (action == Messages.yS() && (string)(await _api.GetAsync(Messages.YA(), default)).Json?[Messages.cS()] == Messages.Jm())
                action = Messages.ys();
            response = await _api.PutJsonAsync(Messages.YA(), new JsonObject { [Messages.ZA()] = action }, default);
        }
        else
        {
            return Localizer.Pick(Messages.yU(), Messages.yu()) + action;
        }
        return response.Ok ? null : response.Meldung;
    }

    /// <summary>
    /// Maps the action to an ordered list of dashboard commands or API steps and stops at the first
    /// failure, returning the command plus its reply. After the first command of the two-step
    /// action it waits 1.5 s. An unknown action maps to an empty list and returns null.
    /// </summary>
    public async Task<string> ProbeServicesAsync(string action)
    {
        if (Flavor == Messages.mC())
        {
            string[] commands = action == Messages.cn() ? new[] { Messages.yv(), Messages.yW() }
                : action == Messages.cm() ? new[] { Messages.yw() }
                : action == Messages.yV() ? new[] { Messages.yX() }
                : Array.Empty<string>();
            foreach (string command in commands)
            {
                string reply = await _dash.SendCommandAsync(command, 5000, default);
                if (IsErrorReply(reply))
                    return command + Messages.Dq() + reply;
                if (command == Messages.yv())
                    await Task.Delay(1500);
            }
            return null;
        }
        string[] steps = action == Messages.cn() ? new[] { Messages.yx(), Messages.yY() }
            : action == Messages.cm() ? new[] { Messages.yy() }
            : action == Messages.yV() ? new[] { Messages.yZ() }
            : Array.Empty<string>();
        foreach (string step in steps)
        {
            ApiClient.ApiResponse response = await _api.PutJsonAsync(Messages.yz(), new JsonObject { [Messages.ZA()] = step }, default);
            if (!response.Ok)
                return step + Messages.Dq() + response.Meldung;
            if (step == Messages.yx())
                await Task.Delay(1500);
        }
        return null;
    }

    /// <summary>
    /// Turns an action into one dashboard command. Example: name "demo" gives Messages.yr() +
    /// Messages.JL() + "demo" + Messages.yR(). A name starting with '/' keeps its own path, and an
    /// existing Messages.yR() suffix is not doubled. Messages.yS() and Messages.ys() both send
    /// Messages.yS().
    /// </summary>
    async Task<string> DashboardCommandAsync(string action, string name)
    {
        action = (action ?? Messages.aF()).ToLowerInvariant();
        string command;
        if (action == Messages.yp())
        {
            // CR and LF are stripped so the name cannot add extra lines to the command text.
            name = name?.Replace("\r", "").Replace("\n", "");
            if (string.IsNullOrEmpty(name))
                return Localizer.Pick(Messages.yQ(), Messages.yq());
            if (!name.EndsWith(Messages.yR(), StringComparison.OrdinalIgnoreCase))
                name += Messages.yR();
            command = Messages.yr() + (name.StartsWith('/') ? name : Messages.JL() + name);
        }
        else if (action == Messages.yS() || action == Messages.ys())
        {
            command = Messages.yS();
        }
        else if (action == Messages.yT() || action == Messages.yt())
        {
            command = action;
        }
        else
        {
            return Localizer.Pick(Messages.yU(), Messages.yu()) + action;
        }
        string reply = await _dash.SendCommandAsync(command, 8000, default);
        return IsErrorReply(reply) ? reply : null;
    }

    /// <summary>
    /// A null or empty reply counts as an error. Otherwise the lowercased reply is checked for one
    /// prefix and several marker substrings.
    /// </summary>
    static bool IsErrorReply(string reply)
    {
        string text = (reply ?? Messages.aF()).ToLowerInvariant();
        return text.Length == 0 || text.StartsWith(Messages.mz()) || text.Contains(Messages.aw()) || text.Contains(Messages.NA()) || text.Contains(Messages.bd()) || text.Contains(Messages.Na()) || text.Contains(Messages.NB()) || text.Contains(Messages.Nb());
    }

    /// <summary>
    /// Always two below RtdePort. The force monitor, the guide and the secondary-port writes use
    /// it.
    /// </summary>
    public int SecondaryPort => RtdePort - 2;

    /// <summary>
    /// Only while the status reports IsSchrankActive, a key with the Messages.FJ() prefix whose
    /// text from index 3 parses as 0 to 15 is renamed to Messages.Fj() plus that index. All other
    /// keys pass through unchanged.
    /// </summary>
    public string MapDigitalInput(string key)
    {
        if ((_status?.IsSchrankActive ?? false) && key != null && key.StartsWith(Messages.FJ()) && int.TryParse(key.AsSpan(3), out int index) && index >= 0 && index < 16)
            return Messages.Fj() + index;
        return key;
    }

    /// <summary>
    /// The key must be exactly "prefix index" with one space and a non-negative index, and the
    /// prefix must map to one of three functions. The script is written as ASCII to the secondary
    /// port within 3 s, and the connection stays open 150 ms before closing. The streamed signal is
    /// then polled every 100 ms, up to 15 times (about 1.5 s), until it matches. It returns null on
    /// a match, and otherwise a text for a missing or a mismatched signal.
    /// </summary>
    public async Task<string> SendSecondaryCommandAsync(string key, bool value)
    {
        key = MapDigitalInput(key);
        string[] parts = (key ?? Messages.aF()).Split(' ');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int index) || index < 0)
            return Localizer.Pick(Messages.ZB(), Messages.Zb()) + key;
        string function = parts[0] == Messages.OO() ? Messages.ZC()
            : parts[0] == Messages.OQ() ? Messages.Zc()
            : parts[0] == Messages.OS() ? Messages.ZD()
            : null;
        if (function == null)
            return Localizer.Pick(key + Messages.Zd(), key + Messages.ZE());
        // Recorded before the send, so SetInputValue's 1 s suppression applies even when the send
        // fails.
        lock (_lock)
            _inputSent[key] = (value, DateTime.UtcNow.Ticks);
        string script = $"{Messages.Ze()}{function}{Messages.ZF()}{index}{Messages.cG()}{(value ? Messages.Gw() : Messages.Zf())}{Messages.ZG()}";
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(3000);
            await client.ConnectAsync(Host, SecondaryPort, cts.Token);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(script), cts.Token);
            await client.GetStream().FlushAsync(cts.Token);
            await Task.Delay(150);
        }
        catch (Exception ex)
        {
            string line1 = $"{Messages.Zg()}{Host}{Messages.JB()}{SecondaryPort}{Messages.MI()}{DescribeError(ex)}{Messages.ZH()}{SecondaryPort}{Messages.Zh()}";
            string line2 = $"{Messages.Zg()}{Host}{Messages.JB()}{SecondaryPort}{Messages.Mj()}{DescribeError(ex)}{Messages.ZI()}{SecondaryPort}{Messages.Zi()}";
            return Localizer.Pick(line1, line2);
        }
        for (int attempt = 0; attempt < 15; attempt++)
        {
            await Task.Delay(100);
            double? current = GetSignal(key);
            if (current.HasValue && (current.Value != 0) == value)
                return null;
        }
        if (!GetSignal(key).HasValue)
            return Localizer.Pick(key + Messages.ZJ(), key + Messages.Zj());
        return Localizer.Pick(
            key + Messages.ZK() + (value ? Messages.By() : Messages.GW()) + Messages.Zk(),
            key + Messages.ZL() + (value ? Messages.By() : Messages.GW()) + Messages.Zl());
    }

    /// <summary>
    /// Does nothing when the streamed value already matches, or when the same value was requested
    /// less than 1 s ago (10,000,000 ticks of 100 ns). The send runs in the background, and its
    /// error reaches the client as a notice at most once per key every 30 s (300,000,000 ticks).
    /// </summary>
    public void SetInputValue(string key, bool value)
    {
        key = MapDigitalInput(key);
        double? current = GetSignal(key);
        if (current.HasValue && (current.Value != 0) == value)
            return;
        lock (_lock)
        {
            if (_inputSent.TryGetValue(key, out var sent) && sent.Value == value && DateTime.UtcNow.Ticks - sent.Ticks < 10000000L)
                return;
        }
        _ = Task.Run(async () =>
        {
            string error = await SendSecondaryCommandAsync(key, value);
            if (error == null)
                return;
            lock (_lock)
            {
                if (_inputWarned.TryGetValue(key, out long warned) && DateTime.UtcNow.Ticks - warned < 300000000L)
                    return;
                _inputWarned[key] = DateTime.UtcNow.Ticks;
            }
            _send(new JsonObject { [Messages.bS()] = Messages.Gy(), [Messages.Fe()] = Id, [Messages.GZ()] = Messages.Gz(), [Messages.cT()] = error });
        });
    }

    /// <summary>
    /// The register writer is created and started lazily on the first call, under the lock so that
    /// concurrent first calls create only one. SetRequested is called outside the lock.
    /// </summary>
    public void WriteRegister(int index, bool value)
    {
        lock (_lock)
        {
            if (_writer == null)
            {
                _writer = new ConnectionMonitor(Host, RtdePort, Registers, ReportInputs);
                _writer.Start();
            }
        }
        _writer.SetRequested(index, value);
    }

    /// <summary>
    /// Null stops the monitor, an existing monitor takes the new config, and otherwise a new one is
    /// started. The old monitor is disposed on the thread pool after the lock is released, so the
    /// caller is not blocked by its shutdown.
    /// </summary>
    public void SetForceConfig(RobotContactMonitor.MonitorConfig config)
    {
        RobotContactMonitor old = null;
        lock (_lock)
        {
            if (config == null)
            {
                old = _force;
                _force = null;
            }
            else if (_force != null)
            {
                _force.UpdateConfig(config);
            }
            else
            {
                _force = new RobotContactMonitor(Id, Host, RtdePort, SecondaryPort, config, _send);
                _force.Start();
            }
        }
        if (old != null)
            _ = Task.Run(() => old.Dispose());
    }

    /// <summary>
    /// Same lifecycle as SetForceConfig, for the conveyor controller.
    /// </summary>
    public void SetConveyorConfig(ConveyorController.ConveyorConfig config)
    {
        ConveyorController old = null;
        lock (_lock)
        {
            if (config == null)
            {
                old = _conveyor;
                _conveyor = null;
            }
            else if (_conveyor != null)
            {
                _conveyor.UpdateConfig(config);
            }
            else
            {
                _conveyor = new ConveyorController(Id, Host, RtdePort, config, _send);
                _conveyor.Start();
            }
        }
        if (old != null)
            _ = Task.Run(() => old.Dispose());
    }

    /// <summary>
    /// An inactive request removes the guide, and its disposal happens off the lock. A finished
    /// guide is dropped so a new one can start. A new guide needs the session Online and a model
    /// from the info ending in Messages.Nd(), and otherwise a notice is sent instead. An existing
    /// guide only receives the new target.
    /// </summary>
    public void SetGuideTarget(bool active, double[] target, bool hold, double? speed)
    {
        ServoSession old = null;
        lock (_lock)
        {
            if (!active)
            {
                old = _guide;
                _guide = null;
            }
            else
            {
                if (_guide != null && _guide.Finished)
                    _guide = null;
                if (_guide == null)
                {
                    string model = (string)_info[Messages.NC()] ?? Messages.aF();
                    if (!Online)
                    {
                        SendNotice(Messages.jT(), Localizer.Pick(Messages.Nc(), Messages.ND()));
                        return;
                    }
                    if (!model.EndsWith(Messages.Nd()))
                    {
                        SendNotice(Messages.jT(), model.Length == 0
                            ? Localizer.Pick(Messages.NG(), Messages.Ng())
                            : Localizer.Pick(Messages.NE() + model + Messages.Ne(), Messages.NF() + model + Messages.Nf()));
                        return;
                    }
                    _guide = new ServoSession(Id, Host, RtdePort, SecondaryPort, _send);
                    _guide.UpdateTarget(target, hold, speed);
                    _guide.Start();
                    return;
                }
                _guide.UpdateTarget(target, hold, speed);
            }
        }
        if (old != null)
            _ = Task.Run(() => old.Dispose());
    }

    void SendNotice(string state, string text)
    {
        _send(new JsonObject { [Messages.bS()] = Messages.Fp(), [Messages.Fe()] = Id, [Messages.cS()] = state, [Messages.cT()] = text });
    }

    /// <summary>
    /// Returns null for a key that has never arrived from the stream or from ApplySignals.
    /// </summary>
    public double? GetSignal(string key)
    {
        lock (_lock)
            return _signals.TryGetValue(key, out double value) ? value : null;
    }

    /// <summary>
    /// Unlike the stream diff, this applies no change filter: every given key is stored and
    /// reported, flagged as not a first set.
    /// </summary>
    void ApplySignals(Dictionary<string, double> values)
    {
        var changed = new List<string>();
        var changedJson = new JsonObject();
        lock (_lock)
        {
            foreach (var (key, value) in values)
            {
                _signals[key] = value;
                changed.Add(key);
                changedJson[key] = value;
            }
        }
        _send(new JsonObject { [Messages.bS()] = Messages.Fk(), [Messages.Fe()] = Id, [Messages.Fm()] = false, [Messages.FM()] = changedJson });
        _signalsChanged(this, changed);
    }

    /// <summary>
    /// Returns deep copies of the cached messages in a fixed order: connection, state, info,
    /// safety, labels, pose, inputs, tempo, then the helpers' last messages, skipping nulls. A full
    /// signal message flagged as a first set comes last, so a new listener can rebuild the whole
    /// state.
    /// </summary>
    public IEnumerable<JsonObject> GetSnapshots()
    {
        var snapshots = new List<JsonObject>();
        lock (_lock)
        {
            foreach (JsonObject message in new JsonObject[] { _lastConn, _lastState, _lastInfo, _lastSafety, _lastLabels, _lastPose, _lastInputs, _lastTempo, _force?.Last, _conveyor?.Last, _guide?.Last })
            {
                if (message != null)
                    snapshots.Add(message.DeepClone().AsObject());
            }
            var signals = new JsonObject();
            foreach (var (key, value) in _signals)
                signals[key] = value;
            snapshots.Add(new JsonObject { [Messages.bS()] = Messages.Fk(), [Messages.Fe()] = Id, [Messages.Fm()] = true, [Messages.FM()] = signals });
        }
        return snapshots;
    }

    /// <summary>
    /// Returns false when the current license allows Messages.mC(). With no license manager, or
    /// when the feature is not allowed, it reports the rejection state and message and returns
    /// true.
    /// </summary>
    bool RejectUnlicensed()
    {
        if (LicenseManager.Current?.IsFeatureAllowed(Messages.mC()) ?? false)
            return false;
        SetConnection(Messages.cm(), Localizer.Pick(Messages.NH(), Messages.Nh()));
        _send(new JsonObject { [Messages.bS()] = Messages.FF(), [Messages.NI()] = Messages.mC(), [Messages.Fe()] = Id });
        return true;
    }

    /// <summary>
    /// The message carries host and both ports. It is cached for snapshots and sent as a clone.
    /// </summary>
    void SetConnection(string state, string text)
    {
        var message = new JsonObject
        {
            [Messages.bS()] = Messages.Ni(),
            [Messages.Fe()] = Id,
            [Messages.Ni()] = state,
            [Messages.cT()] = text,
            [Messages.NJ()] = Host,
            [Messages.Nj()] = ApiPort,
            [Messages.NK()] = RtdePort
        };
        lock (_lock)
            _lastConn = message;
        _send(message.DeepClone().AsObject());
    }

    /// <summary>
    /// Rounds each value to 7 places. A null array gives null, which becomes a JSON null in the
    /// message.
    /// </summary>
    static JsonArray ToJsonArray(double[] values)
    {
        if (values != null)
            return new JsonArray(values.Select(x => (JsonNode)Math.Round(x, 7)).ToArray());
        return null;
    }

    /// <summary>
    /// A missing key gives Messages.aF(), so the state key still has a fixed number of parts.
    /// </summary>
    static string ReadString(Dictionary<string, object> values, string key)
    {
        if (!values.TryGetValue(key, out object value))
            return Messages.aF();
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing key gives null. A value that cannot convert to an int throws into the streaming
    /// loop's catch.
    /// </summary>
    static int? ReadInt(Dictionary<string, object> values, string key)
    {
        if (!values.TryGetValue(key, out object value))
            return null;
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null current array never counts as changed. A null previous array or a length change
    /// always does. Otherwise any element differing by more than the tolerance counts as changed.
    /// </summary>
    static bool HasChanged(double[] current, double[] previous, double tolerance)
    {
        if (current == null)
            return false;
        if (previous == null || current.Length != previous.Length)
            return true;
        for (int i = 0; i < current.Length; i++)
        {
            if (Math.Abs(current[i] - previous[i]) > tolerance)
                return true;
        }
        return false;
    }

    /// <summary>
    /// _disposed is set first so a late Connect does nothing. The force monitor and guide are
    /// disposed before the stop token is cancelled, the rest after. Each disposal is guarded so one
    /// failure does not skip the others. The streaming thread gets up to 1.5 s to exit before the
    /// clients close, and a final disconnected state is published.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
            _disposed = true;
        try { _force?.Dispose(); } catch { }
        try { _guide?.Dispose(); } catch { }
        _stop.Cancel();
        try { _writer?.Dispose(); } catch { }
        try { _conveyor?.Dispose(); } catch { }
        try { _tool?.Dispose(); } catch { }
        try { _rtdeThread?.Join(1500); } catch { }
        _api.Dispose();
        try { _dash.Dispose(); } catch { }
        SetConnection(Messages.cm(), Localizer.Pick(Messages.Nk(), Messages.NL()));
    }

    /// <summary>
    /// Callback for the SignalWatcher. True is stored as 1 and false as 0, and the change is always
    /// reported.
    /// </summary>
    void SetSignal(string key, bool value)
    {
        ApplySignals(new Dictionary<string, double> { [key] = value ? 1 : 0 });
    }

    /// <summary>
    /// Euclidean length of elements 0 to 2. Example: (0.3, 0.4, 0) gives 0.5, which CollectMotion
    /// reports as 500. Null or fewer than 3 elements gives 0.
    /// </summary>
    internal static double LinearMagnitude(double[] vector)
    {
        if (vector != null && vector.Length >= 3)
            return Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
        return 0;
    }

    /// <summary>
    /// Euclidean length of elements 3 to 5. Null or fewer than 6 elements gives 0.
    /// </summary>
    internal static double RotationMagnitude(double[] vector)
    {
        if (vector != null && vector.Length >= 6)
            return Math.Sqrt(vector[3] * vector[3] + vector[4] * vector[4] + vector[5] * vector[5]);
        return 0;
    }

    /// <summary>
    /// Callback from the register writer. The message is cached for snapshots and sent as a clone.
    /// </summary>
    void ReportInputs(string state, string text)
    {
        var message = new JsonObject { [Messages.bS()] = Messages.FO(), [Messages.Fe()] = Id, [Messages.cS()] = state, [Messages.cT()] = text };
        lock (_lock)
            _lastInputs = message;
        _send(message.DeepClone().AsObject());
    }
}
