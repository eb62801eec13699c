using System;
using System.Linq;
using System.Threading;

namespace App;

/// <summary>
/// Writes the controller's input bit registers over RTDE. The registers are numbered as the signals name
/// them: 64 up to 64 + count - 1. The requested states go out whenever one changes, and again after a
/// reconnect; the state of the connection is reported as (state, text).
/// </summary>
internal sealed class ConnectionMonitor : IDisposable
{
    public const int FirstRegister = 64;
    const double Hz = 125;
    readonly string _host;
    readonly int _rtdePort;
    readonly bool[] _requested;
    readonly Action<string, string> _report;
    readonly object _lock = new();
    volatile bool _end;
    bool _dirty = true;
    Thread _thread;

    public ConnectionMonitor(string host, int rtdePort, int registers, Action<string, string> report)
    {
        _host = host;
        _rtdePort = rtdePort;
        _requested = new bool[registers];
        _report = report;
    }

    public void Start()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = Resources.Messages.mv() + _host };
        _thread.Start();
    }

    /// <summary>Sets the requested state of register <paramref name="index"/> (64 and up); other numbers are ignored.</summary>
    public void SetRequested(int index, bool value)
    {
        int slot = index - FirstRegister;
        if (slot < 0 || slot >= _requested.Length)
            return;
        lock (_lock)
        {
            _dirty |= _requested[slot] != value;
            _requested[slot] = value;
        }
    }

    void Run()
    {
        string[] names = Enumerable.Range(FirstRegister, _requested.Length).Select(i => Resources.Messages.mo() + i).ToArray();
        while (!_end)
        {
            try
            {
                using var rc = new ControllerConnection();
                rc.Connect(_host, _rtdePort, 3000);
                var (setupId, types) = rc.RequestChannelTypes(names);
                // Every register must come back as a BOOL input, otherwise another client holds them.
                if (setupId == 0 || types.Length != names.Length || types.Any(t => t != "BOOL"))
                {
                    _report(Resources.Messages.aw(), $"RTDE {_host}:{_rtdePort}: input registers unavailable ({string.Join(",", types.Distinct())})");
                    Pause(5000);
                    continue;
                }
                rc.SubscribeChannels(Hz, new[] { Resources.Messages.iZ() });
                rc.StartStreaming();
                lock (_lock) _dirty = true;
                _report(Resources.Messages.BT(), $"RTDE {_host}:{_rtdePort}: input registers {FirstRegister}-{FirstRegister + _requested.Length - 1} ready");
                while (!_end)
                {
                    rc.ReadValues();
                    object[] values = null;
                    lock (_lock)
                    {
                        if (_dirty)
                        {
                            values = _requested.Cast<object>().ToArray();
                            _dirty = false;
                        }
                    }
                    if (values != null)
                        rc.SendValues(setupId, types, values);
                }
            }
            catch (Exception ex) when (!_end)
            {
                _report(Resources.Messages.eR(), $"RTDE {_host}:{_rtdePort}: {ex.Message}");
                Pause(3000);
            }
            catch { break; }
        }
        _report(Resources.Messages.cm(), $"RTDE {_host}:{_rtdePort}: input registers closed");
    }

    void Pause(int ms) { for (int i = 0; i < ms / 50 && !_end; i++) Thread.Sleep(50); }

    public void Dispose()
    {
        _end = true;
        _thread?.Join(1500);
    }
}
