/*
 * Runs CAD render jobs end to end over HTTP, against a ProgramHost with the render package copied
 * into its DataDir. Each test owns its host. The helpers build zip uploads, start a job and return
 * its id, poll until the job reaches a wanted state, and find the package's service process by its
 * path. A job is started by a POST whose query names either a main file in the upload or a picked
 * token; it is then polled by id, and its result is fetched once from a separate route.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using App.Tests;
using Xunit;
using M = Resources.Messages;

/// <summary>CAD render jobs through MediaJobService's routes, with the render package stand-in installed.</summary>
// Stopping the render service stops every process of its name, so these tests never run alongside each other.
[Collection("render service")]
public class RenderJobTests
{
    /// <summary>Installs the render package stand-in as its README says: its program folder under packages.</summary>
    internal static string Install(ProgramHost host, string? version = null)
    {
        // The package goes into a folder named M.PV() under packages in DataDir; existing files
        // are overwritten, so a second install replaces them, and a version file is written beside
        // them only when a version is given.
        var dir = Directory.CreateDirectory(Path.Combine(host.DataDir, "packages", M.PV())).FullName;
        foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "render-service")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        if (version != null) File.WriteAllText(Path.Combine(dir, "version"), version);
        return dir;
    }

    internal static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing is what
        // writes the archive's central directory, so ToArray has to come after the using block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>
    /// The zip is the raw request body; without one the body is empty, as it is for a picked file.
    /// </summary>
    internal static Task<HttpResponseMessage> PostJob(ProgramHost host, string query, byte[]? zip = null) =>
        host.Http.PostAsync(M.Pt() + "?" + query, new ByteArrayContent(zip ?? []));

    internal static async Task<string> StartAsync(ProgramHost host, string query, byte[]? zip = null)
    {
        var r = await PostJob(host, query, zip);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The id in the start response is the key for the poll, result and delete routes.
        return (string)JsonNode.Parse(await r.Content.ReadAsStringAsync())!["id"]!;
    }

    internal static async Task<JsonObject> PollAsync(ProgramHost host, string id) =>
        JsonNode.Parse(await host.Http.GetStringAsync(M.PU() + "?id=" + id))!.AsObject();

    internal static async Task<JsonObject> WaitForAsync(ProgramHost host, string id, string state)
    {
        // Polls every 200 ms. The state is checked before the deadline, so a job that gets there
        // late still returns; otherwise the assertion fails after 30 s with the job's last JSON as
        // its message.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
        {
            var job = await PollAsync(host, id);
            if ((string)job["state"]! == state) return job;
            Assert.True(DateTime.UtcNow < until, job.ToJsonString());
        }
    }

    /// <summary>The package's running service. A job reports rendering just before it starts the service, so this waits
    /// up to 10 s for the process to appear.</summary>
    internal static Process Service(string packageDir)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(100))
        {
            // Matching the executable's path leaves out a same-named process from another folder;
            // SingleOrDefault throws if two processes match.
            var service = Process.GetProcessesByName(M.PV()).SingleOrDefault(p => p.MainModule!.FileName.StartsWith(packageDir));
            if (service != null) return service;
            if (DateTime.UtcNow > until) throw new InvalidOperationException("The package's service did not start.");
        }
    }

    [Fact]
    public async Task AnUploadedZipIsRenderedWithProgressItsQualityClampedAndItsResultFetchedOnce()
    {
        using var host = new ProgramHost();
        Install(host);
        // The status route must report the package as installed and compatible before any job is
        // tried.
        var status = JsonNode.Parse(await host.Http.GetStringAsync(M.PT()))!;
        Assert.True((bool)status["installed"]! && (bool)status["compatible"]!);
        var model = RandomNumberGenerator.GetBytes(50_000);
        var zip = Zip(($"parts/model.{M.pF()}", model), ("parts/notes.txt", "notes"u8.ToArray()));

        // The job asks for quality 9, yet the finished job's info reports 4, the value it is
        // clamped to.
        var id = await StartAsync(host, $"main=parts/model.{M.pF()}&name=Part&quality=9", zip);
        var done = await WaitForAsync(host, id, M.eJ());
        Assert.Equal("100%", (string)done["progress"]!);
        Assert.Equal(4, (int)done["info"]![M.aAi()]!);
        var result = await host.Http.GetAsync(M.Pu() + "?id=" + id);
        // The result bytes must equal the model that was uploaded.
        Assert.Equal(model, await result.Content.ReadAsByteArrayAsync());
        // A second fetch of the same id gets 404: the result is handed out once and then gone.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync(M.Pu() + "?id=" + id)).StatusCode);
    }

    [Fact]
    public async Task AFilePickedInTheProgramsDialogIsRenderedWhereItLies()
    {
        using var host = new ProgramHost();
        Install(host);
        var file = Path.Combine(host.DataDir, $"picked.{M.pG()}");
        var model = RandomNumberGenerator.GetBytes(20_000);
        File.WriteAllBytes(file, model);
        // This request is not awaited yet: it stays open while the program's file dialog is up,
        // and the test drives that dialog before reading the response.
        var pick = host.Http.PostAsync("/file/просей", new StringContent($$"""{"title":"Pick","filter":[{"desc":"CAD","exts":[".{{M.pG()}}"]}]}"""));
        // The user types the file's path into the dialog and presses Enter.
        host.Xdotool("search", "--sync", "--name", "^Pick$");
        // One second passes after the window appears so the dialog is ready to take keystrokes.
        await Task.Delay(1000);
        host.Xdotool("type", "--delay", "20", file);
        host.Xdotool("key", "Return");
        // The dialog's response lists the chosen files with a token each, and the job then refers
        // to the file by that token instead of uploading it.
        var token = (string)JsonNode.Parse(await (await pick).Content.ReadAsStringAsync())!["files"]![0]!["token"]!;

        var id = await StartAsync(host, $"picked={token}&quality=0");
        await WaitForAsync(host, id, M.eJ());
        Assert.Equal(model, await host.Http.GetByteArrayAsync(M.Pu() + "?id=" + id));
        // After rendering, the picked file is still where it was.
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task ASecondJobWaitsForTheRunningOneAndCancellingThatStopsItsService()
    {
        using var host = new ProgramHost();
        var pkg = Install(host);
        var zip = Zip(($"m.{M.pF()}", RandomNumberGenerator.GetBytes(1000)));
        // Both jobs are started back to back; the first reaches M.jd() while the second stays in
        // M.ue() behind it.
        var first = await StartAsync(host, $"main=m.{M.pF()}&quality=4", zip);
        var second = await StartAsync(host, $"main=m.{M.pF()}&quality=0", zip);
        await WaitForAsync(host, first, M.jd());
        Assert.Equal(M.ue(), (string)(await PollAsync(host, second))["state"]!);
        using var service = Service(pkg);

        // Deleting the running job must end its service within 5 s, make its id unknown, and let
        // the queued job finish.
        await host.Http.DeleteAsync(M.PU() + "?id=" + first);
        Assert.True(service.WaitForExit(5000));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync(M.PU() + "?id=" + first)).StatusCode);
        await WaitForAsync(host, second, M.eJ());
    }

    [Fact]
    public async Task WrongFormatsPathsOutsideTheUploadAndFailedRendersAreTurnedAway()
    {
        using var host = new ProgramHost();
        var data = RandomNumberGenerator.GetBytes(1000);
        // One zip serves every case below: a model in a folder, a text file, a numbered part file,
        // and an empty model at the root.
        var zip = Zip(($"a/m.{M.pF()}", data), ("a/m.txt", data), ($"a/m.{M.pF()}.002", data), ($"e.{M.pF()}", []));
        // With no package installed yet, starting a job is refused with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await PostJob(host, $"main=a/m.{M.pF()}", zip)).StatusCode);
        Install(host, "0.1.1");
        // A version file of 0.1.1 makes the status route report the package as incompatible.
        Assert.False((bool)JsonNode.Parse(await host.Http.GetStringAsync(M.PT()))!["compatible"]!);

        // Each query is answered 400: a main file of another type, one that is not in the upload,
        // a path climbing out of the upload, and an unknown picked token.
        foreach (var query in new[] { "main=a/m.txt", $"main=a/x.{M.pF()}", $"main=../a/m.{M.pF()}", "picked=unknown" })
            Assert.Equal(HttpStatusCode.BadRequest, (await PostJob(host, query, zip)).StatusCode);
        // An entry named with ../ turns the whole upload away with 400 and an error field, even
        // though main names an entry that is valid.
        var escape = await PostJob(host, $"main=m.{M.pF()}", Zip(($"../m.{M.pF()}", data), ($"m.{M.pF()}", data)));
        Assert.Equal(HttpStatusCode.BadRequest, escape.StatusCode);
        Assert.NotNull(JsonNode.Parse(await escape.Content.ReadAsStringAsync())!["error"]);

        // A numbered part file counts by the extension before its number.
        await WaitForAsync(host, await StartAsync(host, $"main=a/m.{M.pF()}.002&quality=0", zip), M.eJ());
        // An empty file fails in the renderer: the failure is reported once.
        var failed = await StartAsync(host, $"main=e.{M.pF()}", zip);
        // The failed job carries a non-empty error, and a later poll of its id is 404.
        Assert.False(string.IsNullOrEmpty((string?)(await WaitForAsync(host, failed, M.aw()))["error"]));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync(M.PU() + "?id=" + failed)).StatusCode);
    }
}
