/*
 * Bridges robot signals and OPC UA nodes. After each connect, LoopAsync reads the watched nodes
 * about every 100 ms, sends changed values through _send, applies input mappings to robots and,
 * every fifth pass, writes output mappings; WriteChangedSignals also pushes outputs when a robot
 * reports changes. _lock guards the maps, the watch set and the _values and _written caches shared
 * across these threads. A poll failure reports an error, waits 3 s and starts a new connect with
 * the saved settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App;
using Opc.Ua;
using Opc.Ua.Client;

// OPC UA client: ulanish, robot signallarini NodeId bo'yicha o'qish/yozish va
// qiymatlar o'zgarganda {"type":"opcua_values"} kadr yuborish.
namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    /// <summary>
    /// Reused by the poll loop's reconnect, with the password cleared.
    /// </summary>
    private ConnectionSettings? _settings;
    /// <summary>
    /// Key is endpoint, a tab, then user name. It identifies whose password is cached in _password.
    /// </summary>
    private string? _passwordKey;
    /// <summary>
    /// Set only after a session was created with this password.
    /// </summary>
    private string? _password;
    private readonly Action<JsonObject> _send;
    private readonly Func<string, RobotSession?> _sessionOf;
    private ApplicationConfiguration? _config;
    private ISession? _session;
    private CancellationTokenSource? _loop;

    /// <summary>
    /// Receives the prompt text, and returning true accepts the certificate; when this is null,
    /// every prompt is refused.
    /// </summary>
    public Func<string, bool>? ConfirmCertificate { get; set; }

    private readonly HashSet<string> _accepted = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    /// <summary>
    /// A semaphore rather than _lock, because it is held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private string _state = ResourceStrings.StateIdle();
    private string _msg = "";
    private string _endpoint = "";
    private List<SignalMapping> _maps = new();
    /// <summary>
    /// Node ids read on each pass: the mapped nodes plus the extra ids.
    /// </summary>
    private HashSet<string> _watch = new();
    /// <summary>
    /// Holds the last value read per node id text, or null after a bad status; _written holds the
    /// last text written successfully.
    /// </summary>
    private readonly Dictionary<string, object?> _values = new();
    private readonly Dictionary<string, string> _written = new();

    public OpcUaClient(Action<JsonObject> send, Func<string, RobotSession?> sessionOf)
    {
        _send = send;
        _sessionOf = sessionOf;
    }

    public bool Online => _session?.Connected ?? false;

    private static readonly ITelemetryContext Telemetry = DefaultTelemetry.Create(b => { });
    /// <summary>
    /// SelectEndpoint ignores endpoints with any other policy.
    /// </summary>
    private static readonly HashSet<string> SupportedPolicies = new()
    {
        SecurityPolicies.None, SecurityPolicies.Basic128Rsa15,
        SecurityPolicies.Basic256, SecurityPolicies.Basic256Sha256,
    };

    /// <summary>
    /// Rebuilds the watch set without blanks or duplicates; clearing _written makes the next output
    /// pass rewrite every output.
    /// </summary>
    public void SetSignalMaps(List<SignalMapping> maps, IEnumerable<string> extra)
    {
        lock (_lock)
        {
            _maps = maps;
            _watch = new HashSet<string>(extra.Concat(maps.Select(m => m.NodeId))
                .Where(n => !string.IsNullOrWhiteSpace(n)));
            _written.Clear();
        }
    }

    /// <summary>
    /// A null changed list means all of that robot's output mappings, and the write runs off the
    /// caller's thread.
    /// </summary>
    public void WriteChangedSignals(string robotId, List<string>? changed)
    {
        if (!Online) return;
        List<SignalMapping> maps;
        lock (_lock)
        {
            maps = _maps.Where(m => m.Dir == ResourceStrings.DirectionOutput() && m.RobotId == robotId
                                    && (changed == null || changed.Contains(m.Signal))).ToList();
        }
        if (maps.Count > 0) _ = Task.Run(() => WriteMapsAsync(maps));
    }

    /// <summary>
    /// changed limits the pass to those node ids, and null means every input. A signal with the
    /// indexed prefix writes the register numbered by the text after its first four characters, but
    /// only when the robot's level differs. A signal with any of the three other prefixes is set as
    /// an input each time, and any other signal is ignored.
    /// </summary>
    private void ApplyInputs(List<string>? changed)
    {
        List<SignalMapping> inputs;
        lock (_lock)
        {
            inputs = _maps.Where(m => m.Dir == ResourceStrings.DirectionInput()
                                      && (changed == null || changed.Contains(m.NodeId))).ToList();
        }
        foreach (var map in inputs)
        {
            object? raw;
            lock (_lock) _values.TryGetValue(map.NodeId, out raw);
            var state = ToBool(raw);
            if (!state.HasValue) continue;
            bool on = state.Value ^ map.Invert;
            var robot = _sessionOf(map.RobotId);
            if (robot?.Online != true) continue;
            if (map.Signal.StartsWith(ResourceStrings.IndexedSignalPrefix())
                && int.TryParse(map.Signal.AsSpan(4), out var index))
            {
                var current = robot.GetSignal(map.Signal);
                // Example: when on, a level of 0 or no level writes, while a level of 5 already
                // counts as on and skips.
                if (!current.HasValue || (current.Value != 0) != on) robot.WriteRegister(index, on);
            }
            else if (map.Signal.StartsWith(ResourceStrings.SignalPrefix1())
                     || map.Signal.StartsWith(ResourceStrings.SignalPrefix2())
                     || map.Signal.StartsWith(ResourceStrings.SignalPrefix3()))
            {
                robot.SetInputValue(map.Signal, on);
            }
        }
    }

    /// <summary>
    /// Ends when cancelled, when _session is null, or after scheduling a reconnect. tick paces the
    /// work: every 50th pass resends all values, every 10th applies all inputs and every 5th writes
    /// all outputs. That is about 5 s, 1 s and 0.5 s apart, plus read time.
    /// </summary>
    private async Task LoopAsync(CancellationToken ct)
    {
        int tick = 0;
        while (!ct.IsCancellationRequested)
        {
            var session = _session;
            if (session == null) return;
            try
            {
                // A disconnected session is handled like a read failure, so the reconnect path
                // runs.
                if (!session.Connected)
                    throw new ServiceResultException(StatusCodes.BadNotConnected,
                        Localizer.Pick(ResourceStrings.SessionLost(), ResourceStrings.SessionLostEn()));
                string[] watch;
                lock (_lock) watch = _watch.ToArray();
                if (watch.Length > 0)
                {
                    // Unparsable ids are dropped here, so resp.Results lines up with ids, not with
                    // watch.
                    var ids = new ReadValueIdCollection(watch
                        .Select(n => new ReadValueId { NodeId = ParseNodeId(n), AttributeId = Attributes.Value })
                        .Where(r => r.NodeId != null));
                    var resp = await session.ReadAsync(null, 0, TimestampsToReturn.Neither, ids, ct);
                    var values = new JsonObject();
                    var changed = new List<string>();
                    for (int i = 0; i < ids.Count; i++)
                    {
                        var id = ids[i].NodeId.ToString();
                        var dv = resp.Results[i];
                        // A bad status stores null, so a node going bad is reported as a change to
                        // null.
                        object? value = StatusCode.IsGood(dv.StatusCode) ? dv.Value : null;
                        lock (_lock)
                        {
                            _values.TryGetValue(id, out var prev);
                            if (Equals(prev, value) && tick % 50 != 0) continue;
                            _values[id] = value;
                        }
                        // Numbers are sent as double, for example Int16 7 becomes 7.0. Other values,
                        // such as dates, byte strings and arrays, are sent as JSON writes them.
                        values[id] = value == null
                            ? null
                            : JsonValue.Create<object>(value is bool || value is string || value is DateTime || value is not IConvertible
                                ? value
                                : Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        changed.Add(id);
                    }
                    if (values.Count > 0)
                        _send(new JsonObject { [Resources.Messages.bS()] = "opcua_values", [ResourceStrings.ValuesKey()] = values });
                    // Only changed nodes are applied normally, and all inputs every tenth pass, so
                    // inputs are reapplied about once a second.
                    ApplyInputs(tick % 10 == 0 ? null : changed);
                }
                if (tick % 5 == 0)
                {
                    List<SignalMapping> outputs;
                    lock (_lock) outputs = _maps.Where(m => m.Dir == ResourceStrings.DirectionOutput()).ToList();
                    if (outputs.Count > 0) await WriteMapsAsync(outputs);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                SetState("error_connect", Localizer.Pick(
                    ResourceStrings.PollFailed() + ErrText(ex) + ResourceStrings.PollFailedEnd(),
                    ResourceStrings.PollFailedEn() + ErrText(ex) + ResourceStrings.PollFailedEndEn()));
                // Cancellation here means DropSessionAsync or Dispose already ran, so no reconnect
                // starts.
                try { await Task.Delay(3000, ct); } catch { return; }
                // With no password, ConnectAsync uses the cached or stored one and leaves the
                // credential store alone.
                var again = _settings! with { Password = null };
                _ = Task.Run(() => ConnectAsync(again));
                return;
            }
            tick++;
            try { await Task.Delay(100, ct); } catch { return; }
        }
    }

    /// <summary>
    /// Malformed text gives null instead of an exception.
    /// </summary>
    private static NodeId? ParseNodeId(string text)
    {
        try { return NodeId.Parse(text); }
        catch { return null; }
    }

    /// <summary>
    /// Every state change is sent at once as a status message.
    /// </summary>
    private void SetState(string state, string msg)
    {
        _state = state;
        _msg = msg;
        _send(BuildStatus());
    }

    public JsonObject BuildStatus() => new()
    {
        [Resources.Messages.bS()] = ResourceStrings.StatusMessageType(),
        [ResourceStrings.StateKey()] = _state,
        [ResourceStrings.MessageKey()] = _msg,
        [ResourceStrings.EndpointKey()] = _endpoint,
    };

    private void Warn(string text)
    {
        _send(new JsonObject
        {
            [Resources.Messages.bS()] = ResourceStrings.WarningMessageType(),
            [ResourceStrings.SourceKey()] = ResourceStrings.SourceName(),
            [ResourceStrings.MessageKey()] = ResourceStrings.WarningPrefix() + text,
        });
    }

    // endpointdan o'qish/yozish
    private Task PollLoop() => LoopAsync(_loop!.Token);
}
