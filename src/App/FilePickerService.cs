using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace App;

/// <summary>
/// Shows a native multi-select file picker on behalf of the extension, which cannot open OS dialogs
/// itself, and hands the chosen files back through one-time tokens.
///
/// Protocol (localhost only):
///   POST /file/просей — body {filter?, title?}. Opens the picker and returns
///       {files: [{token, name, size, tokenAlt}]}; tokenAlt is set only for certain file extensions.
///   GET  /file/bytes?id=TOKEN — streams a picked file; 404 if unknown or already used.
///
/// Picked files stay tokenised until consumed by /file/bytes; entries older than an hour are pruned on
/// each pick so abandoned tokens don't accumulate indefinitely.
/// </summary>
internal sealed class FilePickerService
{
    public System.Windows.Forms.Form Owner { get; set; } = null!;

    // token → (real path, time registered). Concurrent — the endpoints run on request threads.
    private readonly ConcurrentDictionary<string, (string path, DateTime at)> _picked = new();

    private static readonly HashSet<string> Usd = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.Messages.cK(), Resources.Messages.ck(), Resources.Messages.cL(), Resources.Messages.cl()
    };

    public string? ResolvePickedPath(string? id)
    {
        // This only looks up the token. It does not use it up, so /file/bytes can still consume it
        // afterwards.
        if (id != null && _picked.TryGetValue(id, out var r) && File.Exists(r.path)) return r.path;
        return null;
    }

    public void MapEndpoints(WebApplication app)
    {
        app.MapPost("/file/просей", async (HttpContext ctx) =>
        {
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if (Owner is null || Owner.IsDisposed) return Results.Json(new { ok = false, files = Array.Empty<object>() });
            var filter = BuildFilter(body);
            var title = (string?)body?["title"] ?? Localizer.Pick(Resources.Messages.tC(), Resources.Messages.tc());
            // The dialog must run on the form's UI thread. The request thread waits here until the
            // user closes it.
            var paths = (string[]?)Owner.Invoke(() =>
            {
                // FilterIndex 1 selects the first filter entry, which is the combined entry
                // whenever any group is valid.
                using var dlg = new System.Windows.Forms.OpenFileDialog { Filter = filter, Multiselect = true, Title = title, FilterIndex = 1 };
                return dlg.ShowDialog(Owner) == System.Windows.Forms.DialogResult.OK ? dlg.FileNames : null;
            });
            // A cancelled dialog gives an empty files list, and expired tokens are not pruned.
            if (paths is null) return Results.Json(new { files = Array.Empty<object>() });
            // Registration times use UtcNow, so the one-hour cutoff uses it too.
            foreach (var k in _picked.Where(kv => kv.Value.at < DateTime.UtcNow.AddHours(-1)).Select(kv => kv.Key).ToList()) _picked.TryRemove(k, out _);
            // Paths that no longer exist are left out of the result and get no token.
            return Results.Json(new { files = paths.Where(File.Exists).Select(Register).ToList() });
        });

        app.MapGet("/file/bytes", async (HttpContext ctx, [Microsoft.AspNetCore.Mvc.FromQuery(Name = "id")] string? id) =>
        {
            // TryRemove makes each token single-use. The token is removed even when the file is
            // gone and the request gets 404.
            if (id == null || !_picked.TryRemove(id, out var r) || !File.Exists(r.path)) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentType = "application/octet-stream";
            await ctx.Response.SendFileAsync(r.path);
        });
    }

    private object Register(string path)
    {
        var token = Guid.NewGuid().ToString(Resources.Messages.Ci());
        _picked[token] = (path, DateTime.UtcNow);
        // The second token points at the same path and is consumed on its own, so the file can be
        // fetched twice.
        var tokenAlt = Usd.Contains(Path.GetExtension(path)) ? Guid.NewGuid().ToString(Resources.Messages.Ci()) : null;
        if (tokenAlt != null) _picked[tokenAlt] = (path, DateTime.UtcNow);
        return new { token, name = Path.GetFileName(path), size = new FileInfo(path).Length, tokenAlt };
    }

    /// <summary>
    /// Turn the model's filter list [{desc:'Images', exts:['.jpg']}] into a WinForms dialog filter:
    /// a combined entry for all listed extensions first, then one entry per group, then "all files".
    /// </summary>
    static string BuildFilter(JsonObject? body)
    {
        var entries = new List<(string label, string pattern)>();
        var all = new List<string>();
        var arr = body?["filter"] as JsonArray ?? new JsonArray();
        // An accepted extension starts with a dot and is under 20 characters, for example ".jpg".
        // "jpg" is rejected.
        static bool IsAcceptedExt(string? t) =>
            t != null && t.StartsWith('.') && t.Length < 20 && t.All(c => char.IsLetterOrDigit(c) || c is '*' or '.' or '_');
        foreach (var group in arr.OfType<JsonObject>())
        {
            var exts = group["exts"] as JsonArray ?? new JsonArray();
            // Extensions are lowercased and deduplicated, so ".JPG" and ".jpg" both become
            // "*.jpg".
            var list = exts.Select(n => (string?)n).Where(IsAcceptedExt).Select(t => "*" + t!.ToLowerInvariant()).Distinct().ToList();
            // A group with no accepted extension adds no entry.
            if (list.Count == 0) continue;
            entries.Add((Sanitize((string?)group["desc"]) + Resources.Messages.ay() + string.Join(Resources.Messages.cG(), list) + Resources.Messages.cg(),
                string.Join(Resources.Messages.cH(), list)));
            all.AddRange(list);
        }
        var sb = new StringBuilder();
        if (all.Count > 0)
        {
            sb.Append(Sanitize((string?)body?[Resources.Messages.ch()] ?? Localizer.Pick(Resources.Messages.cI(), Resources.Messages.ci())))
              .Append('|').Append(string.Join(Resources.Messages.cH(), all.Distinct())).Append('|');
        }
        // Every entry ends with '|' because the all-files entry is always appended last.
        foreach (var (label, pattern) in entries) sb.Append(label).Append('|').Append(pattern).Append('|');
        sb.Append(Localizer.Pick(Resources.Messages.cJ(), Resources.Messages.cj()));
        return sb.ToString();
    }

    internal static string Sanitize(string? s) =>
        (s ?? Resources.Messages.aF()).Replace(Resources.Messages.cM(), Resources.Messages.Ck()).Trim();
}
