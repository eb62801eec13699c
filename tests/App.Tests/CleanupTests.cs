/*
 * Each test starts its own ProgramHost and seeds its data folder with files of known size and age
 * through Write. It then drives the cache report, clear and open routes and checks the sizes and
 * what is left on disk. The package and the render job come from RenderJobTests' helpers. The
 * sweep test only waits, since the program runs the sweep on its own after start.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using App.Tests;
using Xunit;
using M = Resources.Messages;

/// <summary>CleanupService's cache report, clear and open routes, and the sweep after start.</summary>
// Stopping the render service stops every process of its name, so these tests never run alongside each other.
[Collection("render service")]
public class CleanupTests
{
    static async Task<JsonObject> ReportAsync(ProgramHost host) => JsonNode.Parse(await host.Http.GetStringAsync(M.hJ()))!.AsObject();

    /// <summary>
    /// Picks the entry whose M.jG() key matches. It gives null when the key is absent and throws if
    /// the key appears twice.
    /// </summary>
    static JsonObject? Item(JsonObject report, string key) =>
        report["items"]!.AsArray().Select(i => i!.AsObject()).SingleOrDefault(i => (string)i[M.jG()]! == key);

    /// <summary>
    /// Clear and open both take the cache key as a query parameter with no body, and the reply is
    /// parsed whatever its status.
    /// </summary>
    static async Task<JsonObject> PostAsync(ProgramHost host, string route, string key) =>
        JsonNode.Parse(await (await host.Http.PostAsync($"{route}?key={key}", null)).Content.ReadAsStringAsync())!.AsObject();

    /// <summary>
    /// Writes size zero bytes, creating any missing folders, and optionally sets the file's UTC
    /// last-write time. It returns the path so callers can take its folder.
    /// </summary>
    static string Write(string path, int size, DateTime? at = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        if (at is { } t) File.SetLastWriteTimeUtc(path, t);
        return path;
    }

    [Fact]
    public async Task TheReportMeasuresEachCacheAndClearAndOpenActOnKnownKeys()
    {
        using var host = new ProgramHost();
        var pkg = RenderJobTests.Install(host);
        var work = Path.Combine(host.DataDir, "work");
        Write(Path.Combine(work, "calc", "old", "a"), 3000);
        // The folder's time is set after its file is written, because adding the file would move
        // the folder's time back to now. The folder is then 20 minutes old.
        Directory.SetLastWriteTimeUtc(Path.Combine(work, "calc", "old"), DateTime.UtcNow.AddMinutes(-20));
        var recent = Write(Path.Combine(work, "vectors", "b"), 500);
        Write(Path.Combine(work, "warp", "c"), 200);

        var report = await ReportAsync(host);
        // 3500 = 3000 (calc) + 500 (vectors). Both count under M.XR() as two entries, while warp's
        // 200 bytes belong to M.Xs().
        Assert.Equal(3500, (long)Item(report, M.XR())!["size"]!);
        Assert.Equal(2, (int)Item(report, M.XR())![M.Iv()]!);
        var package = Item(report, M.Xt() + M.PV())!;
        Assert.Equal(pkg, (string)package[M.HL()]!);
        Assert.Equal(Directory.GetFiles(pkg).Sum(f => new FileInfo(f).Length), (long)package["size"]!);
        // items:sum must be the exact total of every item's size.
        Assert.Equal(report["items"]!.AsArray().Sum(i => (long)i!["size"]!), (long)report["items:sum"]!);

        // The work caches keep what is younger than ten minutes; the render cache goes whole.
        Assert.Equal(3000, (long)(await PostAsync(host, M.hj(), M.XR()))["freed"]!);
        // Clearing M.XR() freed only the 20-minute-old folder's 3000 bytes, so the just-written
        // vectors file is still there.
        Assert.True(File.Exists(recent));
        Assert.Equal(200, (long)(await PostAsync(host, M.hj(), M.Xs()))["freed"]!);
        // M.cB() and an unknown key are both refused with ok false.
        foreach (var key in new[] { M.cB(), "unknown" })
            Assert.False((bool)(await PostAsync(host, M.hj(), key))["ok"]!);

        // The folder opens in the file manager (xdg-open on Linux).
        Assert.True((bool)(await PostAsync(host, M.hK(), M.Xt() + M.PV()))["ok"]!);
        // The open runs in the background, so the list of opened paths is polled for up to 10 s
        // until pkg is its last entry.
        for (var until = DateTime.UtcNow.AddSeconds(10); host.Opened().Last() != pkg && DateTime.UtcNow < until;) await Task.Delay(100);
        Assert.Equal(pkg, host.Opened().Last());
        Assert.False((bool)(await PostAsync(host, M.hK(), M.Xs()))["ok"]!);
    }

    [Fact]
    public async Task ClearingThePackageStopsItsRunningServiceAndUninstallsOnlyIt()
    {
        using var host = new ProgramHost();
        var pkg = RenderJobTests.Install(host);
        // A second folder, other, sits beside the installed package to show that clearing removes
        // only the package.
        var other = Directory.CreateDirectory(Path.Combine(host.DataDir, "packages", "other")).FullName;
        // A zip whose main file holds 1000 random bytes starts a render. Once the job reaches
        // M.jd(), the package's service process is running.
        var zip = RenderJobTests.Zip(($"m.{M.pF()}", RandomNumberGenerator.GetBytes(1000)));
        var id = await RenderJobTests.StartAsync(host, $"main=m.{M.pF()}&quality=4", zip);
        await RenderJobTests.WaitForAsync(host, id, M.jd());
        using var service = RenderJobTests.Service(pkg);

        var cleared = await PostAsync(host, M.hj(), M.Xt() + M.PV());
        Assert.True((bool)cleared["ok"]! && (long)cleared["freed"]! > 0);
        // Clearing must stop the service within 5 s, delete pkg but not other, and move the job to
        // M.aw().
        Assert.True(service.WaitForExit(5000));
        Assert.False(Directory.Exists(pkg));
        Assert.True(Directory.Exists(other));
        await RenderJobTests.WaitForAsync(host, id, M.aw());
        // Afterwards the install status reports not installed, and the report no longer lists the
        // package.
        Assert.False((bool)JsonNode.Parse(await host.Http.GetStringAsync(M.PT()))!["installed"]!);
        Assert.Null(Item(await ReportAsync(host), M.Xt() + M.PV()));
    }

    [Fact]
    public async Task TheSweepHalfAMinuteAfterStartDropsAgedWorkOldInstallLogsAndLeftoverCaches()
    {
        using var host = new ProgramHost();
        var work = Path.Combine(host.DataDir, "work");
        var aged = Path.GetDirectoryName(Write(Path.Combine(work, "calc", "aged", "a"), 100))!;
        // Two days old, so the sweep removes it, while the just-written fresh file survives.
        Directory.SetLastWriteTimeUtc(aged, DateTime.UtcNow.AddDays(-2));
        var fresh = Write(Path.Combine(work, "vectors", "fresh"), 100);
        // Twelve logs aged 1 to 12 hours. The sweep must leave exactly the ten newest, and
        // comparing the sequences also fails if any of those ten is gone.
        var logs = Enumerable.Range(1, 12).Select(i => Write(Path.Combine(work, "installs", "kit", $"{i}.log"), 10, DateTime.UtcNow.AddHours(-i))).ToList();
        // HOME is the data folder's parent.
        var leftover = Path.GetDirectoryName(Write(Path.Combine(host.DataDir, "..", M.XY(), M.cB(), M.Xy(), M.XX(), "f"), 10))!;

        // Polls every half second, for up to 60 s, until both the aged folder and the leftover
        // cache are gone.
        for (var until = DateTime.UtcNow.AddSeconds(60); (Directory.Exists(aged) || Directory.Exists(leftover)) && DateTime.UtcNow < until;) await Task.Delay(500);
        Assert.False(Directory.Exists(aged));
        Assert.True(File.Exists(fresh));
        Assert.Equal(logs.Take(10), logs.Where(File.Exists));
        Assert.False(Directory.Exists(leftover));
    }
}
