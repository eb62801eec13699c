using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using App.Tests;
using Xunit;
using M = Resources.Messages;

public class UrcapTests(SharedProgram shared) : IClassFixture<SharedProgram>
{
    readonly ProgramHost _host = shared.Host;
    /// <summary>
    /// The vendor "draletix" and id "grip" together give the install folder name "draletix~grip";
    /// "web" is where plugin files are looked for.
    /// </summary>
    const string Manifest = "\"vendorID\": \"draletix\"\n\"urcapID\": \"grip\"\n\"Version\": \"1.0\"\n\"webArchive\": \"web\"\n";

    static byte[] Package(params (string Name, string Text)[] files)
    {
        var ms = new MemoryStream();
        // The tar writer and gzip stream are disposed before ToArray so the archive is complete,
        // while leaveOpen keeps the memory stream readable.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
        using (var tar = new TarWriter(gz))
            foreach (var (name, text) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        return ms.ToArray();
    }

    /// <summary>
    /// Only the certificate name varies; the other fields are fixed.
    /// </summary>
    static string Signature(string certificate) =>
        new JsonObject { ["version"] = 1, ["Certificate"] = certificate, ["sigsAllowManifestSha256"] = "e30=", ["sigsAllowSignature"] = "AAAA" }.ToJsonString();

    [Fact]
    public async Task InstallRefusesEveryPackageThatIsNotSignedForThisVendor()
    {
        // Each case must fail with a message containing its text; the order goes from a missing
        // root signature file through a manifest with only a vendor, a foreign vendor, no plugin
        // under web, no nested signature, unreadable JSON and an unknown certificate, to more than
        // 500 files.
        var cases = new (string Error, (string, string)[] Files)[]
        {
            ("keine urworks.sig im Tarball", [("web/manifests/a.js", "a")]),
            ("Manifest unvollständig", [("urworks.sig", "\"vendorID\": \"draletix\"\n")]),
            ("„acme”", [("./urworks.sig", Manifest.Replace("draletix", "acme")), ("web/manifests/a.js", "a")]),
            ("keine Plugin-Datei", [("urworks.sig", Manifest), ("other/manifests/a.js", "a")]),
            ("urworks.sig fehlt im Paket", [("urworks.sig", Manifest), ("web/manifests/a.js", "a")]),
            ("signature.json unlesbar", [("urworks.sig", Manifest), ("web/manifests/urworks.sig", "{")]),
            ("Zertifikat unbekannt", [("urworks.sig", Manifest), ("web/manifests/urworks.sig", Signature("mine"))]),
            // The one certificate it knows: its key is refused by the crypto library before any signature is checked.
            ("URCap-Installation: ", [("urworks.sig", Manifest), ("web/manifests/urworks.sig", Signature("urworks"))]),
            ("500 Dateien", [("urworks.sig", Manifest), .. Enumerable.Range(0, 501).Select(i => ($"web/manifests/{i}.js", "a"))]),
        };
        foreach (var (error, files) in cases)
        {
            var answer = await _host.Http.PostAsync("/api/urworks/install", new ByteArrayContent(Package(files))).Json();
            Assert.False((bool)answer["ok"]!);
            Assert.Contains(error, (string)answer["error"]!);
        }
        // No refused package may leave an install folder behind.
        Assert.False(Directory.Exists(Path.Combine(_host.DataDir, "urworks", "draletix~grip")));
    }

    [Fact]
    public async Task InstallThroughTheDialogTriesThePickedPackage()
    {
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(_host.Home, "urcap")).FullName, "grip.tar.gz");
        File.WriteAllBytes(file, Package(("urworks.sig", Manifest.Replace("draletix", "acme")), ("web/manifests/a.js", "a")));
        // With no body the endpoint opens a file dialog, so the request is started but not awaited
        // until the dialog has been answered.
        var install = _host.Http.PostAsync("/api/urworks/install", null).Json();
        // The dialog title is matched as a regular expression; the picked file names a foreign
        // vendor, so the error proves it was read.
        _host.AnswerDialog("URCap w.+hlen", file, "Return");
        Assert.Contains("„acme”", (string)(await install)["error"]!);

        var cancelled = _host.Http.PostAsync("/api/urworks/install", null).Json();
        // Escape closes the dialog, and the answer reports cancelled rather than an error.
        _host.AnswerDialog("URCap w.+hlen", null, "Escape");
        Assert.True((bool)(await cancelled)["cancelled"]!);
    }

    [Fact]
    public async Task AnEntryWhosePackageIsGoneIsListedAsNotOkServesNothingAndDeletes()
    {
        string root = Path.Combine(_host.DataDir, "urworks");
        // An installed folder with version data and a plugin file but no signature file.
        Directory.CreateDirectory(Path.Combine(root, "draletix~old", "ui"));
        File.WriteAllText(Path.Combine(root, "draletix~old", ".instance.json"), "{\"Version\":\"1.0\"}");
        File.WriteAllText(Path.Combine(root, "draletix~old", "ui", "a.js"), "a");
        // A folder whose name is not of the vendor~name form is not listed and cannot be deleted.
        Directory.CreateDirectory(Path.Combine(root, "Not An Id"));

        var listed = JsonNode.Parse(await _host.Http.GetStringAsync("/api/urworks"))!["urcaps"]!.AsArray().Single()!;
        Assert.Equal("draletix~old", (string)listed["id"]!);
        Assert.False((bool)listed["ok"]!);
        Assert.Equal("urworks.sig fehlt", (string)listed["hint"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await _host.Http.GetAsync("/urworks/draletix~old/a.js")).StatusCode);

        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.DeleteAsync("/api/urworks?id=Not%20An%20Id")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _host.Http.DeleteAsync("/api/urworks?id=draletix~old")).StatusCode);
        Assert.Empty(JsonNode.Parse(await _host.Http.GetStringAsync("/api/urworks"))!["urcaps"]!.AsArray());
    }

    [Fact]
    public async Task ProgramInstancesNeedARobotThatAnswers()
    {
        // Starting and stopping a listener on port 0 gives a port that nothing is listening on.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int closed = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // A blank host fails before any connection is tried, while a closed port fails with
        // host:port in the message.
        foreach (var (body, error) in new[] { ("{\"host\":\" \"}", "Kein Roboter-Host"), ($"{{\"host\":\"127.0.0.1\",\"port\":{closed}}}", "127.0.0.1:" + closed) })
        {
            var answer = await _host.Http.PostAsync("/api/urworks/instances", new StringContent(body)).Json();
            Assert.False((bool)answer["ok"]!);
            Assert.Contains(error, (string)answer["error"]!);
        }
    }

    [Fact]
    public async Task ProgramInstancesTakeTheAskedProgramElseTheCurrentOne()
    {
        using var robot = new StandIn(version: "10.2.3");
        // With no name asked, the robot's current program "demo" is used.
        foreach (var (asked, taken) in new[] { ("pick", "pick"), (null, "demo") })
        {
            var body = new JsonObject { ["host"] = robot.Host, ["port"] = robot.Api, ["name"] = asked };
            var answer = await _host.Http.PostAsync("/api/urworks/instances", new StringContent(body.ToJsonString())).Json();
            Assert.True((bool)answer["ok"]!);
            Assert.Equal(["demo", "pick"], answer["names"]!.AsArray().Select(n => (string)n!));
            Assert.Equal("demo", (string)answer["current"]!);
            Assert.Equal("10.2.3", (string)answer["version"]!);
            Assert.Equal("stand-in " + M.Nd(), (string)answer["robot"]!);
            Assert.Equal(taken, (string)answer["name"]!);
            Assert.Equal(taken, (string)answer["title"]!);
            // Description and source come back for the program that was taken.
            Assert.Equal(taken + "-description", (string)answer["program"]!);
            Assert.Equal(taken + "-source", (string)answer["programSource"]!);
        }
    }
}
