/*
 * Runs a small HTTP listener that accepts a POSTed XML call, broadcasts an exposure request
 * through SessionHub, and waits up to two seconds for an answer delivered through ResolvePending.
 * SetEnabled and SetPort start, stop or rebuild the Kestrel host under _lock, and changes of
 * listening state push a GetStatus snapshot to hub clients. Each call gets a unique key in
 * _pending. The HTTP handler awaits the matching TaskCompletionSource, checks the reply's status,
 * age, score and six axis values, and writes a twelve-number result back as XML. Record counts
 * each answered call and keeps the latest one for the snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Buffers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace App;

/// <summary>
/// Owns at most one Kestrel host. _web, _port, _state, _msg, _count and _last are changed under
/// _lock, while _pending is a concurrent map used without it.
/// </summary>
internal sealed class CameraServer : IDisposable
{
    public const int DefaultPort = 50000;
    /// <summary>
    /// How long RunExposureAsync waits for a client answer before it reports status 3.
    /// </summary>
    private const int WindowTimeoutMs = 2000;
    /// <summary>
    /// Largest accepted age in seconds for a reply; a frame captured 300 ms ago fails with status
    /// 3.
    /// </summary>
    private const double MaxAgeS = 0.250;

    private readonly SessionHub _hub;
    private readonly AppSettings _settings;

    private WebApplication _web;
    private int _port;              // 当前监听端口(启动时定,改端口重建监听)
    private bool _wanted;      // 只用作"是否本就该监听"的请求态
    private long _count;       // 已回复的请求数
    private int _seq;          // 请求序号(作 key 递增)
    private JsonObject _last;  // 最近一次回复快照
    private readonly object _lock = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();  // key -> 等候中的那一班
    /// <summary>
    /// Starts with the same state and message that Stop sets, so status before the first start
    /// reads as stopped.
    /// </summary>
    private string _state = Resources.Messages.cm();
    private string _msg = Resources.Messages.aF();

    public CameraServer(SessionHub hub, AppSettings settings)
    {
        _hub = hub;
        _settings = settings;
    }

    /// <summary>监听端口(settings 里有则用之,否则 50000)</summary>
    public int Port
    {
        get
        {
            int? p = _settings.CameraPort;
            // Falls back to DefaultPort when the value is unset or outside 1..65535; a stored 0 or
            // 70000 yields 50000.
            return p is > 0 and < 65536 ? p.Value : DefaultPort;
        }
    }

    /// <summary>
    /// Records whether listening is wanted, then starts, stops or restarts the host to match. A
    /// running host is restarted when Port no longer equals the port it was bound with.
    /// </summary>
    public void SetEnabled(bool on)
    {
        lock (_lock)
        {
            _wanted = on;
            // Already listening on the configured port, so nothing changes and no broadcast is
            // sent.
            if (on && _web != null && _port == Port)
            {
                return;
            }
            if (!on && _web == null)
            {
                return;
            }
            // The old host must release the port before a new one binds it; for disabling, Stop
            // alone is the whole path.
            Stop();
            if (on)
            {
                Start();
            }
        }
        Broadcast();
    }

    /// <summary>改监听端口落盘;正在监听则立即重建监听。越界抛错。</summary>
    public void SetPort(int port)
    {
        // Checked before anything is saved, so a bad value leaves the settings untouched.
        if (port is < 1024 or > 65535)
        {
            throw new ArgumentException(Resources.Messages.cN());
        }
        _settings.CameraPort = port;
        _settings.Save();
        lock (_lock)
        {
            if (_web == null)
            {
                return;  // 本就没在监听;端口存了,下回再激活用它即可
            }
            // Restarts even if the port is unchanged, which ends open connections after Stop's
            // one-second grace.
            Stop();
            Start();
        }
        Broadcast();
    }

    /// <summary>按 <see cref="Port"/> 建并启监听(调用方已持 <c>_lock</c>)。</summary>
    private void Start()
    {
        // ConfigureListener binds this captured value, and SetEnabled compares it with Port to
        // detect a change.
        _port = Port;

        WebApplication app = null;
        try
        {
            WebApplicationOptions options = new()
            {
                // EvreTro is single-file; ASP.NET Core's Directory.GetFiles("appsettings*.json")
                // cannot enumerate the virtual bundle path and would crash CreateSlimBuilder.
                ContentRootPath = AppContext.BaseDirectory,
            };
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(options);
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(ConfigureListener);

            app = builder.Build();
            // Every request, whatever its path or method, goes to HandleHttpAsync, which does its
            // own checks.
            app.Run(HandleHttpAsync);

            // Blocks until the host listens. A bind failure throws here, so _web is assigned only
            // after success.
            app.StartAsync().GetAwaiter().GetResult();
            _web = app;
            _state = Resources.Messages.cn();
            _msg = Localizer.Pick(
                $"{Resources.Messages.cO()}{_port}",
                $"{Resources.Messages.co()}{_port}");
        }
        catch (Exception ex)
        {
            // With _web left null, a later SetEnabled(true) or SetPort will try again, with a host
            // of its own: this one is released.
            _web = null;
            try { ((IDisposable)app)?.Dispose(); } catch { }
            _state = Resources.Messages.aw();
            // A socket or IO error, direct or wrapped one level, gets a port-specific message; any
            // other error shows its own text.
            _msg = ex is IOException || ex.InnerException is SocketException || ex is SocketException
                ? Localizer.Pick(
                    $"{Resources.Messages.cP()}{_port}{Resources.Messages.cp()}",
                    $"{Resources.Messages.cP()}{_port}{Resources.Messages.cQ()}")
                : ex.Message;
        }
    }

    /// <summary>立即关监听(阻塞至端口释放;调用方已持 <c>_lock</c>)。</summary>
    private void Stop()
    {
        // Fields are reset before the blocking stop, so status reads as stopped even if StopAsync
        // or Dispose throws.
        WebApplication web = _web;
        _web = null;
        _state = Resources.Messages.cm();
        _msg = Resources.Messages.aF();
        if (web == null)
        {
            return;
        }
        // StopAsync 最多等 1 秒再弃旧连接
        try
        {
            web.StopAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
        }
        catch
        {
            // 停监听失败不必上报——反正调用方马上要么 Start 要么作罢
        }
        // Dispose errors are swallowed like stop errors, so Stop never throws to its callers.
        try
        {
            ((IDisposable)web).Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a fresh snapshot. Addresses are gathered before taking _lock, so the interface query
    /// runs without holding it.
    /// </summary>
    public JsonObject GetStatus()
    {
        JsonArray addresses = new();
        foreach ((string ip, int prefixLength, string interfaceName) in GetLocalAddresses())
        {
            addresses.Add(new JsonObject
            {
                [Resources.Messages.cq()] = ip,
                [Resources.Messages.cR()] = prefixLength,
                [Resources.Messages.Bu()] = interfaceName,
            });
        }

        lock (_lock)
        {
            // Reports the configured Port, which can differ from the bound _port until a restart;
            // _last is cloned so the stored entry keeps its own parent.
            return new JsonObject
            {
                [Resources.Messages.bS()] = Resources.Messages.cr(),
                [Resources.Messages.cS()] = _state,
                [Resources.Messages.cs()] = Port,
                [Resources.Messages.cT()] = _msg,
                [Resources.Messages.ct()] = _wanted,
                [Resources.Messages.cU()] = addresses,
                [Resources.Messages.cu()] = _count,
                [Resources.Messages.cV()] = _last?.DeepClone(),  // DeepClone:节点只能挂在一个父节点下
            };
        }
    }

    private void Broadcast()
    {
        _hub.Broadcast(GetStatus());
    }

    /// <summary>
    /// Lists the IPv4 addresses of interfaces that are up, skipping loopback interfaces and
    /// addresses. An exception during enumeration returns whatever was gathered so far, possibly
    /// nothing.
    /// </summary>
    public static List<(string Ip, int PrefixLength, string Interface)> GetLocalAddresses()
    {
        List<(string, int, string)> addresses = [];
        try
        {
            foreach (NetworkInterface nif in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nif.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }
                if (nif.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (UnicastIPAddressInformation addr in nif.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    if (IPAddress.IsLoopback(addr.Address))
                    {
                        continue;
                    }
                    addresses.Add((addr.Address.ToString(), addr.PrefixLength, nif.Name));
                }
            }
        }
        catch
        {
        }
        return addresses;
    }

    /// <summary>观察端回传结果:按 key 交给等候中的那一班。</summary>
    public void ResolvePending(JsonObject reply)
    {
        // A reply with no key, or with a key that already timed out or was answered, is ignored.
        // TryRemove lets only the first reply for a key complete its waiter.
        string key = (string)reply[Resources.Messages.bU()];
        if (key != null && _pending.TryRemove(key, out TaskCompletionSource<JsonObject> waiter))
        {
            waiter.TrySetResult(reply);
        }
    }

    private async Task HandleHttpAsync(HttpContext ctx)
    {
        // A null path falls back to one of the two accepted paths, so it passes the path check
        // below.
        string path = ctx.Request.Path.Value ?? Resources.Messages.Ck();
        if (!HttpMethods.IsPost(ctx.Request.Method))
        {
            ctx.Response.StatusCode = 405;
            return;
        }
        if (path != Resources.Messages.tT() && path != Resources.Messages.Ck())
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        string body;
        try
        {
            using MemoryStream memory = new();
            // A failed read is answered with 413. This covers a body over the 64 KB limit set in
            // ConfigureListener and an aborted request.
            await ctx.Request.Body.CopyToAsync(memory, ctx.RequestAborted);
            body = Encoding.UTF8.GetString(memory.ToArray());
        }
        catch
        {
            ctx.Response.StatusCode = 413;
            return;
        }

        string reply;
        try
        {
            // Any exception from parsing or processing, such as malformed XML, becomes fault
            // -32700 with the exception text, still sent with HTTP 200.
            reply = await ProcessBodyAsync(body, ctx.Connection.RemoteIpAddress);
        }
        catch (Exception ex)
        {
            reply = BuildFault(-32700, Resources.Messages.tt() + ex.Message);
        }

        // ContentLength comes from the encoded bytes, so it stays correct for multi-byte
        // characters.
        byte[] bin = Encoding.UTF8.GetBytes(reply);
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = Resources.Messages.tU();
        ctx.Response.ContentLength = bin.Length;
        await ctx.Response.Body.WriteAsync(bin, ctx.RequestAborted);
    }

    /// <summary>
    /// Dispatches on the parsed method name. One name gets a fixed envelope and the other runs an
    /// exposure; any other name gets fault -32601 that quotes the name.
    /// </summary>
    private async Task<string> ProcessBodyAsync(string body, IPAddress remote)
    {
        (string method, List<object> args) = ParseRequest(body);
        if (method == Resources.Messages.tE())
        {
            return WrapEnvelope(Resources.Messages.tF());
        }
        if (method == Resources.Messages.te())
        {
            double[] result = await RunExposureAsync(args, remote?.MapToIPv4().ToString());
            return BuildResponse(result);
        }
        return BuildFault(-32601, Localizer.Pick(
            string.Concat(Resources.Messages.tf(), method, Resources.Messages.tG()),
            string.Concat(Resources.Messages.tg(), method, Resources.Messages.tH())));
    }

    /// <summary>
    /// Validates the three arguments, checks the license and client count, broadcasts a keyed
    /// request, awaits the answer and builds the twelve-number result. Every exit goes through
    /// Record, so each call is counted and broadcast.
    /// </summary>
    private async Task<double[]> RunExposureAsync(List<object> args, string remote)
    {
        DateTime started = DateTime.UtcNow;
        int[] values = new int[3];
        // Exactly three positive ints are required. [1, 2, 7.0] passes, while [1, 2] or [1, 0, 7]
        // fails with status 4 and request 0.
        bool ok = args.Count == 3;
        for (int i = 0; ok && i < 3; i++)
        {
            ok = TryReadPositiveInt(args[i], out values[i]);
        }
        if (!ok)
        {
            return Record(Failure(4, 0), null, remote, started,
                Localizer.Pick(Resources.Messages.th(), Resources.Messages.tI()));
        }
        int device = values[0];
        int mode = values[1];
        int request = values[2];
        // A null license manager counts as not allowed, because the comparison is against true.
        if (LicenseManager.Current?.IsFeatureAllowed(Resources.Messages.cr()) != true)
        {
            return Record(Failure(2, request), null, remote, started,
                Localizer.Pick(Resources.Messages.ti(), Resources.Messages.tJ()));
        }
        // With no hub clients nobody could answer, so this fails at once with status 5 rather than
        // waiting out the timeout.
        if (_hub.ClientCount == 0)
        {
            return Record(Failure(5, request), null, remote, started,
                Localizer.Pick(Resources.Messages.tj(), Resources.Messages.tK()));
        }

        // Interlocked.Increment gives concurrent calls distinct keys.
        string key = Resources.Messages.tk() + Interlocked.Increment(ref _seq).ToString();
        // RunContinuationsAsynchronously keeps the code after the await from running inline on the
        // thread that calls ResolvePending.
        TaskCompletionSource<JsonObject> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the broadcast, so an immediate answer finds it.
        _pending[key] = waiter;
        _hub.Broadcast(new JsonObject
        {
            [Resources.Messages.bS()] = Resources.Messages.tL(),
            [Resources.Messages.bU()] = key,
            [Resources.Messages.cr()] = device,
            [Resources.Messages.tl()] = mode,
            [Resources.Messages.cX()] = request,
            [Resources.Messages.cw()] = remote,
        });

        // Races the answer against a 2000 ms delay; the delay is not cancelled when the answer
        // wins.
        Task firstCompleted = await Task.WhenAny(waiter.Task, Task.Delay(WindowTimeoutMs));
        // 无论赢输,此后表里都不再留这一班——超时后迟到的回传不得覆盖下面的记录
        _pending.TryRemove(key, out _);
        if (firstCompleted != waiter.Task)
        {
            return Record(Failure(3, request), null, remote, started,
                Localizer.Pick(Resources.Messages.tM(), Resources.Messages.tm()));
        }

        JsonObject reply = waiter.Task.Result;
        try
        {
            // Missing fields default to status 5, point count 0 and capture time 0. A zero capture
            // time gives an age of decades, so the reply fails the age check.
            int status = (int?)reply[Resources.Messages.cx()] ?? 5;
            int pointCount = Math.Clamp((int?)reply[Resources.Messages.tN()] ?? 0, 0, int.MaxValue - 1);
            double capturedMs = (double?)reply[Resources.Messages.tn()] ?? 0;
            // Age is wall-clock now in seconds minus the capture time given in Unix milliseconds.
            // Now 1000.300 s with a capture at 1000100 ms gives 0.2 s, which passes.
            double age = (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds / 1000.0 - capturedMs / 1000.0;
            // Up to 50 ms in the future is tolerated as clock skew and clamped to 0. More than
            // that, or NaN, is a bad reply and ends as status 5.
            if (!double.IsFinite(age) || age < -0.05)
            {
                throw new InvalidDataException(Localizer.Pick(Resources.Messages.tO(), Resources.Messages.to()));
            }
            age = Math.Max(0.0, age);
            string text = (string)reply[Resources.Messages.cT()];
            // Age is checked before status, so even a failed answer that is too old reports status
            // 3 with its age and point count.
            if (age > MaxAgeS)
            {
                string ageText = (age * 1000.0).ToString(Resources.Messages.GW());
                return Record(
                    Failure(3, request, pointCount, age),
                    reply,
                    remote,
                    started,
                    Localizer.Pick(
                        Resources.Messages.tP() + ageText + Resources.Messages.NM(),
                        Resources.Messages.tp() + ageText + Resources.Messages.NM()));
            }
            // A status outside 0..5 is treated as a malformed reply and ends in the catch as
            // status 5.
            if (status < 0 || status > 5)
            {
                throw new InvalidDataException(Localizer.Pick(Resources.Messages.tQ(), Resources.Messages.tq()));
            }
            if (status != 0)
            {
                return Record(Failure(status, request, pointCount, age), reply, remote, started, text);
            }
            // Null axis elements become NaN, so they fail the finiteness test below.
            int score = (int?)reply[Resources.Messages.cY()] ?? 0;
            double[] axis = (reply[Resources.Messages.cZ()] as JsonArray)?.Select(a => (double?)a ?? double.NaN).ToArray();
            if (score <= 0 || score >= int.MaxValue)
            {
                throw new InvalidDataException(Localizer.Pick(Resources.Messages.tR(), Resources.Messages.tr()));
            }
            if (axis == null || axis.Length != 6 || axis.Any(a => !double.IsFinite(a)))
            {
                throw new InvalidDataException(Localizer.Pick(Resources.Messages.tS(), Resources.Messages.ts()));
            }
            // Success layout is 1, status 0, request, score, six axis values, age, point count.
            // Failure fills the same twelve slots with score -1 and zero axes.
            double[] result = [1.0, 0, request, score, axis[0], axis[1], axis[2], axis[3], axis[4], axis[5], age, pointCount];
            return Record(result, reply, remote, started, text);
        }
        catch (Exception ex)
        {
            // Any malformed field, including a JSON value that cannot be cast, yields status 5,
            // and the reply is still logged.
            return Record(Failure(5, request), reply, remote, started, ex.Message);
        }
    }

    /// <summary>
    /// Accepts an int, or a double within 1e-9 of a whole number. 7.0 gives 7, while 7.5, 0, null,
    /// strings and bools fail.
    /// </summary>
    private static bool TryReadPositiveInt(object raw, out int value)
    {
        value = 0;
        if (raw is int i)
        {
            value = i;
        }
        else if (raw is double d && Math.Abs(d - Math.Round(d)) < 1e-9 && d > 0 && d < int.MaxValue)
        {
            value = (int)Math.Round(d);
        }
        else
        {
            return false;
        }
        // Zero, negatives and int.MaxValue itself are rejected.
        return value > 0 && value < int.MaxValue;
    }

    private static double[] Failure(int status, int request, int pointCount = 0, double age = 0)
    {
        return [1, status, request, -1, 0, 0, 0, 0, 0, 0, age, pointCount];
    }

    /// <summary>
    /// Builds a log entry, bumps the counter and replaces _last under the lock, then broadcasts
    /// status. It returns result unchanged, so callers can return Record(...) directly.
    /// </summary>
    private double[] Record(double[] result, JsonObject reply, string remote, DateTime started, string msg)
    {
        // Axis values are logged only for status 0. The elapsed time runs from started, so it
        // includes the wait for the client.
        JsonObject entry = new()
        {
            [Resources.Messages.cv()] = DateTime.Now.ToString(Resources.Messages.cW()),
            [Resources.Messages.cw()] = remote,
            [Resources.Messages.cr()] = (int?)reply?[Resources.Messages.cr()],
            [Resources.Messages.cX()] = (int)result[2],
            [Resources.Messages.cx()] = (int)result[1],
            [Resources.Messages.cY()] = (int)result[3],
            [Resources.Messages.cy()] = (string)reply?[Resources.Messages.cy()],
            [Resources.Messages.cZ()] = (int)result[1] == 0
                ? new JsonArray(result.Skip(4).Take(6).Select(a => (JsonNode)a).ToArray())
                : null,
            [Resources.Messages.cz()] = result[10],
            [Resources.Messages.DA()] = (DateTime.UtcNow - started).TotalMilliseconds,
            [Resources.Messages.cT()] = msg,
        };
        lock (_lock)
        {
            _count++;
            _last = entry;
        }
        Broadcast();
        return result;
    }

    private static (string Method, List<object> Args) ParseRequest(string body)
    {
        // DTDs are prohibited, no resolver is set and the document is capped at 65536 characters,
        // so entities and external references are refused.
        XmlReaderSettings settings = new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 65536,
            IgnoreComments = true,
        };
        using XmlReader reader = XmlReader.Create(new StringReader(body), settings);
        XElement root = XDocument.Load(reader).Root;
        // A missing or misnamed root throws, and HandleHttpAsync turns that into fault -32700.
        if (root?.Name.LocalName != Resources.Messages.Da())
        {
            throw new InvalidDataException(
                Localizer.Pick(Resources.Messages.DB(), Resources.Messages.Db()));
        }
        // A missing method element or argument list is no error here. The method gets a default
        // name and args stays empty.
        string method = root.Element(Resources.Messages.DC())?.Value.Trim() ?? Resources.Messages.aF();
        List<object> args = [];
        IEnumerable<XElement> items = root.Element(Resources.Messages.Dc())?.Elements(Resources.Messages.DD()) ??
            Enumerable.Empty<XElement>();
        foreach (XElement item in items)
        {
            // A parameter without a value element adds null, keeping later arguments in their
            // positions.
            args.Add(ParseValue(item.Element(Resources.Messages.Dd())));
        }
        return (method, args);
    }

    /// <summary>
    /// Returns int, double, bool, string or null. A value with no typed child yields its raw text,
    /// and an unknown type or unparsable number yields null, which TryReadPositiveInt rejects.
    /// </summary>
    private static object ParseValue(XElement value)
    {
        if (value == null)
        {
            return null;
        }
        XElement typed = value.Elements().FirstOrDefault();
        if (typed == null)
        {
            return value.Value;
        }
        string text = typed.Value.Trim();
        string kind = typed.Name.LocalName;
        if (kind == Resources.Messages.DE() || kind == Resources.Messages.De())
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : null;
        }
        if (kind == Resources.Messages.DF())
        {
            // The 64-bit form is kept only when it lies strictly inside int range: 5 gives int 5,
            // while 3000000000 gives null.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) &&
                l is > int.MinValue and < int.MaxValue
                ? (int)l : null;
        }
        if (kind == Resources.Messages.Df())
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
        }
        if (kind == Resources.Messages.DG())
        {
            // Any text other than the two accepted forms yields false rather than null.
            return text == Resources.Messages.By() || text.Equals(Resources.Messages.DH(), StringComparison.OrdinalIgnoreCase);
        }
        if (kind == Resources.Messages.Dg())
        {
            // The string kind keeps its untrimmed text, unlike the numeric kinds.
            return typed.Value;
        }
        return null;
    }

    private static string FormatNumber(double value)
    {
        // NaN and infinities are written as 0. Invariant culture keeps the decimal separator
        // independent of the machine's locale.
        return (double.IsFinite(value) ? value : 0).ToString(Resources.Messages.Dh(), CultureInfo.InvariantCulture);
    }

    private static string WrapEnvelope(string content)
    {
        return Resources.Messages.DI() + content + Resources.Messages.Di();
    }

    private static string BuildResponse(double[] values)
    {
        // Each array element is formatted and wrapped on its own, in array order, inside the
        // success envelope.
        return WrapEnvelope(string.Concat(
            Resources.Messages.DJ(),
            string.Concat(values.Select(a => Resources.Messages.tD() + FormatNumber(a) + Resources.Messages.td())),
            Resources.Messages.Dj()));
    }

    private static string BuildFault(int code, string message)
    {
        // The message is XML-escaped because it can hold exception text or the caller's method
        // name.
        return Resources.Messages.DK() + code.ToString() + Resources.Messages.Dk() + SecurityElement.Escape(message) + Resources.Messages.DL();
    }

    /// <summary>
    /// Stops the host under the lock without broadcasting, and leaves _wanted as it was.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            Stop();
        }
    }

    private void ConfigureListener(KestrelServerOptions o)
    {
        // Binds all IPv4 interfaces on _port, which Start sets before building the host.
        o.Listen(IPAddress.Any, _port);
        // A larger body fails while HandleHttpAsync reads it, and the caller gets 413.
        o.Limits.MaxRequestBodySize = 64 * 1024;
    }
}
