// Stand-in for a robot controller: the controller's state (clock, joints, registers, digital outputs, programs)
// and the scripts it runs. The channel and key names are the program's own string-table members.
using System.Globalization;
using System.Text.Json.Nodes;
using M = Resources.Messages;

namespace RobotController;

sealed class Controller
{
    public const string NotFound = "NOT_FOUND";
    public readonly object Lock = new();
    public readonly string Version;
    public readonly Dictionary<string, JsonObject> Programs = new();
    public string Loaded;
    /// <summary>Controller clock in seconds; it runs at the simulator step times the wall clock.</summary>
    public double Time, Step = 1;
    public readonly double[] Q = { 0, -1.57, 1.57, -1.57, -1.57, 0 }, Qd = new double[6], Tcp = new double[6], TcpSpeed = new double[6];
    public int RuntimeState = 1;            // 1 stopped, 2 playing (while a script runs)
    public ulong OutputBits;                // standard 0-7, configurable 8-15, tool 16-17
    readonly Dictionary<string, object> _registers = new();
    readonly string? _stepFile;
    Servo? _servo;

    /// <summary>Output channels the controller serves, by name, with their protocol type.</summary>
    public static readonly Dictionary<string, string> Outputs = new();
    /// <summary>Input channels (registers) clients may write, with their protocol type.</summary>
    public static readonly Dictionary<string, string> Inputs = new();

    static Controller()
    {
        Outputs[M.iZ()] = "DOUBLE";
        foreach (var n in new[] { M.jQ(), M.Jr(), M.JS(), M.mN(), M.mn(), M.mO() }) Outputs[n] = "VECTOR6D";
        foreach (var n in new[] { M.jq(), M.mG(), M.mg() }) Outputs[n] = "INT32";
        foreach (var n in new[] { M.Jt(), M.jR() }) Outputs[n] = "UINT32";
        foreach (var n in new[] { M.mH(), M.mK(), M.mk(), M.mL(), M.ml(), M.mM(), M.mm() }) Outputs[n] = "DOUBLE";
        foreach (var n in new[] { M.mI(), M.mi() }) Outputs[n] = "UINT64";
        for (int i = 64; i < 96; i++) { Inputs[M.mo() + i] = "BOOL"; Outputs[M.mP() + i] = "BOOL"; }
        for (int i = 0; i < 48; i++) { Outputs[M.jr() + i] = "INT32"; Outputs[M.mp() + i] = "DOUBLE"; }
        for (int i = 24; i < 48; i++) { Inputs[M.jo() + i] = "INT32"; Inputs[M.mQ() + i] = "DOUBLE"; }
        // Input registers read back as outputs of the same names.
        foreach (var (name, type) in Inputs) Outputs[name] = type;
    }

    public Controller(string version, string? stepFile)
    {
        Version = version;
        _stepFile = stepFile;
        foreach (var name in new[] { "demo", "pick" }) Programs[name] = ProgramFiles.Create(name);
        Loaded = "demo";
        UpdateTcp();
    }

    public object Read(string name)
    {
        lock (Lock)
        {
            if (name == M.iZ()) return Time;
            if (name == M.jQ()) return Q.ToArray();
            if (name == M.Jr()) return Tcp.ToArray();
            if (name == M.mN()) return Qd.ToArray();
            if (name == M.mn() || name == M.mO()) return TcpSpeed.ToArray();
            if (name == M.JS()) return new double[6];
            if (name == M.jq()) return 7;                       // robot mode: running
            if (name == M.mG() || name == M.mg()) return 1;     // safety mode and status: normal
            if (name == M.Jt()) return (uint)RuntimeState;
            if (name == M.jR()) return RuntimeState == 2 ? 3u : 1u;   // power on, program running
            if (name == M.mH()) return 1.0;                     // speed scaling
            if (name == M.mi()) return OutputBits;
            if (name == M.mI()) return 0UL;
            if (_registers.TryGetValue(name, out var value)) return value;
            return Outputs[name] switch { "BOOL" => false, "INT32" => 0, "DOUBLE" => 0.0, _ => throw new KeyNotFoundException(name) };
        }
    }

    public void Write(string name, object value)
    {
        lock (Lock) _registers[name] = value;
    }

    public JsonObject ToolSignals()
    {
        lock (Lock)
            return new JsonObject { [ToolSignal(0)] = (OutputBits >> 16 & 1) == 1, [ToolSignal(1)] = (OutputBits >> 17 & 1) == 1 };
    }

    /// <summary>The flange's name for a tool output (bits 16 and 17 of the output bits).</summary>
    public static string ToolSignal(int index) => "flange-out-" + index;

    /// <summary>Advances the clock, the joints and a running script by <paramref name="wall"/> seconds of wall time.</summary>
    public void Tick(double wall)
    {
        ReadStep();
        lock (Lock)
        {
            double dt = wall * Step;
            Time += dt;
            var before = Q.ToArray();
            _servo?.Tick(this, dt);
            for (int i = 0; i < 6; i++) Qd[i] = dt > 0 ? (Q[i] - before[i]) / dt : 0;
            var tcp = Tcp.ToArray();
            UpdateTcp();
            for (int i = 0; i < 6; i++) TcpSpeed[i] = dt > 0 ? (Tcp[i] - tcp[i]) / dt : 0;
        }
    }

    DateTime _stepRead;
    void ReadStep()
    {
        if (_stepFile == null || DateTime.UtcNow - _stepRead < TimeSpan.FromMilliseconds(200)) return;
        _stepRead = DateTime.UtcNow;
        try
        {
            if (File.Exists(_stepFile) && double.TryParse(File.ReadAllText(_stepFile).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double step) && step > 0)
                lock (Lock) Step = step;
        }
        catch (IOException) { }
    }

    // A plain arm: the tool point of a two-link arm turned by the base joint, its rotation the last three joints.
    void UpdateTcp()
    {
        double reach = 0.425 * Math.Cos(Q[1]) + 0.392 * Math.Cos(Q[1] + Q[2]);
        Tcp[0] = reach * Math.Cos(Q[0]);
        Tcp[1] = reach * Math.Sin(Q[0]);
        Tcp[2] = 0.163 - 0.425 * Math.Sin(Q[1]) - 0.392 * Math.Sin(Q[1] + Q[2]);
        Tcp[3] = Q[3]; Tcp[4] = Q[4]; Tcp[5] = Q[5];
    }

    /// <summary>
    /// Runs a script sent to the secondary port. Two forms are known, both as the program writes them: the guided
    /// motion program (it reads its joint targets from input float registers) and a one-line digital output write.
    /// </summary>
    public void RunScript(string script)
    {
        var servo = Servo.Parse(script);
        if (servo != null)
        {
            lock (Lock)
            {
                _servo = servo;
                RuntimeState = 2;
                _registers[M.jr() + servo.StateRegister] = 1;
            }
            return;
        }
        string? function = Between(script, M.Ze(), M.ZF());
        if (function == null || !int.TryParse(Between(script, M.ZF(), M.cG()), out int index) || index < 0 || index > 7) return;
        int offset = function == M.ZC() ? 0 : function == M.Zc() ? 8 : function == M.ZD() ? 16 : -1;
        if (offset < 0 || offset == 16 && index > 1) return;
        bool on = Between(script, M.cG(), M.ZG()) == M.Gw();
        lock (Lock) OutputBits = on ? OutputBits | 1UL << (offset + index) : OutputBits & ~(1UL << (offset + index));
    }

    /// <summary>The text between the first <paramref name="start"/> and the next <paramref name="end"/>, or null.</summary>
    public static string? Between(string text, string start, string end)
    {
        int a = text.IndexOf(start, StringComparison.Ordinal);
        if (a < 0) return null;
        a += start.Length;
        int b = text.IndexOf(end, a, StringComparison.Ordinal);
        return b < 0 ? null : text[a..b];
    }

    /// <summary>
    /// The guided motion program: while its command register holds 1 and its sequence register keeps changing, the
    /// joints follow the target registers; a command of 0 ends it, a sequence that stays the same for the stale count
    /// of cycles ends it with state 3. Its state register holds 1 while it runs.
    /// </summary>
    sealed class Servo
    {
        public int CommandRegister, SequenceRegister, StateRegister, StaleCycles;
        public int[] Targets = [];
        int _lastSequence = int.MinValue, _stale;
        double _cycle;
        const double MaxSpeed = Math.PI;    // rad/s

        public static Servo? Parse(string script)
        {
            if (!script.StartsWith(M.KM(), StringComparison.Ordinal)) return null;
            var targets = new List<int>();
            int at = 0;
            while ((at = script.IndexOf(M.xZ(), at, StringComparison.Ordinal)) >= 0)
            {
                at += M.xZ().Length;
                int end = script.IndexOf(M.cg(), at, StringComparison.Ordinal);
                if (end > at && int.TryParse(script[at..end], out int register)) targets.Add(register);
            }
            if (targets.Count != 6
                || !int.TryParse(Between(script, M.KN(), M.Kn()), out int command)
                || !int.TryParse(Between(script, M.KO(), M.Ko()), out int sequence)
                || !int.TryParse(Between(script, M.Kr(), M.KS()), out int stale)
                || !int.TryParse(Between(script, M.KT(), M.Kt()), out int state))
                return null;
            return new Servo { CommandRegister = command, SequenceRegister = sequence, StateRegister = state, StaleCycles = stale, Targets = targets.ToArray() };
        }

        public void Tick(Controller c, double dt)
        {
            // The script counts cycles of 8 ms of controller time.
            _cycle += dt;
            if (_cycle < 0.008) return;
            _cycle = 0;
            int command = Convert.ToInt32(c.Read(M.jo() + CommandRegister)), sequence = Convert.ToInt32(c.Read(M.jo() + SequenceRegister));
            if (sequence != _lastSequence) { _lastSequence = sequence; _stale = 0; }
            else if (++_stale > StaleCycles) { Stop(c, 3); return; }
            if (command == 0) { Stop(c, 0); return; }
            for (int i = 0; i < 6; i++)
            {
                double target = (double)c.Read(M.mQ() + Targets[i]);
                c.Q[i] += Math.Clamp(target - c.Q[i], -MaxSpeed * 0.008, MaxSpeed * 0.008);
            }
        }

        void Stop(Controller c, int state)
        {
            c._registers[M.jr() + StateRegister] = state;
            c.RuntimeState = 1;
            c._servo = null;
        }
    }
}
