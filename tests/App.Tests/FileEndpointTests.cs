/*
 * Drives the app's file endpoints through the shared running host. The tests cover choosing a
 * backup folder and saving into it, refusing unlicensed saves, cleaning file names, exporting
 * through a save dialog, reporting a missing sample, and handing out picked files by single-use
 * token. A request that opens a native dialog is started but not awaited. AnswerDialog then closes
 * that dialog, and only after that is the response awaited, because the request stays pending
 * while the dialog is open. All tests share one ProgramHost through the class fixture, so files
 * they write under Home remain for later tests, and each test keeps to its own folder.
 */
using System.Net;
using System.Text.Json.Nodes;
using App;
using App.Tests;
using Xunit;
using M = Resources.Messages;

public class FileEndpointTests(SharedProgram shared) : IClassFixture<SharedProgram>
{
    /// <summary>
    /// Shared by every test in the class, so endpoint state such as issued folder ids and tokens
    /// carries over between tests.
    /// </summary>
    readonly ProgramHost _host = shared.Host;

    [Fact]
    public async Task AChosenFolderTakesBackupFilesOnlyInsideItAndOpens()
    {
        // Left pending on purpose. AnswerDialog with null text and Return accepts the dialog's
        // default folder, which the assertion below shows lies under Home/Documents.
        var pick = _host.Http.PostAsync(M.HR(), null).Json();
        _host.AnswerDialog("Browse For Folder", null, "Return");
        var chosen = await pick;
        // dirId is the handle later save and open calls pass instead of a path; path is used only
        // to inspect the disk.
        string dir = (string)chosen["dirId"]!, root = (string)chosen["path"]!;
        Assert.Equal(Path.Combine(_host.Home, "Documents", M.dO(), M.Hu()), root);

        // Covers an upper-cased extension and one name a single folder deep, all of which the
        // endpoint accepts.
        string[] names = ["default/config" + M.HT(), "backup" + M.HT().ToUpperInvariant(), "safety" + M.BS(), "io" + M.Ht(), "view" + M.BQ()];
        foreach (var name in names)
        {
            // The body is the name itself, so reading the returned path back proves the content
            // landed there.
            var saved = await _host.Http.PostAsync(M.Hr() + Answers.Q("dir", dir, "name", name), new StringContent(name)).Json();
            Assert.Equal(name, File.ReadAllText((string)saved["path"]!));
        }
        // Out of the folder, too deep, another extension, or a folder never chosen.
        foreach (var (d, name) in new[] { (dir, "../x" + M.HT()), (dir, "a/b/c" + M.HT()), (dir, "x.txt"), (dir, " .. "), ("other", "x" + M.HT()) })
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.PostAsync(M.Hr() + Answers.Q("dir", d, "name", name), new StringContent("x"))).StatusCode);
        // Only the first segment of each name is compared, because "default/config…" yields a
        // folder "default". The root must hold exactly these entries, so none of the refused
        // requests left a file behind.
        Assert.Equal(names.Select(n => n.Split('/')[0]).Order(), Directory.GetFileSystemEntries(root).Select(Path.GetFileName).Order());

        // Opening is by dirId. WaitOpened confirms the host saw root opened, and an unknown dirId
        // gives NotFound rather than the BadRequest that saving gave.
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.PostAsync(M.HS() + Answers.Q("dir", dir), null)).StatusCode);
        Assert.True(_host.WaitOpened(root));
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.PostAsync(M.HS() + Answers.Q("dir", "other"), null)).StatusCode);
    }

    [Fact]
    public async Task SavingAFileIsRefusedWithoutALicenceBeforeAnyDialog()
    {
        // An unknown kind is refused the same way as the known ones. No AnswerDialog call is made,
        // so each answer must come back without any dialog having opened.
        foreach (var kind in new[] { M.Hp(), M.Cb(), "unknown" })
        {
            var answer = await _host.Http.PostAsync(M.Hn() + Answers.Q("kind", kind, "name", "plan"), new StringContent("x")).Json();
            Assert.False((bool)answer[M.BT()]!);
            Assert.Equal(M.aI(), (string)answer[M.FF()]!);
        }
        // With no save ever started, the follow-up call finds no id and answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.PostAsync(M.HO() + Answers.Q("id", "none"), null)).StatusCode);
    }

    [Fact]
    public void SavedFileNamesLoseSeparatorsSurroundingDotsAndLength()
    {
        // Trace: "  ..a/b.. " has its separator turned into "_" and its surrounding spaces and
        // dots trimmed, leaving "a_b".
        Assert.Equal("a_b", SaveFileEndpoints.SanitizeFileName("  ..a/b.. "));
        // 130 characters are cut to the first 120.
        Assert.Equal(new string('x', 120), SaveFileEndpoints.SanitizeFileName(new string('x', 130)));
        // Only dots and spaces remain after trimming, so nothing is left and the fallback name
        // M.Ho() is used.
        Assert.Equal(M.Ho(), SaveFileEndpoints.SanitizeFileName(" ... "));
    }

    [Fact]
    public async Task ExportsSaveEachFormatWhereTheUserSaysAndOpenIt()
    {
        // Plain folder under Home, so the typed paths below are absolute.
        string dir = Directory.CreateDirectory(Path.Combine(_host.Home, "exports")).FullName;
        // The user keeps the offered extension, or types another one and the format's is added.
        foreach (var (ext, title, typed, expected) in new[] { (M.dm(), M.dn(), "clip", "clip." + M.dm()), (M.dt(), M.du(), "shot.png", "shot.png." + M.dt()) })
        {
            // The name "a/b" sent here does not decide the file name: the saved path comes from
            // what the dialog returns.
            var export = _host.Http.PostAsync(M.dL() + Answers.Q("ext", ext, "name", "a/b"), new StringContent(ext)).Json();
            // Trace: "clip" gains "." + ext. "shot.png" ends in another extension, so the format's
            // is appended after it, giving "shot.png.<ext>".
            _host.AnswerDialog(title, Path.Combine(dir, typed), "Return");
            var saved = await export;
            Assert.Equal(Path.Combine(dir, expected), (string)saved["path"]!);
            Assert.Equal(ext, File.ReadAllText(Path.Combine(dir, expected)));
            // The id from the export response is what the open call takes, not a path.
            Assert.Equal(HttpStatusCode.OK, (await _host.Http.PostAsync(M.dM() + Answers.Q("id", (string)saved["id"]!), null)).StatusCode);
            Assert.True(_host.WaitOpened(Path.Combine(dir, expected)));
        }
        // The name the dialog gave lacked the extension: a file at the path with it is asked about, and No keeps it.
        var again = _host.Http.PostAsync(M.dL() + Answers.Q("ext", M.dt()), new StringContent("again")).Json();
        // "shot.png" again maps to "shot.png.<ext>", which the loop already wrote, so a second
        // dialog follows.
        _host.AnswerDialog(M.du(), Path.Combine(dir, "shot.png"), "Return");
        // The second dialog, under the same title, is the question about the existing file. The
        // request reports cancelled, and the file still holds the body written by the loop.
        _host.AnswerDialog(M.du(), null, "Return");
        Assert.True((bool)(await again)["cancelled"]!);
        Assert.Equal(M.dt(), File.ReadAllText(Path.Combine(dir, "shot.png." + M.dt())));

        // Escape on a different format's dialog also yields cancelled rather than an error status.
        var cancelled = _host.Http.PostAsync(M.dL() + Answers.Q("ext", M.dW()), new StringContent("x")).Json();
        _host.AnswerDialog(M.dX(), null, "Escape");
        Assert.True((bool)(await cancelled)["cancelled"]!);

        // Awaited directly because no dialog opens: this format is refused with M.EK(), the same
        // way unlicensed saves are.
        var refused = await _host.Http.PostAsync(M.dL() + Answers.Q("ext", M.Cd()), new StringContent("x")).Json();
        Assert.False((bool)refused[M.BT()]!);
        Assert.Equal(M.EK(), (string)refused[M.FF()]!);
        // An extension outside the known formats is a BadRequest, while an unknown export id on
        // open is NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.PostAsync(M.dL() + Answers.Q("ext", "exe"), new StringContent("x"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.PostAsync(M.dM() + Answers.Q("id", "none"), null)).StatusCode);
    }

    [Fact]
    public async Task TheOpcSampleIsReportedMissingWithThePathItIsReadFrom()
    {
        // The sample is absent from the test build output, so the answer is success false with the
        // path the endpoint looked at, built from AppContext.BaseDirectory and three segments.
        var answer = JsonNode.Parse(await _host.Http.GetStringAsync(M.dl()))!;
        Assert.False((bool)answer["success"]!);
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, M.El(), M.EG(), M.EM()), (string)answer["path"]!);
    }

    [Fact]
    public async Task PickedFilesAreHandedOutOncePerToken()
    {
        string dir = Directory.CreateDirectory(Path.Combine(_host.Home, "picked")).FullName;
        // Four mesh extensions, each written as a file that the dialog answer selects.
        string[] meshes = [M.cK(), M.ck(), M.cL(), M.cl()];
        foreach (var ext in meshes) File.WriteAllText(Path.Combine(dir, "mesh" + ext), "mesh");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "notes");
        // The filter names only one mesh extension plus txt. The dialog answer below still lists
        // all four meshes and the response carries them all, in answer order.
        var body = new JsonObject { ["title"] = "Pick", ["filter"] = JsonNode.Parse($"[{{\"desc\":\"Meshes\",\"exts\":[\"{M.cK()}\",\"txt\"]}}]") };
        var pick = _host.Http.PostAsync("/file/просей", new StringContent(body.ToJsonString())).Json();
        // Several files are given as quoted paths separated by spaces, one string for the whole
        // selection.
        _host.AnswerDialog("Pick", string.Concat(meshes.Select(e => $"\"{dir}/mesh{e}\" ")) + $"\"{dir}/notes.txt\"", "Return");
        var files = (await pick)["files"]!.AsArray();
        Assert.Equal([.. meshes.Select(e => "mesh" + e), "notes.txt"], files.Select(f => (string)f!["name"]!));
        // The txt file gets a single token, while each mesh also gets a tokenAlt.
        Assert.Null(files[^1]!["tokenAlt"]);

        // Each mesh has its alternate token; every token is handed out once.
        foreach (var token in files.SkipLast(1).SelectMany(f => new[] { (string)f!["token"]!, (string)f!["tokenAlt"]! }).Append((string)files[^1]!["token"]!))
        {
            // The first fetch returns content and a second fetch with the same token is NotFound,
            // so every token, main or alternate, is used up on first read.
            Assert.NotEmpty(await _host.Http.GetStringAsync("/file/bytes?id=" + token));
            Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync("/file/bytes?id=" + token)).StatusCode);
        }
        // A body of "{}" carries no title, so the dialog opens under M.tC(). Escape gives an empty
        // files array rather than a cancelled flag.
        var cancelled = _host.Http.PostAsync("/file/просей", new StringContent("{}")).Json();
        _host.AnswerDialog(M.tC(), null, "Escape");
        Assert.Empty((await cancelled)["files"]!.AsArray());
    }
}
