/*
 * Starts the desktop app. It reads command-line arguments to choose a data directory, an optional
 * file to open and a port, then starts an ASP.NET Core server that listens only on loopback and
 * shows a Windows Forms window pointed at it. Main builds each service once, hands them to
 * BuildApp to register routes, and after the server starts it gives the services the main form as
 * Owner and wires the hub's confirmation callbacks. Application.Run blocks until the window
 * closes; then the server is stopped and several services are disposed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Assistant;

namespace App;

internal static class Program
{
    /// <summary>
    /// Gives major.minor.build of the assembly version, or a resource string when the assembly has
    /// no version.
    /// </summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? Resources.Messages.gi();
    /// <summary>
    /// The default sits under local application data; Main or MigrateLegacyDataDir may replace it
    /// before any service reads it.
    /// </summary>
    public static string DataDir { get; private set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.Messages.dO());
    /// <summary>
    /// Static, unlike the other services, so Main can set their Owner and BuildApp can map their
    /// routes without passing them around.
    /// </summary>
    private static readonly ExportEndpoints Exports = new();
    private static readonly FilePickerService FilePicker = new();
    public static Form? Window { get; private set; }
    public static string[] StartArgs { get; private set; } = [];

    [STAThread]
    static int Main(string[] args)
    {
        // Invariant culture makes parsing of numeric arguments and query values, and formatting in
        // the log, independent of the user's locale; the default covers threads created later, the
        // next line the current one.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        bool hasDataDir = false;
        // Stops one short of the end so args[i + 1] always exists, which means a flag given as the
        // last argument is ignored. The comparison ignores case, and if the flag repeats, the last
        // value wins.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(Resources.Messages.gJ(), StringComparison.OrdinalIgnoreCase)) { DataDir = Path.GetFullPath(args[i + 1]); hasDataDir = true; }
        if (!hasDataDir) MigrateLegacyDataDir(); // pre-rename default path folds into the current one
        Directory.CreateDirectory(DataDir);
        // Waits up to 20 seconds for the process with the given id to exit, ignoring any failure.
        // It then removes the flag and its value so later scans and StartArgs never see them, and
        // only the first match is handled. For example, [flag, "1234", "a.step"] becomes
        // ["a.step"].
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == Resources.Messages.eV() && int.TryParse(args[i + 1], out int pid)) { try { using var p = Process.GetProcessById(pid); p.WaitForExit(20000); } catch { } args = args.Where((_, j) => j != i && j != i + 1).ToArray(); break; }
        string? file = null; int port = 0;
        // Each match overwrites port, and a value that fails to parse sets it back to 0.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == Resources.Messages.gj()) int.TryParse(args[i + 1], out port);
        // Picks the first argument that names an existing file, skipping arguments with the
        // resource prefix and the port's text; a relative path is made absolute only when it
        // reaches StartFile.
        file = args.FirstOrDefault(s => !s.StartsWith(Resources.Messages.eu()) && File.Exists(s) && s != port.ToString());
        if (file != null && Directory.Exists(file)) file = null;
        Bootstrap.Initialize();
        // Probe mode returns the probe's exit code before settings load or the server starts; a
        // mode given on the command line overrides the resource default.
        for (int i = 0; i < args.Length - 1; i++) if (args[i].Equals(Resources.Messages.gK(), StringComparison.OrdinalIgnoreCase)) return WebGlProbe.Run(args[i + 1], GraphicsMode.ParseModeArgument(args) ?? Resources.Messages.EO());
        // A graphics mode given on the command line beats the saved setting, and StartArgs keeps
        // the arguments without the process-id pair.
        var settings = AppSettings.Load(); Localizer.Lang = settings.Language; GraphicsMode.Mode = GraphicsMode.ParseModeArgument(args) ?? GraphicsMode.NormalizeMode(settings.GpuMode); StartArgs = args;
        Logger.Append(Resources.Messages.ev(), $"{Resources.Messages.gk()}{Version}{Resources.Messages.cG()}{Environment.OSVersion.VersionString}{Resources.Messages.cG()}{(Environment.Is64BitOperatingSystem ? Resources.Messages.gl() : Resources.Messages.gL())}{Resources.Messages.gM()}{Environment.ProcessorCount}{Resources.Messages.gm()}{GraphicsMode.Mode}{Resources.Messages.gN()}{(SystemInformation.TerminalServerSession ? Resources.Messages.gO() : Resources.Messages.gn())}{Resources.Messages.cG()}{Resources.Messages.go()}{Screen.PrimaryScreen?.Bounds.Width}{Resources.Messages.gP()}{Screen.PrimaryScreen?.Bounds.Height}{Resources.Messages.gp()}{DataDir}");

        var store = new Buffers.LicenseManager(DataDir);
        var hub = new SessionHub();
        var documents = new DocumentService();
        var library = new LibraryServer(settings);
        var freeCad = new FreeCadService(settings);
        var urcaps = new UrcapService();
        var folders = new FolderEndpoints(settings);
        var saveFiles = new SaveFileEndpoints(settings);
        var packages = new PackageManager(settings);
        var bridge = new BridgeServer(settings);
        // The media job service resolves picked paths through the shared static FilePicker.
        var mediaJobs = new MediaJobService(packages, FilePicker.ResolvePickedPath);
        // The services below are created once and shared by the routes that BuildApp registers.
        var cleanup = new CleanupService(packages); CleanupService.ScheduleCleanup(packages, TimeSpan.FromSeconds(30));
        hub.Camera = new CameraServer(hub, settings);
        if (file != null) documents.StartFile = Path.GetFullPath(file);
        // A missing, unparsed, zero or negative port falls back to PickPort.
        port = port > 0 ? port : PickPort(5199, 5219);
        WebApplication app;
        // StartAsync is awaited synchronously. If building or starting fails, the user sees the
        // message, the process exits with code 2, and no window is created.
        try { app = BuildApp(port, hub, documents, library, freeCad, store, urcaps, folders, saveFiles, settings, packages, bridge, mediaJobs, cleanup); app.StartAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { MessageBox.Show(Localizer.Pick(Resources.Messages.gQ(), Resources.Messages.gq()) + ex.Message, Resources.Messages.dO(), MessageBoxButtons.OK, MessageBoxIcon.Error); return 2; }
        // The token URL for this port is what the window loads.
        string url = AccessGuard.BuildTokenUrl(port);
        // Every service that takes an Owner gets the same form, and this is set only after the
        // server is already running.
        var form = new MainForm(url, false, hub, settings); Window = form; documents.Owner = form; library.Owner = form; freeCad.Owner = form; urcaps.Owner = form; folders.Owner = form; saveFiles.Owner = form; packages.Owner = form; bridge.Owner = form; Exports.Owner = form; FilePicker.Owner = form;
        // Invoke runs the dialog on the UI thread and blocks the calling thread until the user
        // answers. The second button is the default, so a quick Enter refuses, and a disposed form
        // always refuses.
        hub.ConfirmWrite = text => !form.IsDisposed && (bool)form.Invoke(() => MessageBox.Show(form, text, Localizer.Pick(Resources.Messages.wT(), Resources.Messages.wt()), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
        hub.ConfirmCertificate = text => !form.IsDisposed && (bool)form.Invoke(() => MessageBox.Show(form, text, Localizer.Pick(Resources.Messages.wU(), Resources.Messages.wu()), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
        Application.Run(form);
        // Waits at most two seconds for the server to stop; a failure there does not stop the
        // disposals that follow.
        try { app.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult(); } catch { }
        freeCad.Dispose(); mediaJobs.Dispose(); packages.Dispose(); bridge.Dispose(); hub.Dispose();
        return 0;
    }

    /// <summary>
    /// The legacy folder is a sibling of DataDir. It is moved only when the current folder is
    /// missing and the legacy one exists, and if the move fails the app keeps using the legacy
    /// path.
    /// </summary>
    private static void MigrateLegacyDataDir()
    {
        string legacy = Path.Combine(Path.GetDirectoryName(DataDir)!, Resources.Messages.gR());
        if (Directory.Exists(DataDir) || !Directory.Exists(legacy)) return;
        try { Directory.Move(legacy, DataDir); } catch { DataDir = legacy; }
    }

    /// <summary>
    /// Tries ports lo through hi in order by briefly binding a loopback listener, and returns the
    /// first that binds. When all 21 ports from 5199 to 5219 are busy, binding port 0 lets the OS
    /// assign a free port.
    /// </summary>
    private static int PickPort(int lo, int hi)
    {
        for (int p = lo; p <= hi; p++)
        {
            try { var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, p); listener.Start(); listener.Stop(); return p; }
            catch { }
        }
        var any = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); any.Start();
        int fallback = ((IPEndPoint)any.LocalEndpoint).Port;
        any.Stop();
        return fallback;
    }

    private static WebApplication BuildApp(int port, SessionHub hub, DocumentService documents, LibraryServer library, FreeCadService freeCad, Buffers.LicenseManager store, UrcapService urcaps, FolderEndpoints folders, SaveFileEndpoints saveFiles, AppSettings settings, PackageManager packages, BridgeServer bridge, MediaJobService mediaJobs, CleanupService cleanup)
    {
        // The content root is the executable's folder, while static assets come from AssetFiles.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, WebRootPath = AssetFiles.Root });
        builder.Logging.ClearProviders();
        // Kestrel listens on loopback only, and request bodies may be up to 2147483648 bytes,
        // which is 2 GiB.
        builder.WebHost.ConfigureKestrel(o => { o.Listen(IPAddress.Loopback, port); o.Limits.MaxRequestBodySize = 2147483648; });
        var app = builder.Build();
        // Registered first, so these two headers are set on every response, including ones the
        // origin guard rejects.
        app.Use((ctx, next) => { ctx.Response.Headers[Resources.Messages.aBo()] = Resources.Messages.aBP(); ctx.Response.Headers[Resources.Messages.aBp()] = Resources.Messages.aBQ(); return next(); });
        // The guard is placed ahead of WebSockets, static files and all mapped routes, so it sees
        // every request that reaches them.
        AccessGuard.AddOriginGuard(app, port);
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        var contentTypes = new FileExtensionContentTypeProvider();
        contentTypes.Mappings[Resources.Messages.fK()] = Resources.Messages.ej(); contentTypes.Mappings[Resources.Messages.fL()] = Resources.Messages.gr(); contentTypes.Mappings[Resources.Messages.fN()] = Resources.Messages.gS(); contentTypes.Mappings[Resources.Messages.fn()] = Resources.Messages.gs(); contentTypes.Mappings[Resources.Messages.gT()] = Resources.Messages.gt(); contentTypes.Mappings[Resources.Messages.gU()] = Resources.Messages.gu(); contentTypes.Mappings[Resources.Messages.gV()] = Resources.Messages.GH(); contentTypes.Mappings[Resources.Messages.gv()] = Resources.Messages.fz(); contentTypes.Mappings[Resources.Messages.gW()] = Resources.Messages.gw();
        // Must come before UseStaticFiles, because it only rewrites a folder request to its
        // default file for the static file middleware to serve.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = AssetFiles.Provider });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = AssetFiles.Provider, ContentTypeProvider = contentTypes, OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = Resources.Messages.fy() });
        // Plain HTTP requests get 400 and requests without an Origin header get 403. Otherwise the
        // hub owns the socket until the client leaves or the request is aborted, and then the
        // socket is disposed.
        app.Map(Resources.Messages.gX(), async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            if (string.IsNullOrEmpty(ctx.Request.Headers.Origin)) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.RunClientAsync(socket, ctx.RequestAborted);
        });
        app.MapGet(Resources.Messages.gx(), () => Results.Json(new { version = Version, dataDir = DataDir }));
        app.MapGet(Resources.Messages.gY(), () => Results.Json(new { zoom = AppSettings.ClampZoom(settings.UiZoom), language = Localizer.Lang, active = GraphicsMode.Mode, value = GraphicsMode.NormalizeMode(settings.GpuMode) }));
        // Only the saved value changes here; GraphicsMode.Mode stays as it was set at startup, so
        // active and value in the reply can differ.
        app.MapPost(Resources.Messages.gy(), ([FromQuery(Name = "value")] string value) => { settings.GpuMode = GraphicsMode.NormalizeMode(value); settings.Save(); Logger.Append(Resources.Messages.qb(), $"{Resources.Messages.wV()}{settings.GpuMode}{Resources.Messages.wv()}{GraphicsMode.Mode}{Resources.Messages.cg()}"); return Results.Json(new { ok = true, active = GraphicsMode.Mode, value = settings.GpuMode }); });
        app.MapPost(Resources.Messages.gZ(), () =>
        {
            // BeginInvoke queues the relaunch on the UI thread and returns at once, so the reply
            // is sent without waiting for it.
            if (Window is not MainForm form || form.IsDisposed) return Results.Json(new { ok = false });
            form.BeginInvoke(new Action(form.Relaunch));
            return Results.Json(new { ok = true });
        });
        // The body is stored as a log entry, cut to its first 4000 characters.
        app.MapPost(Resources.Messages.gz(), async (HttpContext ctx) => { using var reader = new StreamReader(ctx.Request.Body); string log = await reader.ReadToEndAsync(); Logger.Append(Resources.Messages.qb(), log.Length > 4000 ? log[..4000] : log); return Results.Ok(); });
        app.MapPost(Resources.Messages.HA(), () =>
        {
            try
            {
                Directory.CreateDirectory(Logger.Dir);
                // The shell opens the log folder, which is created first so the call has something
                // to open; any failure returns 500 with the exception message.
                Process.Start(new ProcessStartInfo { FileName = Logger.Dir, UseShellExecute = true });
                return Results.Json(new { ok = true, path = Logger.Dir });
            }
            catch (Exception ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: StatusCodes.Status500InternalServerError); }
        });
        app.MapPost(Resources.Messages.Ha(), ([FromQuery(Name = "value")] string value) => { settings.SetLanguage(value); return Results.Json(new { ok = true, language = Localizer.Lang }); });
        app.MapPost(Resources.Messages.HB(), ([FromQuery(Name = "value")] double value) => { settings.SetUiZoom(value); return Results.Json(new { ok = true, zoom = settings.UiZoom }); });
        // Errors from SetPort become 400; when no camera is set, the reply is still ok.
        app.MapPost(Resources.Messages.Hb(), ([FromQuery(Name = "port")] int port) => { try { hub.Camera?.SetPort(port); return Results.Json(new { ok = true, port }); } catch (Exception ex) { return Results.Json(new { ok = false, error = ex.Message }, statusCode: StatusCodes.Status400BadRequest); } });
        // Each service adds its own routes to the same app, behind the same middleware.
        documents.MapEndpoints(app);
        library.MapRoutes(app);
        freeCad.MapRoutes(app);
        store.MapEndpoints(app);
        MiscEndpoints.MapEndpoints(app);
        urcaps.MapRoutes(app);
        folders.MapEndpoints(app);
        saveFiles.MapEndpoints(app);
        packages.MapRoutes(app);
        mediaJobs.MapEndpoints(app);
        cleanup.MapEndpoints(app);
        bridge.MapRoutes(app);
        new CopilotBridge(hub).MapRoutes(app);
        new WebFetcher().MapFetchRoutes(app);
        Exports.MapEndpoints(app);
        FilePicker.MapEndpoints(app);
        return app;
    }
}
