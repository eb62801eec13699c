/*
 * Runs one background thread that connects to the controller's RTDE port, sets up a single input
 * register for writing and one subscribed output value that it reads as controller time, then on
 * every received sample advances the belt position by speed times elapsed controller time and
 * writes it back. UpdateConfig may swap the config from another thread at any moment; Run rereads
 * it on each sample, and a register change drops the connection so that the outer loop sets up the
 * new one. Status goes through Report, which keeps the latest message in Last and passes a copy to
 * the send callback. Start has to run before Dispose can wait for the thread.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;

namespace App;

/// <summary>
/// Simulates a conveyor for the robot's program: the belt position (metres, advancing at the configured speed
/// in controller time) is written into one input double register over RTDE, every cycle.
/// </summary>
internal sealed class ConveyorController : IDisposable
{
    public sealed record ConveyorConfig(double Speed, int Register);

    const double Hz = 125;
    readonly string _id, _host;
    readonly int _rtdePort;
    readonly Action<JsonObject> _send;
    /// <summary>
    /// Written by UpdateConfig on another thread and read by Run; volatile so the loop sees a new
    /// config on its next read.
    /// </summary>
    volatile ConveyorConfig _cfg;
    volatile bool _end;
    Thread _thread;
    /// <summary>
    /// Report hands the callback a deep clone, so changes made by the receiver leave this message
    /// as it was.
    /// </summary>
    public JsonObject Last { get; private set; }

    public ConveyorController(string id, string host, int rtdePort, ConveyorConfig config, Action<JsonObject> send)
    { _id = id; _host = host; _rtdePort = rtdePort; _cfg = config; _send = send; }

    /// <summary>The config in a hub message: speed in m/s (default 0.1) and the register number 0-47 (default 24); null when the register is out of range.</summary>
    public static ConveyorConfig ParseConfig(JsonObject m)
    {
        double speed = (double?)m[Resources.Messages.Ke()] ?? 0.1;
        int register = (int?)m[Resources.Messages.nr()] ?? 24;
        // Missing keys take the defaults; a register of 48 or -1, or a NaN or infinite speed,
        // gives null, while a negative finite speed is kept.
        return register is >= 0 and < 48 && double.IsFinite(speed) ? new ConveyorConfig(speed, register) : null;
    }

    /// <summary>Takes a new config; a new register makes the controller set up its input again.</summary>
    public void UpdateConfig(ConveyorConfig config) => _cfg = config;

    /// <summary>Starts the simulation thread.</summary>
    public void Start()
    {
        // A background thread does not keep the process alive once the rest of it has ended.
        _thread = new Thread(Run) { IsBackground = true, Name = Resources.Messages.mv() + _host };
        _thread.Start();
    }

    void Report(string state, string detail, JsonObject extra = null)
    {
        var message = extra ?? new JsonObject();
        message[Resources.Messages.bS()] = Resources.Messages.FP(); message[Resources.Messages.Fe()] = _id; message[Resources.Messages.cS()] = state; message[Resources.Messages.cT()] = detail;
        Last = message;
        _send(message.DeepClone().AsObject());
    }

    void Run()
    {
        double position = 0;
        while (!_end)
        {
            try
            {
                var cfg = _cfg;
                using var rc = new ControllerConnection();
                rc.Connect(_host, _rtdePort, 3000);
                string name = Resources.Messages.mQ() + cfg.Register;
                var (setupId, types) = rc.RequestChannelTypes(new[] { name });
                // A zero setup id, or anything other than exactly one DOUBLE channel, is reported
                // and retried after 5 s without going through the catch.
                if (setupId == 0 || types.Length != 1 || types[0] != "DOUBLE")
                {
                    Report(Resources.Messages.iw(), $"RTDE {_host}:{_rtdePort}: {name} unavailable ({string.Join(",", types)})");
                    Pause(5000);
                    continue;
                }
                rc.SubscribeChannels(Hz, new[] { Resources.Messages.iZ() });
                rc.StartStreaming();
                double? lastTime = null;
                long lastReport = 0;
                // A register change ends this loop, the using then closes the connection, and the
                // outer loop connects for the new register; position carries over.
                while (!_end && _cfg.Register == cfg.Register)
                {
                    Dictionary<string, object> values = rc.ReadValues();
                    double time = (double)values[Resources.Messages.iZ()];
                    cfg = _cfg;
                    // The first sample after each connect only records the time. Each later step
                    // counts at most 0.05 s, and backward time counts as 0: at 0.1 m/s a 0.008 s
                    // step adds 0.0008 m, and a 2 s gap adds only 0.005 m.
                    if (lastTime.HasValue)
                        position += cfg.Speed * Math.Clamp(time - lastTime.Value, 0, 0.05);
                    lastTime = time;
                    rc.SendValues(setupId, types, new object[] { position });
                    // Reports go out at most about once per 100 ms, while the position is written
                    // on every sample.
                    if (Environment.TickCount64 - lastReport >= 100)
                    {
                        lastReport = Environment.TickCount64;
                        Report(Resources.Messages.BT(), $"{name} = {position:0.000} m",
                            new JsonObject { [Resources.Messages.jF()] = Math.Round(position, 4), [Resources.Messages.Ke()] = cfg.Speed, [Resources.Messages.nr()] = cfg.Register });
                    }
                }
            }
            catch (Exception ex) when (!_end)
            {
                // After Dispose has set _end, this filter fails and the bare catch leaves the loop
                // instead of retrying.
                Report(Resources.Messages.eR(), $"RTDE {_host}:{_rtdePort}: {ex.Message}");
                Pause(2000);
            }
            catch { break; }
        }
        Report(Resources.Messages.cm(), "Conveyor stopped");
    }

    /// <summary>
    /// Sleeps in 50 ms steps so that Dispose cuts a pause short: 5000 ms is up to 100 steps, and
    /// under 50 ms sleeps not at all.
    /// </summary>
    void Pause(int ms) { for (int i = 0; i < ms / 50 && !_end; i++) Thread.Sleep(50); }

    public void Dispose()
    {
        _end = true;
        // Waits at most 1.5 s; if Run is still busy after that, the background thread does not
        // hold the process open.
        _thread?.Join(1500);
    }
}
