/*
 * Exercises the part library endpoints on the shared host: saving, uploading, importing,
 * exporting, thumbnails, deletion and moving the library folder. Entries are addressed by ids made
 * of a prefix, a category path and a file name. User entries start with M.Fz() and built-ins with
 * M.fZ(), and several checks make sure an id cannot reach outside the root. Part builds a minimal
 * part document, Browse reads the listing, and Save, Upload and Uploaded wrap the POST calls. The
 * last test makes its own ProgramHost, so the changed library folder never touches the shared
 * host.
 */
using System.Net;
using System.Text.Json.Nodes;
using App.Tests;
using Xunit;
using M = Resources.Messages;

public class LibraryTests(SharedProgram shared) : IClassFixture<SharedProgram>
{
    readonly ProgramHost _host = shared.Host;
    /// <summary>
    /// Four bytes, base64-encoded, used as image data and later compared with the first four bytes
    /// of a built-in thumbnail.
    /// </summary>
    static readonly string Png = Convert.ToBase64String([0x89, 0x50, 0x4E, 0x47]);
    /// <summary>
    /// Where user entries lie on disk for the shared host, used to check files directly.
    /// </summary>
    string Root => Path.Combine(_host.Home, "Documents", M.dO(), M.Ft());
    /// <summary>
    /// pages sets how many page objects go under M.fd(). Zero pages makes a document the upload
    /// refuses.
    /// </summary>
    static string Part(string name, string category, int pages = 1) =>
        new JsonObject { [M.Bh()] = M.fC(), [M.Bu()] = name, [M.FZ()] = category, [M.ff()] = Png, [M.fd()] = new JsonArray(Enumerable.Range(0, pages).Select(_ => (JsonNode)new JsonObject { [M.fE()] = new JsonObject() }).ToArray()) }.ToJsonString();

    /// <summary>
    /// MaxDepth is raised because the listing can carry part content nested deeper than the
    /// parser's default of 64, as the nested upload does.
    /// </summary>
    async Task<JsonArray> Browse() => JsonNode.Parse(await _host.Http.GetStringAsync(M.FU()), documentOptions: new() { MaxDepth = 256 })![M.fY()]!.AsArray();
    Task<JsonNode> Save(JsonObject body) => _host.Http.PostAsync(M.FU(), new StringContent(body.ToJsonString())).Json();
    /// <summary>
    /// An empty source imports a new entry. Naming an existing entry makes the upload move it.
    /// </summary>
    Task<HttpResponseMessage> Upload(string part, string source = "") => _host.Http.PostAsync(M.Fv() + Answers.Q(M.vp(), source), new StringContent(part));
    async Task<string> Uploaded(string part, string source = "") => (string)(await Upload(part, source).Json())["file"]!;

    [Fact]
    public async Task SaveKeepsEachEntryUnderAUniqueNameInsideTheRootAndBrowseListsThemWithTheBuiltIns()
    {
        var body = new JsonObject { [M.Bu()] = "Gripper", [M.FZ()] = "Tools/../Grip", [M.Bi()] = Png, [M.ff()] = "data:image/png;base64," + Png };
        // Trace: the ".." segment in "Tools/../Grip" is dropped rather than resolved, so the entry
        // lands in "Tools/Grip".
        Assert.Equal(M.Fz() + "Tools/Grip/Gripper" + M.fK(), (string)(await Save(body))[M.Fe()]!);
        // Saving the same body again does not overwrite: the name gains M.X() and "2".
        Assert.Equal(M.Fz() + "Tools/Grip/Gripper" + M.X() + "2" + M.fK(), (string)(await Save(body))[M.Fe()]!);
        // The extension comes from the file name, else from the type, else the default; a blank name and a
        // category of dots stay inside the root.
        Assert.Equal(M.Fz() + M.fH() + "/Cam" + M.Fy(), (string)(await Save(new() { [M.Bu()] = "Cam", [M.vN()] = "cam" + M.Fy().ToUpperInvariant() }))[M.Fe()]!);
        Assert.Equal(M.Fz() + M.fH() + "/Cam" + M.fK(), (string)(await Save(new() { [M.Bu()] = "Cam", [M.IM()] = M.fK()[1..] }))[M.Fe()]!);
        // A blank name becomes M.fm(), a category of only dots falls to M.fH(), and the unknown
        // type "exe" falls to the M.fK() extension.
        Assert.Equal(M.Fz() + M.fH() + "/" + M.fm() + M.fK(), (string)(await Save(new() { [M.Bu()] = " .. ", [M.FZ()] = "../..", [M.IM()] = "exe" }))[M.Fe()]!);

        var all = await Browse();
        // Keyed by id so single built-ins can be looked up. Exactly two built-ins are expected
        // alongside the user entries.
        var builtIn = all.Where(p => (bool)p![M.vS()]!).ToDictionary(p => (string)p![M.Fe()]!);
        Assert.Equal([M.fZ() + "block" + M.Fy(), M.fZ() + "plate" + M.Fy()], builtIn.Keys.Order());
        Assert.True((bool)builtIn[M.fZ() + "block" + M.Fy()]![M.vs()]!);
        // The entry saved first keeps its unsuffixed id and is listed with its category path.
        var gripper = all.Single(p => (string)p![M.Fe()]! == M.Fz() + "Tools/Grip/Gripper" + M.fK())!;
        Assert.Equal("Tools/Grip", (string)gripper[M.FZ()]!);
        Assert.True((bool)gripper[M.vs()]!);
        Assert.Equal(M.fl(), (string)gripper[M.IM()]!);
    }

    [Fact]
    public async Task UploadImportsAPartFileOnceMovesItWithItsSourceAndRefusesOtherFiles()
    {
        Assert.Equal(M.Fz() + "Mounts/Bracket" + M.Fy(), await Uploaded(Part("Bracket", "Mounts")));
        var copy = await Uploaded(Part("Bracket", "Mounts"));
        Assert.Equal(M.Fz() + "Mounts/Bracket" + M.X() + "2" + M.Fy(), copy);
        // The copy is passed as source with a new category. Frames has no Bracket yet, so the
        // moved entry takes the plain name there.
        var moved = await Uploaded(Part("Bracket", "Frames", 2), copy);
        Assert.Equal(M.Fz() + "Frames/Bracket" + M.Fy(), moved);
        // Moving removes the suffixed file from its old category.
        Assert.False(File.Exists(Path.Combine(Root, "Mounts", "Bracket" + M.X() + "2" + M.Fy())));
        var listed = (await Browse()).Single(p => (string)p![M.Fe()]! == moved)!;
        // Two pages from Part show up as 2 under both M.fd() and M.fJ() in the listing.
        Assert.Equal(2, (int)listed[M.fd()]!);
        Assert.Equal(2, (int)listed[M.fJ()]!);

        // Part content nested deeper than JSON's default limit of 64 is imported and listed whole.
        var nested = new string('[', 100) + new string(']', 100);
        // Splices an M.fI() property holding the nested arrays in front of Part's other properties
        // by dropping Part's opening brace.
        var deep = await Uploaded("{\"" + M.fI() + "\":" + nested + "," + Part("Deep", "Mounts")[1..]);
        Assert.Equal(nested, (await Browse()).Single(p => (string)p![M.Fe()]! == deep)![M.fI()]!.ToJsonString());

        // Refused: a wrong value under M.Bh(), a part with no pages, and text that is not JSON.
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("{\"" + M.Bh() + "\":\"other\"}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload(Part("Empty", "Mounts", 0))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload("not json")).StatusCode);
    }

    [Fact]
    public async Task ImportTakesEveryPickedPartFileAndReportsTheOthers()
    {
        string dir = Directory.CreateDirectory(Path.Combine(_host.Home, "import")).FullName;
        File.WriteAllText(Path.Combine(dir, "clamp" + M.Fy()), Part("Clamp", "Holders"));
        File.WriteAllText(Path.Combine(dir, "hook" + M.Fy()), Part("Hook", "Holders"));
        File.WriteAllText(Path.Combine(dir, "empty" + M.Fy()), Part("Empty", "Holders", 0));
        var import = _host.Http.PostAsync(M.FW(), null).Json();
        // The three files are selected as one string of quoted paths.
        _host.AnswerDialog(M.GB(), string.Join(" ", new[] { "clamp", "hook", "empty" }.Select(n => $"\"{dir}/{n}{M.Fy()}\"")), "Return");
        var answer = await import;
        // Only the two files with pages are imported, into their own category.
        Assert.Equal([M.Fz() + "Holders/Clamp" + M.Fy(), M.Fz() + "Holders/Hook" + M.Fy()], answer[M.GA()]!.AsArray().Select(n => (string)n!).Order());
        // The page-less file is reported under M.Ga() with a message that starts with its file
        // name and M.Dq().
        Assert.StartsWith("empty" + M.Fy() + M.Dq(), (string)answer[M.Ga()]![0]!);

        var cancelled = _host.Http.PostAsync(M.FW(), null).Json();
        _host.AnswerDialog(M.GB(), null, "Escape");
        Assert.True((bool)(await cancelled)["cancelled"]!);
    }

    [Fact]
    public async Task ExportWritesTheBuiltInTheUserPartOrTheBodyToTheChosenFile()
    {
        string dir = Directory.CreateDirectory(Path.Combine(_host.Home, "export")).FullName;
        var user = await Uploaded(Part("Plate", "Exported"));
        // Three sources: a built-in id, a user id, and no id with the body itself as content.
        foreach (var (id, body, name) in new[] { (M.fZ() + "block" + M.Fy(), "", "block"), (user, "", "plate"), ("", "{\"fresh\":1}", "fresh") })
        {
            var export = _host.Http.PostAsync(M.Fw() + Answers.Q(M.Fe(), id, M.Bu(), name), new StringContent(body)).Json();
            _host.AnswerDialog(M.vq(), Path.Combine(dir, name + M.Fy()), "Return");
            Assert.Equal(Path.Combine(dir, name + M.Fy()), (string)(await export)["path"]!);
            // For an id, the expected file is what M.Fu() serves for that id; with no id, it is
            // the body written unchanged.
            string expected = id == "" ? body : await _host.Http.GetStringAsync(M.Fu() + Answers.Q("id", id));
            Assert.Equal(expected, File.ReadAllText(Path.Combine(dir, name + M.Fy())));
        }
    }

    [Fact]
    public async Task PartFilesThumbnailsAndDeletionStayInsideTheRoot()
    {
        var file = await Uploaded(Part("Jaw", "Kept"));
        // A user-prefixed id climbing two levels and a built-in id climbing to index.html both
        // give NotFound rather than a file.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.Fu() + Answers.Q("id", M.Fz() + "../../" + M.Gd()))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.Fu() + Answers.Q("id", M.fZ() + "../index.html"))).StatusCode);
        Assert.Equal(Png, Convert.ToBase64String((await _host.Http.GetByteArrayAsync(M.FV() + Answers.Q("id", M.fZ() + "block" + M.Fy())))[..4]));

        // The thumbnail is posted as a data URL. Reading it back yields the three bytes below, so
        // the base64 after the prefix is stored decoded.
        await _host.Http.PostAsync(M.FV() + Answers.Q("id", file), new StringContent("data:image/png;base64,AAAA"));
        Assert.Equal([0, 0, 0], await _host.Http.GetByteArrayAsync(M.FV() + Answers.Q("id", file)));
        // Built-in thumbnails cannot be replaced, and the answer is NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.PostAsync(M.FV() + Answers.Q("id", M.fZ() + "block" + M.Fy()), new StringContent("AAAA"))).StatusCode);

        // Deleting a built-in or an id that climbs out of the root is a BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.DeleteAsync(M.FU() + Answers.Q("id", M.fZ() + "block" + M.Fy()))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.DeleteAsync(M.FU() + Answers.Q("id", M.Fz() + "../x"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync(M.FU() + Answers.Q("id", file))).StatusCode);
        // Deleting the entry also removes its thumbnail, and the folder is left empty.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.FV() + Answers.Q("id", file))).StatusCode);
        Assert.Empty(Directory.GetFiles(Path.Combine(Root, "Kept")));
        // Deleting an entry that is already gone still answers OK.
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync(M.FU() + Answers.Q("id", file))).StatusCode);
    }

    [Fact]
    public async Task TheLibraryFolderOpensMovesToTheChosenOneAndResets()
    {
        // A separate host, because the library folder is changed and then reset.
        using var host = new ProgramHost();
        // The listing's M.fx() field reports the current root folder.
        string root = (string)JsonNode.Parse(await host.Http.GetStringAsync(M.FU()))![M.fx()]!;

        // The folder dialog: make a new folder under the current root, name it, select it and accept.
        var pick = host.Http.PostAsync(M.Fx(), null).Json();
        host.AnswerDialog("Browse For Folder", null, "shift+Tab", "Return");
        host.AnswerDialog("Browse For Folder", "Shared parts", "Return", "Down", "Return");
        string shared = Path.Combine(root, "Shared parts");
        // The chosen folder is the current root joined with the typed name, so the new folder was
        // made under the root.
        Assert.Equal(shared, (string)(await pick)["dir"]!);
        await host.Http.PostAsync(M.FU(), new StringContent(new JsonObject { [M.Bu()] = "Rail", [M.Bi()] = Png }.ToJsonString()));
        // Saves after the move land under the new folder's M.fH() category.
        Assert.True(File.Exists(Path.Combine(shared, M.fH(), "Rail" + M.fK())));
        // It opens in the file manager, its whole path (with a space) one argument.
        await host.Http.PostAsync(M.FX(), null);
        Assert.True(host.WaitOpened(shared));

        // Reset answers with the original root, and the listing reports it again.
        Assert.Equal(root, (string)(await host.Http.PostAsync(M.FY(), null).Json())["dir"]!);
        Assert.Equal(root, (string)JsonNode.Parse(await host.Http.GetStringAsync(M.FU()))![M.fx()]!);
    }
}
