/*
 * Accepts WebSocket clients, reads each complete text frame as a JSON command and dispatches it by
 * its type field to camera, OPC UA, robot-session, simulator, signal-link and program-upload
 * handlers. Most handlers do their device work on background tasks and answer by broadcasting a
 * reply that carries the request id. All outgoing traffic goes through Broadcast or SendAsync into
 * a per-client queue. A single pump per client drains that queue, coalescing keyed updates once
 * the backlog reaches CoalesceFrom and aborting clients that pass MaxQueue items or MaxQueueBytes.
 * Robot sessions are kept by id: replacing or removing one disposes it in the background, and a
 * new session with that id connects only after the cleanup finishes. A timer every 500 ms
 * reapplies all signal links and recomputes the shared clock factor, while licence checks gate
 * several commands.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Assistant;

namespace App;

/// <summary>WebSocket hub: bridges browser clients and the controller session.</summary>
internal sealed class SessionHub : IDisposable
{
    /// <summary>
    /// Backlog size from which a new keyed message replaces a still-queued one with the same key;
    /// with fewer than 8 live items queued, every message is sent in order.
    /// </summary>
    private const int CoalesceFrom = 8;
    /// <summary>
    /// Live-item limit per client; the enqueue that brings a queue to 2001 items drops the client.
    /// </summary>
    private const int MaxQueue = 2000;
    /// <summary>
    /// 67108864 is 64 × 1024 × 1024 (64 MiB), used both as the cap on one incoming reassembled
    /// message and on a client's queued outgoing bytes.
    /// </summary>
    private const long MaxQueueBytes = 67108864L;

    /// <summary>
    /// Each connection gets a fresh Guid key; Broadcast walks the values, so a client receives
    /// broadcasts only while it is in this map.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientSocket> _clients = new();
    /// <summary>
    /// Sessions keyed by the id field of the browser command that created them; connect,
    /// disconnect, keep-list and all per-session commands look them up by that id.
    /// </summary>
    private readonly ConcurrentDictionary<string, RobotSession> _sessions = new();
    /// <summary>
    /// Guards only the read and swap of _links; the list is replaced whole, never mutated, so
    /// RunLinks can iterate its own reference outside the lock.
    /// </summary>
    private readonly object _linkLock = new();
    private List<MessageLink> _links = new();
    /// <summary>
    /// Held only so Dispose can stop it.
    /// </summary>
    private readonly System.Threading.Timer _linkTimer;
    private readonly OpcUaClient _opc;
    /// <summary>
    /// Session ids for which the force-monitor or conveyor locked notice has already been
    /// broadcast; an id is removed whenever a request for it is not denied, so the next denial
    /// announces again.
    /// </summary>
    private readonly HashSet<string>
        _forceLockedSent = new(),
        _conveyorLockedSent = new();
    /// <summary>
    /// Single flag for the camera locked notice, shared by all clients, with the same reset rule as
    /// the per-session sets.
    /// </summary>
    private bool _cameraLockedSent;
    private readonly object _endLock = new();
    /// <summary>
    /// Unfinished disposal task per session id, written by RetireSession and read by StartSession
    /// and Dispose.
    /// </summary>
    private readonly Dictionary<string, Task> _ending = new();

    /// <summary>
    /// Each frame gets 10 seconds; a send that times out or throws makes the pump drop the client.
    /// </summary>
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Types whose newest message fully supersedes older ones: BuildItem gives them a type-plus-id
    /// key, so Enqueue may discard a queued predecessor without merging.
    /// </summary>
    private static readonly HashSet<string> StateTypes = new()
    {
        Resources.Messages.cZ(), Resources.Messages.en(),
        Resources.Messages.FN(), Resources.Messages.Fn(),
        Resources.Messages.FO(), Resources.Messages.Fo(),
        Resources.Messages.FP(), Resources.Messages.Fp(),
        Resources.Messages.Fd(),
        Resources.Messages.FQ(), Resources.Messages.Fq(),
    };

    public SessionHub()
    {
        // First tick after 1000 ms, then every 500 ms; a null source makes RunLinks re-apply every
        // link rather than only changed ones.
        _linkTimer = new System.Threading.Timer(_ => { RunLinks(null, null); UpdateTempo(); }, null, 1000, 500);
        // The OPC UA client sends its messages through Broadcast and resolves session ids through
        // FindSession.
        _opc = new OpcUaClient(Broadcast, FindSession);
        // Subscribed only when a licence manager exists at construction; each licence change
        // rebroadcasts the feature catalog to all clients.
        if (global::Buffers.LicenseManager.Current != null) global::Buffers.LicenseManager.Current.Changed += SendFeatureCatalog;
    }

    /// <summary>
    /// With no current licence manager, every feature counts as not allowed.
    /// </summary>
    private static bool IsAllowed(string feature) => global::Buffers.LicenseManager.Current?.IsFeatureAllowed(feature) ?? false;

    /// <summary>
    /// Its type is Fd(), which is in StateTypes, so a queued catalog is coalesced by the newer one.
    /// The section is deep-cloned because a System.Text.Json node can belong to only one parent. It
    /// falls back to an empty object when there is no licence manager or the report lacks that
    /// section.
    /// </summary>
    private static JsonObject FeatureCatalog() => new()
    {
        [Resources.Messages.bS()] = Resources.Messages.Fd(),
        [Resources.Messages.FE()] = global::Buffers.LicenseManager.Current?.GetStatusReport()[Resources.Messages.FE()]?.DeepClone() ?? new JsonObject(),
    };

    // Report a request for a feature the licence does not allow; true when it was denied.
    private bool Notify(string feature, string req, string ep = null)
    {
        // An allowed feature returns false at once and sends nothing, so the caller goes on.
        if (IsAllowed(feature)) return false;
        // Display names come from the feature list when the id is found there; otherwise the raw
        // id stands in for both language variants.
        var f = global::Buffers.LicenseManager.Features.FirstOrDefault(z => z.Id == feature);
        string name = f?.Name ?? feature;
        string en = f?.NameEn ?? feature;
        // The denial goes to every client, with ok false, the request id and the optional session
        // id, so the page that asked can match it.
        Broadcast(new JsonObject
        {
            [Resources.Messages.bS()] = Resources.Messages.aC(),
            [Resources.Messages.bU()] = req,
            [Resources.Messages.Fe()] = ep,
            [Resources.Messages.BT()] = false,
            [Resources.Messages.FF()] = feature,
            [Resources.Messages.cT()] = Localizer.Pick(Resources.Messages.Ff() + name + Resources.Messages.FG(), en + Resources.Messages.Fg()),
        });
        return true;
    }

    public int ClientCount => _clients.Count;
    /// <summary>
    /// May be null; every camera command uses ?. and is skipped in that case.
    /// </summary>
    public CameraServer Camera { get; set; }
    /// <summary>
    /// Receives the raw command object for the two AI message types.
    /// </summary>
    public Action<JsonObject> OnAiMessage { get; set; }
    /// <summary>
    /// Invoked on a background task before a move upload with a localized description of the write;
    /// false cancels the upload.
    /// </summary>
    public Func<string, bool> ConfirmWrite { get; set; }
    /// <summary>
    /// Write-only; passed straight to the OPC UA client.
    /// </summary>
    public Func<string, bool> ConfirmCertificate { set => _opc.ConfirmCertificate = value; }

    // ===== WebSocket hub: browser clients <-> controller session =========

    public async Task RunClientAsync(WebSocket socket, CancellationToken ct)  // accept one client loop
    {
        // The key is local to this loop, so the finally block removes exactly this connection.
        Guid key = Guid.NewGuid();
        ClientSocket client = new() { Socket = socket }; _clients[key] = client;
        // 64 KiB chunks; larger messages arrive over several ReceiveAsync calls and are joined in
        // pending.
        byte[] buffer = new byte[65536];
        using var pending = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close) break;
                pending.Write(buffer, 0, result.Count);
                // Checked after every chunk, so an oversized message is cut off before its last
                // frame; breaking leaves the loop and the finally closes the socket.
                if (pending.Length > MaxQueueBytes) break;   // runaway message; drop the client
                if (!result.EndOfMessage) continue;

                // GetBuffer avoids a copy; only the first Length bytes are valid, the rest is
                // spare capacity.
                string txt = Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length);
                // SetLength(0) keeps the grown capacity for the next message.
                pending.SetLength(0);
                // For example, after a 10 MB message the capacity exceeds 4 MiB and is cut back to
                // 64 KiB, while a 1 MB message keeps its larger buffer.
                if (pending.Capacity > 4 * 1024 * 1024) pending.Capacity = 65536;  // return to baseline after a huge message
                Exception error = null;
                // Both parse errors and handler exceptions land here; valid JSON that is not an
                // object becomes null and is ignored by the handler.
                try { await HandleMessageAsync(client, JsonNode.Parse(txt) as JsonObject); }
                catch (Exception z) { error = z; }
                // The error reply goes only to this client through SendAsync, not to everyone.
                if (error != null) await SendAsync(client, new JsonObject
                {
                    [Resources.Messages.bS()] = Resources.Messages.Gy(),
                    [Resources.Messages.GZ()] = Resources.Messages.aw(),
                    [Resources.Messages.cT()] = error.Message,
                });
            }
        }
        catch { }
        finally
        {
            // Removed first so Broadcast stops queueing for it; any items left in its queue are
            // discarded by the pump because the socket is no longer open.
            _clients.TryRemove(key, out _);
            try
            {
                // Only an open socket is closed; one already closed or aborted by DropClient is
                // left alone.
                if (socket.State == WebSocketState.Open)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, Resources.Messages.aF(), CancellationToken.None);
            }
            catch { }
        }
    }

    /// <summary>
    /// Dispatches on the type field through a chain of comparisons; unknown or missing types are
    /// ignored. Handlers that reach a device mostly start Task.Run and return at once, so a slow
    /// device does not stall this client's receive loop. Their results are broadcast with the
    /// request id req and session id id. Input checks happen synchronously before any background
    /// work.
    /// </summary>
    private async Task HandleMessageAsync(ClientSocket client, JsonObject m)       // handle one command from a browser
    {
        // Null when the frame parsed as JSON but was not an object.
        if (m == null) return;
        string t = (string)m[Resources.Messages.bS()], id = (string)m[Resources.Messages.Fe()];
        string req = m[Resources.Messages.bU()]?.ToString();
        if (t == null) return;

        if (t == Resources.Messages.VD())
        {
            // Initial sync for the requesting client only, each send awaited in order: catalog,
            // clock snapshot, every snapshot of every session, OPC UA status, then camera status
            // if a camera exists.
            await SendAsync(client, FeatureCatalog());
            await SendAsync(client, ClockScaler.Snapshot());
            foreach (RobotSession session in _sessions.Values)
                foreach (JsonObject snapshot in session.GetSnapshots())
                    await SendAsync(client, snapshot);
            await SendAsync(client, _opc.BuildStatus());
            if (Camera != null) await SendAsync(client, Camera.GetStatus());
        }
        else if (t == Resources.Messages.cr())
        {
            // A missing flag means off. An enable request without the licence forces the camera
            // off and announces the lock once; any other request clears the flag and applies the
            // requested state.
            bool camOn = (bool?)m[Resources.Messages.cn()] ?? false;
            if (camOn && !IsAllowed(Resources.Messages.cr()))
            {
                Camera?.SetEnabled(false);
                if (!_cameraLockedSent)
                {
                    _cameraLockedSent = true;
                    Broadcast(new JsonObject { [Resources.Messages.bS()] = Resources.Messages.FF(), [Resources.Messages.NI()] = Resources.Messages.cr() });
                }
            }
            else
            {
                _cameraLockedSent = false;
                Camera?.SetEnabled(camOn);
            }
        }
        else if (t == Resources.Messages.VF())
        {
            Camera?.ResolvePending(m);
        }
        else if (t == Resources.Messages.Vf())              // OPC UA: connect
        {
            // Notify has already broadcast the denial, so the handler just stops.
            if (Notify(Resources.Messages.rB(), req)) return;
            // The second setting falls back to EO() and the last flag to false when absent.
            var opts = new OpcUaClient.ConnectionSettings(
                (string)m[Resources.Messages.GY()],
                (string)m[Resources.Messages.VN()] ?? Resources.Messages.EO(),
                (string)m[Resources.Messages.Bm()],
                (string)m[Resources.Messages.Vn()],
                (bool?)m[Resources.Messages.VO()] ?? false);
            _ = Task.Run(async () =>
            {
                await _opc.ConnectAsync(opts);
                // Success is read from Online after ConnectAsync; on failure the reply text is the
                // message field of the current status object.
                Reply(req, _opc.Online,
                    _opc.Online
                    ? Localizer.Pick(Resources.Messages.mr(), Resources.Messages.mS())
                    : (string)_opc.BuildStatus()[Resources.Messages.cT()]);
            });
        }
        else if (t == Resources.Messages.Vg() || t == Resources.Messages.VJ())   // OPC UA: certificates
        {
            // Both types list trusted certificates; only VJ() with a non-empty thumbprint removes
            // one first. The reply also reports whether stored credentials exist for the endpoint
            // and user, always false for a blank user.
            string thumb = (string)m[Resources.Messages.Vo()];
            string ep = (string)m[Resources.Messages.GY()];
            string user = (string)m[Resources.Messages.Bm()];
            _ = Task.Run(async () =>
            {
                var msg = new JsonObject
                {
                    [Resources.Messages.bS()] = Resources.Messages.aC(),
                    [Resources.Messages.bU()] = req,
                    [Resources.Messages.BT()] = true,
                };
                try
                {
                    if (t == Resources.Messages.VJ() && !string.IsNullOrEmpty(thumb))
                        await _opc.RemoveTrustedCertificateAsync(thumb);
                    msg[Resources.Messages.wF()] = await _opc.ListTrustedCertificatesAsync();
                    msg[Resources.Messages.aBC()] = !string.IsNullOrWhiteSpace(user) && CredentialStore.Exists(ep, user);
                }
                catch (Exception z)
                {
                    // A failure in removal, listing or the credential check marks the reply failed
                    // with the exception text; fields already filled stay in place.
                    msg[Resources.Messages.BT()] = false;
                    msg[Resources.Messages.cT()] = z.Message;
                }
                Broadcast(msg);
            });
        }
        else if (t == Resources.Messages.VK())              // OPC UA: forget stored credentials
        {
            // Runs synchronously, and the reply always reports success.
            CredentialStore.Remove((string)m[Resources.Messages.GY()], (string)m[Resources.Messages.Bm()]);
            Reply(req, true, Localizer.Pick(Resources.Messages.VP(), Resources.Messages.Vp()));
        }
        else if (t == Resources.Messages.Vj())              // OPC UA: disconnect
        {
            _ = Task.Run(async () =>
            {
                await _opc.ResetConnectionAsync();
                Reply(req, true, Localizer.Pick(Resources.Messages.Nk(), Resources.Messages.NL()));
            });
        }
        else if (t == Resources.Messages.Vk())              // OPC UA: browse
        {
            if (Notify(Resources.Messages.rB(), req)) return;
            string start = (string)m[Resources.Messages.ev()];
            _ = Task.Run(async () =>
            {
                JsonObject tree;
                // An exception becomes an ok-false object, so the client always gets a reply
                // tagged with the request id.
                try { tree = await _opc.BrowseTreeAsync(start, 10, 20000); }
                catch (Exception z) { tree = new() { [Resources.Messages.BT()] = false, [Resources.Messages.cT()] = z.Message }; }
                tree[Resources.Messages.bS()] = Resources.Messages.aC();
                tree[Resources.Messages.bU()] = req;
                Broadcast(tree);
            });
        }
        else if (t == Resources.Messages.VL())              // OPC UA: signal maps and watched nodes
        {
            // Entries without a node, session id or signal are skipped; the id type is he() only
            // when the entry names exactly that value, otherwise VR().
            List<OpcUaClient.SignalMapping> maps = new();
            foreach (var item in m[Resources.Messages.VQ()]?.AsArray() ?? new JsonArray())
            {
                var node = (string)item?[Resources.Messages.Vq()];
                var idType = (string)item?[Resources.Messages.fx()] == Resources.Messages.he() ? Resources.Messages.he() : Resources.Messages.VR();
                var sessionId = (string)item?[Resources.Messages.Vr()];
                var signal = (string)item?[Resources.Messages.VS()];
                if (!string.IsNullOrEmpty(node) && !string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(signal))
                    maps.Add(new OpcUaClient.SignalMapping(node, idType, sessionId, signal, (bool?)item[Resources.Messages.Vs()] ?? false));
            }
            var vars = m[Resources.Messages.VT()]?.AsArray() ?? new JsonArray();
            // Lazy sequence, evaluated when SetSignalMaps reads it.
            IEnumerable<string> watched = vars.Select(x => (string)x).Where(x => !string.IsNullOrEmpty(x));
            // Without the licence the OPC UA client is still called, with empty maps and no
            // watched nodes, which clears any earlier mapping.
            if (!IsAllowed(Resources.Messages.rB())) { maps.Clear(); watched = Array.Empty<string>(); }
            _opc.SetSignalMaps(maps, watched);
        }
        else if (t == Resources.Messages.VH())              // OPC UA: write a node
        {
            if (Notify(Resources.Messages.rB(), req)) return;
            string node = (string)m[Resources.Messages.Vq()];
            // Deep-cloned so the value is detached from the request object before it is used on
            // another task.
            JsonNode value = m[Resources.Messages.Dd()]?.DeepClone();
            string type = (string)m[Resources.Messages.ab()];
            _ = Task.Run(async () =>
            {
                string err;
                try { err = await _opc.WriteNodeValueAsync(node, value, type); } catch (Exception z) { err = z.Message; }
                // A null result from WriteNodeValueAsync means success; any string is the error
                // and becomes the reply text.
                Reply(req, err == null, err ?? Resources.Messages.yH());
            });
        }
        else if (t == Resources.Messages.Vl())              // Robot session: connect
        {
            string host = ((string)m[Resources.Messages.NJ()] ?? Resources.Messages.aF()).Trim();
            // Ports default to 80, 30004 and 29999 when absent.
            int apiPort = (int?)m[Resources.Messages.Nj()] ?? 80;
            int rtdePort = (int?)m[Resources.Messages.NK()] ?? 30004;
            int dashPort = (int?)m[Resources.Messages.Vt()] ?? 29999;
            if (host.Length == 0)
            {
                Reply(req, false, Localizer.Pick(Resources.Messages.VU(), Resources.Messages.Vu()));
                return;
            }
            // A session already under this id is removed and disposed in the background;
            // StartSession then waits for that disposal before the replacement connects.
            if (_sessions.TryRemove(id, out RobotSession old)) RetireSession(old);
            RobotSession session = new(id, host, apiPort, rtdePort, dashPort, (string)m[Resources.Messages.VV()],
                          Broadcast, OnSignalsChanged)
            {
                SshUser = ((string)m[Resources.Messages.Ms()] ?? Resources.Messages.aF()).Trim(),
                SshPort = (int?)m[Resources.Messages.Vv()] is int p && p > 0 ? p : 22,
                TempoChanged = _ => UpdateTempo(),
            };
            _sessions[id] = session;
            StartSession(session);
        }
        else if (t == Resources.Messages.bt() || t == Resources.Messages.bs())   // AI Chat relay
        {
            OnAiMessage?.Invoke(m);
        }
        else if (t == Resources.Messages.VE())              // Robot sessions: keep only the listed ones
        {
            // Every session whose id is not in the list is removed and retired, so a missing or
            // empty list removes all of them; ToList snapshots the keys before removal.
            var keep = new HashSet<string>((m[Resources.Messages.GA()]?.AsArray() ?? new JsonArray()).Select(n => (string)n));
            foreach (string key in _sessions.Keys.ToList())
                if (!keep.Contains(key) && _sessions.TryRemove(key, out RobotSession stale))
                    RetireSession(stale);
        }
        else if (t == Resources.Messages.VG())              // Robot session: disconnect
        {
            // When no session exists under the id, a status message for that id with value cm() is
            // broadcast instead.
            if (id != null && _sessions.TryRemove(id, out RobotSession closed))
            {
                RetireSession(closed);
                return;
            }
            Broadcast(new JsonObject
            {
                [Resources.Messages.bS()] = Resources.Messages.Ni(),
                [Resources.Messages.Fe()] = id,
                [Resources.Messages.Ni()] = Resources.Messages.cm(),
                [Resources.Messages.cT()] = Localizer.Pick(Resources.Messages.VW(), Resources.Messages.Vw()),
            });
        }
        else if (t == Resources.Messages.VM())              // Robot session: write a register
        {
            // Ignored without the licence or for an unknown session; a missing register number
            // becomes 0 and a missing value false.
            if (!IsAllowed(Resources.Messages.FI()) || !_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession target)) return;
            target.WriteRegister((int?)m[Resources.Messages.nr()] ?? 0, (bool?)m[Resources.Messages.VX()] ?? false);
        }
        else if (t == Resources.Messages.Ve())              // Robot session: set a signal directly
        {
            if (!IsAllowed(Resources.Messages.FI()) || !_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session) || !session.Online) return;
            string signal = (string)m[Resources.Messages.Vx()] ?? Resources.Messages.aF();
            bool on = (bool?)m[Resources.Messages.VX()] ?? false;
            // For the Fi() prefix, the text after the first four characters is parsed as the
            // register number.
            if (signal.StartsWith(Resources.Messages.Fi()) && int.TryParse(signal.AsSpan(4), out int register))
            {
                // No write when the current value already matches the requested state, with
                // nonzero counting as on; an unknown current value always writes.
                if (session.GetSignal(signal) is double current && (current != 0) == on) return;
                session.WriteRegister(register, on);
            }
            else if (signal.StartsWith(Resources.Messages.FJ()) || signal.StartsWith(Resources.Messages.Fj()) || signal.StartsWith(Resources.Messages.FK()))
                session.SetInputValue(signal, on);
        }
        else if (t == Resources.Messages.af())              // Robot session: secondary command
        {
            // Passing id also tags the denial with the session id.
            if (Notify(Resources.Messages.FI(), req, id)) return;
            if (!_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session))
            {
                Reply(req, false, Localizer.Pick(Resources.Messages.VY(), Resources.Messages.Vy()));
                return;
            }
            string key = (string)m[Resources.Messages.jG()];
            bool value = (bool?)m[Resources.Messages.VX()] ?? false;
            _ = Task.Run(async () =>
            {
                string err;
                // A null result means success.
                try { err = await session.SendSecondaryCommandAsync(key, value); } catch (Exception z) { err = z.Message; }
                Reply(req, err == null, err ?? Resources.Messages.yH(), id);
            });
        }
        else if (t == Resources.Messages.ny() || t == Resources.Messages.hC())
        {
            // These two types always fail with a fixed localized message.
            Reply(req, false, Localizer.Pick(Resources.Messages.VZ(), Resources.Messages.Vz()), id);
        }
        else if (t == Resources.Messages.Vh())              // Simulator: time step
        {
            string host = ((string)m[Resources.Messages.NJ()] ?? Resources.Messages.aF()).Trim();
            // The factor defaults to 1 and must exactly equal one of the values in
            // SimulatorControl.Steps.
            double factor = (double?)m[Resources.Messages.vA()] ?? 1d;
            if (host.Length == 0)
            {
                Reply(req, false, Localizer.Pick(Resources.Messages.va(), Resources.Messages.vB()), id);
                return;
            }
            if (!((ReadOnlySpan<double>)SimulatorControl.Steps).Contains(factor))
            {
                Reply(req, false, Localizer.Pick(Resources.Messages.vb(), Resources.Messages.vC()), id);
                return;
            }
            int rtdePort = (int?)m[Resources.Messages.NK()] ?? 30004;
            // Same SSH defaults as the connect command: port 22 unless a positive value is given.
            int sshPort = (int?)m[Resources.Messages.Vv()] is int p && p > 0 ? p : 22;
            string sshUser = ((string)m[Resources.Messages.Ms()] ?? Resources.Messages.aF()).Trim();
            _ = Task.Run(async () =>
            {
                try
                {
                    // The helper returns both the success flag and the reply text.
                    var (ok, msg) = await SimulatorControl.ConfigureStepAsync(host, sshPort, sshUser, rtdePort, factor);
                    Reply(req, ok, msg, id);
                }
                catch (Exception z) { Reply(req, false, z.Message, id); }
            });
        }
        else if (t == Resources.Messages.Hz())              // Robot session: refresh labels
        {
            if (!_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session)) return;
            // Fire-and-forget; no reply is sent for a label refresh.
            _ = Task.Run(() => session.RefreshLabelsAsync(null, true));
        }
        else if (t == Resources.Messages.Fo())              // Force monitor
        {
            if (!_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session)) return;
            bool on = (bool?)m[Resources.Messages.cn()] ?? false;
            // Same rule as the camera, but tracked per session id: a denied enable clears the
            // force configuration and announces the lock once for that id.
            if (on && !IsAllowed(Resources.Messages.Fo()))
            {
                session.SetForceConfig(null);
                if (!_forceLockedSent.Contains(id))
                {
                    _forceLockedSent.Add(id);
                    Broadcast(new JsonObject { [Resources.Messages.bS()] = Resources.Messages.FF(), [Resources.Messages.NI()] = Resources.Messages.Fo(), [Resources.Messages.Fe()] = id });
                }
            }
            else
            {
                _forceLockedSent.Remove(id);
                // A disable, or an allowed enable, clears the flag; enabling parses the
                // configuration from the whole command.
                session.SetForceConfig(on ? RobotContactMonitor.ParseConfig(m) : null);
            }
        }
        else if (t == Resources.Messages.FP())              // Conveyor sim
        {
            if (!_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session)) return;
            bool on = (bool?)m[Resources.Messages.cn()] ?? false;
            // Conveyor follows the same per-session lock and notice rule as the force monitor.
            if (on && !IsAllowed(Resources.Messages.FP()))
            {
                session.SetConveyorConfig(null);
                if (!_conveyorLockedSent.Contains(id))
                {
                    _conveyorLockedSent.Add(id);
                    Broadcast(new JsonObject { [Resources.Messages.bS()] = Resources.Messages.FF(), [Resources.Messages.NI()] = Resources.Messages.FP(), [Resources.Messages.Fe()] = id });
                }
            }
            else
            {
                _conveyorLockedSent.Remove(id);
                session.SetConveyorConfig(on ? ConveyorController.ParseConfig(m) : null);
            }
        }
        else if (t == Resources.Messages.Fp())              // Guided motion target
        {
            if (!_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session)) return;
            double[] joints = null;
            // Joints are used only for an array of exactly 6 entries, with non-numeric entries
            // becoming NaN; any other shape gives null.
            if (m[Resources.Messages.mV()] is JsonArray array && array.Count == 6) joints = array.Select(g => (double?)g ?? double.NaN).ToArray();
            session.SetGuideTarget((bool?)m[Resources.Messages.cn()] ?? false, joints, (bool?)m[Resources.Messages.vc()] ?? false, (double?)m[Resources.Messages.Ke()]);
        }
        else if (t == Resources.Messages.Vd())              // Signal links between sessions
        {
            // Links without a source or destination signal name are skipped.
            var links = new List<MessageLink>();
            foreach (var entry in m[Resources.Messages.Vd()]?.AsArray() ?? new JsonArray())
            {
                string src = (string)entry?[Resources.Messages.pu()], dst = (string)entry?[Resources.Messages.Vx()];
                if (!string.IsNullOrEmpty(src) && !string.IsNullOrEmpty(dst))
                    links.Add(new MessageLink((string)entry[Resources.Messages.vD()], src,
                                           (string)entry[Resources.Messages.vd()], dst, (bool?)entry[Resources.Messages.Vs()] ?? false));
            }
            // Without the licence the stored list becomes empty, which turns every link off.
            if (!IsAllowed(Resources.Messages.FI())) links.Clear();
            // Swapped under the lock; a RunLinks already running keeps iterating the old list.
            lock (_linkLock) _links = links;
            // Applies the new links right away instead of waiting for a signal change or the
            // timer.
            RunLinks(null, null);                // propagate current values
        }
        else if (t == Resources.Messages.VI() || t == Resources.Messages.Vi())   // Program state / upload moves
        {
            string host = ((string)m[Resources.Messages.NJ()] ?? Resources.Messages.aF()).Trim();
            int apiPort = (int?)m[Resources.Messages.Nj()] ?? 80;
            int dashPort = (int?)m[Resources.Messages.Vt()] ?? 29999;
            string flavor = (string)m[Resources.Messages.VV()];
            // A flavor already known from an existing session overrides the one in the request.
            if (_sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession known) && known.Flavor != null) flavor = known.Flavor;
            _ = Task.Run(async () =>
            {
                // Only uploads ask for confirmation, and only while a ConfirmWrite callback is
                // set. The callback is copied to a local before use, and the prompt is built in
                // both languages for Localizer.Pick.
                if (t == Resources.Messages.Vi() && ConfirmWrite != null)
                {
                    Func<string, bool> confirm = ConfirmWrite;
                    string local = Resources.Messages.aBc() + (string)m[Resources.Messages.vG()] + Resources.Messages.aBD()
                        + ((string)m[Resources.Messages.hC()] ?? Resources.Messages.aBd()) + Resources.Messages.aBE()
                        + host + Resources.Messages.JB() + apiPort + Resources.Messages.aBe() + Resources.Messages.aBF();
                    string english = Resources.Messages.aBf() + (string)m[Resources.Messages.vG()] + Resources.Messages.aBG()
                        + ((string)m[Resources.Messages.hC()] ?? Resources.Messages.aBg()) + Resources.Messages.aBH()
                        + host + Resources.Messages.JB() + apiPort + Resources.Messages.aBh() + Resources.Messages.aBI();
                    // A refusal broadcasts ok false and returns before any contact with the robot.
                    if (!confirm(Localizer.Pick(local, english)))
                    {
                        Broadcast(new JsonObject
                        {
                            [Resources.Messages.bS()] = Resources.Messages.aC(),
                            [Resources.Messages.bU()] = req,
                            [Resources.Messages.Fe()] = id,
                            [Resources.Messages.BT()] = false,
                            [Resources.Messages.cT()] = Localizer.Pick(Resources.Messages.aBi(), Resources.Messages.aBJ()),
                        });
                        return;
                    }
                }
                JsonObject reply;
                try
                {
                    if (t == Resources.Messages.VI())
                        reply = await FetchProgramStateAsync(host, apiPort, dashPort, flavor, (string)m[Resources.Messages.hC()]);
                    else
                        reply = await RunMovesAsync(host, apiPort, dashPort, flavor, m);
                }
                catch (Exception z) { reply = new() { [Resources.Messages.BT()] = false, [Resources.Messages.cT()] = z.Message }; }
                // Type, request id and session id are set on every outcome, so results and errors
                // reach the client in one shape.
                reply[Resources.Messages.bS()] = Resources.Messages.aC(); reply[Resources.Messages.bU()] = req; reply[Resources.Messages.Fe()] = id;
                Broadcast(reply);
            });
        }
        else if (t == Resources.Messages.Vm())              // Scan a host for controllers
        {
            string host = ((string)m[Resources.Messages.NJ()] ?? Resources.Messages.aF()).Trim();
            _ = Task.Run(async () =>
            {
                // The scan result is broadcast together with the scanned host.
                var found = await RobotScanner.ScanHostAsync(host);
                Broadcast(new JsonObject
                {
                    [Resources.Messages.bS()] = Resources.Messages.Vm(),
                    [Resources.Messages.bU()] = req,
                    [Resources.Messages.NJ()] = host,
                    [Resources.Messages.aBj()] = found,
                });
            });
        }
    }

    private static string Ps5Text => Localizer.Pick(Resources.Messages.FH(), Resources.Messages.Fh());

    // Identify the controller family: a reachable REST API first, else the dashboard's major version.
    private static async Task<string> DetectFlavorAsync(string host, int apiPort, int dashPort, string hint)
    {
        // A hint naming either known flavor is returned as is, with no network check.
        if (hint == Resources.Messages.mb() || hint == Resources.Messages.mC()) return hint;
        using (var api = new ApiClient(host, apiPort, 3))
        {
            try
            {
                // A successful GET on Vc() means mb(); any exception is swallowed and detection
                // falls through to the dashboard.
                if ((await api.GetAsync(Resources.Messages.Vc(), default)).Ok) return Resources.Messages.mb();
            }
            catch { }
        }
        string version = (await TcpCommandClient.FetchServerDetailsAsync(host, dashPort, 1500)).Version;
        // A major version below 10 gives mC(), while version 10 or higher, or no version at all,
        // gives null. For example, major 5 gives mC() and major 10 gives null.
        return version != null && TcpCommandClient.ParseMajorVersion(version) < 10 ? Resources.Messages.mC() : null;
    }

    private static JsonObject UnreachableReply(string host, int apiPort, Exception error) => new()
    {
        [Resources.Messages.BT()] = false,
        [Resources.Messages.cT()] = Localizer.Pick(
            Resources.Messages.vF() + host + Resources.Messages.JB() + apiPort + Resources.Messages.Nl() + error.Message + Resources.Messages.IP(),
            Resources.Messages.vf() + host + Resources.Messages.JB() + apiPort + Resources.Messages.Nm() + error.Message + Resources.Messages.IP()),
    };

    private static async Task<JsonObject> FetchProgramStateAsync(string host, int apiPort, int dashPort, string hint, string program)
    {
        // An empty host is rejected before any network call.
        if (host.Length == 0)
            return new JsonObject { [Resources.Messages.BT()] = false, [Resources.Messages.cT()] = Localizer.Pick(Resources.Messages.vE(), Resources.Messages.ve()) };
        // For mC() the reply fails with Ps5Text and carries the flavor in the VV() field.
        if (await DetectFlavorAsync(host, apiPort, dashPort, hint) == Resources.Messages.mC())
            return new JsonObject { [Resources.Messages.BT()] = false, [Resources.Messages.VV()] = Resources.Messages.mC(), [Resources.Messages.cT()] = Ps5Text };
        using var api = new ApiClient(host, apiPort, 10);
        try
        {
            return await ProgramBuilder.GetRobotStateAsync(api, program);
        }
        catch (Exception z) when (z is HttpRequestException || z is TaskCanceledException)
        {
            return UnreachableReply(host, apiPort, z);
        }
    }

    private static async Task<JsonObject> RunMovesAsync(string host, int apiPort, int dashPort, string hint, JsonObject m)
    {
        if (await DetectFlavorAsync(host, apiPort, dashPort, hint) == Resources.Messages.mC())
            return new JsonObject { [Resources.Messages.BT()] = false, [Resources.Messages.VV()] = Resources.Messages.mC(), [Resources.Messages.cT()] = Ps5Text };
        // Defaults apply to absent fields: joint speed 1.0471975511965976 (numerically π/3),
        // linear speed 0.25, and reload true.
        var request = new ProgramBuilder.ProgramRequest
        {
            Program = (string)m[Resources.Messages.hC()],
            Operation = ((string)m[Resources.Messages.vG()] ?? Resources.Messages.aF()).Trim(),
            TcpId = (string)m[Resources.Messages.kz()],
            SpeedMode = (string)m[Resources.Messages.vg()] ?? Resources.Messages.LE(),
            JointSpeed = (double?)m[Resources.Messages.vH()] ?? 1.0471975511965976,
            LinearSpeed = (double?)m[Resources.Messages.vh()] ?? 0.25,
            Reload = (bool?)m[Resources.Messages.vI()] ?? true,
        };
        // An operation that is empty after trimming falls back to vi().
        if (request.Operation.Length == 0) request.Operation = Resources.Messages.vi();
        foreach (var alias in m[Resources.Messages.vJ()]?.AsArray() ?? new JsonArray())
        {
            string name = (string)alias;
            // An alias equal to the operation, ignoring case, is skipped; the comparison uses the
            // untrimmed name, which is trimmed only when added.
            if (name != null && name.Length > 0 && !string.Equals(name, request.Operation, StringComparison.OrdinalIgnoreCase))
                request.Aliases.Add(name.Trim());
        }
        foreach (var point in m[Resources.Messages.vj()]?.AsArray() ?? new JsonArray())
        {
            // Name and move default when absent. Pose and joint arrays are built by casting each
            // element to double, and a missing group becomes 0.
            request.Points.Add(new ProgramBuilder.RobotPoint
            {
                Name = (string)point?[Resources.Messages.Bu()] ?? Resources.Messages.lX(),
                Move = (string)point?[Resources.Messages.vK()] ?? Resources.Messages.vk(),
                Pose = point?[Resources.Messages.cZ()]?.AsArray().Select(n => (double)n).ToArray(),
                Q = point?[Resources.Messages.mV()]?.AsArray().Select(n => (double)n).ToArray(),
                Comment = (string)point?[Resources.Messages.kv()],
                Folder = (string)point?[Resources.Messages.ie()],
                Group = (int?)point?[Resources.Messages.vL()] ?? 0,
            });
        }
        using var api = new ApiClient(host, apiPort, 30);
        ProgramBuilder.UploadResult result;
        try
        {
            result = await ProgramBuilder.UploadMovesAsync(api, request);
        }
        catch (Exception z) when (z is HttpRequestException || z is TaskCanceledException)
        {
            // Same mapping as in FetchProgramStateAsync: only HTTP errors and cancellations become
            // the unreachable reply.
            return UnreachableReply(host, apiPort, z);
        }
        return new JsonObject
        {
            [Resources.Messages.BT()] = result.Ok,
            [Resources.Messages.cT()] = result.Message,
            [Resources.Messages.hC()] = result.Program,
            [Resources.Messages.vl()] = result.Moves,
            [Resources.Messages.vM()] = result.Replaced,
            [Resources.Messages.Gy()] = new JsonArray(result.Log.Select(l => (JsonNode)l).ToArray()),
        };
    }

    private void Reply(string req, bool ok, string message, string ep = null)
    {
        // Replies are broadcast to all clients, not only the one that asked; the request id lets
        // the sender pick out its own.
        Broadcast(new JsonObject
        {
            [Resources.Messages.bS()] = Resources.Messages.aC(),
            [Resources.Messages.bU()] = req,
            [Resources.Messages.Fe()] = ep,
            [Resources.Messages.BT()] = ok,
            [Resources.Messages.cT()] = message,
        });
    }

    /// <summary>
    /// Sessions call this with the names of changed signals; links are propagated first, then the
    /// same names go to the OPC UA client.
    /// </summary>
    private void OnSignalsChanged(RobotSession session, List<string> changed)
    {
        RunLinks(session, changed);
        _opc.WriteChangedSignals(session.Id, changed);
    }

    // Copy linked source signals to their destinations; with no source, every link is re-applied.
    private void RunLinks(RobotSession source, List<string> changed)
    {
        List<MessageLink> links;
        lock (_linkLock) links = _links;
        if (links.Count == 0 || !IsAllowed(Resources.Messages.FI())) return;
        foreach (MessageLink link in links)
        {
            // With a source, only links whose source session and signal are among the changes run;
            // with none, all links run.
            if (source != null && !(link.SrcId == source.Id && changed.Contains(link.Src))) continue;
            if (!_sessions.TryGetValue(link.SrcId ?? Resources.Messages.aF(), out RobotSession from)) continue;
            // Both ends must exist and be online, or the link is skipped this round.
            if (!_sessions.TryGetValue(link.DstId ?? Resources.Messages.aF(), out RobotSession to) || !from.Online || !to.Online) continue;
            double? value = from.GetSignal(link.Src);
            if (!value.HasValue) continue;
            // Nonzero means on, then XOR with Invert: a source value of 0.0 with Invert true
            // writes on.
            bool on = (value.Value != 0d) ^ link.Invert;
            // Destinations use the same prefix rules as the direct-set command: a register number
            // after the first four characters, or one of three input prefixes.
            if (link.Dst.StartsWith(Resources.Messages.Fi()) && int.TryParse(link.Dst.AsSpan(4), out int register))
                to.WriteRegister(register, on);
            else if (link.Dst.StartsWith(Resources.Messages.FJ()) || link.Dst.StartsWith(Resources.Messages.Fj()) || link.Dst.StartsWith(Resources.Messages.FK()))
                to.SetInputValue(link.Dst, on);
        }
    }

    // Dispose a session in the background and remember the pending cleanup under its id
    // until it (and any earlier cleanup for the same id) has finished.
    private void RetireSession(RobotSession session)
    {
        // Disposal runs on the thread pool and its exceptions are swallowed, so the task does not
        // fault.
        var disposal = Task.Run(() => { try { session.Dispose(); } catch { } });
        lock (_endLock)
        {
            // An unfinished earlier cleanup for the same id is combined with this one, so a later
            // StartSession waits for both.
            var all = _ending.TryGetValue(session.Id, out var earlier) && !earlier.IsCompleted ? Task.WhenAll(earlier, disposal) : disposal;
            _ending[session.Id] = all;
            // The entry is removed only if it is still this task, so a newer cleanup registered
            // meanwhile stays in place.
            all.ContinueWith(_ => { lock (_endLock) if (_ending.TryGetValue(session.Id, out var cur) && cur == all) _ending.Remove(session.Id); }, TaskScheduler.Default);
        }
    }

    // Connect only after a previous session with the same id has finished its cleanup.
    private void StartSession(RobotSession session)
    {
        Task pending;
        // Read under the lock; a finished or absent cleanup connects at once.
        lock (_endLock) pending = _ending.TryGetValue(session.Id, out var earlier) && !earlier.IsCompleted ? earlier : null;
        if (pending == null) session.Connect();
        else pending.ContinueWith(_ => session.Connect(), TaskScheduler.Default);
    }

    // The shared clock factor follows the fastest online session; factors within 0.15 of 1 count as 1.
    private void UpdateTempo()
    {
        // Only online sessions with a positive tempo count, and values within 0.15 of 1 are
        // treated as exactly 1.
        var online = _sessions.Values.Where(z => z.Online && z.Tempo > 0)
            .Select(z => (z.Id, tempo: Math.Abs(z.Tempo - 1d) < 0.15 ? 1d : z.Tempo)).ToList();
        double max = online.Count == 0 ? 1d : online.Max(k => k.tempo);
        string lead = online.Count == 0 || max == 1d ? null : online.First(k => k.tempo == max).Id;
        // For example, tempos 1.1 and 2.0 become 1 and 2.0, so max is 2.0, the lead is the 2.0
        // session, and lag is true because 1 < 1.8. Tempos 0.9 and 1.05 both become 1, giving max
        // 1, no lead and no lag.
        bool lag = online.Count > 1 && online.Min(k => k.tempo) < max * 0.9;
        // Clients are told only when SetFactor reports a change.
        if (ClockScaler.SetFactor(max, lag, lead)) Broadcast(ClockScaler.Snapshot());
    }

    public void Broadcast(JsonObject msg)
    {
        // Serialized once; the same item object is shared by every client's queue.
        QueuedMessage item = BuildItem(msg);
        foreach (ClientSocket client in _clients.Values)
        {
            // A pump is started only when the item was accepted, and it exits at once if one is
            // already running for that client.
            if (Enqueue(client, item)) _ = PumpAsync(client);
        }
    }

    private static QueuedMessage BuildItem(JsonObject msg)
    {
        var item = new QueuedMessage { Data = Encoding.UTF8.GetBytes(msg.ToJsonString()) };
        string type = (string)msg[Resources.Messages.bS()];
        // Untyped messages are never coalesced.
        if (type == null) return item;
        if (StateTypes.Contains(type))
        {
            // Key is type, separator cM() and id; a missing id contributes nothing to the
            // concatenation.
            item.Key = type + Resources.Messages.cM() + (string)msg[Resources.Messages.Fe()];
        }
        else if (type == Resources.Messages.Fk() || type == Resources.Messages.FL())
        {
            // The two delta types keep the parsed message so Enqueue can merge their nested field,
            // and Full is true only for Fk() messages whose Fm() flag is set.
            item.Key = type + Resources.Messages.cM() + (string)msg[Resources.Messages.Fe()];
            item.Msg = msg;
            item.DeltaField = type == Resources.Messages.Fk() ? Resources.Messages.FM() : Resources.Messages.Fl();
            item.Full = type == Resources.Messages.Fk() && ((bool?)msg[Resources.Messages.Fm()] ?? false);
        }
        return item;
    }

    // Queue a message for one client; a backlog collapses to the latest item per key and
    // a client over the queue limits is dropped. False when nothing needs sending.
    private static bool Enqueue(ClientSocket client, QueuedMessage item)
    {
        bool overflow;
        lock (client.Gate)
        {
            // Nothing is queued for a dropped client.
            if (client.Dead) return false;
            // Coalescing needs a key, at least 8 live items and a still-queued predecessor with
            // the same key. The predecessor stays in the queue marked Skip, and its count and
            // bytes are subtracted so the counters track only live items.
            if (item.Key != null && client.Count >= CoalesceFrom && client.Latest.TryGetValue(item.Key, out var previous))
            {
                previous.Skip = true;
                client.Count--;
                client.Bytes -= previous.Data.Length;
                // For delta types the new item becomes a merge of both unless it is Full, so no
                // field change is lost; a Full item simply supersedes.
                if (item.DeltaField != null && !item.Full) item = MergeDelta(previous, item);
            }
            if (item.Key != null) client.Latest[item.Key] = item;
            client.Queue.Enqueue(item);
            client.Count++;
            client.Bytes += item.Data.Length;
            // && binds tighter than ||, so the byte limit applies only when more than one item is
            // queued, and a single oversized message is still accepted.
            overflow = client.Count > MaxQueue || client.Bytes > MaxQueueBytes && client.Count > 1;
        }
        if (overflow)
        {
            // Called after releasing Gate; DropClient takes the lock itself.
            DropClient(client);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Older delta fields are copied first and newer ones overwrite them: {a:1,b:2} then {b:3}
    /// gives {a:1,b:3}. All other fields come from the newer message, and Full and the Fm() flag
    /// carry over from the older one. Values are deep-cloned because they still belong to the
    /// original objects.
    /// </summary>
    private static QueuedMessage MergeDelta(QueuedMessage older, QueuedMessage newer)
    {
        var delta = new JsonObject();
        if (older.Msg?[older.DeltaField] is JsonObject before)
            foreach (var (key, value) in before) delta[key] = value?.DeepClone();
        if (newer.Msg[newer.DeltaField] is JsonObject after)
            foreach (var (key, value) in after) delta[key] = value?.DeepClone();
        var merged = new JsonObject();
        foreach (var (key, value) in newer.Msg)
            if (key != newer.DeltaField) merged[key] = value?.DeepClone();
        merged[newer.DeltaField] = delta;
        if (older.Full) merged[Resources.Messages.Fm()] = true;
        return new QueuedMessage
        {
            Data = Encoding.UTF8.GetBytes(merged.ToJsonString()),
            Key = newer.Key,
            Msg = merged,
            DeltaField = newer.DeltaField,
            Full = older.Full,
        };
    }

    private static void DropClient(ClientSocket client)
    {
        lock (client.Gate)
        {
            // Idempotent; Dead also makes any later Enqueue refuse the client.
            if (client.Dead) return;
            client.Dead = true;
            client.Queue.Clear();
            client.Latest.Clear();
            client.Count = 0;
            client.Bytes = 0L;
        }
        // Aborting ends pending socket operations, so the receive loop exits and its finally
        // removes the client from the map.
        try { client.Socket.Abort(); } catch { }
    }

    // Drain a client's queue; only one pump runs per client at a time.
    private static async Task PumpAsync(ClientSocket client)
    {
        // A zero-timeout try: if another pump holds the semaphore this call returns and leaves the
        // draining to that pump.
        if (!await client.SendLock.WaitAsync(0)) return;
        try
        {
            while (true)
            {
                QueuedMessage item;
                lock (client.Gate)
                {
                    if (!client.Queue.TryDequeue(out item)) break;
                    // Skipped items were already uncounted when they were superseded.
                    if (item.Skip) continue;
                    client.Count--;
                    client.Bytes -= item.Data.Length;
                    // Latest is cleared only if it still points at this item, since a newer item
                    // may already have taken its key.
                    if (item.Key != null && client.Latest.TryGetValue(item.Key, out var latest) && latest == item)
                        client.Latest.Remove(item.Key);
                }
                // Once the socket is not open, the remaining items are dequeued and discarded
                // without sending.
                if (client.Socket.State != WebSocketState.Open) continue;
                try
                {
                    using var cts = new CancellationTokenSource(SendTimeout);
                    await client.Socket.SendAsync(new ArraySegment<byte>(item.Data), WebSocketMessageType.Text, true, cts.Token);
                }
                catch
                {
                    // After the drop the queue is empty, so the next dequeue ends the loop.
                    DropClient(client);
                }
            }
        }
        finally
        {
            client.SendLock.Release();
        }
        bool more;
        // Rechecked after release: an item queued while this pump was finishing found the
        // semaphore taken and started no pump of its own.
        lock (client.Gate) more = client.Queue.Count > 0;
        if (more) _ = PumpAsync(client);
    }

    /// <summary>
    /// When another pump is active the returned task completes at once, so awaiting it does not
    /// mean this message has been sent.
    /// </summary>
    private static Task SendAsync(ClientSocket client, JsonObject msg)
    {
        if (!Enqueue(client, BuildItem(msg))) return Task.CompletedTask;
        return PumpAsync(client);
    }

    public void Dispose()
    {
        // The timer stops first so no link or tempo pass runs while sessions are torn down.
        _linkTimer.Dispose();
        _opc.Dispose();
        try { Camera?.Dispose(); } catch { }
        // Current sessions are disposed synchronously here, unlike RetireSession.
        foreach (RobotSession session in _sessions.Values)
        {
            try { session.Dispose(); } catch { }
        }
        _sessions.Clear();
        Task[] pending;
        lock (_endLock) pending = _ending.Values.ToArray();
        // Background retirements get up to 5 seconds in total, and any failure while waiting is
        // ignored.
        try { Task.WaitAll(pending, TimeSpan.FromSeconds(5)); } catch { }
    }

    /// <summary>
    /// Passed to the OPC UA client for resolving session ids.
    /// </summary>
    private RobotSession FindSession(string id) =>
        _sessions.TryGetValue(id ?? Resources.Messages.aF(), out RobotSession session) ? session : null;

    private void SendFeatureCatalog() => Broadcast(FeatureCatalog());

    /// <summary>
    /// Invert flips the copied on/off state before it is written to the destination.
    /// </summary>
    private sealed record MessageLink(string SrcId, string Src, string DstId, string Dst, bool Invert);

    private sealed class ClientSocket
    {
        // Per-client FIFO queue; when backed up, consecutive updates with the same key
        // collapse into the latest one, and a client too far behind is dropped.
        public WebSocket Socket;
        /// <summary>
        /// Live items only; superseded items still in Queue are not counted.
        /// </summary>
        public int Count;
        public long Bytes;
        /// <summary>
        /// Set once by DropClient and never cleared.
        /// </summary>
        public bool Dead;
        /// <summary>
        /// Held by the one pump allowed to send on this socket.
        /// </summary>
        public readonly SemaphoreSlim SendLock = new(1, 1);
        /// <summary>
        /// Guards Queue, Latest, Count, Bytes and Dead.
        /// </summary>
        public readonly object Gate = new();
        public readonly Queue<QueuedMessage> Queue = new();
        /// <summary>
        /// Newest queued item per key, used to find the one a new item supersedes.
        /// </summary>
        public readonly Dictionary<string, QueuedMessage> Latest = new();
    }

    private sealed class QueuedMessage
    {
        /// <summary>
        /// UTF-8 JSON sent as one complete text frame.
        /// </summary>
        public byte[] Data;
        public string Key;                      // message type + endpoint
        public JsonObject Msg;                  // kept for delta-merging
        /// <summary>
        /// Set only for the two delta types; names the nested object that MergeDelta combines.
        /// </summary>
        public string DeltaField;
        /// <summary>
        /// Skip marks an item superseded by a newer one with the same key; Full marks a delta item
        /// that replaces rather than merges.
        /// </summary>
        public bool Full, Skip;
    }
}
