/*
 * Serves a desktop app's documents over local HTTP routes: it saves request bodies to disk,
 * streams files back, lists recent files, pulls embedded preview images and keeps one autosave
 * file. A caller-supplied path is honoured only if IsKnown accepts it, meaning it is the start
 * file, a path remembered this session, or an entry in the recent list on disk. Remember feeds
 * both of the last two. File dialogs run on the owner form's thread through OnUiThread. Saves are
 * written to a staging file first and then moved over the target, and MapEndpoints must run before
 * any handler is reachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace App
{
    /// <summary>Save / open + autosave of native project files.</summary>
    internal sealed class DocumentService
    {
        // Native files are self-contained JSON snapshots.
        public const string Extension = ".evretro";
        public const string LegacyExtension = ".bvsim";
        /// <summary>
        /// ExtractPreviewImage reads at most this many bytes (4 MiB), so a preview literal that
        /// lies further into the file yields null.
        /// </summary>
        public const int PreviewScanBytes = 4 * 1024 * 1024;
        public static string SaveFilter =>
            Localizer.Pick(Resources.Messages.HC(), Resources.Messages.Hc());
        public static string OpenFilter =>
            Localizer.Pick(Resources.Messages.HD(), Resources.Messages.Hd());

        public Form Owner { get; set; }
        public string StartFile { get; set; }
        string RecentPath => Path.Combine(Program.DataDir, Resources.Messages.HE());
        string AutosavePath => Path.Combine(Program.DataDir, Resources.Messages.He());
        /// <summary>
        /// Full paths remembered in this process, compared case-insensitively; IsKnown and Remember
        /// lock it because request handlers can run concurrently.
        /// </summary>
        private readonly HashSet<string> _known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DocumentService()
        {
            string legacy = Path.Combine(Program.DataDir, Resources.Messages.HF());
            // The legacy autosave is moved only when no current autosave exists, so newer data is
            // never overwritten; any failure of the move is swallowed.
            try { if (File.Exists(legacy) && !File.Exists(AutosavePath)) File.Move(legacy, AutosavePath); } catch { }

        }

        public void MapEndpoints(WebApplication app)
        {
            app.MapPost(Resources.Messages.Hf(), new Func<HttpContext, Task<IResult>>(SaveAs));
            app.MapPost(Resources.Messages.HG(), new RequestDelegate(ServeDocument));
            app.MapGet(Resources.Messages.Hg(), Status);
            app.MapGet(Resources.Messages.HH(), Recent);
            app.MapGet(Resources.Messages.Hh(), Preview);
            // One route carries the POST, GET and DELETE of the single autosave file.
            app.MapPost(Resources.Messages.HI(), new Func<HttpContext, Task<IResult>>(Autosave));
            app.MapGet(Resources.Messages.HI(), AutosaveGet);
            app.MapDelete(Resources.Messages.HI(), AutosaveDelete);
            app.MapPost(Resources.Messages.Hi(), AppExit);
        }

        /// <summary>Pull the cached preview image out of a native file without deserializing
        /// it: reads the head of the file, finds the "preview":{…"image":"data:<mime>;base64,…"
        /// literal, and decodes the base64. Returns null if there is no readable preview in
        /// the scanned head of the file.</summary>
        public static byte[] ExtractPreviewImage(string path, out string mime)
        {
            mime = null;
            try
            {
                // The buffer is always the full scan size, and the loop keeps reading because Read
                // may return fewer bytes than asked, stopping at a full buffer or end of file.
                byte[] buffer = new byte[PreviewScanBytes];
                int n = 0, r;
                // The sharing flags let other processes keep writing or deleting the file while
                // the head is read.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    while (n < buffer.Length && (r = stream.Read(buffer, n, buffer.Length - n)) > 0) n += r;
                }
                ReadOnlySpan<byte> head = buffer.AsSpan(0, n);
                int previewAt = head.IndexOf("\"preview\":{"u8);
                if (previewAt < 0) return null;
                // The search starts at the preview key, so an image literal earlier in the file is
                // ignored.
                int imgLit = head.Slice(previewAt).IndexOf("\"image\":\"data:"u8);
                if (imgLit < 0) return null;
                ReadOnlySpan<byte> rest = head.Slice(previewAt + imgLit + "\"image\":\"data:"u8.Length);
                int semi = rest.IndexOf(";base64,"u8);
                // A semi of -1 (not found) or 0 (empty type) is rejected, and 40 bounds the type;
                // e.g. "data:image/png;base64,AAAA" gives semi 9 and mime "image/png".
                if (semi <= 0 || semi > 40) return null;             // mime is at most a few chars
                mime = System.Text.Encoding.ASCII.GetString(rest.Slice(0, semi));
                if (mime != Resources.Messages.bX() && mime != Resources.Messages.Bo()) return null;
                // 8 is the length of ";base64,", so b64 starts at the first payload character.
                ReadOnlySpan<byte> b64 = rest.Slice(semi + 8);
                int end = b64.IndexOf((byte)'"');
                if (end <= 0) return null;                           // truncated beyond the scan window
                // Malformed base64 makes FromBase64String throw, which the catch turns into null.
                return Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(b64.Slice(0, end)));
            }
            catch { return null; }
        }
        // Run a UI operation on the form's thread (caller waits for the result).
        private T OnUiThread<T>(Func<T> func)
        {
            // With no live owner form the function runs on the calling thread; otherwise Invoke
            // blocks until the form's thread returns the result.
            if (Owner == null || Owner.IsDisposed) return func();
            return (T)Owner.Invoke(func);
        }
        private static string CleanName(string name)
        {
            // Each invalid file-name character becomes an underscore before trimming, e.g. "a/b "
            // becomes "a_b".
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
            return name.Trim();
        }

        private List<string> ReadRecent()
        {
            // A missing or unreadable file, bad JSON or a JSON null all give an empty list.
            try { return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentPath)) ?? new List<string>(); }
            catch { return new List<string>(); }
        }
        private bool IsKnown(string file)
        {
            string full;
            // A path that GetFullPath rejects is treated as unknown rather than throwing.
            try { full = Path.GetFullPath(file); }
            catch { return false; }
            if (StartFile != null && string.Equals(full, Path.GetFullPath(StartFile), StringComparison.OrdinalIgnoreCase)) return true;
            lock (_known) { if (_known.Contains(full)) return true; }
            // Recent entries are compared as stored against the full path, so only entries saved
            // in full form can match here.
            return ReadRecent().Any(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase));
        }
        private void Remember(string path)
        {
            try { lock (_known) _known.Add(Path.GetFullPath(path)); } catch { }
            // The session set still receives this path, so it stays usable even though it is kept
            // out of the recent list.
            if (Path.GetFileNameWithoutExtension(path).Equals(Resources.Messages.HJ(), StringComparison.OrdinalIgnoreCase)) return;  // never a stand-alone recent
            var list = ReadRecent();
            list.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            // Duplicates are removed and the path is moved to the front, capping the list at 12,
            // of which Recent shows at most 8 that still exist.
            try { File.WriteAllText(RecentPath, JsonSerializer.Serialize(list.Take(12).ToList())); } catch { }
        }

        private async Task<IResult> SaveAs([ParameterMarker] HttpContext ctx)
        {
            var path = ctx.Request.Query[Resources.Messages.HL()].ToString(); var name = ctx.Request.Query[Resources.Messages.Bu()].ToString();
            // The save dialog appears when the query flag matches, the path is blank or unknown,
            // or its directory is missing.
            if (ctx.Request.Query[Resources.Messages.wW()] == Resources.Messages.By() || string.IsNullOrWhiteSpace(path) ||
                !IsKnown(path) || !Directory.Exists(Path.GetDirectoryName(path) ?? Resources.Messages.aF()))
            {
                var chosen = OnUiThread(() =>
                {
                    using (var dlg = new SaveFileDialog { Filter = SaveFilter, DefaultExt = Resources.Messages.wz().TrimStart('.'), AddExtension = true,
                        FileName = CleanName(string.IsNullOrWhiteSpace(name) ? Localizer.Pick(Resources.Messages.PD(), Resources.Messages.XA()) : name) + Resources.Messages.wz(), Title = Localizer.Pick(Resources.Messages.Xa(), Resources.Messages.XB()) })
                    {
                        // An existing directory of the requested path seeds the dialog even when
                        // the path itself was not accepted.
                        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(Path.GetDirectoryName(path) ?? Resources.Messages.aF())) dlg.InitialDirectory = Path.GetDirectoryName(path);
                        return dlg.ShowDialog(Owner) == DialogResult.OK ? dlg.FileName : null;
                    }
                });
                // Cancelling returns ok=false with cancelled=true and writes nothing.
                if (chosen == null) return Results.Json(new { ok = false, cancelled = true });
                path = chosen;
            }
            // Normal OS replace semantics avoid a delete-then-move hole if anything
            // fails between those operations.
            var tmp = path + Resources.Messages.fB();
            await using (var stream = File.Create(tmp))
            {
                await ctx.Request.Body.CopyToAsync(stream);
            }
            // Passing true lets the move replace an existing target.
            File.Move(tmp, path, true);
            // Remembering makes the path acceptable to later ServeDocument and Preview calls.
            Remember(path);
            return Results.Json(new { ok = true, path, name = Path.GetFileNameWithoutExtension(path) });
        }
        // Open dialog or a known path → the file itself, streamed back to the caller.
        private async Task ServeDocument([ParameterMarker] HttpContext ctx)
        {
            var path = ctx.Request.Query[Resources.Messages.HL()].ToString();
            if (string.IsNullOrWhiteSpace(path))
            {
                // A path chosen in the dialog skips IsKnown and is then remembered; cancelling
                // answers 204 with no body.
                path = OnUiThread(PickFile);
                if (path == null) { ctx.Response.StatusCode = 204; return; }
            }
            else if (!IsKnown(path))
            {
                // Known-ness is checked before existence, so an unknown path gets 403 even if the
                // file exists.
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsync(Localizer.Pick(Resources.Messages.ww(), Resources.Messages.wX()));
                return;
            }
            if (!File.Exists(path))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.WriteAsync(Localizer.Pick(Resources.Messages.wx(), Resources.Messages.wY()) + path);
                return;
            }
            Remember(path);
            // The full path is URI-escaped so separators and non-ASCII characters survive as a
            // header value.
            ctx.Response.Headers[Resources.Messages.wy()] = Uri.EscapeDataString(path);
            ctx.Response.ContentType = Resources.Messages.bZ();
            await ctx.Response.SendFileAsync(path);
        }
        // Open dialog → path only.
        private string PickFile()
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog { Filter = OpenFilter, Title = Localizer.Pick(Resources.Messages.Hj(), Resources.Messages.HK()) };
            return dialog.ShowDialog(Owner) == DialogResult.OK ? dialog.FileName : null;
        }
        // Which file is in force, and when the autosave was last written.
        private IResult Status() => Results.Json(new
        {
            StartFile,
            autosave = File.Exists(AutosavePath) ? new FileInfo(AutosavePath).LastWriteTime.ToString(Resources.Messages.Hk()) : null
        });
        private IResult Recent() =>
            Results.Json(ReadRecent().Where(File.Exists).Take(8).Select(p => new { path = p, name = Path.GetFileNameWithoutExtension(p), modified = File.GetLastWriteTime(p).ToString(Resources.Messages.wZ()) }));
        private IResult Preview([ParameterMarker] HttpContext ctx)
        {
            var path = ctx.Request.Query[Resources.Messages.HL()].ToString();
            // The same known-path gate as ServeDocument applies, but every failure here is
            // reported as 404.
            if (string.IsNullOrWhiteSpace(path) || !IsKnown(path) || !File.Exists(path)) return Results.NotFound();
            // Hand back just the small cached-preview image, so the caller doesn't need
            // the whole file.
            string mime;
            var image = ExtractPreviewImage(path, out mime);
            if (image == null) return Results.NotFound();
            ctx.Response.Headers.CacheControl = Resources.Messages.fy();  // files change between loads
            return Results.File(image, mime);
        }

        private async Task<IResult> Autosave([ParameterMarker] HttpContext ctx)
        {
            // The autosave uses the same stage-then-replace steps, always at the fixed autosave
            // path and without any known-path check.
            var stage = AutosavePath + Resources.Messages.fB();
            await using (var stream = System.IO.File.Create(stage))
            {
                await ctx.Request.Body.CopyToAsync(stream);
            }
            System.IO.File.Move(stage, AutosavePath, true);
            return Results.Ok();
        }
        private IResult AutosaveGet([ParameterMarker] HttpContext ctx)
        {
            if (!System.IO.File.Exists(AutosavePath)) return Results.NotFound();
            // The final false turns off range request handling, so the whole file is always sent.
            return Results.File(AutosavePath, Resources.Messages.bZ(),
                null, null, null, false);
        }
        private IResult AutosaveDelete()
        {
            // Errors are ignored, so the endpoint answers OK whether or not a file was removed.
            try { System.IO.File.Delete(AutosavePath); } catch { }
            return Results.Ok();
        }

        private IResult AppExit()
        {
            // Closing happens only when the owner is a MainForm; the response is OK either way.
            if (Owner is MainForm f)
                OnUiThread(() => { f.CloseWindow(); return 0; });
            return Results.Ok();
        }

    }
}
