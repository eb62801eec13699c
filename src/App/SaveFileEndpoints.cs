using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using Buffers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// Saves data sent by the page. A Save As dialog chooses directory and file name, then the
/// request body is streamed to the file and a token registered for it, so that it can
/// later be opened in the default app.
/// </summary>
internal sealed class SaveFileEndpoints
{
    /// <summary>
    /// Holds the last folder chosen in the Save As dialog and persists it through Save().
    /// </summary>
    readonly AppSettings _settings;
    public Form? Owner { get; set; }
    /// <summary>
    /// Maps token to saved file path. Entries are only ever added, so a token keeps working while
    /// the process runs, as long as the file still exists.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _saved = new();

    public SaveFileEndpoints(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Only the Messages.Cb() kind gets its own dialog filter; every other kind gets the other
    /// filter.
    /// </summary>
    static string FilterOf(string kind)
        => kind == Messages.Cb()
            ? Localizer.Pick(Messages.dR(), Messages.ds())
            : Localizer.Pick(Messages.Hl(), Messages.HM());

    /// <summary>
    /// A missing LicenseManager.Current counts as not licensed.
    /// </summary>
    static bool IsLicensed()
        => LicenseManager.Current?.IsFeatureAllowed(Messages.aI()) ?? false;

    static IResult NotLicensed()
    {
        var body = new System.Text.Json.Nodes.JsonObject
        {
            [Messages.BT()] = false,
            [Messages.FF()] = Messages.aI(),
            [Messages.aw()] = Localizer.Pick(Messages.Hm(), Messages.HN()),
        };
        return Results.Text(body.ToJsonString(), Messages.bZ());
    }

    public void MapEndpoints(WebApplication app)
    {
        app.MapPost(Messages.Hn(), Save);
        app.MapPost(Messages.HO(), ([Microsoft.AspNetCore.Mvc.FromQuery(Name = "id")] string? id) =>
        {
            // The file may have been moved or deleted since it was saved, so its existence is
            // checked again here.
            if (id == null || !_saved.TryGetValue(id, out var path) || !File.Exists(path))
            { return Results.NotFound(); }
            // When the harness variable is set, the request succeeds without launching an app.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Messages.Hq())))
            { return Results.Ok(); }
            // UseShellExecute opens the file in whichever app is associated with its extension.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex)
            { return Results.Json(new { success = false, error = ex.Message }); }
            return Results.Ok();
        });
    }

    /// <summary>
    /// Makes a file name (without directory separators) safe: removes characters that cannot be
    /// used in Windows paths and surrounding whitespace/dots.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        // Example: "  ..report:v1.. " becomes "report_v1". The 120-character cap applies before
        // the extension is appended, so the extension is never cut off.
        foreach (var c in Path.GetInvalidFileNameChars())
        { name = name.Replace(c, '_'); }
        name = name.Trim().Trim('.');
        if (name.Length > 120) { name = name[..120]; }
        return name.Length == 0 ? Localizer.Pick(Messages.Ho(), Messages.HP()) : name;
    }

    /// <summary>
    /// Asks before a save replaces a file at a path the dialog did not ask about (its extension
    /// was added after). No is the default. Run on the UI thread.
    /// </summary>
    internal static bool ConfirmReplace(IWin32Window owner, string path, string title)
        => MessageBox.Show(owner, path + Localizer.Pick(Messages.XH(), Messages.Xh()), title,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Run on the UI thread. Invokes the Owner form if available and not disposed.</summary>
    T Ui<T>(Func<T> f)
        => Owner is not null && !Owner.IsDisposed ? (T)Owner.Invoke(f) : f();

    /// <summary>
    /// Maps kind to extension and filter. An unknown kind is rejected before any dialog opens.
    /// </summary>
    static readonly Dictionary<string, (string Ext, string Filter)> Kinds = new()
    {
        [Messages.Hp()] = (Messages.HQ(), Messages.Hl()),
        [Messages.Cb()] = (Messages.Br(), Messages.dR()),
    };

    async Task<IResult> Save(HttpContext ctx,
        [Microsoft.AspNetCore.Mvc.FromQuery(Name = "kind")] string? kind,
        [Microsoft.AspNetCore.Mvc.FromQuery(Name = "name")] string? name)
    {
        // The license check comes first, so an unlicensed page never sees a dialog.
        if (!IsLicensed()) { return NotLicensed(); }
        if (kind is null || !Kinds.TryGetValue(kind, out var spec)) { return Results.BadRequest(); }
        var fileName = SanitizeFileName(string.IsNullOrWhiteSpace(name) ? Localizer.Pick(Messages.Ho(), Messages.HP()) : name)
            + spec.Ext;

        string? path;
        var saveDataDir = Environment.GetEnvironmentVariable(Messages.Hq());
        if (!string.IsNullOrWhiteSpace(saveDataDir))
        {
            // E2E harness: use Save Folder without Save As.
            Directory.CreateDirectory(saveDataDir);
            // This branch never updates QuoteDir.
            path = Path.Combine(Path.GetFullPath(saveDataDir), fileName);
        }
        else if (Owner is null)
        {
            // The dialog needs an owner window, so without one the save fails instead of showing
            // an unparented dialog.
            return Results.Json(new
            {
                success = false,
                error = Localizer.Pick(Messages.Xb(), Messages.XC()),
            });
        }
        else
        {
            // Use the last folder; fall back to a folder under Documents.
            var start = _settings.QuoteDir;
            if (string.IsNullOrWhiteSpace(start) || !Directory.Exists(start))
            {
                start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Messages.dO(), Messages.Xc());
            }
            // A creation failure is ignored because the dialog can still open somewhere else.
            try { Directory.CreateDirectory(start); } catch { }

            var title = kind == Messages.Cb()
                ? Localizer.Pick(Messages.XF(), Messages.Xf())
                : Localizer.Pick(Messages.XE(), Messages.Xe());
            // Invoke blocks this request until the dialog closes.
            path = Ui(() =>
            {
                using SaveFileDialog dlg = new()
                {
                    Filter = FilterOf(kind),
                    DefaultExt = spec.Ext.TrimStart('.'),
                    AddExtension = true,
                    FileName = fileName,
                    InitialDirectory = start,
                    Title = title,
                    OverwritePrompt = true,
                };
                return dlg.ShowDialog(Owner) == DialogResult.OK ? dlg.FileName : null;
            });

            if (path is null)
            {
                return Results.Json(new { success = false, cancelled = true });
            }
            // Example: the user types "plan", and spec.Ext is appended to it. The dialog asked
            // about the name without it, so a file at the new path is asked about here.
            if (!string.Equals(Path.GetExtension(path), spec.Ext, StringComparison.OrdinalIgnoreCase))
            {
                path += spec.Ext;   // When the dialog keeps the user input without adding an extension
                if (File.Exists(path) && !Ui(() => ConfirmReplace(Owner, path, title)))
                {
                    return Results.Json(new { success = false, cancelled = true });
                }
            }
            // Save the directory as the last location for next time.
            _settings.QuoteDir = Path.GetDirectoryName(path);
            _settings.Save();
        }

        // The body is written to a temporary file next to the target, then moved over it. A failed
        // copy leaves any existing target untouched.
        var tmp = path + Messages.fB();
        try
        {
            await using (var fs = File.Create(tmp))
            {
                await ctx.Request.Body.CopyToAsync(fs);
            }
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException ioEx)
        {
            // A failure to delete is ignored so that the original error is the one reported.
            try { File.Delete(tmp); } catch { }
            return Results.Json(new
            {
                success = false,
                error = Localizer.Pick(ioEx.Message + Messages.XD(), ioEx.Message + Messages.Xd()),
            });
        }
        catch (UnauthorizedAccessException uaEx)
        {
            try { File.Delete(tmp); } catch { }
            return Results.Json(new { success = false, error = uaEx.Message });
        }

        // A random token is returned so the page can refer to the file without sending a path
        // back.
        var id = Guid.NewGuid().ToString(Messages.Ci());
        _saved[id] = path;
        return Results.Json(new { success = true, path, id });
    }
}
