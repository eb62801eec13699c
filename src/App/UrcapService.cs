/*
 * Installs, lists, deletes and serves signed plug-in packages shipped as gzip-compressed tar
 * archives, and queries a robot, all exposed as minimal-API routes through MapRoutes. An install
 * streams the archive through TarReader and keeps the flat files under each archive's manifests
 * folder in memory, within size limits. It then checks the vendor, the ECDSA-signed hash list and
 * compatibility, writes the package into a staging directory and moves that over the plug-in's
 * directory. Listing and file serving re-run the same signature check against the files on disk,
 * so a package changed after install is flagged or hidden. When a form is set as Owner, the
 * file-picker path shows its dialog on that form's thread.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace App;

/// <summary>
/// Signierte URCaps (GZIP-Tar) installieren, auflisten, löschen und ihre Dateien ausliefern.
///
/// - der Public Key ist FEST eingebettet (PublicKeys); urworks.sig (signature.json) trägt das signierte
///   Manifest mit der sigs_allow-Liste, jede dort genannte Datei muss genau diesen SHA256 haben
/// - Vorspann: Limits pro Datei, gesamt und für die Anzahl Dateien
/// - ausgeliefert werden nur bekannte Mediatypen, sonst octet-stream
/// - Plugin-ID aus vendorID/urcapID mit festem, geprüftem Format, ein Verzeichnis pro Plugin-ID — Update ersetzt
/// </summary>
internal sealed class UrcapService {
    /// <summary>
    /// The only vendorID accepted at install; it also prefixes several error messages.
    /// </summary>
    public const string Vendor = "draletix";

    // ausgelieferte Dateien: nur bekannte Mediatypen, sonst octet-stream
    private static string Mime(string file) {
        // The extension is lower-cased first, so "APP.JS" maps like "app.js"; any extension not
        // listed here falls through to application/octet-stream.
        return (Path.GetExtension(file).ToLowerInvariant()) switch {
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".jpg" or ".jpeg" => "image/jpeg",
            _ => "application/octet-stream"
        };
    }

    private const string SigFile = "urworks.sig";
    /// <summary>
    /// 32L &lt;&lt; 20 is 33,554,432 bytes (32 MiB) per file and 64L &lt;&lt; 20 is 67,108,864
    /// bytes for all accepted files together; the long literal keeps the shift out of int range
    /// issues.
    /// </summary>
    private const long MaxFile = 32L << 20, MaxTotal = 64L << 20;
    private const int MaxFiles = 500;
    /// <summary>
    /// Maps the Certificate name from a signature document to a base64 SubjectPublicKeyInfo ECDSA
    /// key; a name missing from this table is rejected in VerifySignature.
    /// </summary>
    private static readonly Dictionary<string, string> PublicKeys = new() {
        ["urworks"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkV4jto3q9Nl+ZtKtGffBu6Mp0o+pY6ZekqCwosEXNBBD2m+Y4qaiCfT/q9QI1S26B7c2Kt/Hje8VeEgSfKKxlg=="
    };
    /// <summary>
    /// Allows one path segment only: '/' and '\' are not in the character class, and the lookahead
    /// rejects exactly "." and "..". So "app.js" and ".manifest.json" match, while "ui/app.js" does
    /// not.
    /// </summary>
    private static readonly Regex SafePath = new(@"^(?!\.{1,2}$)[A-Za-z0-9._%\-~()!$&'+,;=. @]+$");
    /// <summary>
    /// Plug-in IDs must start with a lowercase letter or digit. A staging directory name beginning
    /// with '.' therefore never matches, which keeps List and the routes away from it.
    /// </summary>
    private static readonly Regex SafeId = new(@"^[a-z0-9][a-z0-9._~-]*$");

    /// <summary>
    /// Form used as parent and thread target for the file dialog; it may stay null, and then the
    /// dialog runs on the calling thread.
    /// </summary>
    public Form? Owner { get; set; }

    /// <summary>URCap-Datenverzeichnis; EIN Verzeichnis pro Plugin-ID</summary>
    private static string Root => Path.Combine(Program.DataDir, "urworks");

    /// <summary>
    /// Registers all routes; every JSON answer here is sent with status 200, and success or failure
    /// is carried in the "ok" field.
    /// </summary>
    public void MapRoutes(WebApplication app) {
        app.MapGet("/api/urworks", () => Results.Text(List().ToJsonString(), "application/json"));
        app.MapPost("/api/urworks/install", new Func<HttpContext, Task<IResult>>(Install));
        // SafeId is checked before the ID is combined with Root, so "../x" or "A" is answered with
        // 400 and never reaches the file system.
        app.MapDelete("/api/urworks", ([FromQuery(Name = "id")] string? id) => {
            if (id is null || !SafeId.IsMatch(id)) {
                return Results.BadRequest();
            }
            var d = Path.Combine(Root, id);
            // Deleting an ID that is not installed still answers ok = true.
            if (Directory.Exists(d)) {
                Directory.Delete(d, recursive: true);
            }
            return Results.Json(new {
                ok = true
            });
        });
        // ausgelieferte Plugin-Dateien
        app.MapGet("/urworks/{id}/{*path}", ([FromRoute(Name = "id")] string? id, [FromRoute(Name = "path")] string? path) => {
            // Serve only returns bytes when path is non-null, so the path! passed to Mime below is
            // never null.
            var bytes = id is not null && SafeId.IsMatch(id) ? Serve(id, path) : null;
            return bytes is null
                ? Results.NotFound()
                : Results.Bytes(bytes, contentType: Mime(path!));
        });
        app.MapPost("/api/urworks/instances", new Func<HttpContext, Task<IResult>>(QueryRobot));
    }

    // Dateiauswahl für ein URCap-Archiv (tar.gz)
    private string? PickFile() {
        using var d = new OpenFileDialog {
            Filter = Localizer.Pick("URCap (*.tar.gz)|*.tar.gz|Alle Dateien|*.*", "URCap (*.tar.gz)|*.tar.gz|All files|*.*"),
            Title = Localizer.Pick("URCap wählen", "Choose URCap")
        };
        // Returns null both when the user cancels and when the dialog reports any other result
        // than OK.
        return d.ShowDialog(Owner) == DialogResult.OK ? d.FileName : null;
    }

    private async Task<IResult> Install(HttpContext ctx) {
        try {
            // Only a positive Content-Length counts as an upload; a missing or zero length takes
            // the file-picker branch below.
            if (ctx.Request.ContentLength is > 0) {
                // hochgeladen: Body in eine Temp-Datei, danach wieder gelöscht
                string tmp = Path.Combine(Path.GetTempPath(), $"urworks-{Guid.NewGuid():N}.tar.gz");
                try {
                    await using (var f = File.Create(tmp)) {
                        await ctx.Request.Body.CopyToAsync(f);
                    }
                    // The optional "source" query value is stored as the package's source; for a
                    // picked file the file name is used instead.
                    return Text(InstallArchive(tmp, ctx.Request.Query["source"].ToString()));
                } finally {
                    // The temp file is removed whether or not the install succeeded; a failed
                    // delete is ignored so it cannot hide the install result.
                    try {
                        File.Delete(tmp);
                    } catch {
                        /* weg ist weg */
                    }
                }
            }
            // The dialog has to run on the form's thread, so it goes through OnUiThread while this
            // request waits for the user.
            var path = OnUiThread<string?>(PickFile);
            return path is null
                ? Results.Json(new {
                        ok = false,
                        cancelled = true
                    })
                : Text(InstallArchive(path, Path.GetFileName(path)));
        } catch (UrcapException e) {
            return Fail(e.Message);
        } catch (Exception e) {
            return Fail(Localizer.Pick("URCap-Installation: ", "URCap installation: ") + e.Message);
        }
    }

    /// <summary>
    /// Reads the whole tar in one pass. Every accepted file is buffered per top-level archive
    /// folder, and the root-level SigFile is parsed as the plain-text package manifest. The
    /// buffered files are then checked against the signature, and only after all checks pass is
    /// anything written under Root.
    /// </summary>
    private JsonObject InstallArchive(string localPath, string source) {
        var found = new Dictionary<string, Dictionary<string, byte[]>>();
        PackageManifest? manifest = null;
        long total = 0;
        int fileCount = 0;
        using (var stream = File.OpenRead(localPath))
        using (var gz = new GZipStream(stream, CompressionMode.Decompress))
        using (var tar = new TarReader(gz)) {
            while (tar.GetNextEntry() is { } entry) {
                // Directories, links and other entry kinds are skipped, so only plain file content
                // is ever buffered.
                if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) || entry.DataStream is null) {
                    continue;
                }
                // Backslashes are normalized and one leading "./" is dropped, so
                // "./pkg/manifests/app.js" becomes "pkg/manifests/app.js".
                string name = entry.Name.Replace('\\', '/');
                if (name.StartsWith(@"./")) {
                    name = name[2..];
                }
                // At the tar root, SigFile is the line-based manifest; the copy of the same name
                // inside an archive folder is the JSON signature document used later.
                if (name == SigFile) {
                    // 256 << 10 is 262,144 bytes, checked before the manifest is read into memory.
                    if (entry.Length > 256 << 10) {
                        throw new UrcapException(Localizer.Pick($"{Vendor}: {SigFile} zu groß", $"{Vendor}: {SigFile} too large"));
                    }
                    manifest = ParseManifest(ReadAll(entry.DataStream, entry.Length));
                    continue;
                }
                int i = name.IndexOf('/');
                // The first "/manifests/" must start right at the first slash. Example:
                // "pkg/manifests/app.js" gives i = 3, archive "pkg" and rest "app.js", while
                // "pkg/x/manifests/app.js" is skipped.
                if (i <= 0 || name.IndexOf("/manifests/", StringComparison.Ordinal) != i) {
                    continue;
                }
                string archive = name[..i], rest = name[(i + "/manifests/".Length)..];
                // Nested names such as "ui/app.js" fail SafePath and are silently skipped rather
                // than rejected.
                if (!SafePath.IsMatch(rest)) {
                    continue;
                }
                if (entry.Length > MaxFile) {
                    // The size is shown in whole MiB by shifting. Example: 40,000,000 >> 20 = 38,
                    // so the message reads "38 MB".
                    throw new UrcapException(Localizer.Pick(
                        $"{rest} ({entry.Length >> 20} MB) über dem Vorspann-Limit (32 MB)",
                        $"{rest} ({entry.Length >> 20} MB) exceeds the limit (32 MB)"));
                }
                total += entry.Length;
                // Only accepted entries count toward the totals. A duplicate name is counted again
                // even though it overwrites the earlier bytes below.
                if (total > MaxTotal || ++fileCount > MaxFiles) {
                    throw new UrcapException(Localizer.Pick(
                        $"{Vendor}: URCap über dem Vorspann-Limit (64 MB/500 Dateien gesamt) — bitte aufräumen",
                        $"{Vendor}: URCap exceeds the limit (64 MB/500 files in total) — please clean up"));
                }
                if (!found.TryGetValue(archive, out var files)) {
                    found[archive] = files = new Dictionary<string, byte[]>();
                }
                files[rest] = ReadAll(entry.DataStream, entry.Length);
            }
        }
        // A tar without a root-level SigFile is refused before any other check.
        if (manifest is null) {
            throw new UrcapException(Localizer.Pick(
                $"{Vendor}: keine {SigFile} im Tarball — kein signiertes URCap",
                $"{Vendor}: no {SigFile} in the tarball — not a signed URCap"));
        }
        // ParseManifest has already ensured UrcapID is set, so it is a safe fallback when no
        // urcapName line exists.
        string displayName = manifest.UrcapName ?? manifest.UrcapID!;
        if (manifest.VendorID != Vendor) {
            string vendorName = manifest.VendorName is { } declaredName ? $" ({declaredName})" : "";
            throw new UrcapException(Localizer.Pick(
                $"{displayName}: signiert für URCap-Anbieter „{manifest.VendorID}”{vendorName} — nicht {Vendor}, kein Blick auf fremde Anbieter",
                $"{displayName}: signed for URCap vendor \"{manifest.VendorID}\"{vendorName} — not {Vendor}, other vendors are not accepted"));
        }
        // Takes the first webArchive named in the manifest, in manifest order, that actually has
        // buffered files in the tar; the files of all other archive folders are ignored.
        var archiveFiles = manifest.WebArchives.Where(found.ContainsKey).Select(a => found[a]).FirstOrDefault();
        if (archiveFiles is null || archiveFiles.Count == 0) {
            throw new UrcapException(Localizer.Pick(
                $"{displayName}: signiert, enthält aber keine Plugin-Datei >web.archives< — nichts zu sehen",
                $"{displayName}: signed, but contains no plug-in file >web.archives< — nothing to show"));
        }
        if (!archiveFiles.TryGetValue(SigFile, out var sigBytes)) {
            throw new UrcapException(Localizer.Pick($"{displayName}: {SigFile} fehlt im Paket", $"{displayName}: {SigFile} missing in the package"));
        }
        // Hashes are checked against the in-memory files of the chosen archive; a listed name that
        // is missing there yields null and fails verification.
        var doc = VerifySignature(sigBytes, file => archiveFiles.TryGetValue(file, out var bytes) ? bytes : null);
        // The signed document must name the same vendorID, urcapID and Version as the unsigned
        // root manifest, which ties the displayed identity to the signature.
        if ((string?)doc["vendorID"] != manifest.VendorID || (string?)doc["urcapID"] != manifest.UrcapID || (string?)doc["Version"] != manifest.Version) {
            throw new UrcapException(Localizer.Pick(
                $"{displayName}: {SigFile} nennt {(string?)doc["urcapID"]}/{(string?)doc["Version"]} statt {manifest.UrcapID}/{manifest.Version}",
                $"{displayName}: {SigFile} names {(string?)doc["urcapID"]}/{(string?)doc["Version"]} instead of {manifest.UrcapID}/{manifest.Version}"));
        }
        // VerifySignature already requires .manifest.json to be listed and present with a matching
        // hash, so this indexer finds it.
        CheckCompatibility(JsonNode.Parse(archiveFiles[".manifest.json"]) as JsonObject
            ?? throw new UrcapException(Localizer.Pick(".manifest.json unlesbar", ".manifest.json unreadable")), displayName);
        // Example: vendorID "v" and urcapID "tool" give "v~tool". An uppercase letter in either
        // part fails SafeId and refuses the install.
        string id = $"{manifest.VendorID}~{manifest.UrcapID}";
        if (!SafeId.IsMatch(id)) {
            throw new UrcapException(Localizer.Pick("verweigert: ungültige Plugin-ID ", "refused: invalid plug-in ID ") + id);
        }
        Directory.CreateDirectory(Root);
        // The staging name starts with '.', which SafeId rejects, so a leftover staging directory
        // never shows up in List.
        string staging = Path.Combine(Root, $".staging-{Guid.NewGuid():N}");
        string target = Path.Combine(Root, id);
        string? prevVersion = null;
        try {
            string uiDir = Path.Combine(staging, "ui");
            // Exactly the files named in sigs_allow plus the signature document are written under
            // "ui"; all other buffered files are dropped.
            foreach (string file in ListedFiles(doc).Append(SigFile)) {
                string to = Path.Combine(uiDir, file.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.WriteAllBytes(to, archiveFiles[file]);
            }
            // The previous Version is read from the old sidecar before the old directory is
            // replaced; if that fails it stays null, which only affects the reported
            // previousVersion.
            if (Directory.Exists(target)) {
                string sidecar = Path.Combine(Root, id, ".instance.json");
                try {
                    prevVersion = (string?)JsonNode.Parse(File.ReadAllText(sidecar))?["Version"];
                } catch {
                    /* Update ohne Vorgänger zu erkennen — nur das Etikett */
                }
            }
            var sidecarJson = new JsonObject {
                ["vendorID"] = manifest.VendorID,
                ["urcapID"] = manifest.UrcapID,
                ["vendorName"] = manifest.VendorName,
                ["urcapName"] = manifest.UrcapName,
                ["Version"] = manifest.Version,
                ["source"] = source,
                ["installed"] = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm")
            };
            File.WriteAllText(Path.Combine(staging, ".instance.json"), sidecarJson.ToJsonString(new JsonSerializerOptions {
                WriteIndented = true
            }));
            // Replacing means delete, then move. Files from the old install never survive an
            // update, and nothing is deleted until staging is complete.
            if (Directory.Exists(target)) {
                Directory.Delete(target, recursive: true);
            }
            Directory.Move(staging, target);
        } finally {
            // After a successful Move the staging path no longer exists; it remains only when
            // something failed before or during the move, and then it is removed here.
            if (Directory.Exists(staging)) {
                try {
                    Directory.Delete(staging, recursive: true);
                } catch {
                    /* Temp-Verzeichnis bleibt übrig — unkritisch */
                }
            }
        }
        // Describe re-reads and re-verifies the freshly written files, so the response reflects
        // what is actually on disk.
        var result = Describe(target);
        result["previousVersion"] = prevVersion;
        return result;
    }

    /// <summary>
    /// Validates the package's .manifest.json (not the signature document). Its "version" must be
    /// exactly 1, and the optional minimumVersion is compared with Program.Version.
    /// </summary>
    private static void CheckCompatibility(JsonObject doc, string displayName) {
        if (((int?)doc["version"]) != 1) {
            throw new UrcapException(Localizer.Pick(
                $"{displayName}: unbekanntes UR-Signaturformat (erwartet v1)",
                $"{displayName}: unknown UR signature format (expected v1)"));
        }
        var min = (string?)doc["minimumVersion"];
        // When either version string does not parse, the minimum check is skipped. Example: min
        // "2.1" and current "2.0.5" give 2.0.5 < 2.1 and the install is refused.
        if (min is not null && Version.TryParse(min, out var minV) && Version.TryParse(Program.Version, out var cur) && cur < minV) {
            throw new UrcapException(Localizer.Pick(
                $"{displayName}: erfordert >= {min}, diese Installation: {Program.Version} — nichts installiert",
                $"{displayName}: requires >= {min}, this installation: {Program.Version} — nothing installed"));
        }
    }

    /// <summary>
    /// Checks a signature document and returns the signed manifest JSON. The read callback supplies
    /// file bytes by name (from memory during install, from disk when listing or serving), so both
    /// paths share one check.
    /// </summary>
    private static JsonObject VerifySignature(byte[] sigFileBytes, Func<string, byte[]?> read) {
        JsonObject? doc;
        try {
            doc = JsonNode.Parse(sigFileBytes) as JsonObject;
        } catch {
            doc = null;
        }
        if (doc == null || ((int?)doc["version"]) != 1) {
            throw new UrcapException(Localizer.Pick("signature.json unlesbar oder nicht v1", "signature.json unreadable or not v1"));
        }
        // A missing or unknown Certificate name fails here, before any base64 or signature work.
        if (!PublicKeys.TryGetValue((string?)doc["Certificate"] ?? "", out var publicKey)) {
            throw new UrcapException(Localizer.Pick("Zertifikat unbekannt — sigs_allow nicht prüfbar", "Unknown certificate — sigs_allow cannot be checked"));
        }
        byte[] manifestBytes, signature;
        try {
            // Both values must be valid base64; any decoding error is reported as the same
            // unreadable-document message.
            manifestBytes = Convert.FromBase64String((string?)doc["sigsAllowManifestSha256"] ?? "");
            signature = Convert.FromBase64String((string?)doc["sigsAllowSignature"] ?? "");
        } catch {
            throw new UrcapException(Localizer.Pick("signature.json unlesbar oder nicht v1", "signature.json unreadable or not v1"));
        }
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // VerifyData hashes manifestBytes with SHA-256 and checks the ECDSA signature against the
        // embedded key; only after this succeeds are the bytes trusted as the hash list.
        if (!ec.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256)) {
            throw new UrcapException(Localizer.Pick(
                "sigs_allow ist nicht gültig signiert (ECDSA_SHA256)",
                "sigs_allow is not validly signed (ECDSA_SHA256)"));
        }
        // sigs_allow — SHA256 jeder Datei im Archiv muss hier stehen
        var signedManifest = JsonNode.Parse(manifestBytes) as JsonObject;
        // The decoded bytes must be a JSON object with VERSION "V1" and an object-valued
        // sigs_allow; names map to expected hex hashes.
        if (signedManifest is null || (string?)signedManifest["VERSION"] != "V1" || signedManifest["sigs_allow"] is not JsonObject allowed) {
            throw new UrcapException(Localizer.Pick("signature.json unlesbar oder nicht v1", "signature.json unreadable or not v1"));
        }
        // .manifest.json must be listed, so CheckCompatibility can always read a hash-checked
        // copy.
        if (allowed[".manifest.json"] == null) {
            throw new UrcapException(Localizer.Pick("sigs_allow nennt keine .manifest.json", "sigs_allow does not list .manifest.json"));
        }
        foreach (var (file, expectedHash) in allowed) {
            // Listed names must be single safe segments and must not be the signature document
            // itself, which cannot hash itself.
            if (!SafePath.IsMatch(file) || file == SigFile) {
                throw new UrcapException(Localizer.Pick("sigs_allow listet verbogenen Pfad ", "sigs_allow lists an invalid path ") + file);
            }
            // A listed file that the callback cannot supply aborts the whole check.
            var got = SHA256.HashData(read(file) ?? throw new UrcapException(Localizer.Pick(
                $"sigs_allow nennt {file} — nicht im Tarball",
                $"sigs_allow names {file} — not in the tarball")));
            // The hash is compared as hex without regard to case, so "AB12…" and "ab12…" both
            // match.
            if (!Convert.ToHexString(got).Equals((string?)expectedHash, StringComparison.OrdinalIgnoreCase)) {
                throw new UrcapException(Localizer.Pick(
                    $"{file} hat nicht den SHA256 aus sigs_allow — Manipulation",
                    $"{file} does not have the SHA256 from sigs_allow — tampered"));
            }
        }
        return signedManifest;
    }

    /// <summary>
    /// Lists the file names from an already verified signed manifest; VerifySignature has ensured
    /// sigs_allow is an object.
    /// </summary>
    private static IEnumerable<string> ListedFiles(JsonObject doc) => ((JsonObject)doc["sigs_allow"]!).Select(e => e.Key);

    /// <summary>
    /// Returns null for a missing file instead of throwing, so VerifySignature reports it as not
    /// present.
    /// </summary>
    private static byte[]? ReadUiFile(string dir, string file) {
        string path = Path.Combine(dir, "ui", file.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// Builds one listing entry from the sidecar, then re-verifies the installed files. A failure
    /// does not drop the entry; it is marked ok = false with a hint.
    /// </summary>
    private static JsonObject Describe(string dir) {
        string id = Path.GetFileName(dir);
        JsonObject entry;
        try {
            entry = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, ".instance.json"))) as JsonObject ?? [];
        } catch {
            entry = [];
        }
        entry["id"] = id;
        try {
            var signed = VerifySignature(ReadUiFile(dir, SigFile) ?? throw new UrcapException(Localizer.Pick("urworks.sig fehlt", "urworks.sig missing")), file => ReadUiFile(dir, file));
            // The directory name must equal vendorID~urcapID from the signed data and the sidecar
            // Version must match, so a renamed folder or an edited sidecar is flagged.
            if ($"{(string?)signed["vendorID"]}~{(string?)signed["urcapID"]}" != id || (string?)signed["Version"] != (string?)entry["Version"]) {
                throw new UrcapException(Localizer.Pick(
                    "Paket ist nicht zu seinem Eintrag signiert — nichts angezeigt",
                    "Package is not signed for its entry — nothing shown"));
            }
            var manifestJson = JsonNode.Parse(ReadUiFile(dir, ".manifest.json")!) as JsonObject
                ?? throw new UrcapException(Localizer.Pick(".manifest.json unlesbar", ".manifest.json unreadable"));
            // Re-runs the compatibility check against the current Program.Version, so a package
            // can become not ok after a downgrade.
            CheckCompatibility(manifestJson, (string?)entry["urcapName"] ?? id);
            entry["signature"] = manifestJson;
            entry["ok"] = true;
        } catch (Exception e) {
            entry["ok"] = false;
            // Package errors keep their own message; unexpected errors such as JSON parse failures
            // get a "discarded" prefix.
            entry["hint"] = e is UrcapException
                ? e.Message
                : Localizer.Pick("Eintrag verworfen (Paket zerstört?): ", "Entry discarded (package damaged?): ") + e.Message;
        }
        return entry;
    }

    /// <summary>
    /// Lists every installed plug-in, sorted by directory name, with each one re-verified through
    /// Describe.
    /// </summary>
    private static JsonObject List() {
        var urcaps = new JsonArray();
        if (Directory.Exists(Root)) {
            // Only directories whose names pass SafeId are listed, which excludes staging
            // leftovers.
            foreach (string d in Directory.GetDirectories(Root).Where(d => SafeId.IsMatch(Path.GetFileName(d))).OrderBy(a => a)) {
                urcaps.Add(Describe(d));
            }
        }
        return new() {
            ["urcaps"] = urcaps
        };
    }

    // Plugin-Dateien: nur unter der Plugin-ID-UI, SafePath — kein Reinsehen aus dem Client
    private static byte[]? Serve(string id, string? path) {
        // Serves only single-segment names and never the signature document; null makes the route
        // answer 404.
        if (path is null || !SafePath.IsMatch(path) || path == SigFile) {
            return null;
        }
        string dir = Path.Combine(Root, id);
        try {
            // The full signature and every listed hash are checked again on each request, so a
            // file changed on disk stops being served.
            var sig = VerifySignature(ReadUiFile(dir, SigFile) ?? throw new UrcapException(Localizer.Pick("urworks.sig fehlt", "urworks.sig missing")), file => ReadUiFile(dir, file));
            // Only names listed in sigs_allow are served; any error, including a failed
            // verification, becomes 404.
            return ((JsonObject)sig["sigs_allow"]!).ContainsKey(path) ? ReadUiFile(dir, path) : null;
        } catch {
            return null;
        }
    }

    // Manifest: zeilenweise "schlüssel": "wert", der erste Wert gilt; webArchive darf mehrfach vorkommen
    private static PackageManifest ParseManifest(byte[] body) {
        var manifest = new PackageManifest();
        // A value may contain neither a quote nor a backslash; a line with an escaped value does
        // not match and is ignored. Only the start of the line is anchored, so trailing text such
        // as a comma is allowed.
        var rx = new Regex("^\\s*\"(vendorID|urcapID|vendorName|urcapName|Version|webArchive)\"\\s*:\\s*\"([^\"\\\\]*)\"");
        foreach (string line in Encoding.UTF8.GetString(body).Split('\n')) {
            var m = rx.Match(line.TrimEnd('\r'));
            if (!m.Success) {
                continue;
            }
            string value = m.Groups[2].Value;
            switch (m.Groups[1].Value) {
            case "vendorID":
                // ??= keeps the first occurrence, so a repeated vendorID line cannot override the
                // first.
                manifest.VendorID ??= value;

                break;
            case "urcapID":
                manifest.UrcapID ??= value;

                break;
            case "vendorName":
                manifest.VendorName ??= value;

                break;
            case "urcapName":
                manifest.UrcapName ??= value;

                break;
            case "Version":
                manifest.Version ??= value;

                break;
            case "webArchive":
                // Every webArchive line is kept in order; InstallArchive later uses the first one
                // that is present in the tar.
                manifest.WebArchives.Add(value);

                break;
            }
        }
        // vendorName and urcapName are optional; the three fields checked here are required for
        // the ID and the signature comparison.
        if (manifest.VendorID is null || manifest.UrcapID is null || manifest.Version is null) {
            throw new UrcapException(Localizer.Pick(
                "Manifest unvollständig: vendorID/urcapID/Version fehlen",
                "Manifest incomplete: vendorID/urcapID/Version missing"));
        }
        return manifest;
    }

    private static byte[] ReadAll(Stream stream, long length) {
        // The length only sizes the buffer; callers check it against the limits first, so the int
        // cast stays in range. A negative length is clamped to 0.
        var buffer = new MemoryStream((int)Math.Max(0L, length));
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Copies the hint into "error" when an entry is not ok, so clients can read errors the same
    /// way for every route.
    /// </summary>
    private static IResult Text(JsonObject result) {
        if ((bool?)result["ok"] == false) {
            result["error"] = (string?)result["hint"];
        }
        return Results.Text(result.ToJsonString(), "application/json");
    }

    /// <summary>
    /// Builds the shared failure body { ok: false, error }, sent as status 200.
    /// </summary>
    private static IResult Fail(string message) {
        string json = new JsonObject {
            ["ok"] = false,
            ["error"] = message
        }.ToJsonString();
        return Results.Text(json, "application/json");
    }

    /// <summary>
    /// Marshals the call to the form's thread when a live Owner exists; with no owner, or a
    /// disposed one, it runs on the caller's thread.
    /// </summary>
    private T OnUiThread<T>(Func<T> action) {
        if (Owner != null && !Owner.IsDisposed) {
            return (T)Owner.Invoke(action);
        }
        return action();
    }

    // Roboter abfragen: erreichbar?, Programmnamen, aktuelles Programm und dessen Angaben
    private static async Task<IResult> QueryRobot(HttpContext ctx) {
        var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
        string host = ((string?)body?["host"] ?? "").Trim();
        // A missing or non-numeric-null port falls back to 80.
        int port = ((int?)body?["port"]).GetValueOrDefault(80);
        string? name = (string?)body?["name"];
        if (host.Length == 0) {
            return Fail(Localizer.Pick("Kein Roboter-Host angegeben", "No robot host given"));
        }
        // The connection is disposed when the handler returns, including on every early return
        // below.
        using var api = new ApiClient(host, port, 15);
        try {
            var probe = await api.GetAsync("info", default);
            if (!probe.Ok) {
                return Fail(Localizer.Pick(
                    $"Roboter {host}:{port} nicht erreichbar ({probe.Meldung})",
                    $"Robot {host}:{port} not reachable ({probe.Meldung})"));
            }
            List<string> names = await api.GetNamesAsync(default);
            string? current = null;
            // The current program name gets its own 3,000 ms limit; a timeout or error just leaves
            // current null.
            using (var cts = new CancellationTokenSource(3000)) {
                try {
                    current = await api.GetCurrentNameAsync(cts.Token);
                } catch {
                    /* ohne aktuelles Programm weiter */
                }
            }
            // Picks the program in this order: the requested name if the robot lists it, else the
            // current program if listed, else the first listed name. Example: requested "x", names
            // ["a","b"], current "b" gives "b"; an empty list gives null.
            if (string.IsNullOrEmpty(name) || !names.Contains(name)) {
                name = current != null && names.Contains(current) ? current : names.FirstOrDefault();
            }
            var result = new JsonObject {
                ["ok"] = true
            };
            result["version"] = (string?)probe.Json?["version"];
            result["robot"] = (string?)probe.Json?["robotName"];
            result["current"] = current;
            result["names"] = new JsonArray(names.Select(x => (JsonNode?)x).ToArray());
            result["name"] = name;
            // With no program to describe, the answer carries only the robot data and names.
            if (name == null) {
                return Results.Text(result.ToJsonString(), "application/json");
            }
            var detail = await api.GetObjectAsync(name, default);
            if (detail == null) {
                return Fail(Localizer.Pick($"Programm „{name}” nicht gefunden", $"Program \"{name}\" not found"));
            }
            // DeepClone is needed because a JsonNode that already has a parent cannot be attached
            // to a second one.
            result["program"] = detail["program"]?["header"]?["description"]?.DeepClone();
            result["programSource"] = (string?)detail["program"]?["meta"]?["source"];
            result["title"] = detail["name"]?.DeepClone();
            return Results.Text(result.ToJsonString(), "application/json");
        } catch (Exception e) {
            return Fail(Localizer.Pick($"{host}:{port}: {e.Message}", $"{host}:{port}: {e.Message}"));
        }
    }

    /// <summary>
    /// Marks errors whose message is already localized and shown to the user as is.
    /// </summary>
    private sealed class UrcapException : Exception {
        public UrcapException(string message) : base(message) {
        }
    }

    /// <summary>
    /// Holds the values parsed from the root-level manifest; WebArchives keeps every webArchive
    /// line in file order.
    /// </summary>
    private sealed class PackageManifest {
        public string? VendorID, UrcapID, VendorName, UrcapName, Version;
        public List<string> WebArchives = new();
    }
}
