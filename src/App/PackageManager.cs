using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;

namespace App;

/// <summary>
/// The add-on packages: each installed package is a folder under the packages root in the data folder, holding
/// its version in a "version" file and its service program under the package's name. A render request goes to
/// the render package's service: the program is started with the request JSON on its standard input and
/// answers with one JSON object on its standard output.
/// </summary>
internal sealed class PackageManager(AppSettings settings) : IDisposable
{
    /// <summary>The packages the program knows.</summary>
    public static readonly string[] Packages = [Resources.Messages.PV()];

    /// <summary>A development run (a debugger attached) skips the package version check.</summary>
    public static bool IsDev => Debugger.IsAttached;

    public Form? Owner { get; set; }
    public string PackagesRoot { get; } = Path.Combine(Program.DataDir, "packages");
    public string WorkDir { get; } = Path.Combine(Program.DataDir, "work");
    public string WarpDir { get; } = Path.Combine(Program.DataDir, "work", "warp");

    /// <summary>True while a render request runs.</summary>
    public bool Busy => Volatile.Read(ref _busy) > 0;

    private int _busy;
    private readonly List<Process> _services = new();

    public bool HasInstalledDir(string pkg) => Directory.Exists(Path.Combine(PackagesRoot, pkg));

    /// <summary>The installed package's version, or null when it has none.</summary>
    public string? ReadInstalledVersion(string pkg)
    {
        var file = Path.Combine(PackagesRoot, pkg, "version");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    public void Uninstall(string pkg)
    {
        StopService(pkg);
        var dir = Path.Combine(PackagesRoot, pkg);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>Stops every running process of that program name, the services this manager started among them.</summary>
    public void StopService(string exe)
    {
        // An empty name would match every process on Linux.
        if (string.IsNullOrEmpty(exe)) return;
        foreach (var p in Process.GetProcessesByName(exe))
            using (p) try { p.Kill(true); p.WaitForExit(3000); } catch { }
    }

    public async Task<JsonObject> SendWarpRequest(JsonObject request, CancellationToken ct)
    {
        var pkg = Resources.Messages.PV();
        var exe = Path.Combine(PackagesRoot, pkg, pkg);
        Directory.CreateDirectory(WarpDir);
        Interlocked.Increment(ref _busy);
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = WarpDir,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            lock (_services) _services.Add(p);
            try
            {
                await p.StandardInput.WriteAsync(request.ToJsonString());
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync(ct);
                var error = p.StandardError.ReadToEndAsync(ct);
                await p.WaitForExitAsync(ct);
                if (p.ExitCode != 0) throw new InvalidOperationException((await error).Trim() is { Length: > 0 } e ? e : $"{pkg} exited with code {p.ExitCode}");
                return JsonNode.Parse(await output) as JsonObject ?? new JsonObject();
            }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch { }
                throw;
            }
            finally { lock (_services) _services.Remove(p); }
        }
        finally { Interlocked.Decrement(ref _busy); }
    }

    public void MapRoutes(WebApplication app) { }

    public void Dispose()
    {
        lock (_services)
            foreach (var p in _services) try { p.Kill(true); } catch { }
    }
}
