/*
 * Exposes three HTTP routes: a web search that scrapes a result page into title, url and snippet
 * rows; a URL fetch that downloads a page or a file; and a download route for fetched binary
 * bodies. Both POST routes read a JSON body and refuse to run unless the current license allows
 * the feature. Fetch checks every address it sends to: each redirect hop goes through SafeUrl, and
 * each direct socket connection is checked again in the client's connect callback. A text body
 * becomes plain text, a title and a link outline, while a binary body goes into a small in-memory
 * store whose id the GET route serves. Outbound traffic shares one static HttpClient, but the blob
 * store belongs to the instance, so the routes read the store of the instance that mapped them.
 * Failures come back as a JSON object with a false flag and a localized message, not as HTTP error
 * codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Buffers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// Search + fetch capability for the chat bubble.
/// Backend-only HTTP (HttpClient w/ system proxy) — NOT browser fetch, so no CORS,
/// plus it follows the user's proxy/VPN.
/// </summary>
internal sealed class WebFetcher
{
    /// <summary>
    /// Per-request limit for the shared client, also quoted in the timeout message Fetch returns.
    /// </summary>
    private const int TimeoutSec = 25;
    /// <summary>
    /// Text bodies are read up to 6 MiB (6,291,456 bytes). Anything past that is dropped and the
    /// result is flagged as truncated.
    /// </summary>
    private const int MaxTextBytes = 6 * 1024 * 1024;
    /// <summary>
    /// 300 MiB (314,572,800 bytes). This still fits in an int, which the cast passed to Capped
    /// relies on.
    /// </summary>
    private const long MaxBinaryBytes = 300L * 1024 * 1024;
    /// <summary>
    /// A chain may follow at most eight redirects. A redirect received on the ninth hop is refused.
    /// </summary>
    private const int MaxRedirects = 8;
    /// <summary>
    /// How many stored binary bodies are kept before the oldest is evicted.
    /// </summary>
    private const int BlobSlots = 6;

    /// <summary>
    /// The lambdas close over this instance's blob dictionary, so the GET route can only serve
    /// bodies stored by Fetch on the same instance.
    /// </summary>
    public void MapFetchRoutes(WebApplication app)
    {
        app.MapPost(Messages.by(), async (HttpContext ctx) =>
        {
            // A body that parses to something other than an object gives a null req, so the
            // default query and the default count of 8 apply. Search then clamps that count.
            var req = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            // The feature check comes after the body has been read. A missing license manager
            // counts as not allowed, because the comparison is against true.
            if (LicenseManager.Current?.IsFeatureAllowed(Messages.t()) != true)
                return Json(Err(Localizer.Pick(Messages.Sr(), Messages.SS())));
            return Json(await Search((string?)req?[Messages.TZ()] ?? Messages.aF(), (int?)req?[Messages.aaZ()] ?? 8));
        });
        app.MapPost(Messages.bx(), async (HttpContext ctx) =>
        {
            var req = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if (LicenseManager.Current?.IsFeatureAllowed(Messages.t()) != true)
                return Json(Err(Localizer.Pick(Messages.Sr(), Messages.SS())));
            // A missing url field falls through to Fetch, which rejects it once trimming leaves it
            // empty.
            return Json(await Fetch((string?)req?[Messages.cA()] ?? Messages.aF()));
        });

        app.MapGet(
            Messages.bY(),
            ([FromQuery(
                    Name = "id"
                )]
                string? id
            ) =>
            {
                // A missing id, or one already evicted by StoreBlob, gives 404. Otherwise the
                // stored bytes are returned with the media type recorded at fetch time.
                return id != null && _blobs.TryGetValue(id, out var b)
                    ? Results.Bytes(b.Data, b.Type)
                    : Results.NotFound();
            }
        );
    }

    /// <summary>
    /// Every route answers with a plain text body under a fixed content type, whether the result is
    /// a success or an error.
    /// </summary>
    private static IResult Json(JsonObject o) =>
        Results.Text(o.ToJsonString(), Messages.bZ());

    /// <summary>
    /// Error payload: the same success key as a good result, set to false, plus the message.
    /// </summary>
    private static JsonObject Err(string m) =>
        new() { [Messages.BT()] = false, [Messages.aw()] = m };

    // ---------------------------------------------------------------- HttpClient
    private static readonly HttpClient Http = MakeClient();

    /// <summary>
    /// Built once for the whole process. Because the proxy setting is read when the client is
    /// created, a later proxy change is not picked up.
    /// </summary>
    private static HttpClient MakeClient()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // manual loop so every hop is SSRF-validated
            AutomaticDecompression = DecompressionMethods.All,
            UseProxy = true, // current system proxy (VPN-aware), read at client creation
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            UseCookies = true,
            // A direct connection goes to the addresses checked here, so a name that resolves anew
            // after SafeUrl can't reach a local one. A proxy's own address is not the request's.
            ConnectCallback = async (context, ct) =>
            {
                // The endpoint host is resolved here, and the connection is made to exactly these
                // addresses. A second lookup could return a different answer, so none is done.
                var addrs = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
                // The check applies only when the endpoint is the request's own host, which means
                // a direct connection. When a proxy is used, the endpoint is the proxy, and its
                // address is allowed to be local.
                if (context.DnsEndPoint.Host == context.InitialRequestMessage.RequestUri?.IdnHost.Trim('[', ']'))
                    foreach (var a in addrs)
                        if (await SafeUrl(new UriBuilder(Uri.UriSchemeHttp, a.ToString()).Uri) is { } r)
                            throw new HttpRequestException(r);
                // Each resolved address is wrapped as a literal http URI, so SafeUrl checks the IP
                // itself without doing another lookup. A rejection is thrown as
                // HttpRequestException, and Fetch reports its text.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                // The stream owns the socket. The socket is disposed by hand only when connecting
                // fails before ownership passes to the stream.
                try { await socket.ConnectAsync(addrs, context.DnsEndPoint.Port, ct); return new NetworkStream(socket, true); }
                catch { socket.Dispose(); throw; }
            }
        };
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(TimeoutSec) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(Messages.bz() + Program.Version);
        c.DefaultRequestHeaders.Accept.ParseAdd(Messages.CA());
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd(Messages.Ca());
        return c;
    }

    /// <summary>
    /// Blob id to stored body. _blobOrder records insertion order so that StoreBlob can evict the
    /// oldest entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, BlobEntry> _blobs = new();
    private readonly ConcurrentQueue<string> _blobOrder = new();

    // ---------------------------------------------------------------- SSRF guard
    /// <remarks>Returns the reason when the URL is not safe to send to, otherwise null.</remarks>
    private static async Task<string?> SafeUrl(Uri u)
    {
        // Brackets are stripped so that IPv6 literals parse. Named hosts matching the two reserved
        // names are refused before any lookup.
        var host = u.IdnHost.Trim('[', ']');
        if (
            host.Equals(Messages.Fa(), StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(Messages.sq(), StringComparison.OrdinalIgnoreCase)
        )
        {
            return Localizer.Pick(Messages.sR(), Messages.sr());
        }

        IPAddress[] addrs;
        // An IP literal is checked as given. A name is resolved, and all of its addresses are
        // checked.
        if (!IPAddress.TryParse(host, out var ip))
        {
            try
            {
                // If the name can't be resolved here, the URL is refused, even though a proxy
                // might still be able to reach it.
                addrs = await Dns.GetHostAddressesAsync(host);
            }
            catch (SocketException)
            {
                // A name only a proxy resolves may stand for a local host.
                return Localizer.Pick(Messages.sR(), Messages.sr());
            }
        }
        else
        {
            addrs = [ip];
        }

        // A single disallowed address rejects the whole host, so a name with both public and
        // private records is refused.
        foreach (var a in addrs)
        {
            var x = a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a;
            if (IPAddress.IsLoopback(x) || x.Equals(IPAddress.Any) || x.Equals(IPAddress.IPv6Any))
                return Localizer.Pick(Messages.sS(), Messages.ss());
            if (x.AddressFamily == AddressFamily.InterNetwork)
            {
                var b = x.GetAddressBytes();
                if (b[0] == 169 && b[1] == 254)
                    return Localizer.Pick(Messages.sT(), Messages.st());
                // A first octet of 0, or 224 and above (multicast and the blocks above it), is
                // refused.
                if (b[0] == 0 || b[0] >= 224)
                    return Localizer.Pick(Messages.sU(), Messages.su());
                if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))
                    return Localizer.Pick(Messages.sU(), Messages.su());
            }
            else if (x.IsIPv6LinkLocal || x.IsIPv6Multicast || x.IsIPv6SiteLocal || x.IsIPv6UniqueLocal)
            {
                // IPv6 link-local, multicast, site-local and unique-local addresses are refused.
                // IPv6 loopback has already been caught by IsLoopback.
                return Localizer.Pick(Messages.sV(), Messages.sv());
            }
        }

        return null;
    }

    /// <summary>
    /// Chooses the result kind from the media type, with the URL's extension as a fallback. An
    /// extension that doesn't match gives an empty group value. Because &amp;&amp; binds tighter
    /// than ||, the first kind is chosen either by its media type alone, or by its extension when
    /// the media type is empty or one of two generic types. Fetch treats the Cd and av kinds as
    /// text and every other kind as binary.
    /// </summary>
    private static string ClassifyContent(string mediaType, string url)
    {
        string ext = Regex.Match(url, Messages.CB()).Groups[1].Value.ToLowerInvariant();
        if (
            mediaType.Contains(Messages.Cb())
            || (mediaType.Length == 0 || mediaType.Contains(Messages.CC()) || mediaType.Contains(Messages.Cc()))
                && ext == Messages.Cb()
        )
            return Messages.Cb();
        if (mediaType.StartsWith(Messages.CD()))
            return Messages.BJ();
        if (mediaType.Contains(Messages.Cd()) || mediaType.Contains(Messages.CE()))
            return Messages.Cd();
        if (
            mediaType.StartsWith(Messages.Ce())
            || mediaType.Contains(Messages.CF())
            || mediaType.Contains(Messages.Cf())
            || mediaType.Contains(Messages.CG())
            || mediaType.Contains(Messages.Cg())
            || mediaType.Contains(Messages.CH())
        )
            return Messages.av();
        // A media type that isn't recognized can still be read as text when the extension matches.
        // Having neither a media type nor an extension also defaults to text.
        if (Regex.IsMatch(ext, Messages.Ch()))
            return Messages.av();
        if (mediaType.Length == 0 && ext.Length == 0)
            return Messages.av();
        return Messages.CI();
    }

    /// <summary>
    /// The newest id is always kept. Once more than BlobSlots ids are queued, the oldest are
    /// dequeued and their entries removed. For example, a seventh store evicts the first id.
    /// </summary>
    private string StoreBlob(byte[] data, string type, string name)
    {
        var id = Guid.NewGuid().ToString(Messages.Ci());
        _blobs[id] = new BlobEntry(data, type, name);
        _blobOrder.Enqueue(id);
        while (_blobOrder.Count > BlobSlots && _blobOrder.TryDequeue(out var old))
            _blobs.TryRemove(old, out _);
        return id;
    }

    /// <remarks>Bounded read; returns (buffer, isFull) where isFull means capped.</remarks>
    private static async Task<(byte[], bool)> Capped(HttpResponseMessage resp, int cap)
    {
        // Reads in 80 KiB chunks. Each write is clipped so that the buffer never holds more than
        // cap bytes.
        await using var s = await resp.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buf = new byte[81920];

        while (true)
        {
            var n = await s.ReadAsync(buf);
            if (n <= 0)
                break;

            // For example, with cap 100, 90 bytes already held and a 50-byte chunk, only 10 bytes
            // are taken and the method returns flagged as full.
            var take = (int)Math.Min(n, cap - ms.Length);
            ms.Write(buf, 0, take);
            if (ms.Length >= cap)
                return (ms.ToArray(), true);
        }

        return (ms.ToArray(), false);
    }

    private static Uri Canonical(Uri u)
    {
        // On one specific host, a path of at least five segments whose third segment equals
        // Messages.Cj() is rebuilt without that segment under a fixed prefix. For example,
        // a/b/X/c/d becomes a/b/c/d. Every other URI is returned unchanged.
        if (u.Host.Equals(Messages.CJ(), StringComparison.OrdinalIgnoreCase))
        {
            var parts = u.AbsolutePath.Trim('/').Split('/');
            if (
                parts.Length >= 5
                && parts[2] == Messages.Cj()
                && Uri.TryCreate(
                    Messages.CK() + string.Join(Messages.Ck(), parts.Take(2).Concat(parts.Skip(3))),
                    UriKind.Absolute,
                    out var un
                )
            )
                return un;
        }

        return u;
    }

    private static string WebFileName(HttpResponseMessage resp, Uri finalUrl)
    {
        // The RFC 5987 filename* value is preferred to the plain filename, and quotes and spaces
        // are trimmed.
        string? cd = resp.Content.Headers.ContentDisposition?.FileNameStar;
        cd ??= resp.Content.Headers.ContentDisposition?.FileName ?? Messages.aF();
        string name = cd.Trim('"', ' ');
        if (name.Length == 0)
            name = Uri.UnescapeDataString(Path.GetFileName(finalUrl.AbsolutePath) ?? Messages.aF());

        // Characters the local file system forbids become underscores. After that, an empty name
        // falls back to the host, and the result is cut to 120 characters.
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        name = name.Trim();
        if (name.Length == 0)
            name = finalUrl.Host;
        return name.Length <= 120 ? name : name[..120];
    }

    /// <remarks>Charset header wins, then a declared charset in the markup, then UTF-8.</remarks>
    private static string WebText(byte[] b, string? charset)
    {
        Encoding? encoding = null;
        if (!string.IsNullOrEmpty(charset))
            try
            {
                // An unknown or malformed charset throws. The exception is swallowed, and the
                // markup declaration is tried next.
                encoding = Encoding.GetEncoding(charset.Trim('"'));
            }
            catch
            {
            }

        if (encoding == null)
        {
            // Only the first 4096 bytes are searched, read as ASCII, which is enough to find a
            // declaration near the top of the document.
            Match declared = Regex.Match(
                Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 4096)),
                Messages.CL(),
                RegexOptions.IgnoreCase
            );
            if (declared.Success)
                try
                {
                    encoding = Encoding.GetEncoding(declared.Groups[1].Value);
                }
                catch
                {
                }
        }

        // The whole buffer is decoded with the chosen encoding, so a body cut by Capped may end in
        // a partial character.
        return (encoding ?? new UTF8Encoding(false)).GetString(b);
    }

    private static string WebTitle(string html)
    {
        Match m = Regex.Match(
            html,
            Messages.Cl(),
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
        // Markup inside the title is replaced before entities are decoded. A missing title gives
        // Messages.aF().
        return m.Success
            ? WebUtility.HtmlDecode(
                Regex.Replace(m.Groups[1].Value, Messages.CM(), Messages.X())
            ).Trim()
            : Messages.aF();
    }

    /// <remarks>
    /// Collects the page's links (absolute, de-duplicated, capped) from the raw markup.
    /// Regex, not a real HTML parser, so pathological markup degrades to fewer/no rows.
    /// </remarks>
    private static JsonArray HtmlOutline(string rawHtml, Uri baseUri)
    {
        // seen compares URLs case-insensitively, so two links that differ only in letter case are
        // kept once.
        JsonArray list = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        void Link(string href, string? label)
        {
            // Returns early once the list is full, when href is blank, or when it starts with the
            // Messages.CY() prefix.
            if (list.Count >= TimeoutSec || string.IsNullOrWhiteSpace(href) || href.StartsWith(Messages.CY(), StringComparison.OrdinalIgnoreCase))
                return;

            // Entities are decoded before the href is resolved against the page URL, so &amp; in a
            // query string resolves correctly. Only the two allowed schemes pass.
            if (!Uri.TryCreate(baseUri, WebUtility.HtmlDecode(href.Trim()), out var u)
                || u.Scheme != Messages.Cy() && u.Scheme != Messages.CZ())
                return;

            string url = u.ToString();
            // The first occurrence wins, and URLs matching the Cz pattern are dropped.
            if (Regex.IsMatch(url, Messages.Cz(), RegexOptions.IgnoreCase) || !seen.Add(url))
                return;

            list.Add(new JsonObject
            {
                [Messages.cA()] = url,
                [Messages.ca()] = Truncate(WebUtility.HtmlDecode(label ?? Messages.aF()).Trim(), 120),
            });
        }

        // The first pass takes links from Cm-pattern matches under a fixed label. These are added
        // first, so they win de-duplication and count toward the cap before the second pass runs.
        foreach (Match lm in Regex.Matches(rawHtml, Messages.Cm(), RegexOptions.IgnoreCase))
        {
            Match m = Regex.Match(lm.Value, Messages.CN(), RegexOptions.IgnoreCase);
            Link(m.Groups[1].Value, Messages.Cn());
        }

        // The second pass reads the href and label from each CO-pattern match.
        foreach (Match om in Regex.Matches(rawHtml, Messages.CO(), RegexOptions.IgnoreCase))
        {
            string raw = om.Value;
            string href = Regex.Match(raw, Messages.Co(), RegexOptions.IgnoreCase).Groups[1].Value;
            string label = Regex.Match(raw, Messages.CP(), RegexOptions.IgnoreCase).Groups[1].Value;
            Match closeM = Regex.Match(raw, Messages.Cp(), RegexOptions.IgnoreCase);
            // A match whose captured number is below 64 is skipped.
            if (closeM.Success && int.Parse(closeM.Groups[1].Value) < 64)
                continue;

            Link(href, label);
        }

        return list;
    }

    /// <summary>
    /// Null gives Messages.aF(). For example, a 150-character string with max 120 becomes its first
    /// 120 characters plus the Messages.bq() suffix.
    /// </summary>
    private static string Truncate(string? s, int max) =>
        s is null ? Messages.aF() : s.Length > max ? s[..max] + Messages.bq() : s;

    // ---------------------------------------------------------- result extraction
    /// <remarks>Converts HTML to plain text, keeping link targets next to their text.</remarks>
    internal static string HtmlToText(string html, Uri? baseUri = null)
    {
        // The replacements run in a fixed order. Each one works on the text the previous passes
        // left behind.
        string t = html;
        t = Regex.Replace(t, Messages.CQ(), Messages.X(), RegexOptions.Singleline);
        t = Regex.Replace(t, Messages.Cq(), Messages.X(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Anchors are rewritten before the general tag-removal pass further down; otherwise their
        // href attributes would already be gone.
        t = Regex.Replace(
            t,
            Messages.CR(),
            m =>
            {
                string inner = Regex.Replace(m.Groups[2].Value, Messages.Cv(), Messages.aF()).Trim();
                string href = WebUtility.HtmlDecode(m.Groups[1].Value.Trim());
                // An anchor with no visible text is replaced with Messages.X(), so its URL does
                // not appear in the output.
                if (inner.Length == 0)
                    return Messages.X();

                // The href is made absolute only when a base is given and it doesn't start with
                // either of the two excluded prefixes.
                if (
                    baseUri != null
                    && !href.StartsWith(Messages.sp(), StringComparison.OrdinalIgnoreCase)
                    && !href.StartsWith(Messages.sQ(), StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(baseUri, href, out var abs)
                )
                    href = abs.ToString();

                // The URL is appended only when it starts with Messages.Cy() and isn't already
                // part of the link text, so anchors that show their own URL are not doubled.
                return href.StartsWith(Messages.Cy(), StringComparison.OrdinalIgnoreCase)
                        && !inner.Contains(href)
                    ? inner + Messages.ay() + href + Messages.cg()
                    : inner;
            },
            RegexOptions.IgnoreCase | RegexOptions.Singleline
        );
        t = Regex.Replace(t, Messages.Cr(), Messages.CS(), RegexOptions.IgnoreCase);
        t = Regex.Replace(t, Messages.Cs(), Messages.CT(), RegexOptions.IgnoreCase);
        t = Regex.Replace(t, Messages.Ct(), Messages.CU(), RegexOptions.IgnoreCase);
        t = Regex.Replace(t, Messages.Cu(), Messages.BH(), RegexOptions.IgnoreCase);
        t = Regex.Replace(t, Messages.CV(), Messages.BH(), RegexOptions.IgnoreCase);
        t = Regex.Replace(t, Messages.Cv(), Messages.aF());
        // Entities are decoded only after tags have been removed, so escaped angle brackets
        // survive as literal text. Non-breaking spaces become ordinary spaces for the whitespace
        // passes that follow.
        t = WebUtility.HtmlDecode(t).Replace('\u00A0', ' ');
        t = Regex.Replace(t, Messages.CW(), Messages.X());
        t = Regex.Replace(t, Messages.Cw(), Messages.BH());
        t = Regex.Replace(t, Messages.CX(), Messages.Cx());
        return t.Trim();
    }

    // --------------------------------------------------------------------- Fetch
    private async Task<JsonObject> Fetch(string raw)
    {
        raw = raw.Trim().Trim('"', '\'', '<', '>');
        if (raw.Length == 0)
            return Err(Localizer.Pick(Messages.sW(), Messages.sw()));
        // Input beginning with Messages.sX() is given the Messages.sx() prefix before it is parsed
        // as an absolute URI.
        if (raw.StartsWith(Messages.sX(), StringComparison.OrdinalIgnoreCase))
            raw = Messages.sx() + raw;

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return Err(
                Localizer.Pick(
                    Messages.sY() + Truncate(raw, 200) + Messages.sy(),
                    Messages.sZ() + Truncate(raw, 200) + Messages.sz()
                )
            );

        uri = Canonical(uri);
        // requested keeps the URL after Canonical, so the result can report where a redirected
        // chain started.
        Uri requested = uri;
        try
        {
            HttpResponseMessage? resp = null;
            for (var hop = 0; ; hop++)
            {
                // Each hop is checked before it is sent, including hops reached through redirects,
                // because the client does not follow redirects itself.
                var r = await SafeUrl(uri);
                if (r != null)
                    return Err(r);

                // Only the headers are awaited here. The body is read later through Capped, so the
                // size limits apply while it streams.
                resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                var code = (int)resp.StatusCode;
                // A 3xx response without a Location header leaves the loop and is then reported as
                // a non-success status.
                if (code is >= 300 and < 400 && resp.Headers.Location is { } loc)
                {
                    resp.Dispose();
                    // hop counts the requests already sent. Redirects at hops 0 to 7 are followed,
                    // and one at hop 8 is refused.
                    if (hop >= MaxRedirects)
                        return Err(Localizer.Pick(Messages.TA(), Messages.Ta()));
                    // A relative Location is resolved against the current hop, and the new scheme
                    // must still be http or https.
                    uri = loc.IsAbsoluteUri ? loc : new Uri(uri, loc);
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                        return Err(Localizer.Pick(Messages.TB(), Messages.Tb()));

                    continue;
                }

                break;
            }

            using (resp)
            {
                var code = (int)resp.StatusCode;
                if (!resp.IsSuccessStatusCode)
                {
                    // Only 401/403, 407 and 404 add a hint. Every other status carries the
                    // Messages.aF() suffix.
                    var reason = code switch
                    {
                        401 or 403 => Localizer.Pick(Messages.TE(), Messages.Te()),
                        407 => Localizer.Pick(Messages.TC(), Messages.Tc()),
                        404 => Localizer.Pick(Messages.TD(), Messages.Td()),
                        _ => Messages.aF(),
                    };
                    return Err(
                        Localizer.Pick(
                            Messages.TF() + code + Messages.ay() + resp.ReasonPhrase + Messages.Tf() + uri + Messages.DO() + reason,
                            Messages.TF() + code + Messages.ay() + resp.ReasonPhrase + Messages.TG() + uri + Messages.DO() + reason
                        )
                    );
                }

                string contentType = (resp.Content.Headers.ContentType?.MediaType ?? Messages.aF()).ToLowerInvariant();
                string? charset = resp.Content.Headers.ContentType?.CharSet;
                string finalUrl = uri.ToString();
                string fileName = WebFileName(resp, uri);
                string kind = ClassifyContent(contentType, finalUrl);
                JsonObject result = new() { [Messages.BT()] = true, [Messages.cA()] = finalUrl };
                // Set only when redirects changed the URL. Otherwise the key holds null.
                result[Messages.Tg()] = requested.ToString() != finalUrl ? requested.ToString() : null;
                result[Messages.ab()] = contentType;
                result[Messages.Bh()] = kind;
                result[Messages.Bu()] = fileName;
                if (kind == Messages.Cd() || kind == Messages.av())
                {
                    var (bytes, truncated) = await Capped(resp, MaxTextBytes);
                    string text = WebText(bytes, charset);
                    // A body with no content type that begins with '<' after leading whitespace is
                    // treated as HTML, and its kind is changed to match.
                    if (kind == Messages.Cd() || contentType.Length == 0 && text.TrimStart().StartsWith('<'))
                    {
                        result[Messages.Bh()] = Messages.Cd();
                        result[Messages.TH()] = WebTitle(text);
                        // The outline and the title are taken from the raw markup before it is
                        // replaced by its plain text.
                        result[Messages.Th()] = HtmlOutline(text, uri);
                        text = HtmlToText(text, uri);
                    }

                    result[Messages.av()] = text.Trim();
                    // Reports the size in bytes received, not the length of the decoded text.
                    result[Messages.qE()] = bytes.Length;
                    result[Messages.TI()] = truncated;
                    return result;
                }

                var length = resp.Content.Headers.ContentLength;
                // A declared Content-Length is checked first, so an oversized file is refused
                // without downloading it. For example, 400 MiB gives 400 against 300 in the
                // message. A missing length compares as false and falls through to the capped
                // read.
                if (length > MaxBinaryBytes)
                    return Err(
                        Localizer.Pick(
                            fileName + Messages.Dq() + length / (1024 * 1024) + Messages.Ti() + MaxBinaryBytes / (1024 * 1024) + Messages.hR(),
                            fileName + Messages.Dq() + length / (1024 * 1024) + Messages.TJ() + MaxBinaryBytes / (1024 * 1024) + Messages.hR()
                        )
                    );

                var (body, cut) = await Capped(resp, (int)MaxBinaryBytes);
                // A body that reaches the cap while streaming is refused rather than stored in
                // part.
                if (cut)
                {
                    return Err(
                        Localizer.Pick(
                            fileName + Messages.Tj() + MaxBinaryBytes / (1024 * 1024) + Messages.TK(),
                            fileName + Messages.Tk() + MaxBinaryBytes / (1024 * 1024) + Messages.TK()
                        )
                    );
                }

                // A body of this kind must be at least five bytes long and start with the four
                // ASCII bytes in Messages.TL(). Otherwise it is refused.
                if (kind == Messages.Cb() && (body.Length < 5 || Encoding.ASCII.GetString(body, 0, 4) != Messages.TL()))
                    return Err(
                        Localizer.Pick(
                            finalUrl + Messages.Tl(),
                            Messages.TM() + finalUrl + Messages.Tm()
                        )
                    );

                // The blob id is returned under the Messages.Cj() key. A missing media type is
                // stored as Messages.fz().
                result[Messages.Cj()] = StoreBlob(body, contentType.Length > 0 ? contentType : Messages.fz(), fileName);
                result[Messages.qE()] = body.Length;
                return result;
            }
        }
        catch (TaskCanceledException)
        {
            // Raised when the client's timeout expires. The message names the URL of the hop that
            // was current at the time.
            return Err(
                Localizer.Pick(
                    uri + Messages.TN() + TimeoutSec + Messages.Tn(),
                    uri + Messages.TO() + TimeoutSec + Messages.Tn()
                )
            );
        }
        catch (HttpRequestException e)
        {
            // This also catches the rejection thrown by the connect callback, so its reason
            // reaches the user inside e.Message.
            return Err(
                Localizer.Pick(
                    uri + Messages.MI() + e.Message + Messages.To(),
                    uri + Messages.Mj() + e.Message + Messages.TP()
                )
            );
        }
        catch (Exception e)
        {
            return Err(Localizer.Pick(Messages.Tp(), Messages.TQ()) + e.Message);
        }
    }

    // ---------------------------------------------------------------- WEBSEARCH
    private static async Task<JsonObject> Search(string query, int max)
    {
        // Queries are trimmed, and an empty query is refused. Longer ones are cut to 400
        // characters, and the row count is clamped to 1..20.
        query = query.Trim();
        if (query.Length == 0)
            return Err(Localizer.Pick(Messages.Tq(), Messages.TR()));
        if (query.Length > 400)
            query = query[..400];
        max = Math.Clamp(max, 1, 20);

        try
        {
            // The query is percent-escaped onto a fixed URL prefix. This request does not go
            // through SafeUrl, but the connect callback still checks a direct connection.
            Uri u = new(Messages.Tr() + Uri.EscapeDataString(query));
            HttpResponseMessage resp = await Http.GetAsync(u);
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                    return Err(
                        Localizer.Pick(
                            Messages.TS() + (int)resp.StatusCode + Messages.DO(),
                            Messages.Ts() + (int)resp.StatusCode + Messages.DO()
                        )
                    );
                string html = await resp.Content.ReadAsStringAsync();
                JsonArray results = [];
                // The page is split on the TT pattern, and the text before the first match is
                // skipped, so each remaining segment holds one candidate result.
                foreach (
                    string seg in Regex.Split(
                                html,
                                Messages.TT(),
                                RegexOptions.IgnoreCase
                            )
                            .Skip(1)
                )
                {
                    if (results.Count >= max)
                        break;
                    // Segments containing Messages.Tt() are skipped.
                    if (
                        seg.Contains(
                            Messages.Tt(),
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                        continue;
                    Match am = Regex.Match(
                        seg,
                        Messages.TU(),
                        RegexOptions.IgnoreCase | RegexOptions.Singleline
                    );
                    if (!am.Success)
                        continue;
                    string href = WebUtility.HtmlDecode(am.Groups[1].Value);
                    // When the href matches the Tu pattern, it is replaced by the unescaped
                    // capture. An href starting with Messages.TV() gets the Messages.Tv() prefix.
                    Match ud = Regex.Match(href, Messages.Tu());
                    if (ud.Success)
                        href = Uri.UnescapeDataString(ud.Groups[1].Value);
                    if (href.StartsWith(Messages.TV()))
                        href = Messages.Tv() + href;
                    // Links containing Messages.TW() are dropped and don't count toward max.
                    if (href.Contains(Messages.TW()))
                        continue;
                    string title = WebUtility.HtmlDecode(
                            Regex.Replace(am.Groups[2].Value, Messages.Cv(), Messages.aF())
                        )
                        .Trim();
                    Match sm = Regex.Match(
                        seg,
                        Messages.Tw(),
                        RegexOptions.IgnoreCase | RegexOptions.Singleline
                    );
                    // A missing snippet leaves the row in the results with the Messages.aF()
                    // snippet.
                    string snippet = sm.Success
                        ? WebUtility.HtmlDecode(
                            Regex.Replace(sm.Groups[1].Value, Messages.Cv(), Messages.aF())
                        ).Trim()
                        : Messages.aF();
                    results.Add(
                        new JsonObject
                        {
                            [Messages.TH()] = title,
                            [Messages.cA()] = href,
                            [Messages.TX()] = Regex.Replace(
                                snippet,
                                Messages.CM(),
                                Messages.X()
                            ),
                        }
                    );
                }

                // An empty result set is an error only when the page contains Messages.Tx().
                // Otherwise it is returned as a success with no rows.
                if (
                    results.Count == 0
                    && html.Contains(
                        Messages.Tx(),
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    return Err(Localizer.Pick(Messages.TY(), Messages.Ty()));
                return new JsonObject
                {
                    [Messages.BT()] = true,
                    [Messages.TZ()] = query,
                    [Messages.Tz()] = results,
                };
            }
        }
        catch (TaskCanceledException)
        {
            return Err(Localizer.Pick(Messages.tA(), Messages.ta()));
        }
        catch (Exception e)
        {
            return Err(Localizer.Pick(Messages.tB(), Messages.tb()) + e.Message);
        }
    }

    /// <summary>
    /// Data and Type are what the GET route serves. Name holds the file name that Fetch reports.
    /// </summary>
    private sealed record BlobEntry(byte[] Data, string Type, string Name);
}
