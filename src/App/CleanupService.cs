/*
 * Keeps the app's cache folders bounded and exposes them to the UI. ScheduleCleanup runs Clean in
 * the background at most once a minute. Clean first ages out the work caches, then sheds their
 * oldest entries until they fit under the 5 GB cap. It also prunes the temp folders and surplus
 * install logs, and deletes every candidate directory. On the instance side, Items lists each
 * cache with its group and whether it may be cleared; Report, Clear and Open look entries up by
 * key from that list. The only shared mutable state is _lastClean, guarded by CleanLock.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace App;

/// <summary>Cache cleanup: the tiered disk cap over the work caches, the post-install
/// sweep, and the cache endpoints that measure, clear and open each cache folder.</summary>
internal sealed class CleanupService(PackageManager packages) {
    // The work caches are capped at 5 GB.
    private const long WorkCapBytes = 5 * 1024L * 1024 * 1024;
    // How many kit install logs to keep; the rest are pruned.
    private const int KeepKitLogs = 10;
    private static readonly TimeSpan WorkMaxAge = TimeSpan.FromDays(1);   // work/calc, work/vectors
    private static readonly TimeSpan TempMaxAge = TimeSpan.FromHours(12); // CadTemp, FreeCadTemp
    /// <summary>
    /// Honoured only by the size-cap pass in Clean, not by the age pass or by Clear.
    /// </summary>
    private static readonly TimeSpan WorkKeepRecent = TimeSpan.FromHours(2); // never cap away a live evaluation
    /// <summary>
    /// Static, so the one-minute throttle is shared by every caller and instance; it guards nothing
    /// but _lastClean.
    /// </summary>
    private static readonly object CleanLock = new();
    private static DateTime _lastClean = DateTime.MinValue;

    private static string Docs => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    private static string CadTemp => Path.Combine(Path.GetTempPath(), Resources.Messages.hE());
    private static string FreeCadTemp => Path.Combine(Path.GetTempPath(), Resources.Messages.ed());

    /// <summary>
    /// Yields up to four paths: two names under each of two roots. Evaluation is lazy, so existence
    /// is checked when enumerated. Clean deletes these folders whatever their age.
    /// </summary>
    public static IEnumerable<string> CandidateDirectories() { // every existing directory that holds extra cache
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var name in new[] { Resources.Messages.XX(), Resources.Messages.Xx() })
            foreach (var dir in new[] {
                         Path.Combine(profile, Resources.Messages.XY(), Resources.Messages.cB(), Resources.Messages.Xy(), name),
                         Path.Combine(localAppData, Resources.Messages.XZ(), Resources.Messages.Bi(), Resources.Messages.Xy(), name) })
                if (Directory.Exists(dir)) yield return dir;
    }

    public static void ScheduleCleanup(PackageManager host, TimeSpan? delay = null) {
        lock (CleanLock) {
            // Throttle: a second call within a minute of the last accepted one is dropped, even if
            // that run has not started yet.
            if (DateTime.UtcNow - _lastClean < TimeSpan.FromMinutes(1)) return;
            _lastClean = DateTime.UtcNow;
        }
        _ = Task.Run(async () => {
            // The delay runs on the pool thread, so the caller never waits.
            if (delay is { } d) await Task.Delay(d);
            try { Clean(host); } catch (Exception ex) { Logger.Append(Resources.Messages.hH(), "cleanup: " + ex.Message); }
        });
    }

    private static void Clean(PackageManager host) {
        // Resetting _lastClean lets the next ScheduleCleanup call run at once instead of waiting
        // out the minute left by this skipped run.
        if (host.Busy) { lock (CleanLock) _lastClean = DateTime.MinValue; return; }
        // Tier 1: drop work caches past their aging limit.
        var freed = 0L;
        var cutoff = DateTime.UtcNow - WorkMaxAge;
        string[] capRoots = [Path.Combine(host.WorkDir, "calc"), Path.Combine(host.WorkDir, "vectors")];
        // Age pass: entries untouched for a day go regardless of total size.
        foreach (var r in capRoots) freed += PruneOlderThan(r, cutoff);

        // Then Tier 2: while over the cap, shed oldest-first.
        var files = capRoots.Where(Directory.Exists)
                            .SelectMany(d => new DirectoryInfo(d).EnumerateFileSystemInfos())
                            .Select(f => (Info: f, Size: SizeOf(f), f.LastWriteTimeUtc)).OrderBy(x => x.LastWriteTimeUtc).ToList();
        var total = files.Sum(x => x.Size);
        foreach (var (item, size, last) in files) {
            // Example: entries of 1.5, 1 and 3.5 GB total 6 GB; dropping the oldest (1.5 GB)
            // leaves 4.5 GB, and the loop stops before touching the rest.
            if (total <= WorkCapBytes) break;
            if (DateTime.UtcNow - last < WorkKeepRecent) continue; // Leave recent live work alone.
            // A failed delete leaves total unchanged, so later entries keep being tried.
            if (!TryDelete(item)) continue;
            total -= size; freed += size;
        }

        // --- reap the temp dirs & stale install logs regardless of the cap ---
        foreach (var t in new[] { CadTemp, FreeCadTemp })
            freed += PruneOlderThan(t, DateTime.UtcNow - TempMaxAge);
        var installLogs = Path.Combine(host.WorkDir, "installs");
        if (Directory.Exists(installLogs))
            foreach (var d in new[] { installLogs }.Concat(Directory.EnumerateDirectories(installLogs, "*", SearchOption.AllDirectories)))
                foreach (var f in new DirectoryInfo(d).EnumerateFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepKitLogs).ToList()) {
                    // Read before deleting, since the length cannot be read once the file is gone.
                    var length = f.Length;
                    if (TryDelete(f)) freed += length;
                }
        foreach (var dir in CandidateDirectories()) {
            var di = new DirectoryInfo(dir);
            var size = SizeOf(di);
            if (TryDelete(di)) freed += size;
        }
        // Bytes to megabytes: 3,145,728 freed logs as "3.0 MB".
        if (freed > 0) Logger.Append(Resources.Messages.hH(), $"cleanup: freed {freed / 1_048_576.0:F1} MB");
    }

    // Remove anything in dir last written before cutoff; returns bytes freed.
    private static long PruneOlderThan(string dir, DateTime cutoff) {
        long freed = 0;
        if (!Directory.Exists(dir)) return 0;
        // ToList snapshots the listing so deletions do not disturb the enumeration.
        foreach (var item in new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList()) {
            if (item.LastWriteTimeUtc >= cutoff) continue;
            var size = SizeOf(item);
            if (TryDelete(item)) freed += size;
        }
        return freed;
    }

    /// <summary>
    /// Directories go recursively; any exception counts as not deleted, so callers only credit
    /// bytes on success.
    /// </summary>
    private static bool TryDelete(FileSystemInfo f) {
        try {
            if (f is DirectoryInfo d) d.Delete(recursive: true); else f.Delete();
            return true;
        } catch { return false; } // locked / permission / gone — skip
    }

    /// <summary>
    /// Reparse points are skipped so links are not followed into other trees. Any failure yields 0,
    /// so freed totals may undercount.
    /// </summary>
    private static long SizeOf(FileSystemInfo f) { // best-effort, tolerates a path vanishing mid-walk
        try {
            if (f is FileInfo fi) return fi.Length;
            if (f is DirectoryInfo di && di.Exists)
                return di.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(x => x.Length);
        } catch { }
        return 0;
    }

    /// <summary>Folder-tree size and file count for the existing paths, counted directly.</summary>
    private static (long bytes, int files) Measure(IEnumerable<string> paths) {
        long size = 0; var files = 0;
        // Missing paths are skipped. A failure mid-walk keeps whatever was already counted for
        // that path and moves on to the next.
        foreach (var d in paths.Where(Directory.Exists))
            try {
                foreach (var f in new DirectoryInfo(d).EnumerateFiles("*", new EnumerationOptions
                         { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })) {
                    size += f.Length;
                    files++;
                }
            } catch { }
        return (size, files);
    }

    /// <summary>Every cache path the UI manager measures and, where allowed, offers to clear.</summary>
    private IEnumerable<CacheEntry> Items() {
        yield return new(Resources.Messages.XR(), Resources.Messages.XO(), [Path.Combine(packages.WorkDir, "calc"), Path.Combine(packages.WorkDir, "vectors")], true);
        yield return new(Resources.Messages.Xr(), Resources.Messages.XO(), [CadTemp, FreeCadTemp], true);
        yield return new(Resources.Messages.XP(), Resources.Messages.XS(),
            new[] { Path.Combine(packages.WorkDir, "installs") }.Concat(CandidateDirectories()).ToArray(), true);
        yield return new(Resources.Messages.Xs(), Resources.Messages.XS(), [packages.WarpDir], true);
        yield return new(Resources.Messages.Xo(), Resources.Messages.XS(), [Path.Combine(Program.DataDir, Resources.Messages.uV())],
            Program.Window is MainForm);
        yield return new(Resources.Messages.cB(), Resources.Messages.XT(), [Path.Combine(Program.DataDir, Resources.Messages.cB())], false);
        foreach (var pkg in PackageManager.Packages)
            if (packages.HasInstalledDir(pkg))
                yield return new(Resources.Messages.Xt() + pkg, Resources.Messages.Xn(), [Path.Combine(packages.PackagesRoot, pkg)], true);
        yield return new(Resources.Messages.XU(), Resources.Messages.aC(), [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Autodesk")], false);
        yield return new(Resources.Messages.Xu(), Resources.Messages.aC(), [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Autodesk")], false);
        yield return new(Resources.Messages.XV(), Resources.Messages.aC(), [Path.Combine(Docs, "Autodesk", Resources.Messages.qG())], false);
        yield return new(Resources.Messages.Xv(), Resources.Messages.aC(), [Path.Combine(Docs, "Autodesk", Resources.Messages.dx())], false);
        yield return new(Resources.Messages.XW(), Resources.Messages.aC(), [Path.Combine(Docs, "Autodesk", Resources.Messages.Xw())], false);
    }

    private static JsonObject ToJson(CacheEntry entry) {
        // Measures every folder in the entry, but only the first is reported as the path. The
        // exists flag is true if any folder exists.
        var (size, fileCount) = Measure(entry.Dirs);
        return new JsonObject {
            [Resources.Messages.jG()] = entry.Key, [Resources.Messages.vL()] = entry.Group, [Resources.Messages.HL()] = entry.Dirs[0],
            ["size"] = size, [Resources.Messages.Iv()] = fileCount, [Resources.Messages.XQ()] = entry.Clear,
            [Resources.Messages.Xq()] = entry.Dirs.Any(Directory.Exists)
        };
    }

    private List<JsonObject> BuildItemsJson() => Items().Select(ToJson).ToList();

    private async Task<IResult> Report() {
        // Measuring walks disk trees, so it runs off the request thread.
        var items = await Task.Run(() => BuildItemsJson());
        // items:sum adds the per-entry sizes. workCapGb is written as a literal matching
        // WorkCapBytes.
        return Results.Text(new JsonObject { ["items"] = new JsonArray([.. items.Cast<JsonNode>()]), ["items:sum"] = items.Sum(i => (long)i["size"]!), ["policy"] = new JsonObject { ["worksAgeCapDays"] = WorkMaxAge.TotalDays, ["workCapGb"] = 5L, ["keepKitLogs"] = KeepKitLogs } }.ToJsonString(), "application/json");
    }

    private async Task<IResult> Clear([FromQuery(Name = "key")] string key) {
        // Unknown keys and entries not marked clearable both get the same localised error.
        if (Items().FirstOrDefault(i => i.Key == key) is not { Clear: true } item)
            return Results.Json(new ErrorResult<bool, string>(false, Localizer.Pick(Resources.Messages.Xm(), Resources.Messages.XN())));
        try {
            // Measured before acting so the reply reflects this run rather than an earlier Report.
            var freed = Measure(item.Dirs).bytes; // measured by actual count, not the possibly stale prior size
            var group = item.Group;
            if (group == Resources.Messages.Xn()) {
                // Hands the key from its fifth character on to Uninstall.
                packages.Uninstall(key.Substring(4));
            } else if (group == Resources.Messages.XO()) {
                // The work and temp group is only pruned: entries written in the last ten minutes
                // stay, so running work survives.
                foreach (var p in item.Dirs) PruneOlderThan(p, DateTime.UtcNow - TimeSpan.FromMinutes(10));
            } else if (key == Resources.Messages.Xo()) {
                var form = (MainForm)Program.Window;
                // Invoke runs the call on the window's thread and returns its Task, which is
                // awaited here.
                await (Task)form.Invoke(() => form.ClearBrowsingDataAsync());
            } else {
                // The services stopped depend on which entry is cleared.
                foreach (var exe in key == Resources.Messages.XP()
                             ? new[] { Resources.Messages.pT(), Resources.Messages.PV() }
                             : new[] { Resources.Messages.pT(), Resources.Messages.pU() })
                    packages.StopService(exe); // release the folders first
                // Deletion failures are swallowed, so the reply may show less freed than expected.
                foreach (var dir in item.Dirs.Where(Directory.Exists)) TryDelete(new DirectoryInfo(dir));
            }
            var after = Measure(item.Dirs).bytes;
            Logger.Append(Resources.Messages.hH(), $"{key}: freed {(freed - after) / 1_048_576.0:F1} MB");
            // Clamped at zero because folders may grow between the two measurements.
            return Results.Json(new ValueResult<bool, long>(true, Math.Max(0L, freed - after)));
        } catch (Exception ex) { return Results.Json(new ErrorResult<bool, string>(false, ex.Message)); }
    }

    private IResult Open([FromQuery(Name = "key")] string key) {
        // Picks the first existing folder of the entry; an unknown key or no existing folder gives
        // the error reply.
        var dir = Items().FirstOrDefault(i => i.Key == key)?.Dirs.FirstOrDefault(Directory.Exists);
        if (dir == null)
            return Results.Json(new ErrorResult<bool, string>(false, Localizer.Pick(Resources.Messages.hk(), Resources.Messages.hL())));
        try {
            // Shell execution launches the resource-named program with the folder path wrapped
            // between two copies of the same resource string.
            Process.Start(new ProcessStartInfo(Resources.Messages.GC(), Resources.Messages.bQ() + dir + Resources.Messages.bQ()) { UseShellExecute = true });
        } catch (Exception ex) { return Results.Json(new ErrorResult<bool, string>(false, ex.Message)); }
        return Results.Json(new OkFlagResult<bool>(true));
    }

    /// <summary>
    /// Dirs must hold at least one path, since ToJson reads Dirs[0].
    /// </summary>
    private sealed record CacheEntry(string Key, string Group, string[] Dirs, bool Clear);

    /// <summary>Maps every cache endpoint — the caller already owns auth.</summary>
    public void MapEndpoints(WebApplication app) {
        // One GET for the report and POSTs for clearing and opening; all three take the entry key
        // from the query string.
        app.MapGet(Resources.Messages.hJ(), Report);
        app.MapPost(Resources.Messages.hj(), Clear);
        app.MapPost(Resources.Messages.hK(), Open);
    }
}
