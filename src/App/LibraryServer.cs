/*
 * Serves a part library over HTTP by merging built-in items from a shipped manifest with user
 * files found under a root folder. That root comes from two environment variables, then the
 * settings, then a default under My Documents. User entries are addressed by an id made of a
 * prefix plus a path relative to that root, and ResolveUser and IsInsideUserDir keep resolved
 * paths inside it. Part files are validated by ReadPart and copied in by ImportPart, and each gets
 * metadata and thumbnail sidecars whose paths are the file path plus a suffix. Listing caches a
 * SHA-256 revision per file in the shared static _revs dictionary. Handlers that need a dialog run
 * it through OnUiThread on the Owner form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Msg = Resources.Messages;

namespace App;

internal sealed class LibraryServer
{
    public const string PartExt = ".urpart";
    private const string BuiltinDir = "assets/library/";
    /// <summary>
    /// Part files, the nodes taken from them and their sidecars are read with this depth limit,
    /// raised from the default of 64 so that deeply nested part content still parses.
    /// </summary>
    private static readonly JsonDocumentOptions PartDepth = new() { MaxDepth = 256 };
    /// <summary>
    /// Shared settings object: UserDir reads its library folder, and the folder handlers write that
    /// folder and call Save.
    /// </summary>
    private readonly AppSettings _settings;

    public LibraryServer(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Filter used by both the open and the save dialog, chosen by Localizer.Pick between two
    /// messages.
    /// </summary>
    private static string PartFilter => Localizer.Pick(Msg.FR(), Msg.Fr());
    /// <summary>
    /// Form that owns the dialogs; while it is set and not disposed, OnUiThread runs dialog code on
    /// its thread through Invoke.
    /// </summary>
    public System.Windows.Forms.Form? Owner { get; set; }

    /// <summary>Active root: environment override → settings → default under My Documents.</summary>
    public string UserDir
    {
        get
        {
            // Each later source is tried only when the earlier one is null, empty or whitespace.
            // The value is recomputed on every access, so a changed setting shows up on the next
            // read.
            var dir = Environment.GetEnvironmentVariable(Msg.FS());
            if (string.IsNullOrWhiteSpace(dir)) dir = Environment.GetEnvironmentVariable(Msg.Fs());
            if (string.IsNullOrWhiteSpace(dir)) dir = _settings.LibraryDir;
            if (string.IsNullOrWhiteSpace(dir)) dir = DefaultDir();
            return dir;
        }
    }

    /// <summary>
    /// Default root for the per-PC library. First call moves the legacy
    /// folder to the new name so the whole tree moves over.
    /// </summary>
    private static string? _defaultDir;
    private static string DefaultDir()
    {
        // The result is cached in a static field, so the legacy-folder move below is attempted at
        // most once per process once it succeeds.
        if (_defaultDir != null) return _defaultDir;

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var newDir = Path.Combine(docs, Msg.dO());
        var oldDir = Path.Combine(docs, Msg.FT());
        // The move happens only when the new folder is missing and the legacy one exists; if both
        // exist, the new one is used and the legacy one is left untouched.
        if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
        {
            try { Directory.Move(oldDir, newDir); }
            catch { newDir = oldDir; } // couldn't rename (files open?) → keep legacy path as-is
        }
        // The returned root is a fixed subfolder inside whichever parent folder is kept.
        return _defaultDir = Path.Combine(newDir, Msg.Ft());
    }

    /// <summary>App-wide endpoints. Call once before Build().</summary>
    public void MapRoutes(WebApplication app)
    {
        // Some patterns are shared across HTTP methods: one serves the GET listing, the POST save
        // and the DELETE, and another serves both GET and POST of thumbnails. The (Delegate) casts
        // make those method groups bind to the Delegate overload.
        app.MapGet(Msg.FU(), BrowseHandler);
        app.MapGet(Msg.Fu(), PartFileHandler);
        app.MapGet(Msg.FV(), ThumbHandler);
        app.MapPost(Msg.FU(), (Delegate)SaveHandler);
        app.MapPost(Msg.FV(), SaveThumbHandler);
        app.MapPost(Msg.Fv(), (Delegate)UploadHandler);
        app.MapPost(Msg.FW(), ImportHandler);
        app.MapPost(Msg.Fw(), (Delegate)ExportHandler);
        app.MapDelete(Msg.FU(), DeleteHandler);
        app.MapPost(Msg.FX(), OpenFolderHandler);
        app.MapPost(Msg.Fx(), FolderPickHandler);
        app.MapPost(Msg.FY(), FolderResetHandler);
    }

    /// <summary>Built-in items from the shipped manifest, localized and flagged as built-in.</summary>
    private IEnumerable<JsonObject> BuiltinParts()
    {
        var text = AssetFiles.ReadText(Msg.vr());
        // A missing manifest yields no built-in items, and a root that is not an array yields none
        // either.
        if (text == null) yield break;
        var arr = JsonNode.Parse(text) as JsonArray ?? new JsonArray();
        foreach (var node in arr)
        {
            if (node is not JsonObject src) continue;
            var file = (string?)src[Msg.CI()];
            // The entry is cloned so the edits below never change the parsed manifest. The id
            // becomes a built-in prefix plus the file name, the entry is flagged true, the type is
            // derived from the extension, and the thumbnail flag records whether an asset with the
            // thumbnail extension exists.
            var o = (JsonObject)src.DeepClone();
            o[Msg.Fe()] = Msg.fZ() + file;
            o[Msg.vS()] = true;
            o[Msg.IM()] = TypeOf(file!);
            o[Msg.vs()] = GetBuiltinAsset(Path.ChangeExtension(file, Msg.BQ())) != null;
            // When Localizer.En is set, two alternate fields overwrite their counterparts if
            // present. Both alternates are then removed in every case, so clients only ever see
            // one set.
            if (Localizer.En)
            {
                var enName = src[Msg.vT()];
                if (enName != null) o[Msg.Bu()] = (string?)enName;
                var enSource = src[Msg.vt()];
                if (enSource != null) o[Msg.av()] = (string?)enSource;
            }
            o.Remove(Msg.vT());
            o.Remove(Msg.vt());
            yield return o;
        }
    }

    /// <summary>User items found under the library root (recursive), with their sidecar metadata.</summary>
    private IEnumerable<JsonObject> UserParts()
    {
        var root = UserDir;
        // Enumeration goes at most 16 levels deep and skips folders it cannot access. Only files
        // whose lower-cased extension is in Extensions are kept, sorted case-insensitively so the
        // listing order is stable.
        var files = Directory.EnumerateFiles(root, Msg.vU(), new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 16,
                IgnoreInaccessible = true,
            })
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var path in files)
        {
            // rel always uses forward slashes. folder is empty for a file that sits directly in
            // the root.
            var rel = Path.GetRelativePath(root, path).Replace('\\', '/');
            var folder = Path.GetDirectoryName(rel)?.Replace('\\', '/');
            JsonObject? meta = null;
            // A sidecar that is missing, unreadable or not a JSON object leaves meta null; errors
            // here are swallowed.
            try
            {
                if (File.Exists(path + Msg.fb()))
                    meta = JsonNode.Parse(File.ReadAllText(path + Msg.fb()), documentOptions: PartDepth) as JsonObject;
            }
            catch { }
            // Only part files get their sidecar rebuilt here; other file types use whatever
            // sidecar already exists.
            if (IsPartFile(path))
            {
                // part file newer than its sidecar → rebuild the sidecar
                if (meta == null || File.GetLastWriteTimeUtc(path) > File.GetLastWriteTimeUtc(path + Msg.fb()))
                {
                    // RefreshSidecars rewrites both sidecars and returns the record. If it fails,
                    // ReadPart alone still supplies metadata for this listing. If the part itself
                    // is invalid, meta stays null.
                    try { meta = RefreshSidecars(path, folder); }
                    catch
                    {
                        try { meta = ReadPart(path, null); } catch { }
                    }
                }
            }
            // Missing metadata falls back to defaults: the name becomes the file name, a numeric
            // field becomes 1, and a boolean becomes false. A file in a subfolder takes that
            // folder as its category, so "Tools/Sub/a.urpart" is listed under "Tools/Sub" whatever
            // its sidecar says. Nested values are deep-cloned because a JsonNode can belong to
            // only one parent.
            meta ??= new JsonObject();
            yield return new JsonObject
            {
                [Msg.Fe()] = Msg.Fz() + rel,
                [Msg.CI()] = rel,
                [Msg.Bu()] = (string?)meta[Msg.Bu()] ?? Path.GetFileNameWithoutExtension(path),
                [Msg.FZ()] = string.IsNullOrEmpty(folder) ? CategoryKey((string?)meta[Msg.FZ()]) ?? Msg.fH() : folder,
                [Msg.fg()] = (string?)meta[Msg.fg()],
                [Msg.Pj()] = ComputeRev(path),
                [Msg.IM()] = TypeOf(path),
                [Msg.kd()] = (string?)meta[Msg.kd()] ?? Msg.EO(),
                [Msg.vn()] = ((double?)meta[Msg.vn()]).GetValueOrDefault(1d),
                [Msg.vO()] = (string?)meta[Msg.vO()],
                [Msg.fh()] = ((bool?)meta[Msg.fh()]).GetValueOrDefault(),
                [Msg.av()] = (string?)meta[Msg.av()] ?? Msg.aF(),
                [Msg.fI()] = meta[Msg.fI()]?.DeepClone(),
                [Msg.vo()] = meta[Msg.vo()]?.DeepClone(),
                [Msg.fi()] = meta[Msg.fi()]?.DeepClone(),
                [Msg.fd()] = (int?)meta[Msg.fd()],
                [Msg.fJ()] = (int?)meta[Msg.fJ()],
                [Msg.vS()] = false,
                [Msg.vs()] = File.Exists(path + Msg.BQ()),
                [Msg.vu()] = new FileInfo(path).Length,
            };
        }
    }

    /// <summary>
    /// The comparison ignores case, so an upper-case extension still counts as a part file.
    /// </summary>
    private static bool IsPartFile(string path) =>
        string.Equals(Path.GetExtension(path), Msg.Fy(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copy a part file into its category folder (replacing <paramref name="source"/> when it
    /// is a user part) and return the new file reference.</summary>
    private string ImportPart(string file, string? source)
    {
        // ReadPart throws on an invalid file, so nothing is copied for it. Its record always holds
        // string values for the name and the category.
        var part = ReadPart(file, null);
        var name = (string)part[Msg.Bu()]!;
        var category = (string)part[Msg.FZ()]!;
        // The category has already passed through CategoryKey or a default, so its segments
        // contain no invalid characters or dot-only names.
        var dir = Path.Combine(UserDir, category);
        Directory.CreateDirectory(dir);

        // source is reused only when it resolves inside the root, still exists, is a part file and
        // lies in the target category folder. In that case the import overwrites it in place and
        // keeps its file name.
        var existing = !string.IsNullOrEmpty(source) && source.StartsWith(Msg.Fz()) ? ResolveUser(source) : null;
        if (existing != null && !File.Exists(existing)) existing = null;

        string path;
        if (existing != null && IsPartFile(existing)
            && string.Equals(Path.GetDirectoryName(Path.GetFullPath(existing)), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
        {
            path = existing;
        }
        else
        {
            // unique filename → never overwrite another entry
            path = Path.Combine(dir, CleanName(name) + Msg.Fy());
            // Numbering starts at 2: if the cleaned name is taken, the next tries are the name,
            // the separator and 2, then 3, and so on.
            var i = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(dir, CleanName(name) + Msg.X() + i.ToString() + Msg.Fy());
                i++;
            }
        }
        // The containment check runs on the final path, so no category or root value can place the
        // copy outside the library root.
        if (!IsInsideUserDir(path))
            throw new InvalidOperationException(Localizer.Pick(Msg.fA(), Msg.fa()));

        // Copying to a temporary sibling and then moving it over the target means the target is
        // never left half-written if the copy fails.
        var tmp = path + Msg.fB();
        File.Copy(file, tmp, true);
        File.Move(tmp, path, true);

        // When an existing entry was given but a different path was chosen (its category changed),
        // the old file and both its sidecars are removed, ignoring failures.
        if (existing != null && !string.Equals(existing, path, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var p in new[] { existing, existing + Msg.fb(), existing + Msg.BQ() })
                try { File.Delete(p); } catch { }
        }
        // The sidecars are rebuilt with the category forced to the target folder. The returned id
        // is the user prefix plus the slash-normalized relative path.
        RefreshSidecars(path, category);
        return Msg.Fz() + Path.GetRelativePath(UserDir, path).Replace('\\', '/');
    }

    /// <summary>Parse and validate a part file → metadata record; throws if it is not importable.</summary>
    private static JsonObject ReadPart(string file, Action<string>? onThumb)
    {
        // The whole file is parsed with the raised depth limit, so malformed JSON throws from
        // Parse before any check below.
        using var fs = File.OpenRead(file);
        using var doc = JsonDocument.Parse(fs, PartDepth);
        var root = doc.RootElement;
        // The root must be an object carrying a string kind equal to one fixed value; anything
        // else is rejected with InvalidDataException.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(Msg.Bh(), out var kind)
            || kind.ValueKind != JsonValueKind.String || kind.GetString() != Msg.fC())
            throw new InvalidDataException(Localizer.Pick(Msg.fc(), Msg.fD()));
        // pageCount counts every array element, but segCount counts only object elements that hold
        // an object under a second key. For example, three elements of which two carry that object
        // give 3 and 2.
        var pageCount = 0; var segCount = 0;
        if (root.TryGetProperty(Msg.fd(), out var pages) && pages.ValueKind == JsonValueKind.Array)
            foreach (var e in pages.EnumerateArray())
            {
                pageCount++;
                if (e.ValueKind == JsonValueKind.Object
                    && e.TryGetProperty(Msg.fE(), out var raw) && raw.ValueKind == JsonValueKind.Object) segCount++;
            }
        // A missing key, a non-array value and an empty array are all rejected.
        if (pageCount == 0) throw new InvalidDataException(Localizer.Pick(Msg.fe(), Msg.fF()));
        var name = (Str(Msg.Bu()) ?? Msg.aF()).Trim();
        if (name.Length == 0) name = Path.GetFileNameWithoutExtension(file);
        // The raw thumbnail string goes to onThumb only when it is a JSON string, which lets
        // RefreshSidecars write it without a second parse.
        if (onThumb != null)
        {
            var thumb = Str(Msg.ff());
            if (thumb != null) onThumb(thumb);
        }
        // An empty id, or one longer than 64 characters, is stored as null instead of failing the
        // import. The boolean field is true only for a JSON true literal.
        var id = Str(Msg.fg());
        return new JsonObject
        {
            [Msg.Bh()] = Msg.fG(),
            [Msg.fg()] = id is { Length: > 0 and <= 64 } ? id : null,
            [Msg.Bu()] = name,
            [Msg.FZ()] = CategoryKey(Str(Msg.FZ())) ?? Msg.fH(),
            [Msg.fh()] = root.TryGetProperty(Msg.fh(), out var wl) && wl.ValueKind == JsonValueKind.True,
            [Msg.av()] = Str(Msg.av()) ?? Msg.aF(),
            [Msg.fI()] = Node(Msg.fI()),
            [Msg.fi()] = Node(Msg.fi()),
            [Msg.fd()] = pageCount,
            [Msg.fJ()] = segCount,
        };

        // Returns null both for missing keys and for values that are not strings.
        string? Str(string key) =>
            root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        // object or array node unchanged, otherwise null
        JsonNode? Node(string key) =>
            root.TryGetProperty(key, out var v) && v.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? JsonNode.Parse(v.GetRawText(), documentOptions: PartDepth)
                : null;
    }

    /// <summary>Rewrite the metadata and thumbnail sidecars of a user part file.</summary>
    private static JsonObject RefreshSidecars(string file, string? category)
    {
        // The thumbnail is captured through the callback during the single ReadPart pass.
        string? thumb = null;
        var part = ReadPart(file, t => thumb = t);
        // A non-empty category (the folder the file lives in) overrides the category stored inside
        // the part.
        if (!string.IsNullOrEmpty(category)) part[Msg.FZ()] = category;
        // The writer's MaxDepth matches the read limit, so every node ReadPart accepted can be
        // written back out.
        File.WriteAllText(file + Msg.fb(), part.ToJsonString(new JsonSerializerOptions { WriteIndented = true, MaxDepth = PartDepth.MaxDepth }));
        // A part without a thumbnail has any old thumbnail sidecar deleted, so a stale image does
        // not outlive an edit.
        if (thumb != null) WriteThumb(file, thumb);
        else
        {
            try { File.Delete(file + Msg.BQ()); } catch { }
        }
        return part;
    }

    /// <summary>Built-in asset by relative path; null for empty or unsafe segments.</summary>
    private static IFileInfo? GetBuiltinAsset(string? rel)
    {
        if (string.IsNullOrEmpty(rel)) return null;
        var segs = rel.Replace('\\', '/').Split('/');
        // Any empty segment, or one equal to either of two rejected values, returns null. For
        // example, a leading or doubled slash produces an empty segment and is refused.
        if (segs.Any(s => s == "" || s == Msg.DO() || s == Msg.MY())) return null;
        return AssetFiles.GetAssetInfo(Msg.fj() + string.Join('/', segs));
    }

    /// <summary>User file reference → full path inside the library root, or null.</summary>
    private string? ResolveUser(string? id)
    {
        // The id must be at least 3 characters and start with the user prefix. Its first two
        // characters are dropped before it is combined with the root.
        if (string.IsNullOrEmpty(id) || id.Length < 3) return null;
        var root = id.StartsWith(Msg.Fz()) ? UserDir : null;
        if (root == null) return null;
        var full = Path.GetFullPath(Path.Combine(root, id.Substring(2)));
        // The prefix ends with a separator, so a sibling folder that only starts with the root's
        // name does not match. For example, root C:\Lib does not admit C:\Library\x.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    /// <summary>Write a base64 (or data URL) thumbnail next to a file; errors are ignored.</summary>
    private static void WriteThumb(string file, string? data)
    {
        // Null or empty data writes nothing. Only the text after the first comma is decoded, so a
        // data URL header is stripped. Invalid base64 and write errors are ignored.
        if (string.IsNullOrEmpty(data)) return;
        var comma = data.IndexOf(',');
        try { File.WriteAllBytes(file + Msg.BQ(), Convert.FromBase64String(comma >= 0 ? data.Substring(comma + 1) : data)); }
        catch { }
    }

    private static string TypeOf(string file)
    {
        // Several extensions map to one shared type name. Unknown extensions fall back to the
        // extension without its dot, so ".abc" gives "abc".
        var ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == Msg.fK() || ext == Msg.fL()) return Msg.fl();
        if (ext == Msg.eA()) return Msg.Ez();
        if (ext == Msg.eB()) return Msg.ea();
        if (ext == Msg.fk()) return Msg.eb();
        if (ext == Msg.ck() || ext == Msg.cL() || ext == Msg.cl()) return Msg.fM();
        if (ext == Msg.Fy()) return Msg.fG();
        return ext.TrimStart('.');
    }

    private static string CleanName(string name)
    {
        // Each invalid file-name character becomes an underscore, then surrounding spaces and dots
        // are trimmed. For example, " a/b. " becomes "a_b". If nothing is left, a fixed fallback
        // name is returned.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim().Trim('.');
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        return Msg.fm();
    }

    /// <summary>Normalize a category path: safe segments only, at most 12 levels.</summary>
    private static string? CategoryKey(string? category)
    {
        // Segments are split on either slash and trimmed; empty or dot-only segments are dropped,
        // each remaining one is cleaned, and at most the first 12 are kept. For example, " Tools /
        // .. /Gears " becomes "Tools/Gears". The result is null when no segment survives.
        if (string.IsNullOrWhiteSpace(category)) return null;
        var parts = category.Split('/', '\\')
            .Select(s => s.Trim())
            .Where(s => s.Trim('.').Length > 0)
            .Select(CleanName)
            .Take(12)
            .ToArray();
        return parts.Length != 0 ? string.Join('/', parts) : null;
    }

    /// <summary>Content revision of a user file (and its metadata sidecar), cached by size and time.</summary>
    private static string? ComputeRev(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A part file's sidecar never joins the hash, since metaSize stays -1 and metaTime
            // stays default for it. For other files, the sidecar's size, time and bytes all count.
            var meta = IsPartFile(path) ? null : new FileInfo(path + Msg.fb());
            var metaSize = meta != null && meta.Exists ? meta.Length : -1L;
            var metaTime = meta == null || !meta.Exists ? default : meta.LastWriteTimeUtc;
            // A cached revision is reused only while the file's size and write time and the
            // sidecar's size and time all still match. The lock guards only dictionary access;
            // hashing runs outside it.
            lock (_revs)
            {
                if (_revs.TryGetValue(path, out var cached) && cached.Size == info.Length && cached.Time == info.LastWriteTimeUtc
                    && cached.MetaSize == metaSize && cached.MetaTime == metaTime)
                    return cached.Rev;
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // FileShare.ReadWrite allows hashing a file another process has open for writing. It
            // is read in 64 KiB blocks.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
            {
                var buf = new byte[65536];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    hash.AppendData(buf, 0, n);
            }
            if (metaSize >= 0L) hash.AppendData(File.ReadAllBytes(meta!.FullName));
            // Only the first 16 hex characters (64 bits) of the digest are kept, in lower case.
            var rev = Convert.ToHexString(hash.GetHashAndReset()).Substring(0, 16).ToLowerInvariant();
            lock (_revs)
            {
                _revs[path] = (info.Length, info.LastWriteTimeUtc, metaSize, metaTime, rev);
            }
            return rev;
        }
        catch
        {
            // Any I/O failure yields a null revision instead of breaking the whole listing.
            return null;
        }
    }

    private bool IsInsideUserDir(string path)
    {
        // Uses the same separator-terminated, case-insensitive prefix rule as ResolveUser.
        var prefix = Path.GetFullPath(UserDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private T OnUiThread<T>(Func<T> func)
    {
        // Invoke blocks the calling request until func has run on the form's thread, and returns
        // its result as object, hence the cast.
        if (Owner != null && !Owner.IsDisposed) return (T)Owner.Invoke(func);
        return func();
    }

    /// <summary>
    /// Lower-case extensions accepted when listing and when saving; the part extension is one of
    /// them.
    /// </summary>
    private static readonly string[] Extensions = new[]
    {
        Msg.fN(), Msg.fn(), Msg.fK(), Msg.fL(), Msg.fO(), Msg.eA(), Msg.fo(), Msg.eB(), Msg.eC(), Msg.fk(),
        Msg.fP(), Msg.fp(), Msg.fQ(), Msg.cK(), Msg.ck(), Msg.cL(), Msg.cl(), Msg.fq(), Msg.fR(), Msg.fr(),
        Msg.fS(), Msg.fs(), Msg.fT(), Msg.ft(), Msg.fU(), Msg.fu(), Msg.fV(), Msg.fv(), Msg.fW(), Msg.Fy(),
    };

    /// <summary>Size+mtime → full-content SHA-256 (hex, 16 chars), cached per path.</summary>
    private static readonly Dictionary<string, (long Size, DateTime Time, long MetaSize, DateTime MetaTime, string Rev)> _revs =
        new(StringComparer.OrdinalIgnoreCase);

    // ---------- GET: library listing ----------
    private IResult BrowseHandler()
    {
        // Built-in items come first, then user items. A failure while creating or scanning the
        // user folder keeps the built-ins and reports the error text as a warning. Because
        // UserParts is lazy, items already added before a mid-scan failure are kept too.
        var all = new JsonArray();
        foreach (var o in BuiltinParts())
            all.Add(o);

        string? warning = null;
        try
        {
            Directory.CreateDirectory(UserDir);
            foreach (var o in UserParts())
                all.Add(o);
        }
        catch (Exception ex) { warning = Localizer.Pick(Msg.fw(), Msg.fX()) + ex.Message; }

        var json = new JsonObject { [Msg.fx()] = UserDir, [Msg.aw()] = warning, [Msg.fY()] = all }.ToJsonString();
        return Results.Text(json, Msg.bZ());
    }

    // ---------- GET: part file content by id ----------
    private IResult PartFileHandler([ParameterMarker] HttpContext ctx, [FromQuery(Name = "id")] string? id)
    {
        // The cache header is set before branching, so it also applies to not-found replies.
        ctx.Response.Headers.CacheControl = Msg.fy();
        // Ids with the built-in prefix are served from shipped assets after dropping two
        // characters; every other id goes through ResolveUser.
        if (id?.StartsWith(Msg.fZ()) == true)
        {
            var asset = GetBuiltinAsset(id.Substring(2));
            if (asset == null) return Results.NotFound();
            return Results.Stream(asset.CreateReadStream(), Msg.fz());
        }
        var path = ResolveUser(id);
        if (path == null || !File.Exists(path)) return Results.NotFound();
        return Results.File(path, Msg.fz());
    }

    // ---------- GET: thumbnail by id ----------
    private IResult ThumbHandler([FromQuery(Name = "id")] string? id)
    {
        if (id?.StartsWith(Msg.fZ()) == true)
        {
            // A built-in thumbnail is the asset with its extension swapped for the thumbnail one.
            // A user thumbnail is the file path with the thumbnail suffix appended.
            var asset = GetBuiltinAsset(Path.ChangeExtension(id.Substring(2), Msg.BQ()));
            if (asset == null) return Results.NotFound();
            return Results.Stream(asset.CreateReadStream(), Msg.Bo());
        }
        var path = ResolveUser(id);
        if (path == null) return Results.NotFound();
        var thumbPath = path + Msg.BQ();
        if (!File.Exists(thumbPath)) return Results.NotFound();
        return Results.File(thumbPath, Msg.Bo());
    }

    // ---------- POST: save a part from the current editor to the library ----------
    private async Task<IResult> SaveHandler([ParameterMarker] HttpContext ctx)
    {
        // A body that parses but is not an object gives 400; malformed JSON throws from ParseAsync
        // instead.
        if (await JsonNode.ParseAsync(ctx.Request.Body) is not JsonObject body) return Results.BadRequest();

        var name = ((string?)body[Msg.Bu()] ?? Msg.fm()).Trim();
        var category = CategoryKey((string?)body[Msg.FZ()]) ?? Msg.fH();

        // The extension is tried from the supplied file name first, then from the type field with
        // a prefix, then a fixed default. Each candidate is lower-cased before the Extensions
        // lookup.
        var ext = Path.GetExtension((string?)body[Msg.vN()] ?? Msg.aF()).ToLowerInvariant();
        if (!Extensions.Contains(ext)) ext = Msg.DO() + ((string?)body[Msg.IM()] ?? Msg.fl()).ToLowerInvariant();
        if (!Extensions.Contains(ext)) ext = Msg.fK();

        // unique filename → never overwrite, so entries keep their identity
        var dir = Path.Combine(UserDir, category);
        var path = Path.Combine(dir, CleanName(name) + ext);
        var i = 2;
        while (File.Exists(path))
        {
            // number BEFORE the extension so the file keeps its type
            path = Path.Combine(dir, CleanName(name) + Msg.X() + i.ToString() + ext);
            i++;
        }
        // The directory is created only after this containment check passes.
        if (!IsInsideUserDir(path)) return Results.BadRequest();

        Directory.CreateDirectory(dir);
        // Missing data writes an empty file; invalid base64 throws FormatException before any
        // sidecar is written.
        await File.WriteAllBytesAsync(path, Convert.FromBase64String((string?)body[Msg.Bi()] ?? Msg.aF()));

        // Every save gets a fresh GUID id, so saving the same content twice gives two distinct
        // entries.
        var meta = new JsonObject
        {
            [Msg.fg()] = Guid.NewGuid().ToString(Msg.Ci()),
            [Msg.Bu()] = name,
            [Msg.FZ()] = category,
            [Msg.kd()] = (string?)body[Msg.kd()] ?? Msg.kE(),
            [Msg.vn()] = ((double?)body[Msg.vn()]).GetValueOrDefault(1d),
            [Msg.vO()] = (string?)body[Msg.vO()],
            [Msg.fh()] = ((bool?)body[Msg.fh()]).GetValueOrDefault(),
            [Msg.av()] = (string?)body[Msg.av()] ?? Msg.aF(),
        };
        // Nested values are copied only in the expected shape: an object in one case, a non-empty
        // array in the other.
        if (body[Msg.fI()] is JsonObject bindings) meta[Msg.fI()] = bindings.DeepClone();
        if (body[Msg.vo()] is JsonArray segs && segs.Count > 0) meta[Msg.vo()] = segs.DeepClone();
        await File.WriteAllTextAsync(path + Msg.fb(), meta.ToJsonString(
            new JsonSerializerOptions { WriteIndented = true }));

        WriteThumb(path, (string?)body[Msg.ff()]);

        var json = new JsonObject
        {
            [Msg.BT()] = true,
            [Msg.Fe()] = Msg.Fz() + Path.GetRelativePath(UserDir, path).Replace('\\', '/'),
        }.ToJsonString();
        return Results.Text(json, Msg.bZ());
    }

    // ---------- POST: rewrite a user part's thumbnail from the request body ----------
    private async Task<IResult> SaveThumbHandler([ParameterMarker] HttpContext ctx, [FromQuery(Name = "id")] string? id)
    {
        // ResolveUser already refuses ids without the user prefix, so built-in thumbnails can
        // never be rewritten here.
        var path = ResolveUser(id);
        if (path == null || !id!.StartsWith(Msg.Fz())) return Results.NotFound();
        using var reader = new StreamReader(ctx.Request.Body);
        // WriteThumb ignores bad data, so the reply is 200 even when nothing was written.
        WriteThumb(path, await reader.ReadToEndAsync());
        return Results.Ok();
    }

    // ---------- POST: import a part file sent as the request body ----------
    private async Task<IResult> UploadHandler([ParameterMarker] HttpContext ctx)
    {
        // The body is written first to a uniquely named temp file with the part extension, because
        // ReadPart and ImportPart work on file paths.
        var temp = Path.Combine(Path.GetTempPath(), Msg.vP() + Guid.NewGuid().ToString(Msg.Ci()) + Msg.Fy());
        try
        {
            await using (var fs = File.Create(temp))
                await ctx.Request.Body.CopyToAsync(fs);
            // The optional query value names an existing entry to replace; if it is empty or
            // unusable, a new entry is created.
            var fileRef = ImportPart(temp, ctx.Request.Query[Msg.vp()].ToString());
            return Results.Json(new { ok = true, file = fileRef });
        }
        catch (Exception ex)
        {
            // Any failure, including an invalid part, becomes a 400 carrying the exception
            // message.
            return Results.BadRequest(ex.Message);
        }
        finally
        {
            try { File.Delete(temp); } catch { }
        }
    }

    // ---------- POST: batch import of picked part files ----------
    private IResult ImportHandler()
    {
        // Cancelling the dialog returns ok false with cancelled true.
        var files = OnUiThread<string[]?>(PickFilesDialog);
        if (files == null) return Results.Json(new { ok = false, cancelled = true });
        var added = new JsonArray();
        var errors = new JsonArray();
        // Each file is imported on its own, so a bad file only adds to errors; ok stays true even
        // if every file fails.
        foreach (var file in files)
        {
            try
            {
                added.Add(ImportPart(file, null));
            }
            catch (Exception ex)
            {
                errors.Add(Path.GetFileName(file) + Msg.Dq() + ex.Message);
            }
        }
        var json = new JsonObject { [Msg.BT()] = true, [Msg.GA()] = added, [Msg.Ga()] = errors }.ToJsonString();
        return Results.Text(json, Msg.bZ());
    }

    private string[]? PickFilesDialog()
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = PartFilter,
            Multiselect = true,
            Title = Localizer.Pick(Msg.GB(), Msg.Gb()),
        };
        return dlg.ShowDialog(Owner) == System.Windows.Forms.DialogResult.OK ? dlg.FileNames : null;
    }

    // ---------- POST: export a part to a file chosen by the user ----------
    private async Task<IResult> ExportHandler([ParameterMarker] HttpContext ctx)
    {
        var name = ctx.Request.Query[Msg.Bu()].ToString();
        var id = ctx.Request.Query[Msg.Fe()].ToString();
        // The built-in asset is used only when the id has the built-in prefix and the part
        // extension. Otherwise the id is resolved as a user file, which must also be a part file.
        var asset = id.StartsWith(Msg.fZ()) && IsPartFile(id) ? GetBuiltinAsset(id.Substring(2)) : null;
        var source = asset == null ? ResolveUser(id) : null;
        if (source != null && !IsPartFile(source)) source = null;

        var target = OnUiThread<string?>(() =>
        {
            using var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Filter = PartFilter,
                DefaultExt = Msg.Fy().TrimStart('.'),
                AddExtension = true,
                FileName = CleanName(string.IsNullOrWhiteSpace(name) ? Localizer.Pick(Msg.fm(), Msg.vQ()) : name) + Msg.Fy(),
                Title = Localizer.Pick(Msg.vq(), Msg.vR()),
            };
            return dlg.ShowDialog(Owner) == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null;
        });
        if (target == null) return Results.Json(new { ok = false, cancelled = true });

        // Content sources are tried in order: the stored user file, then the built-in asset, then
        // the request body.
        if (source != null && File.Exists(source))
        {
            File.Copy(source, target, true);
        }
        else if (asset != null)
        {
            await using var input = asset.CreateReadStream();
            await using var output = File.Create(target);
            await input.CopyToAsync(output);
        }
        else
        {
            // no stored part → the request body is the part content
            var temp = target + Msg.fB();
            await using (var output = File.Create(temp))
                await ctx.Request.Body.CopyToAsync(output);
            File.Move(temp, target, true);
        }
        return Results.Json(new { ok = true, path = target });
    }

    // ---------- DELETE: remove a user part and its sidecars ----------
    private IResult DeleteHandler([FromQuery(Name = "id")] string? id)
    {
        var path = ResolveUser(id);
        if (path == null || !id!.StartsWith(Msg.Fz())) return Results.BadRequest(); // never delete built-ins
        // Each delete is tried separately and failures are ignored, so the reply is 200 even if a
        // file was locked or already gone.
        foreach (var p in new[] { path, path + Msg.fb(), path + Msg.BQ() })
            try { File.Delete(p); } catch { }
        return Results.Ok();
    }

    // ---------- POST: open the library folder ----------
    private IResult OpenFolderHandler()
    {
        Directory.CreateDirectory(UserDir);
        // UseShellExecute lets the shell resolve the program named in the first argument. The root
        // is wrapped in the same string on both sides.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Msg.GC(), Msg.bQ() + UserDir + Msg.bQ()) { UseShellExecute = true });
        return Results.Ok();
    }

    // ---------- POST: choose the library folder ----------
    private IResult FolderPickHandler()
    {
        // The chosen folder is stored and saved at once. From then on UserDir returns it unless an
        // environment variable is set.
        var dir = OnUiThread<string?>(PickFolderDialog);
        if (dir == null) return Results.Json(new { ok = false });
        _settings.LibraryDir = dir;
        _settings.Save();
        return Results.Json(new { ok = true, dir });
    }

    private string? PickFolderDialog()
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Localizer.Pick(Msg.Gc(), Msg.GD()),
            SelectedPath = UserDir,
        };
        return dlg.ShowDialog(Owner) == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
    }

    // ---------- POST: reset the library folder to the default ----------
    private IResult FolderResetHandler()
    {
        // Clearing the setting makes UserDir fall back to the environment or the default, and the
        // reply reports whichever root is now active.
        _settings.LibraryDir = null;
        _settings.Save();
        return Results.Json(new { ok = true, dir = UserDir });
    }
}
