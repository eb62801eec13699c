/*
 * Tests document save, open, load, autosave and start-file handling through the program's HTTP
 * routes. Most tests share one program from SharedProgram and keep apart by writing differently
 * named files under the data folder's docs; the start-file test starts its own program. Routes
 * that show a file dialog block until it is answered. The tests therefore start the request,
 * answer the dialog through the host, and only then await the response.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using App;
using App.Tests;
using Xunit;
using M = Resources.Messages;

/// <summary>One program shared by the tests of a class (each test uses its own files).</summary>
public sealed class SharedProgram : IDisposable
{
    public ProgramHost Host { get; } = new();
    public void Dispose() => Host.Dispose();
}

static class Answers
{
    /// <summary>
    /// Awaits the response and parses its body without checking the status code.
    /// </summary>
    public static async Task<JsonNode> Json(this Task<HttpResponseMessage> response) =>
        JsonNode.Parse(await (await response).Content.ReadAsStringAsync())!;

    /// <summary>
    /// Joins alternating keys and values into a query, escaping only the values. Q("a", "b c")
    /// gives "?a=b%20c", and no pairs give "?" alone.
    /// </summary>
    public static string Q(params string[] pairs) =>
        "?" + string.Join("&", pairs.Chunk(2).Select(p => p[0] + "=" + Uri.EscapeDataString(p[1])));
}

public class DocumentTests(SharedProgram shared) : IClassFixture<SharedProgram>
{
    readonly ProgramHost _host = shared.Host;
    /// <summary>
    /// Creates the docs folder on every call, which does nothing when it already exists, and
    /// returns the full path without an extension.
    /// </summary>
    string Doc(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(_host.DataDir, "docs")).FullName, name);
    /// <summary>
    /// The preview's base64 text "UE5H" decodes to the bytes PNG, which the load and extract tests
    /// check.
    /// </summary>
    const string Preview = "{\"preview\":{\"image\":\"data:bX;base64,UE5H\"},\"n\":2}";

    /// <summary>Save as: the dialog shows, the user types a path (or cancels with none).</summary>
    Task<JsonNode> SaveAs(string query, string body, string? typed)
    {
        var answer = _host.Http.PostAsync(M.Hf() + query, new StringContent(body)).Json();
        // The request is already under way at this point. A null path presses Escape to cancel,
        // instead of typing the path and pressing Return.
        _host.AnswerDialog(M.Xa(), typed, typed == null ? "Escape" : "Return");
        return answer;
    }

    [Fact]
    public async Task SaveAsAsksWhereThenSavesAKnownFileInPlace()
    {
        var one = await SaveAs(Answers.Q(M.Bu(), "first"), "{\"n\":1}", Doc("one"));
        // The extension M.wz() is added to the typed path. The name comes from the file, not from
        // the M.Bu() query value.
        Assert.Equal(Doc("one") + "." + M.wz(), (string)one["path"]!);
        Assert.Equal("one", (string)one["name"]!);
        var two = await SaveAs(Answers.Q(M.Bu(), "second"), Preview, Doc("two"));
        string twoPath = (string)two["path"]!;

        // A known path is written without a dialog; asked for, or unknown, the dialog shows and can be cancelled.
        var again = await _host.Http.PostAsync(M.Hf() + Answers.Q(M.HL(), twoPath), new StringContent("{\"n\":3}")).Json();
        // twoPath is known from the earlier save, so it is overwritten without a dialog.
        Assert.True((bool)again["ok"]!);
        Assert.Equal("{\"n\":3}", File.ReadAllText(twoPath));
        // Adding M.wW() forces the dialog even for a known path, and a file the program never
        // saved shows it too. Cancelling either one leaves both files untouched.
        Assert.True((bool)(await SaveAs(Answers.Q(M.HL(), twoPath, M.wW(), M.By()), "x", null))["cancelled"]!);
        File.WriteAllText(Doc("stranger"), "s");
        Assert.True((bool)(await SaveAs(Answers.Q(M.HL(), Doc("stranger")), "x", null))["cancelled"]!);
        Assert.Equal("{\"n\":3}", File.ReadAllText(twoPath));
        Assert.Equal("s", File.ReadAllText(Doc("stranger")));

        // The most recently saved file comes first in the recent list.
        var recent = JsonNode.Parse(await _host.Http.GetStringAsync(M.HH()))!.AsArray().Select(r => (string)r!["path"]!).ToList();
        Assert.True(recent.IndexOf(twoPath) < recent.IndexOf((string)one["path"]!));
    }

    [Fact]
    public async Task OpenServesTheChosenFileThenOnlyFilesItKnows()
    {
        File.WriteAllText(Doc("three"), "{\"n\":3}");
        // Opening by path is refused for a file the program has not seen, even though the file
        // exists.
        var refused = await _host.Http.PostAsync(M.HG() + Answers.Q(M.HL(), Doc("three")), null);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        // Without a path, the open dialog M.Hj() chooses the file. The body is the file's text and
        // the M.wy() header its escaped path; after that, the same path may be opened directly.
        var opened = _host.Http.PostAsync(M.HG(), null);
        _host.AnswerDialog(M.Hj(), Doc("three"), "Return");
        var r = await opened;
        Assert.Equal("{\"n\":3}", await r.Content.ReadAsStringAsync());
        Assert.Equal(Uri.EscapeDataString(Doc("three")), r.Headers.GetValues(M.wy()).Single());
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.PostAsync(M.HG() + Answers.Q(M.HL(), Doc("three")), null)).StatusCode);

        File.Delete(Doc("three"));
        // A known path that no longer exists gives 404, and a cancelled open dialog gives 204.
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.PostAsync(M.HG() + Answers.Q(M.HL(), Doc("three")), null)).StatusCode);
        var cancelled = _host.Http.PostAsync(M.HG(), null);
        _host.AnswerDialog(M.Hj(), null, "Escape");
        Assert.Equal(HttpStatusCode.NoContent, (await cancelled).StatusCode);
    }

    [Fact]
    public async Task LoadGivesTheCachedPreviewOfAKnownFile()
    {
        // Saving a body with a preview caches it, so loading the path serves the decoded bytes
        // with content type M.bX().
        string path = (string)(await SaveAs("", Preview, Doc("four")))["path"]!;
        var r = await _host.Http.GetAsync(M.Hh() + Answers.Q(M.HL(), path));
        Assert.Equal("PNG", await r.Content.ReadAsStringAsync());
        Assert.Equal(M.bX(), r.Content.Headers.NonValidated["Content-Type"].ToString());

        // Saving again without a preview drops the cache, so load gives 404. A file written
        // outside the program gives 404 too, preview or not.
        await _host.Http.PostAsync(M.Hf() + Answers.Q(M.HL(), path), new StringContent("{\"n\":4}"));
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.Hh() + Answers.Q(M.HL(), path))).StatusCode);
        File.WriteAllText(Doc("five"), Preview);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.Hh() + Answers.Q(M.HL(), Doc("five")))).StatusCode);
    }

    [Fact]
    public void ThePreviewIsTakenOnlyFromTheCompactPreviewLiteral()
    {
        string file = Path.GetTempFileName();
        // Writes the text to a temporary file, runs ExtractPreviewImage on it and returns the
        // bytes as ASCII text, or null.
        string? Extract(string text, out string mime) { File.WriteAllText(file, text); return DocumentService.ExtractPreviewImage(file, out mime) is { } b ? Encoding.ASCII.GetString(b) : null; }

        Assert.Equal("PNG", Extract(Preview, out var mime));
        Assert.Equal(M.bX(), mime);
        // Other keys may come before image inside preview, and the mime type is taken from the
        // data URL.
        Assert.Equal("PNG", Extract("{\"preview\":{\"w\":1,\"image\":\"data:Bo;base64,UE5H\"}}", out mime));
        Assert.Equal(M.Bo(), mime);
        // An image/gif data URL yields no bytes, yet the mime type is still set from it.
        Assert.Null(Extract("{\"preview\":{\"image\":\"data:image/gif;base64,UE5H\"}}", out mime));
        Assert.Equal("image/gif", mime);
        // Only the compact form counts. A space after "preview":, an image outside preview, a
        // character outside base64 or a missing closing quote all give null.
        Assert.Null(Extract("{\"preview\": {\"image\":\"data:bX;base64,UE5H\"}}", out _));
        Assert.Null(Extract("{\"image\":\"data:bX;base64,UE5H\"}", out _));
        Assert.Null(Extract("{\"preview\":{\"image\":\"data:bX;base64,U!5H\"}}", out _));
        Assert.Null(Extract("{\"preview\":{\"image\":\"data:bX;base64,UE5H", out _));
        File.Delete(file);
        // A missing file gives null rather than throwing.
        Assert.Null(DocumentService.ExtractPreviewImage(file, out _));
    }

    [Fact]
    public async Task AutosaveKeepsTheLastCopyUntilItIsDeleted()
    {
        // Only the last autosave is kept, and the status reports its time, which must be within a
        // minute of now.
        await _host.Http.PostAsync(M.HI(), new StringContent("first"));
        await _host.Http.PostAsync(M.HI(), new StringContent("second"));
        Assert.Equal("second", await _host.Http.GetStringAsync(M.HI()));
        var status = JsonNode.Parse(await _host.Http.GetStringAsync(M.Hg()))!;
        Assert.True(DateTime.Now - DateTime.Parse((string)status["autosave"]!) < TimeSpan.FromMinutes(1));

        // Deleting can be repeated: both deletes answer 200. Reading after the first delete gives
        // 404, and the status time becomes null.
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync(M.HI())).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync(M.HI())).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync(M.HI())).StatusCode);
        Assert.Null(JsonNode.Parse(await _host.Http.GetStringAsync(M.Hg()))!["autosave"]);
    }

    [Fact]
    public async Task TheStartFileIsInForceUntilExitClosesTheProgram()
    {
        string start = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + M.wz());
        File.WriteAllText(start, "{\"s\":1}");
        // This test uses a host of its own, started with the file as its start file, because the
        // test ends by exiting the program.
        using var host = new ProgramHost(null, start);
        Assert.Equal(start, (string)JsonNode.Parse(await host.Http.GetStringAsync(M.Hg()))!["startFile"]!);
        // The start file opens by path without a dialog.
        Assert.Equal("{\"s\":1}", await (await host.Http.PostAsync(M.HG() + Answers.Q(M.HL(), start), null)).Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await host.Http.PostAsync(M.Hi(), null)).StatusCode);
        // Posting M.Hi() answers 200, and the process must then exit within about 20 s (100 polls
        // of 200 ms).
        for (int i = 0; i < 100 && !host.HasExited; i++) await Task.Delay(200);
        Assert.True(host.HasExited);
        File.Delete(start);
    }
}
