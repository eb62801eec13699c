/*
 * Tests the assistant's HTTP routes and its standalone helpers. AssistantJobTests runs against one
 * ProgramHost that the AssistantHost fixture starts and that all its tests share, so each test
 * that needs the page's tools sends them itself through SendToolsAsync. Route paths and JSON keys
 * come from the M and R resource methods rather than literals. AssistantRuleTests starts no
 * program: it calls the static parsing, version and search-path helpers directly and reaches
 * private WebFetcher members through reflection.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using App;
using Assistant;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;
using M = Resources.Messages;
using R = abt.ResourceStrings;

/// <summary>One started program for the assistant's jobs.</summary>
public sealed class AssistantHost : IDisposable
{
    /// <summary>
    /// xUnit builds this fixture once for AssistantJobTests and disposes it after the class's last
    /// test, which also disposes the shared program.
    /// </summary>
    public App.Tests.ProgramHost Program { get; } = new();
    public void Dispose() => Program.Dispose();
}

public class AssistantJobTests(AssistantHost host) : IClassFixture<AssistantHost>
{
    App.Tests.ProgramHost P => host.Program;

    static async Task<JsonObject> Json(HttpResponseMessage r)
    {
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return JsonNode.Parse(await r.Content.ReadAsStringAsync())!.AsObject();
    }

    async Task<JsonObject> Post(string path, string body = "{}") => await Json(await P.Http.PostAsync(path, new StringContent(body)));

    async Task<JsonObject> Get(string path) => await Json(await P.Http.GetAsync(path));

    // The page's tool manifest: one tool with a schema, one without.
    async Task SendToolsAsync()
    {
        using var hub = await P.ConnectHubAsync();
        await hub.SendAsync(new JsonObject
        {
            [M.bS()] = R.bs(),
            [R.bT()] = new JsonArray(new JsonObject { [R.Bu()] = "add_shape", [R.sE()] = "d", [R.se()] = new JsonObject { ["type"] = "object" } },
                                     new JsonObject { [R.Bu()] = "measure" })
        });
        // The hub message is handled asynchronously, so the status is re-read with the fresh
        // parameter every 100 ms, at most 50 times (about 5 s), until the value under R.bT() reads
        // 2, the number of tools sent. The loop does not fail on timeout; the callers' assertions
        // do.
        for (int i = 0; i < 50 && (int)(await Get(R.U() + "?fresh=" + R.By()))[R.bT()]! != 2; i++) await Task.Delay(100);
    }

    [Fact]
    public async Task AiStatusIsCachedAndTheRunIsRefusedByTheLicence()
    {
        // The first read forces a fresh status. The read after SendToolsAsync omits the parameter
        // and must still show both tools.
        var status = await Get(R.U() + "?fresh=" + R.By());
        // No coding CLI here: every version is null; the tool endpoint and its bearer token are given.
        Assert.Null(status[R.z()]);
        Assert.Null(status[R.BF()]);
        Assert.Equal(R.v(), (string)status[R.sm()]!);
        // The bearer token reported in the status must equal the token file in the data folder,
        // compared after Trim.
        Assert.Equal(File.ReadAllText(Path.Combine(P.DataDir, M.Gh())).Trim(), (string)status[R.sN()]!);

        await SendToolsAsync();
        Assert.Equal(2, (int)(await Get(R.U()))[R.bT()]!);

        // A session id that is no Guid, then a well-formed one: both refused before any CLI starts.
        foreach (var sid in new[] { "not-a-guid", Guid.NewGuid().ToString() })
        {
            var reply = await Post(R.u(), new JsonObject { [R.aJ()] = R.ar(), [R.SP()] = sid, [R.Sq()] = "hello" }.ToJsonString());
            Assert.False((bool)reply[R.BT()]!);
            Assert.Equal(R.t(), (string)reply[R.FF()]!);
            Assert.Empty(reply[R.BD()]!.AsArray());
        }
        // Neither refused request may have created the file named by R.bR() in the data folder.
        Assert.False(File.Exists(Path.Combine(P.DataDir, R.bR())));

        // Stopping a session that runs nothing is answered all the same.
        var stop = await P.Http.PostAsync(R.V(), new StringContent(new JsonObject { [R.SP()] = Guid.NewGuid().ToString() }.ToJsonString()));
        Assert.Equal(HttpStatusCode.OK, stop.StatusCode);
    }

    [Fact]
    public async Task TheToolEndpointTakesTheBearerTokenListsThePageToolsAndRefusesCalls()
    {
        await SendToolsAsync();
        // Rpc builds each request itself, so it decides per request whether an Authorization
        // header, M.aBM() followed by the token, is sent at all.
        using var cli = new HttpClient { BaseAddress = new Uri(P.BaseUrl) };
        async Task<HttpResponseMessage> Rpc(string body, string? token)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, R.v()) { Content = new StringContent(body) };
            if (token != null) req.Headers.Add("Authorization", M.aBM() + token);
            return await cli.SendAsync(req);
        }
        var token = File.ReadAllText(Path.Combine(P.DataDir, M.Gh())).Trim();
        var init = new JsonObject { [R.Fe()] = 1, [R.SY()] = R.Sy(), [R.Dc()] = new JsonObject { [R.sa()] = "v1" } }.ToJsonString();

        Assert.Equal(HttpStatusCode.Unauthorized, (await Rpc(init, null)).StatusCode);
        // token[1..] + "0" keeps the real token's length but shifts its characters by one, so a
        // near miss is refused as well as a missing token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Rpc(init, token[1..] + "0")).StatusCode);

        // Only the real token gets through. The handshake echoes the R.sa() value sent in the
        // params ("v1") and reports App.Program.Version.
        var hello = await Json(await Rpc(init, token));
        Assert.Equal("v1", (string)hello[R.aC()]![R.sa()]!);
        Assert.Equal(App.Program.Version, (string)hello[R.aC()]![R.sc()]![R.eO()]!);

        // A batch: the list, a notification (no answer), an unknown method.
        var batch = JsonNode.Parse(await (await Rpc($$"""[{"{{R.Fe()}}":2,"{{R.SY()}}":"{{R.Sz()}}"},{"{{R.SY()}}":"{{R.SZ()}}"},{"{{R.Fe()}}":3,"{{R.SY()}}":"nope"}]""", token)).Content.ReadAsStringAsync())!.AsArray();
        Assert.Equal(2, batch.Count);
        var tools = batch[0]![R.aC()]![R.bT()]!.AsArray();
        Assert.Equal(["add_shape", "measure"], tools.Select(t => (string)t![R.Bu()]!));
        // "measure" was sent without a schema, yet it is listed with one whose R.ab() value is
        // R.cy().
        Assert.Equal(R.cy(), (string)tools[1]![R.se()]![R.ab()]!);
        Assert.Equal(-32601, (int)batch[1]![R.aw()]![R.Pi()]!);

        // A lone notification gets 202 Accepted with nothing to answer, and a body that is not
        // JSON gets 400.
        Assert.Equal(HttpStatusCode.Accepted, (await Rpc($$"""{"{{R.SY()}}":"{{R.SZ()}}"}""", token)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Rpc("not json", token)).StatusCode);

        // A call to a page tool is answered with HTTP 200 and a result, not a JSON-RPC error. The
        // result's R.bW() flag is true and the R.av() text of its first content item equals
        // R.sF(), ignoring case.
        var call = await Json(await Rpc(new JsonObject { [R.Fe()] = 4, [R.SY()] = R.sA(), [R.Dc()] = new JsonObject { [R.Bu()] = "measure" } }.ToJsonString(), token));
        Assert.True((bool)call[R.aC()]![R.bW()]!);
        Assert.Equal(R.sF(), (string)call[R.aC()]![R.Bn()]![0]![R.av()]!, ignoreCase: true);
    }

    /// <summary>
    /// Polls the job every 100 ms until its M.jd() flag is false. After about 100 tries (roughly 10
    /// s) it returns the job as it stands, even if it is still running, so a hung job fails on the
    /// callers' assertions rather than here.
    /// </summary>
    async Task<JsonObject> FinishedJob()
    {
        for (int i = 0; ; i++)
        {
            var job = (await Get(M.Dl()))[M.tY()]!.AsObject();
            if (!(bool)job[M.jd()]! || i > 100) return job;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task ToolHostReportsMissingToolsAndItsJobsFailAsTheCodeReports()
    {
        var status = await Get(M.Dl());
        // Before any job has run, all four keys are null, because no tool is found in this
        // environment.
        Assert.All([M.DZ(), M.DR(), M.Dz(), M.tV()], k => Assert.Null(status[k]));

        // An unknown tool name is refused at once, with M.dA() under M.cT().
        Assert.Equal(M.dA(), (string)(await Post(M.DM() + "?tool=bogus"))[M.cT()]!, ignoreCase: true);

        // The second tool needs the package manager, which isn't found.
        Assert.True((bool)(await Post(M.DM() + "?tool=" + M.ar()))[M.BT()]!);
        // The job is named M.dG() plus the tool and is marked failed, with M.Bb() + M.Ud() as its
        // result. Its time must parse to a local time within the last five minutes.
        var job = await FinishedJob();
        Assert.Equal(M.dG() + M.ar(), (string)job[M.Bh()]!);
        Assert.False((bool)job[M.BT()]!);
        Assert.Equal(M.Bb() + M.Ud(), (string)job[M.aC()]!);
        Assert.InRange(DateTime.Parse((string)job[M.ty()]!), DateTime.Now.AddMinutes(-5), DateTime.Now);

        // The primary tool's installer is started directly: its start failure is the job's result.
        Assert.True((bool)(await Post(M.DM() + "?tool=" + M.z()))[M.BT()]!);
        // The job's result must contain M.tZ(), the same text that later appears in the log.
        Assert.Contains(M.tZ(), (string)(await FinishedJob())[M.aC()]!);

        // No tool reports a version, so nothing is updated and nothing failed.
        Assert.True((bool)(await Post(M.Dm()))[M.BT()]!);
        job = await FinishedJob();
        Assert.True((bool)job[M.BT()]!);
        // The update job succeeds when no tool has a version to compare, and its result ends with
        // M.DO().
        Assert.EndsWith(M.DO(), (string)job[M.aC()]!);

        // The login terminal (cmd) can't be started here; a missing (so unknown) tool is refused first.
        var login = await Post(M.DN() + "?tool=" + M.ar());
        // Logging in to a tool that isn't found fails with M.BX() in the message. With no tool
        // parameter at all, the answer is M.dA(), the same as for "bogus".
        Assert.False((bool)login[M.BT()]!);
        Assert.Contains(M.BX(), (string)login[M.cT()]!);
        Assert.Equal(M.dA(), (string)(await Post(M.DN()))[M.cT()]!, ignoreCase: true);

        // The failures are also appended to the file M.Dy() in the data folder's M.t() subfolder,
        // which must contain M.aaz(), M.tw() and M.tZ() in a row.
        Assert.Contains(M.aaz() + M.tw() + M.tZ(), File.ReadAllText(Path.Combine(P.DataDir, M.t(), M.Dy())));
    }

    [Fact]
    public async Task WebSearchAndFetchAreRefusedByTheLicenceAndTheBlobStoreHasNothing()
    {
        // Four requests: a search, a blank search, an outside URL and the program's own address.
        // All get the same licence error, so the licence is checked before the query or the
        // address.
        foreach (var (path, body) in new[] { (M.by(), new JsonObject { [M.TZ()] = "robot arm" }), (M.by(), new JsonObject { [M.TZ()] = " " }),
                                             (M.bx(), new JsonObject { [M.cA()] = "https://example.org/a.pdf" }), (M.bx(), new JsonObject { [M.cA()] = P.BaseUrl }) })
        {
            var reply = await Post(path, body.ToJsonString());
            Assert.False((bool)reply[M.BT()]!);
            Assert.Equal(M.Sr(), (string)reply[M.aw()]!, ignoreCase: true);
        }
        // The blob route answers 404 both for an id it never stored and when no id is given.
        Assert.Equal(HttpStatusCode.NotFound, (await P.Http.GetAsync(M.bY() + "?id=" + Guid.NewGuid().ToString("N"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await P.Http.GetAsync(M.bY())).StatusCode);
    }
}

/// <summary>
/// These tests start no program and call the helpers directly; the search-path test also changes
/// process environment variables.
/// </summary>
public class AssistantRuleTests
{
    [Fact]
    public void CliOutputParsingFindsTheJsonAnswerAndItsCallsElsePlainText()
    {
        // Text with no JSON object is returned trimmed as the answer, with success true and an
        // empty call list.
        var plain = CopilotBridge.ParseCliResponse("  just words \n");
        Assert.True((bool)plain[R.BT()]!);
        Assert.Equal("just words", (string)plain[R.aX()]!);
        Assert.Empty(plain[R.BD()]!.AsArray());

        // The first balanced object, braces inside strings skipped; each name key in turn; an empty name dropped.
        var raw = $$$"""Here: {"{{{R.aX()}}}":"a } b \" {","{{{R.BD()}}}":[{"{{{R.Bt()}}}":"f","{{{R.BV()}}}":{"x":1}},{"{{{R.BU()}}}":"g","{{{R.Bv()}}}":{"y":2}},{"{{{R.Bu()}}}":"h"},{"{{{R.Bt()}}}":""}]} trailing {"z":1}""";
        // The string value holds a closing brace and an escaped quote, so a plain brace count
        // would end too early. The trailing {"z":1} after the first balanced object is ignored.
        var reply = CopilotBridge.ParseCliResponse(raw);
        Assert.Equal("a } b \" {", (string)reply[R.aX()]!);
        var calls = reply[R.BD()]!.AsArray();
        // Names given under R.Bt(), R.BU() and R.Bu() are all read back under R.Bt(), and
        // arguments given under R.BV() or R.Bv() are read back under R.BV(). The fourth call's
        // empty name drops it, leaving three calls.
        Assert.Equal(["f", "g", "h"], calls.Select(c => (string)c![R.Bt()]!));
        Assert.Equal(2, (int)calls[1]![R.BV()]!["y"]!);
        // A call given without arguments gets an empty argument object rather than none.
        Assert.Empty(calls[2]![R.BV()]!.AsObject());

        // An unbalanced object and one that isn't JSON both count as plain text.
        Assert.Equal("{ \"a\": 1", (string)CopilotBridge.ParseCliResponse("{ \"a\": 1")[R.aX()]!);
        Assert.Equal("x {not json}", (string)CopilotBridge.ParseCliResponse("x {not json}")[R.aX()]!);
    }

    [Fact]
    public void VersionsAreReadFromToolOutputAndComparedPartByPart()
    {
        // The first dotted number in the text is taken: "2.0.14" wins over the later "3.1", and a
        // leading "v" is skipped. A lone integer such as 42 is no version, and null gives null.
        Assert.Equal("2.0.14", ToolHost.ExtractVersion("tool 2.0.14 (build 7)\nnext 3.1"));
        Assert.Equal("10.9", ToolHost.ExtractVersion("v10.9"));
        Assert.Null(ToolHost.ExtractVersion("command not found 42"));
        Assert.Null(ToolHost.ExtractVersion(null!));

        // Missing parts are padded with zeros up to three.
        Assert.Equal([7, 0, 0], ToolHost.ParseVersionParts("v7"));
        // Parts compare as numbers, not text. 10 beats 9, so 1.10.0 is newer than 1.9.3. "1.2"
        // equals "1.2.0" after padding, so it is not newer. Four-part versions are accepted too.
        Assert.True(ToolHost.IsNewerVersion("1.10.0", "1.9.3"));
        Assert.False(ToolHost.IsNewerVersion("1.9.3", "1.10.0"));
        Assert.False(ToolHost.IsNewerVersion("1.2", "1.2.0"));
        Assert.True(ToolHost.IsNewerVersion("1.2.0.1", "1.1.9.9"));
    }

    [Fact]
    public void SearchPathKeepsTheFirstOfEachEntryIgnoringCaseExpandedAndAddsTheToolFolders()
    {
        // Traced: " /x/a " is trimmed and the empty entry between the semicolons is dropped.
        // "/X/A" is dropped as a case-insensitive repeat. "%SEARCH_TEST%/bin" expands to
        // "/opt/s/bin" and is kept, and "/opt/s/BIN" is dropped as its repeat. Three entries
        // remain.
        Environment.SetEnvironmentVariable("SEARCH_TEST", "/opt/s");
        Environment.SetEnvironmentVariable(M.BZ(), " /x/a ;;/x/b;/X/A;%SEARCH_TEST%/bin;/opt/s/BIN");
        try
        {
            var parts = ToolHost.BuildSearchPath().Split(';');
            Assert.Equal(["/x/a", "/x/b", "/opt/s/bin"], parts[..3]);
            // The three tool folders come after those entries, giving six parts in all.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), M.Du(), M.DV()), parts[^3]);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), M.DR()), parts[^2]);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), M.Dv()), parts[^1]);
            Assert.Equal(6, parts.Length);
        }
        finally { Environment.SetEnvironmentVariable(M.BZ(), null); }
    }

    /// <summary>
    /// Invokes a non-public instance or static method by name through reflection and casts its
    /// result to Task&lt;JsonObject&gt;. An unknown name fails with NullReferenceException at
    /// Invoke.
    /// </summary>
    static Task<JsonObject> Call(object target, string method, params object[] args) =>
        (Task<JsonObject>)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(target, args)!;

    [Fact]
    public async Task FetchRefusesEmptyOtherSchemesAndLocalOrPrivateAddressesAndSearchAnEmptyQuery()
    {
        var fetcher = new WebFetcher();
        // Each reason in the French and English text (the language is shared by the tests).
        (string Url, string[] Error)[] cases =
        [
            ("  ", [M.sW(), M.sw()]), ("ftp://example.org/x", [M.sY() + "ftp://example.org/x" + M.sy(), M.sZ() + "ftp://example.org/x" + M.sz()]),
            ("http://127.0.0.1:9/", [M.sS(), M.ss()]), ("http://0.0.0.0/", [M.sS(), M.ss()]),
            ("http://169.254.169.254/latest", [M.sT(), M.st()]), ("http://10.1.2.3/", [M.sU(), M.su()]), ("http://172.20.0.1/", [M.sU(), M.su()]),
            ("http://[::ffff:192.168.1.1]/", [M.sU(), M.su()]), ("http://224.0.0.1/", [M.sU(), M.su()]), ("http://[fe80::1]/", [M.sV(), M.sv()]),
            // A name that doesn't resolve here is not sent on for a proxy to resolve.
            ("http://intranet.invalid/", [M.sR(), M.sr()]),
        ];
        foreach (var (url, error) in cases)
        {
            var reply = await Call(fetcher, "Fetch", url);
            Assert.False((bool)reply[M.BT()]!);
            Assert.Contains((string)reply[M.aw()]!, error);
        }
        // The fetcher's client checks the address it connects to, so a name that resolves to a local one after the check is refused.
        var http = (HttpClient)typeof(WebFetcher).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Calling the fetcher's own HttpClient directly skips Fetch's checks, yet connecting to
        // localhost still throws. The first word of the message is the same reason as for
        // 127.0.0.1.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("http://localhost:9/"));
        Assert.Contains(refused.Message.Split(' ')[0], new[] { M.sS(), M.ss() });
        // A blank query is refused with M.Tq() or M.TR(); 8 is passed as Search's second argument.
        Assert.Contains((string)(await Call(fetcher, "Search", "   ", 8))[M.aw()]!, new[] { M.Tq(), M.TR() });
    }

    [Fact]
    public async Task TheBlobStoreKeepsTheLastSixAndServesThemWithTheirType()
    {
        var fetcher = new WebFetcher();
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port. app.Urls, read after StartAsync, gives the
        // address actually bound.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        await using var app = builder.Build();
        fetcher.MapFetchRoutes(app);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var store = typeof(WebFetcher).GetMethod("StoreBlob", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Stores eight one-byte blobs whose byte is their index, so each reply can be matched to
        // its store call.
        var ids = Enumerable.Range(0, 8).Select(i => (string)store.Invoke(fetcher, [new[] { (byte)i }, "image/png", $"f{i}.png"])!).ToList();
        foreach (var (id, i) in ids.Select((id, i) => (id, i)))
        {
            var r = await http.GetAsync(M.bY() + "?id=" + id);
            // Only the last six stay. Blobs 0 and 1 answer 404, and blobs 2 to 7 come back with
            // their type and byte.
            Assert.Equal(i < 2 ? HttpStatusCode.NotFound : HttpStatusCode.OK, r.StatusCode);
            if (i < 2) continue;
            Assert.Equal("image/png", r.Content.Headers.ContentType!.MediaType);
            Assert.Equal([(byte)i], await r.Content.ReadAsByteArrayAsync());
        }
    }
}
