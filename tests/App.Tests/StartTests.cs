using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;
using M = Resources.Messages;

namespace App.Tests;

/// <summary>The start's own jobs, run on the program as it starts: flags, Program's routes, the access guard, the
/// hub's first sync, the camera's licence check and the fallback window.</summary>
public class StartTests
{
    static async Task<JsonObject> Json(HttpResponseMessage r) => (JsonObject)JsonNode.Parse(await r.Content.ReadAsStringAsync())!;

    [Fact]
    public async Task TheFlagsSetTheDataFolderPortGraphicsModeAndStartFile()
    {
        string start = Path.GetTempFileName();
        using var host = new ProgramHost(null, M.eN(), M.ek(), start);
        var version = await Json(await host.Http.GetAsync(M.gx()));
        Assert.Equal(host.DataDir, (string)version["dataDir"]);
        Assert.Equal(M.ek(), (string)(await Json(await host.Http.GetAsync(M.gY())))["active"]);
        Assert.Equal(start, (string)(await Json(await host.Http.GetAsync(M.Hg())))["startFile"]);
    }

    [Fact]
    public async Task ProgramRoutesSaveThePreferencesAndClampTheZoom()
    {
        using var host = new ProgramHost();
        var http = host.Http;
        // An unknown graphics mode is saved as the default; the active mode stays as started.
        Assert.Equal(M.eL(), (string)(await Json(await http.PostAsync($"{M.gy()}?value={M.eL()}", null)))["value"]);
        var unknown = await Json(await http.PostAsync($"{M.gy()}?value=nonsense", null));
        Assert.Equal(M.EO(), (string)unknown["value"]);
        Assert.Equal(M.EO(), (string)unknown["active"]);
        Assert.Equal(2.5, (double)(await Json(await http.PostAsync($"{M.HB()}?value=9", null)))["zoom"]!);
        Assert.Equal(0.6, (double)(await Json(await http.PostAsync($"{M.HB()}?value=0.1", null)))["zoom"]!);
        Assert.Equal(M.Ge(), (string)(await Json(await http.PostAsync($"{M.Ha()}?value=EN-gb", null)))["language"]);
        var prefs = await Json(await http.GetAsync(M.gY()));
        Assert.Equal(0.6, (double)prefs["zoom"]!);
        Assert.Equal(M.Ge(), (string)prefs["language"]);
        // Saved in the settings file: a second start would read them back.
        Assert.Contains("\"UiZoom\": 0.6", File.ReadAllText(Path.Combine(host.DataDir, M.Gd())));

        Assert.Equal(5400, (int)(await Json(await http.PostAsync($"{M.Hb()}?port=5400", null)))["port"]!);
        var badPort = await http.PostAsync($"{M.Hb()}?port=80", null);
        Assert.Equal(HttpStatusCode.BadRequest, badPort.StatusCode);

        // The client log keeps at most 4000 characters of a line; the log folder opens in the file manager.
        await http.PostAsync(M.gz(), new StringContent(new string('x', 5000)));
        var opened = await Json(await http.PostAsync(M.HA(), null));
        string log = File.ReadAllText(Directory.GetFiles((string)opened["path"]!).Single());
        Assert.Contains(new string('x', 4000), log);
        Assert.DoesNotContain(new string('x', 4001), log);
        Assert.Contains((string)opened["path"]!, host.Opened());
    }

    [Fact]
    public async Task TheGuardRefusesForeignHostsOriginsAndMissingTokensAndTakesTheBearerOnlyOnTheApi()
    {
        using var host = new ProgramHost();
        using var bare = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.BaseUrl) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await bare.GetAsync(M.gx())).StatusCode);
        // A wrong token redirects without a cookie, so the next request is still refused.
        var wrong = await bare.GetAsync("/?" + M.ji() + "=0000");
        Assert.Equal(HttpStatusCode.Redirect, wrong.StatusCode);
        Assert.False(wrong.Headers.Contains("Set-Cookie"));

        var foreignHost = new HttpRequestMessage(HttpMethod.Get, M.gx()) { Headers = { Host = $"example.com:{host.Port}" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(foreignHost)).StatusCode);
        var foreignOrigin = new HttpRequestMessage(HttpMethod.Get, M.gx()) { Headers = { { "Origin", "http://example.com" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(foreignOrigin)).StatusCode);
        var ownOrigin = new HttpRequestMessage(HttpMethod.Get, M.gx()) { Headers = { { "Origin", host.BaseUrl } } };
        Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(ownOrigin)).StatusCode);

        // The persistent bearer token (kept in the data folder once asked for) passes on the API path only.
        await bare.SendAsync(new HttpRequestMessage(HttpMethod.Get, M.v()) { Headers = { { "Authorization", M.aBM() + "x" } } });
        string token = File.ReadAllText(Path.Combine(host.DataDir, M.Gh()));
        HttpRequestMessage Bearer(string path) => new(HttpMethod.Get, path) { Headers = { { "Authorization", M.aBM() + token } } };
        Assert.NotEqual(HttpStatusCode.Unauthorized, (await bare.SendAsync(Bearer(M.v()))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bare.SendAsync(Bearer(M.gx()))).StatusCode);
    }

    [Fact]
    public async Task TheHubSyncsInOrderAndTheCameraIsRefusedOnceUntilTurnedOff()
    {
        using var host = new ProgramHost();
        // The start page the token URL opens connects to this same hub route.
        Assert.Contains($"'{M.gX()}'", await host.Http.GetStringAsync("/"));
        using var first = await host.ConnectHubAsync();
        using var second = await host.ConnectHubAsync();
        await first.SendAsync(new JsonObject { [M.bS()] = M.VD() });
        await first.WaitForAsync(m => (string?)m[M.bS()] == M.cr());
        var sync = first.Received;
        Assert.Equal(new[] { M.Fd(), M.Fq() }, sync.Take(2).Select(m => (string?)m[M.bS()]));
        Assert.False((bool)sync[0][M.FE()]![M.cr()]!);
        Assert.True(sync[2].ContainsKey(M.cT()));
        Assert.Equal(M.cm(), (string?)sync[3][M.cS()]);

        // Asking for the camera twice sends the licence notice to every client once; turning it off re-arms it.
        for (int i = 0; i < 2; i++) await first.SendAsync(new JsonObject { [M.bS()] = M.cr(), [M.cn()] = true });
        await first.SendAsync(new JsonObject { [M.bS()] = M.cr(), [M.cn()] = false });
        await first.SendAsync(new JsonObject { [M.bS()] = M.cr(), [M.cn()] = true });
        await first.SendAsync(new JsonObject { [M.bS()] = M.VD() });
        await first.WaitForAsync(m => (string?)m[M.bS()] == M.cr() && first.OfType(M.cr()).Count > 1);
        bool Notice(JsonObject m) => (string?)m[M.bS()] == M.FF() && (string?)m[M.NI()] == M.cr();
        await second.WaitForAsync(m => second.Received.Count(Notice) == 2);
        Assert.Equal(2, first.Received.Count(Notice));
        Assert.False((bool)first.OfType(M.cr()).Last()[M.ct()]!);
    }

    [Fact]
    public async Task TheFallbackWindowReopensThePageAndARelaunchStopsThisServerForTheNextOne()
    {
        using var host = new ProgramHost();
        // The window's button opens the page again.
        host.Xdotool("search", "--sync", "--onlyvisible", "--name", "^" + M.ez() + "$", "sleep", "1", "mousemove", "--window", "%1", "20", "10", "click", "1");
        await Wait(() => host.Opened().Length == 2);
        Assert.Equal(host.TokenUrl, host.Opened()[1]);

        // The relaunch closes this window (its server stops and the process ends) and starts a new process that
        // waits for this one to end, then serves on the same port with a new token.
        Assert.True((bool)(await Json(await host.Http.PostAsync(M.gZ(), null)))["ok"]!);
        await Wait(() => host.HasExited);
        await Wait(() => host.Opened().Length == 3);
        string next = host.Opened()[2];
        Assert.StartsWith(host.BaseUrl, next);
        Assert.NotEqual(host.TokenUrl, next);
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        await http.GetAsync(next);
        Assert.Equal(host.DataDir, (string)(await Json(await http.GetAsync(host.BaseUrl + M.gx())))["dataDir"]);
    }

    [Fact]
    public void TheProbeModeEndsWithItsNoWebViewResult()
    {
        string dir = Directory.CreateTempSubdirectory().FullName, result = Path.Combine(dir, "probe.json");
        using var xvfb = ProgramHost.StartXvfb(Environment.ProcessId, out string display);
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "App"), [M.gJ(), dir, M.gK(), result, M.eN(), M.ek()]);
        psi.Environment["DISPLAY"] = display;
        psi.Environment["MONO_WINFORMS_XIM_STYLE"] = "disabled";
        using var p = Process.Start(psi)!;
        Assert.True(p.WaitForExit(120_000));
        xvfb.Kill();
        Assert.Equal(3, p.ExitCode);
        var written = JsonNode.Parse(File.ReadAllText(result))!;
        Assert.Equal(3, (int)written[M.aC()]!);
        Assert.Equal(M.ek(), (string?)written[M.en()]);
    }

    static async Task Wait(Func<bool> done, int ms = 60_000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(ms); !done(); await Task.Delay(200))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }
}
