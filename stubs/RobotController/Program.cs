// Stand-in for a robot controller (a device that can't be had here). It serves, on the loopback host and ports given
// on its command line, what the program's controller code calls:
//   --rtde PORT       the real-time data exchange (Rtde.cs)
//   --dashboard PORT  the dashboard text port: a welcome line, then one reply line per command line
//   --secondary PORT  the secondary script port: each connection sends one script, run as it closes
//   --api PORT        the HTTP API: robot identity, version, program state, loaded program, program list, program
//                     documents and uploads, cabinet and flange status, robot model, flange signals, the info probe
//   --host ADDRESS    the address to listen on (127.0.0.1); --version X.Y.Z the controller version (10.1.0);
//   --step-file PATH  the simulator step file: its factor scales the controller clock
// A port left out is not served. Runs until it is stopped.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RobotController;
using M = Resources.Messages;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
var host = IPAddress.Parse(options.GetValueOrDefault("host", "127.0.0.1"));
int Port(string name) => options.TryGetValue(name, out var p) ? int.Parse(p) : 0;
var controller = new Controller(options.GetValueOrDefault("version", "10.1.0"), options.GetValueOrDefault("step-file"));
var robotName = "stand-in " + M.Nd();

Listen(Port("rtde"), client => new Rtde(controller, client).Run());
Listen(Port("dashboard"), Dashboard);
Listen(Port("secondary"), Secondary);
if (Port("api") > 0) StartApi(Port("api"));
new Thread(() =>
{
    var clock = System.Diagnostics.Stopwatch.StartNew();
    double last = 0;
    while (true)
    {
        Thread.Sleep(8);
        double now = clock.Elapsed.TotalSeconds;
        controller.Tick(now - last);
        last = now;
    }
}) { IsBackground = true }.Start();
Console.WriteLine($"robot controller stand-in {controller.Version} on {host}");
var stop = new ManualResetEventSlim();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => stop.Set());
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => stop.Set());
stop.Wait();

void Listen(int port, Action<TcpClient> serve)
{
    if (port <= 0) return;
    var listener = new TcpListener(host, port);
    listener.Start();
    new Thread(() =>
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => serve(client)) { IsBackground = true }.Start();
        }
    }) { IsBackground = true }.Start();
}

void Dashboard(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        writer.WriteLine("Connected: robot controller stand-in dashboard");
        while (reader.ReadLine() is string line)
            writer.WriteLine(line.Trim() == M.xi() ? "Version " + controller.Version : "Unknown command: " + line.Trim());
    }
    catch (IOException) { }
}

void Secondary(TcpClient client)
{
    using var _ = client;
    try
    {
        using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
        controller.RunScript(reader.ReadToEnd());
    }
    catch (IOException) { }
}

void StartApi(int port)
{
    var builder = WebApplication.CreateBuilder();
    builder.Logging.ClearProviders();
    builder.WebHost.ConfigureKestrel(k => k.Listen(host, port));
    var app = builder.Build();
    // Paths are compared as written (ordinal): the API's own names are the program's table members.
    app.Run(async ctx =>
    {
        var (status, answer) = await ApiAsync(ctx.Request);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(answer.ToJsonString());
    });
    app.StartAsync().GetAwaiter().GetResult();
}

async Task<(int, JsonNode)> ApiAsync(HttpRequest request)
{
    string path = request.Path.Value ?? "", api = M.mB(), programs = api + M.yg();
    bool get = HttpMethods.IsGet(request.Method), put = HttpMethods.IsPut(request.Method);
    lock (controller.Lock)
    {
        if (get && path == "/tool/signals") return (200, controller.ToolSignals());
        if (get && path == M.xw()) return (200, new JsonObject { [M.xX()] = M.jN(), [M.xx()] = M.jK() });
        if (get && path == M.xY()) return (200, new JsonObject { [M.Bu()] = "stand-in arm", [M.xy()] = "six revolute joints" });
        if (get && path == api + M.Vc()) return (200, new JsonObject { [M.hb()] = "20260001", [M.yL()] = robotName });
        if (get && path == api + "info") return (200, new JsonObject { ["version"] = controller.Version, ["robotName"] = robotName });
        if (get && path == api + M.yk()) return (200, new JsonObject { [M.yl()] = controller.Version });
        if (get && path == api + M.YA()) return (200, new JsonObject { [M.cS()] = "STOPPED" });
        if (get && path == api + M.YY()) return (200, new JsonObject { [M.Bu()] = controller.Loaded });
        if (get && path == programs)
            return (200, new JsonObject { [M.Ya()] = new JsonArray(controller.Programs.Keys.Select(n => (JsonNode)new JsonObject { [M.Bu()] = n }).ToArray()) });
        if (get && path.StartsWith(programs))
            return controller.Programs.TryGetValue(path[programs.Length..], out var document) ? (200, document.DeepClone()) : Error(404, "no such program");
    }
    if (put && path == api + M.YY())
    {
        string? name = (string?)(await JsonNode.ParseAsync(request.Body))?[M.Bu()];
        lock (controller.Lock)
        {
            if (name == null || !controller.Programs.ContainsKey(name)) return Error(404, "no such program");
            controller.Loaded = name;
            return (200, new JsonObject { [M.Bu()] = name });
        }
    }
    if (put && path == programs && request.HasFormContentType)
    {
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile(M.CI());
        if (file == null || !file.FileName.EndsWith(M.yG())) return Error(400, "no program file");
        string name = file.FileName[..^M.yG().Length];
        if (JsonNode.Parse(file.OpenReadStream()) is not JsonObject document) return Error(400, "not a program");
        lock (controller.Lock)
        {
            // The loaded program can't be replaced while it is loaded.
            if (name == controller.Loaded) return Error(409, "program is loaded");
            controller.Programs[name] = document;
            return (200, new JsonObject { [M.Bu()] = name });
        }
    }
    return Error(404, "not found");
}

static (int, JsonNode) Error(int status, string text) => (status, new JsonObject { [M.aX()] = text });
