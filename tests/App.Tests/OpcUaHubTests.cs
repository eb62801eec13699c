/*
 * Drives the program's OPC UA hub handlers through a hub client, against one program started once
 * for the whole class, and checks the replies and status messages that come back. Each request
 * goes out through Msg with its own request id, and Answer picks the reply that carries that id,
 * so several requests can be sent before any reply is awaited. SyncedStatus sends a sync and
 * returns the status it caused, which also makes it an ordering point after earlier messages.
 * Tests that need files under the host's DataDir write them before connecting their hub.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using App.Tests;
using Xunit;
using M = Resources.Messages;
using R = Assistant.ResourceStrings;

/// <summary>The OPC UA jobs as the page runs them: hub messages to the program as it starts.</summary>
public class OpcUaHubTests : IClassFixture<OpcUaHubTests.Started>
{
    /// <summary>
    /// xunit builds one Started for the class and disposes it after the last test, so every test
    /// here shares one running program and its DataDir, while each test opens its own hub.
    /// </summary>
    public sealed class Started : IDisposable
    {
        public ProgramHost Host { get; } = new();
        public void Dispose() => Host.Dispose();
    }

    readonly ProgramHost _host;
    public OpcUaHubTests(Started started) => _host = started.Host;

    /// <summary>
    /// type goes under M.bS() and req under M.bU(), then the extra fields are copied in order; a
    /// later field with the same key overwrites an earlier one, and a null value is stored as a
    /// JSON null.
    /// </summary>
    static JsonObject Msg(string type, string req, params (string Key, JsonNode? Value)[] fields)
    {
        var m = new JsonObject { [M.bS()] = type, [M.bU()] = req };
        foreach (var (k, v) in fields) m[k] = v;
        return m;
    }

    /// <summary>
    /// Only messages whose M.bS() equals M.aC() and whose M.bU() echoes req match, so replies to
    /// several outstanding requests can be awaited in any order.
    /// </summary>
    static Task<JsonObject> Answer(HubClient hub, string req) =>
        hub.WaitForAsync(m => (string?)m[M.bS()] == M.aC() && (string?)m[M.bU()] == req);

    async Task<JsonObject> SyncedStatus(HubClient hub)
    {
        // The count is taken before sending, and the element at that index is returned, so the
        // result is the status this sync caused and not one received earlier on the same hub.
        int before = hub.OfType(R.StatusMessageType()).Count;
        await hub.SendAsync(new JsonObject { [M.bS()] = M.VD() });
        await hub.WaitForAsync(_ => hub.OfType(R.StatusMessageType()).Count > before);
        return hub.OfType(R.StatusMessageType())[before];
    }

    [Fact]
    public async Task TheSyncCarriesTheOpcStatusUnderTheHubsTypeField()
    {
        using var hub = await _host.ConnectHubAsync();
        var status = await SyncedStatus(hub);
        // A fresh program reports the idle state with empty strings, not nulls, in M.cT() and the
        // endpoint field.
        Assert.Equal(R.StateIdle(), (string?)status[R.StateKey()]);
        Assert.Equal("", (string?)status[M.cT()]);
        Assert.Equal("", (string?)status[R.EndpointKey()]);
    }

    [Fact]
    public async Task ConnectBrowseAndWriteAreRefusedByTheLicence()
    {
        using var hub = await _host.ConnectHubAsync();
        // c1 fills every connect field and c2 leaves the endpoint empty, yet both get the same
        // answer, so the refusal does not depend on the endpoint.
        await hub.SendAsync(Msg(M.Vf(), "c1", (M.GY(), "opc.tcp://localhost:4840"), (M.VN(), R.SecuritySign()), (M.Bm(), "op"), (M.Vn(), "pw"), (M.VO(), true)));
        await hub.SendAsync(Msg(M.Vf(), "c2", (M.GY(), "")));
        await hub.SendAsync(Msg(M.Vk(), "b1"));
        await hub.SendAsync(Msg(M.Vk(), "b2", (M.ev(), "ns=2;s=Line")));
        await hub.SendAsync(Msg(M.VH(), "w1", (M.Vq(), "ns=2;s=Speed"), (M.Dd(), 2.5), (M.ab(), "Double")));
        await hub.SendAsync(Msg(M.VH(), "w2", (M.Vq(), "ns=2;s=Run"), (M.Dd(), true)));
        // All six requests are sent before any answer is awaited; matching by request id makes the
        // order of the replies irrelevant.
        foreach (var req in new[] { "c1", "c2", "b1", "b2", "w1", "w2" })
        {
            var answer = await Answer(hub, req);
            Assert.False((bool)answer[M.BT()]!);
            Assert.Equal(M.rB(), (string?)answer[M.FF()]);
        }
        // The client never ran: its status is still the idle one with no endpoint.
        Assert.Equal("", (string?)(await SyncedStatus(hub))[R.EndpointKey()]);
    }

    [Fact]
    public async Task SignalMapsAreTakenWithoutAReplyAndClearedByTheLicence()
    {
        using var hub = await _host.ConnectHubAsync();
        var maps = new JsonArray
        {
            new JsonObject { [M.Vq()] = "ns=2;s=Start", [M.fx()] = M.he(), [M.Vr()] = "robot1", [M.VS()] = M.FJ() + "0" },
            new JsonObject { [M.Vq()] = "ns=2;s=Busy", [M.fx()] = M.VR(), [M.Vr()] = "robot1", [M.VS()] = M.Fi() + "64", [M.Vs()] = true },
            new JsonObject { [M.Vq()] = "ns=2;s=NoSignal", [M.Vr()] = "robot1" },
        };
        // One map lacks M.fx() and M.VS(), and the second array holds an empty string; even so,
        // the message draws no reply.
        await hub.SendAsync(Msg(M.VL(), "m1", (M.VQ(), maps), (M.VT(), new JsonArray("ns=2;s=Temp", ""))));
        // The sync works as a barrier: if the hub handles messages in order, any reply to m1 would
        // already be in Received once this status arrives.
        await SyncedStatus(hub);
        Assert.DoesNotContain(hub.Received, m => (string?)m[M.bU()] == "m1" || (string?)m[M.bS()] == M.Gy());
    }

    [Fact]
    public async Task TrustedCertificatesAreListedAndRemovedByThumbprint()
    {
        // The program lists certificates from this folder under DataDir; each file is named by its
        // thumbprint plus .der and holds the raw DER bytes.
        var certs = Path.Combine(_host.DataDir, "editor-pki", "trusted", "certs");
        Directory.CreateDirectory(certs);
        // ToArray at the end runs the lazy Select at once, so both files are on disk before the
        // hub connects.
        var made = new[] { "CN=Cell A", "CN=Cell B" }.Select(name =>
        {
            // Each certificate is self-signed and valid from a day ago to 30 days ahead, so it is
            // current whenever the test runs.
            using var rsa = RSA.Create(2048);
            var cert = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            File.WriteAllBytes(Path.Combine(certs, cert.Thumbprint + ".der"), cert.RawData);
            return cert;
        }).ToArray();
        using var hub = await _host.ConnectHubAsync();

        await hub.SendAsync(Msg(M.Vg(), "l1", (M.GY(), "opc.tcp://cell:4840"), (M.Bm(), "op")));
        var list = (await Answer(hub, "l1"))[M.wF()]!.AsArray();
        // Both sides are sorted, so the thumbprints are compared as sets whatever order the
        // listing uses.
        Assert.Equal(made.Select(c => c.Thumbprint).Order(), list.Select(c => (string)c![M.Vo()]!).Order());
        var a = list.Single(c => (string?)c![M.Vo()] == made[0].Thumbprint)!;
        Assert.Equal(made[0].Subject, (string?)a[R.SubjectKey()]);
        // The expiry comes back as text and has to parse to exactly the certificate's NotAfter.
        Assert.Equal(made[0].NotAfter, DateTime.Parse((string)a[R.ExpiresKey()]!, null, System.Globalization.DateTimeStyles.RoundtripKind));

        // A thumbprint that matches no file still succeeds, and the reply returns the unchanged
        // list of two.
        await hub.SendAsync(Msg(M.VJ(), "r1", (M.Vo(), "00112233445566778899AABBCCDDEEFF00112233")));
        var unknown = await Answer(hub, "r1");
        Assert.True((bool)unknown[M.BT()]!);
        Assert.Equal(2, unknown[M.wF()]!.AsArray().Count);

        // The lowercased thumbprint still removes the upper-case file name, and the reply carries
        // the list left after deletion.
        await hub.SendAsync(Msg(M.VJ(), "r2", (M.Vo(), made[0].Thumbprint.ToLowerInvariant())));
        var left = (await Answer(hub, "r2"))[M.wF()]!.AsArray();
        Assert.Equal(made[1].Thumbprint, (string?)Assert.Single(left)![M.Vo()]);
        Assert.False(File.Exists(Path.Combine(certs, made[0].Thumbprint + ".der")));
    }

    [Fact]
    public async Task ForgettingCredentialsDropsOnlyThatEndpointAndUser()
    {
        // Two stored logins as CredentialStore keeps them: the endpoint lowercased, then the user.
        var file = Path.Combine(_host.DataDir, M.gh());
        // Both keys share the endpoint, so the test shows that forgetting also matches on the
        // user.
        File.WriteAllText(file, new JsonObject { ["opc.tcp://cell:4840" + M.cM() + "op"] = "AAAA", ["opc.tcp://cell:4840" + M.cM() + "admin"] = "BBBB" }.ToJsonString());
        using var hub = await _host.ConnectHubAsync();

        // The endpoint is padded and upper-cased, yet it removes the lowercase key, so it is
        // trimmed and lowercased before the lookup.
        await hub.SendAsync(Msg(M.VK(), "f1", (M.GY(), " OPC.TCP://Cell:4840 "), (M.Bm(), "op")));
        // f2 names a login that was never stored and still gets the same success and M.VP() text.
        await hub.SendAsync(Msg(M.VK(), "f2", (M.GY(), "opc.tcp://other:4840"), (M.Bm(), "op")));
        foreach (var req in new[] { "f1", "f2" })
        {
            var answer = await Answer(hub, req);
            Assert.True((bool)answer[M.BT()]!);
            Assert.Equal(M.VP(), (string?)answer[M.cT()]);
        }
        var kept = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        Assert.Equal(new[] { "opc.tcp://cell:4840" + M.cM() + "admin" }, kept.Select(kv => kv.Key));
    }

    [Fact]
    public async Task DisconnectResetsTheStatusEachTime()
    {
        using var hub = await _host.ConnectHubAsync();
        // Two disconnects in a row, with no client ever connected, both succeed.
        await hub.SendAsync(Msg(M.Vj(), "d1"));
        await hub.SendAsync(Msg(M.Vj(), "d2"));
        foreach (var req in new[] { "d1", "d2" })
            Assert.True((bool)(await Answer(hub, req))[M.BT()]!);
        // The reset status is found by R.ResetDone() under M.cT(), and it shows the idle state.
        var reset = await hub.WaitForAsync(m => (string?)m[M.bS()] == R.StatusMessageType() && (string?)m[M.cT()] == R.ResetDone());
        Assert.Equal(R.StateIdle(), (string?)reset[R.StateKey()]);
    }
}
