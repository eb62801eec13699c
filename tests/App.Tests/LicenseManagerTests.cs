/*
 * Checks LicenseManager with no valid licence. Every feature id the callers ask for is refused,
 * and the status report marks every feature false. The /license endpoints store or clear a key and
 * raise Changed each time. Each test uses a fresh temporary data folder, so no stored key passes
 * from one test to the next.
 */
using System.Net;
using System.Text.Json.Nodes;
using Buffers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Xunit;
using M = Resources.Messages;

public class LicenseManagerTests
{
    static string NewDataDir() => Directory.CreateTempSubdirectory("license").FullName;

    [Fact]
    public void EveryFeatureTheCallersAskForIsRefusedAndSoIsAnUnknownOne()
    {
        var manager = new LicenseManager(NewDataDir());
        // Constructing a manager makes it Current, so the last one built is the one callers see.
        Assert.Same(manager, LicenseManager.Current);
        // The ids RobotSession, SessionHub, CameraServer, WebFetcher, CopilotBridge, SaveFileEndpoints and
        // ExportEndpoints pass.
        string[] asked = [M.mC(), M.FI(), M.Fo(), M.FP(), M.rB(), M.cr(), M.t(), abt.ResourceStrings.t(), M.aI(), M.EK()];
        foreach (var id in asked)
        {
            Assert.False(manager.IsFeatureAllowed(id));
            // Each asked id is also in Features, so these are known features that are refused, not
            // unknown ids.
            Assert.Contains(LicenseManager.Features, f => f.Id == id);
        }
        Assert.False(manager.IsFeatureAllowed("unknown"));
    }

    [Fact]
    public void TheStatusReportHoldsTheFeatureMapThatTheCatalogSends()
    {
        // The report's M.FE() object is keyed by feature id, one entry per feature, all false.
        var features = new LicenseManager(NewDataDir()).GetStatusReport()[M.FE()]!.AsObject();
        Assert.Equal(LicenseManager.Features.Select(f => f.Id).OrderBy(x => x), features.Select(kv => kv.Key).OrderBy(x => x));
        Assert.All(features, kv => Assert.False((bool)kv.Value!));
    }

    [Fact]
    public async Task AnActivationReachesChangedAndIsRefusedThroughTheEndpoints()
    {
        var manager = new LicenseManager(NewDataDir());
        int changed = 0;
        manager.Changed += () => changed++;
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system choose a free port. app.Urls then gives the real address once
        // StartAsync has run.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        await using var app = builder.Build();
        // Endpoints must be mapped before StartAsync.
        manager.MapEndpoints(app);
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };

        var before = JsonNode.Parse(await http.GetStringAsync("/license"))!;
        Assert.False((bool)before["key"]!);

        // A key is stored and Changed fires once, yet ok and licensed stay false and features
        // remain refused.
        var answer = JsonNode.Parse(await (await http.PostAsync("/license", new StringContent("ABCD-1234"))).Content.ReadAsStringAsync())!;
        Assert.Equal(1, changed);
        Assert.False((bool)answer["ok"]!);
        Assert.False((bool)answer["licensed"]!);
        Assert.True((bool)answer["key"]!);
        Assert.False(manager.IsFeatureAllowed(M.mC()));

        // An empty body clears the stored key and raises Changed a second time.
        await http.PostAsync("/license", new StringContent(""));
        Assert.Equal(2, changed);
        Assert.False((bool)JsonNode.Parse(await http.GetStringAsync("/license"))!["key"]!);
        await app.StopAsync();
    }
}
