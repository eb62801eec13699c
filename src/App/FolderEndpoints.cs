using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// Folder selection for configuration backups: choose a folder, save files into it and open it
/// in the file manager.
/// </summary>
internal sealed class FolderEndpoints
{
    // Extensions of the files that may be saved into a chosen folder.
    static readonly string[] Allowed = new[] { Messages.HT(), Messages.BS(), Messages.Ht(), Messages.BQ() };

    /// <summary>
    /// Holds RobotDocDir, the last folder chosen in the folder dialog.
    /// </summary>
    readonly AppSettings _settings;
    public Form? Owner { get; set; }

    /// <summary>Chosen directory ID -> path.</summary>
    readonly ConcurrentDictionary<string, string> _dirs = new();

    public FolderEndpoints(AppSettings settings) => _settings = settings;

    public void MapEndpoints(WebApplication app)
    {
        app.MapPost(Messages.HR(), Pick);
        app.MapPost(Messages.Hr(), Save);
        app.MapPost(Messages.HS(), OpenFolder);
    }

    /// <summary>
    /// Validates a relative path (<c>default/config.xml</c>) and makes it an absolute
    /// path under <paramref name="root"/>. The final extension is limited to
    /// <see cref="Allowed"/> (no '..' escape). Returns null if it is invalid.
    /// </summary>
    internal static string? ResolveSafePath(string root, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) { return null; }
        // Separator of both '/' and '\' are treated as '/'.
        var parts = relative.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only "file" or "subfolder/file" is accepted.
        if (parts.Length < 1 || parts.Length > 2) { return null; }
        for (var i = 0; i < parts.Length; i++)
        {
            var p = parts[i];
            foreach (var c in Path.GetInvalidFileNameChars()) { p = p.Replace(c, '_'); }
            // Trimming dots turns ".." into an empty segment, which is rejected. So "../x" fails
            // here, and "a/../b" already fails on its segment count.
            p = p.Trim().Trim('.');
            if (p.Length == 0) { return null; }
            parts[i] = p;
        }
        // Only the allowed extensions.
        if (!Allowed.Contains(Path.GetExtension(parts[^1]).ToLowerInvariant())) { return null; }
        // Even after the checks above, the combined path must still start with the normalized
        // root, or it is rejected.
        var full = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + Messages.Hs();
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>Run on the UI thread. Invokes the Owner form if available and not disposed.</summary>
    T Ui<T>(Func<T> f)
        => Owner is not null && !Owner.IsDisposed ? (T)Owner.Invoke(f) : f();

    /// <summary>Lets the user choose a folder (starting at the previous one) and returns an ID for it.</summary>
    IResult Pick()
    {
        var e2eDir = Environment.GetEnvironmentVariable(Messages.HU());
        string? path;
        // The harness folder is used as given and is not stored in settings.
        if (!string.IsNullOrWhiteSpace(e2eDir))
        {
            // E2E harness: use save folder without the dialog.
            path = e2eDir;
        }
        else
        {
            // Open in the previous folder; fall back to a folder under Documents.
            var start = _settings.RobotDocDir;
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
            {
                start = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Messages.dO(), Messages.Hu());
            }
            try { Directory.CreateDirectory(start); } catch { }

            // This is checked after the start folder is created, so that folder may exist even
            // when picking fails.
            if (Owner is null)
            {
                return Results.Json(new { success = false, error = Localizer.Pick(Messages.HV(), Messages.Hv()) });
            }

            path = Ui(() =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = Localizer.Pick(Messages.XG(), Messages.Xg()),
                    SelectedPath = start,
                    ShowNewFolderButton = true,
                };
                return dlg.ShowDialog(Owner) == DialogResult.OK ? dlg.SelectedPath : null;
            });

            if (path is null) { return Results.Json(new { success = false, cancelled = true }); }
            _settings.RobotDocDir = path;
            _settings.Save();
        }
        // A chosen folder can be missing, for example a harness path, so it is created here.
        // Creation errors are returned to the page.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) { return Results.Json(new { success = false, error = ex.Message }); }

        var id = Guid.NewGuid().ToString(Messages.Ci());
        // The full path is stored so that ResolveSafePath compares against a normalized root.
        _dirs[id] = Path.GetFullPath(path);
        return Results.Json(new { success = true, dirId = id, path = _dirs[id] });
    }

    /// <summary>
    /// Saves the request body as a file within the chosen directory, keeping a subfolder
    /// if the name contains one and preventing escape from the directory.
    /// </summary>
    async Task<IResult> Save(HttpContext ctx,
        [Microsoft.AspNetCore.Mvc.FromQuery(Name = "dir")] string? dir,
        [Microsoft.AspNetCore.Mvc.FromQuery(Name = "name")] string? name)
    {
        // The dir must be an ID issued by Pick in this process. IDs are held only in memory.
        if (dir == null || !_dirs.TryGetValue(dir, out var root))
        {
            return Results.BadRequest();
        }
        var path = ResolveSafePath(root, name);
        if (path is null) { return Results.BadRequest(); }

        // Needed when the name includes a subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + Messages.fB();
        await using (var fs = File.Create(tmp))
        {
            await ctx.Request.Body.CopyToAsync(fs);
        }
        try
        {
            // The target is replaced only after the whole body has been written to the temporary
            // file.
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException e)
        {
            try { File.Delete(tmp); } catch { }
            return Results.Json(new { success = false, error = e.Message });
        }
        return Results.Json(new { success = true, path });
    }

    /// <summary>Opens a chosen directory in the file manager.</summary>
    IResult OpenFolder([Microsoft.AspNetCore.Mvc.FromQuery(Name = "dir")] string? dir)
    {
        if (dir == null || !_dirs.TryGetValue(dir, out var path) || !Directory.Exists(path))
        {
            return Results.NotFound();
        }
        // When the harness variable is set, the request succeeds without opening a window.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Messages.HU())))
        {
            return Results.Ok();
        }
        Process.Start(new ProcessStartInfo(Messages.GC(), Messages.bQ() + path + Messages.bQ()) { UseShellExecute = true });
        return Results.Ok();
    }
}
