/*
 * Tests OpcUaClient directly and reaches its private members by reflection. _session is set to a
 * FakeSession so writes and the poll run without a server, and VetCertificateAsync and LoopAsync
 * are invoked by name. Every message the client sends reaches _sent through the constructor's
 * callback. NewDataDir points Program.DataDir at a fresh temporary folder, where the client keeps
 * its certificate store, so a test that calls it starts with no trust. Renaming any of these
 * private members breaks the tests at run time, not at compile time.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using App;
using Assistant;
using Opc.Ua;
using Opc.Ua.Client;
using Xunit;
using M = Resources.Messages;
using R = Assistant.ResourceStrings;

/// <summary>The OPC UA client's own rules that the hub's jobs rest on.</summary>
public class OpcUaClientTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly List<JsonObject> _sent = new();

    /// <summary>
    /// Sends are added under a lock so calls made while the loop runs cannot corrupt the list.
    /// </summary>
    OpcUaClient NewClient() => new(m => { lock (_sent) _sent.Add(m); }, _ => null);

    static string NewDataDir()
    {
        var dir = Directory.CreateTempSubdirectory("opc").FullName;
        // DataDir is static, so it is set through reflection before each client is built.
        typeof(App.Program).GetProperty(nameof(App.Program.DataDir))!.SetValue(null, dir);
        return dir;
    }

    /// <summary>A connected session that answers reads with the given values and records the writes.</summary>
    sealed class FakeSession(Func<NodeId, object?> read) : ISession
    {
        public List<NodeId> Reads { get; } = new();
        public List<WriteValue> Writes { get; } = new();
        /// <summary>
        /// Cancelled on the first read so that LoopAsync ends after exactly one pass.
        /// </summary>
        public CancellationTokenSource? StopAfterRead { get; init; }
        public bool Connected => true;
        public NamespaceTable NamespaceUris { get; } = new();

        public Task<ReadResponse> ReadAsync(object? h, double age, TimestampsToReturn ts, ReadValueIdCollection ids, CancellationToken ct)
        {
            Reads.AddRange(ids.Select(i => i.NodeId));
            StopAfterRead?.Cancel();
            // Each requested node is answered with whatever the read function returns for its id.
            return Task.FromResult(new ReadResponse { Results = ids.Select(i => new DataValue(new Variant(read(i.NodeId)))).ToList() });
        }

        public Task<WriteResponse> WriteAsync(object? h, WriteValueCollection values, CancellationToken ct)
        {
            Writes.AddRange(values);
            // The default StatusCode is Good, so every write succeeds.
            return Task.FromResult(new WriteResponse { Results = values.Select(_ => default(StatusCode)).ToList() });
        }

        /// <summary>
        /// Browsing is not used by these tests and throws if called.
        /// </summary>
        public Task<BrowseResponse> BrowseAsync(object? h, object? v, uint max, BrowseDescriptionCollection d, CancellationToken ct) => throw new NotSupportedException();
        public Task<BrowseResponse> BrowseNextAsync(object? h, bool release, ByteStringCollection c, CancellationToken ct) => throw new NotSupportedException();
        public Task CloseAsync(CancellationToken ct) => Task.CompletedTask;
        public void Dispose() { }
    }

    /// <summary>
    /// Connected is always true, so once attached the client acts as online with this session.
    /// </summary>
    static void Attach(OpcUaClient client, ISession session) => typeof(OpcUaClient).GetField("_session", Private)!.SetValue(client, session);

    [Fact]
    public async Task TheStatusFollowsConnectFailuresAndTheReset()
    {
        NewDataDir();
        using var client = NewClient();
        Assert.Equal(R.StatusMessageType(), (string?)client.BuildStatus()[M.bS()]);
        Assert.Equal(R.StateIdle(), (string?)client.BuildStatus()[R.StateKey()]);

        // Anything but opc.tcp is refused before any network call; a blank endpoint too.
        foreach (var endpoint in new[] { "http://cell:4840", "" })
        {
            await client.ConnectAsync(new("  " + endpoint, R.SecuritySign(), "", null, false));
            Assert.Equal("error_connect", (string?)client.BuildStatus()[R.StateKey()]);
            Assert.Equal(endpoint, (string?)client.BuildStatus()[R.EndpointKey()]);
        }

        // No server answers: connecting, then the client's own unreachable message.
        _sent.Clear();
        await client.ConnectAsync(new("opc.tcp://cell:4840", M.EO(), "", null, false));
        // Exactly two messages: connecting, then error_connect.
        Assert.Equal(new[] { R.StateConnecting(), "error_connect" }, _sent.Select(m => (string?)m[R.StateKey()]));
        Assert.Contains(R.ServerUnreachable(), (string?)client.BuildStatus()[M.cT()]);
        Assert.False(client.Online);

        // Reset returns to idle but keeps the last endpoint.
        await client.ResetConnectionAsync();
        Assert.Equal(R.StateIdle(), (string?)client.BuildStatus()[R.StateKey()]);
        Assert.Contains(R.ResetDone(), (string?)client.BuildStatus()[M.cT()]);
        Assert.Equal("opc.tcp://cell:4840", (string?)client.BuildStatus()[R.EndpointKey()]);
    }

    [Fact]
    public async Task TheConfigurationKeepsItsOwnCertificateAndSavesTheTrustTheUserGives()
    {
        var pki = Path.Combine(NewDataDir(), "editor-pki");
        using var first = NewClient();
        Assert.Empty(await first.ListTrustedCertificatesAsync());
        // The first client creates all four store folders under editor-pki.
        Assert.All(new[] { "own", "trusted", "issuer", "rejected" }, d => Assert.True(Directory.Exists(Path.Combine(pki, d))));
        var own = Directory.GetFiles(Path.Combine(pki, "own", "private"));
        using (var again = NewClient()) Assert.Empty(await again.ListTrustedCertificatesAsync());
        // A second client reuses the same private key files rather than making new ones.
        Assert.Equal(own, Directory.GetFiles(Path.Combine(pki, "own", "private")));

        using var rsa = RSA.Create(2048);
        // Valid from a day earlier for thirty days, so the only reason to refuse it is that it is
        // untrusted.
        using var server = new CertificateRequest("CN=Cell", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var vet = typeof(OpcUaClient).GetMethod("VetCertificateAsync", Private)!;
        // Null means accepted; a string is the reason for refusal.
        Task<string?> Vet(OpcUaClient c) => (Task<string?>)vet.Invoke(c, [server.RawData])!;

        // Unanswered or refused, an untrusted certificate is refused and not trusted.
        Assert.NotNull(await Vet(first));
        string? shown = null;
        // The text shown to the user carries the thumbprint and the expiry in round-trip format.
        first.ConfirmCertificate = text => { shown = text; return false; };
        Assert.NotNull(await Vet(first));
        Assert.Contains(server.Thumbprint, shown);
        Assert.Contains(server.NotAfter.ToString("o"), shown);
        Assert.Empty(await first.ListTrustedCertificatesAsync());

        first.ConfirmCertificate = _ => true;
        // Accepting adds the certificate to the trusted store, where it is listed by thumbprint
        // under M.Vo().
        Assert.Null(await Vet(first));
        Assert.Equal(server.Thumbprint, (string?)Assert.Single(await first.ListTrustedCertificatesAsync())![M.Vo()]);
        // A new client trusts it from the store without asking.
        using var later = NewClient();
        await later.ListTrustedCertificatesAsync();
        // A client built later reads the store and accepts without ConfirmCertificate being set.
        Assert.Null(await Vet(later));
    }

    [Fact]
    public async Task WritesCheckTheNodeIdAndTakeTheTypeHint()
    {
        using var client = NewClient();
        // Without a session, the write returns a message instead of throwing.
        Assert.Contains(R.WriteNotConnected(), await client.WriteNodeValueAsync("ns=2;s=Speed", 1));
        var session = new FakeSession(_ => null);
        Attach(client, session);

        foreach (var bad in new[] { "", "Speed", "ns=2;x=1" })
            Assert.StartsWith(R.InvalidNodeId(), await client.WriteNodeValueAsync(bad, 1));
        Assert.Empty(session.Writes);

        // Values as the hub passes them on: parsed from the page's JSON.
        Assert.Null(await client.WriteNodeValueAsync("ns=2;s=Speed", JsonNode.Parse("2.5"), "Int32"));
        Assert.Null(await client.WriteNodeValueAsync("ns=2;s=Level", JsonNode.Parse("300"), "Byte"));
        Assert.Null(await client.WriteNodeValueAsync("ns=2;s=Text", JsonNode.Parse("true"), "String"));
        Assert.Null(await client.WriteNodeValueAsync("ns=2;i=7", JsonNode.Parse("true")));
        Assert.Equal(new object?[] { 2, (byte)255, R.TrueText(), true }, session.Writes.Select(w => w.Value.Value));
        // The numeric identifier form is kept as given.
        Assert.Equal("ns=2;i=7", session.Writes[3].NodeId.ToString());
    }

    [Fact]
    public async Task ThePollReadsTheWatchedAndMappedNodesOnceAndSendsTheirValues()
    {
        using var client = NewClient();
        using var stop = new CancellationTokenSource();
        // Every node not listed answers "on".
        var session = new FakeSession(id => id.ToString() switch
        {
            "ns=2;s=Temp" => (short)7, "ns=2;s=Start" => true, "ns=2;s=Since" => new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            "ns=2;s=Raw" => new byte[] { 1, 2 }, _ => "on"
        }) { StopAfterRead = stop };
        Attach(client, session);
        // Trace: the maps give Start, Busy and Since (the "not a node" map is skipped), and the
        // watched list adds Temp, Start and Raw once blanks are dropped. Start is counted once,
        // which leaves five reads.
        client.SetSignalMaps(
            [new("ns=2;s=Start", R.DirectionInput(), "robot1", M.FJ() + "0", false),
             new("ns=2;s=Busy", R.DirectionOutput(), "robot1", M.Fi() + "64", true),
             new("not a node", R.DirectionInput(), "robot1", M.FJ() + "1", false),
             new("ns=2;s=Since", R.DirectionInput(), "robot1", M.FJ() + "2", false)],
            ["ns=2;s=Temp", "", " ", "ns=2;s=Start", "ns=2;s=Raw"]);

        // Returns after one pass, because StopAfterRead cancels the token during the first read.
        await (Task)typeof(OpcUaClient).GetMethod("LoopAsync", Private)!.Invoke(client, [stop.Token])!;

        Assert.Equal(new[] { "ns=2;s=Busy", "ns=2;s=Raw", "ns=2;s=Since", "ns=2;s=Start", "ns=2;s=Temp" }, session.Reads.Select(n => n.ToString()).Order());
        var values = Assert.Single(_sent, m => (string?)m[M.bS()] == "opcua_values")[R.ValuesKey()]!.AsObject();
        // The values are sent as JSON: the short as a number, the bool as true, the string quoted,
        // the UTC date as an ISO string, and the bytes as base64.
        Assert.Equal(new[] { "7", "true", "\"on\"", "\"2026-01-02T03:04:05Z\"", "\"AQI=\"" },
            new[] { "ns=2;s=Temp", "ns=2;s=Start", "ns=2;s=Busy", "ns=2;s=Since", "ns=2;s=Raw" }.Select(n => values[n]!.ToJsonString()));
        // A date mapped as an input is no signal state, and the poll goes on.
        Assert.DoesNotContain(_sent, m => (string?)m[R.StateKey()] == "error_connect");
    }
}
