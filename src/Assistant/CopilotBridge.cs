/*
 * Runs a chosen external coding CLI as a child process for each panel request, turns its output
 * into a uniform reply object, and hosts a JSON-RPC tool endpoint that the same CLIs call back
 * into. A request arrives at the command route, goes through RunClaude, RunCodex or RunCopilot,
 * which all share RunCli for process handling and ParseCliResponse for reply shaping. Tool calls
 * arriving at the endpoint are forwarded to the open page through SessionHub and parked in
 * _pendingCalls until HandleHubMessage delivers the page's answer. The tool manifest that
 * tools/list serves also comes from the page through HandleHubMessage. _running links a session id
 * to its live child so the stop route can kill it and RunCli can tell a stop from a timeout.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using App;
using Buffers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Res = abt.ResourceStrings;

namespace Assistant;

/// <summary>
/// The in-app AI panel: drives the user's own coding CLI (Claude, Codex or Copilot)
/// and serves the scene tools to it, relaying each tool call to the open page.
/// </summary>
sealed class CopilotBridge
{
    readonly SessionHub _hub;
    readonly ToolHost _toolHost;
    /// <summary>
    /// Session id to the child process currently running for it; RunCli adds and removes entries,
    /// and the stop route removes one to signal an abort.
    /// </summary>
    readonly ConcurrentDictionary<string, Process> _running = new();
    readonly ConcurrentDictionary<string, string> _codexThreads = new(); // panel session -> codex thread id.
    /// <summary>
    /// Relayed tool calls awaiting the page's result, keyed by the generated call id; HandleRpc
    /// adds and removes entries, HandleHubMessage completes them.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode>> _pendingCalls = new();
    /// <summary>
    /// Matched against the reply text in RunCopilot to decide whether the one-time follow-up prompt
    /// is sent.
    /// </summary>
    static readonly Regex CopilotRefusal = new(Res.bw(), RegexOptions.IgnoreCase);
    /// <summary>
    /// Media types accepted for image attachments in ReadAttachments; only a lower-cased media
    /// string can match, since ReadAttachments lowers it first.
    /// </summary>
    static readonly HashSet<string> ImageTypes = [Res.Bo(), Res.bX(), Res.BP(), Res.Bp()];
    const string CopilotPreamble = "Du bist das Planungsmodell des KI-Assistenten von UR.Works. "
        + "Die Zelle aenderst du NICHT mit eigenen Werkzeugen, sondern AUSSCHLIESSLICH, indem du die UR.Works-Werkzeuge "
        + "aus der Werkzeugliste unten in \"calls\" deiner JSON-Antwort eintraegst - UR.Works fuehrt sie aus und schickt "
        + "dir die Ergebnisse. Damit kannst du alles in der Zelle anlegen, aendern, messen und pruefen. "
        + "Gesperrt sind nur Shell-Befehle, Dateizugriffe und die eingebauten Copilot-Werkzeuge. "
        + "Antworte direkt mit dem geforderten JSON.\n\n";
    const string CopilotNudge = "Doch: Die UR.Works-Werkzeuge aus der Werkzeugliste in der ersten Nachricht stehen dir zur Verfuegung - du "
        + "rufst sie auf, indem du sie in \"calls\" deiner JSON-Antwort eintraegst (z. B. {\"fn\":\"add_shape\",\"args\":{...}}); "
        + "UR.Works fuehrt sie aus. Erledige jetzt die Anfrage des Anwenders damit. Antworte nur mit dem JSON-Objekt.";

    // The tool manifest reported by the page, replaced whenever the page sends a new one.
    JsonArray _tools = [];
    // Set when a codex resume fails with a lost thread; follow-up messages are then refused.
    volatile bool _codexResumeBroken;
    /// <summary>
    /// Upper bound on the full codex prompt length in chars (1,048,576), prefix included; longer
    /// prompts are refused before any process starts.
    /// </summary>
    const int CodexMaxChars = 1048576;
    // Status for the panel, cached for 30 seconds.
    JsonObject _status;
    DateTime _statusAt;
    /// <summary>
    /// Working directory for every CLI child and parent of the attachment folder; the constructor
    /// creates it so RunCli can start children there.
    /// </summary>
    readonly string _workDir = Path.Combine(Program.DataDir, Res.t());
    /// <summary>
    /// Serializes log appends from concurrent requests and tool calls onto the one shared log file.
    /// </summary>
    static readonly object _logLock = new();

    public CopilotBridge(SessionHub hub)
    {
        _hub = hub;
        // ToolHost receives a callback that drops the status cache, so its changes show up on the
        // next status request instead of after 30 seconds.
        _toolHost = new ToolHost(() => _status = null);
        // The hub has a single handler slot, so this bridge becomes the only receiver of AI
        // messages from the page.
        _hub.OnAiMessage = HandleHubMessage;
        Directory.CreateDirectory(_workDir);
    }

    public void MapRoutes(WebApplication app)
    {
        // Current AI state for the panel; "fresh" drops the status cache.
        app.MapGet(Res.U(), async ([FromQuery(Name = "fresh")] string? fresh) =>
        {
            // Clearing the field makes LoadStatus skip the cache and start the three version
            // checks again.
            if (fresh == Res.By())
                _status = null;
            var s = await LoadStatus();
            return Results.Text(s.ToJsonString(), Res.bZ());
        });

        _toolHost.MapRoutes(app);

        // The AI command: message + session + CLI choice.
        app.MapPost(Res.u(), async ([ParameterMarker] HttpContext ctx) =>
        {
            var req = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            var cli = ((string)req?[Res.aJ()] ?? Res.z()).ToLowerInvariant();
            // A missing or unparsable session id gets a fresh Guid, so such a request never
            // resumes an earlier session even when "first" is false.
            var sid = Guid.TryParse((string)req?[Res.SP()], out var g) ? g.ToString(Res.Sp()) : Guid.NewGuid().ToString(Res.Sp());
            // Absent "first" counts as a new session.
            var first = ((bool?)req?[Res.SQ()]) ?? true;
            var body = (string)req?[Res.Sq()] ?? Res.aF();
            var atts = ReadAttachments(req?[Res.SR()] as JsonArray);

            // Unlicensed requests are answered with a failure object shaped like Failure's plus an
            // extra field, and no CLI is started.
            if (LicenseManager.Current?.IsFeatureAllowed(Res.t()) != true)
            {
                var denied = new JsonObject
                {
                    [Res.BT()] = false, [Res.FF()] = Res.t(), [Res.aw()] = Localizer.Pick(Res.Sr(), Res.SS()), [Res.BD()] = new JsonArray()
                };
                return Results.Text(denied.ToJsonString(), Res.bZ());
            }

            // a.Data.Length * 3 / 4096 approximates the decoded size in KiB from the base64
            // length: 4096 chars give 3 * 4096 / 4096 = 3.
            WriteLog(Res.Ss() + cli + Res.ST() + sid + Res.St() + first + Res.SU() + body.Length
                + (atts.Count > 0 ? Res.Su() + string.Join(Res.NO(), atts.Select(a => a.Kind + Res.JB() + (a.Data.Length * 3 / 4096) + Res.Sv())) : Res.aF()));

            JsonObject reply;
            // Any CLI name other than the two matched here, including the default, runs RunClaude.
            // Each runner goes through Task.Run because RunCli blocks on WaitForExit for up to
            // five minutes.
            if (cli == Res.ar())
            {
                reply = await Task.Run(() => RunCodex(sid, first, body, atts));
            }
            else if (cli == Res.BF())
            {
                reply = await Task.Run(() => RunCopilot(sid, first, body, atts));
            }
            else
            {
                reply = await Task.Run(() => RunClaude(sid, first, body, atts));
            }

            WriteLog(Res.SV() + Truncate(reply.ToJsonString(), 600));
            return Results.Text(reply.ToJsonString(), Res.bZ());
        });

        // The panel aborts an in-flight CLI child of one session with this one.
        app.MapPost(Res.V(), async ([ParameterMarker] HttpContext ctx) =>
        {
            var sid = (string)(await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject)?[Res.SP()];
            // Removing the entry before the kill is what lets RunCli report code -2; an unknown or
            // already finished session just gets 200.
            if (sid != null && _running.TryRemove(sid, out var process))
            {
                KillTree(process);
            }

            return Results.Ok();
        });

        // The tool endpoint the CLIs talk to.
        app.MapPost(Res.v(), HandleMcpRequest);
        // Only POST carries JSON-RPC on the tool endpoint; GET is refused with 405 and DELETE is
        // accepted without doing anything.
        app.MapGet(Res.v(), () => Results.StatusCode(405));
        app.MapDelete(Res.v(), () => Results.Ok());
    }

    /// <summary>
    /// Returns the cached status while it is younger than 30 seconds, otherwise runs the three
    /// version checks in parallel and builds a new object with the versions, the tool count, the
    /// endpoint path and the access token.
    /// </summary>
    async Task<JsonObject> LoadStatus()
    {
        // Cached for 30 s, because each refresh starts all three CLIs. Read once, as another
        // request may clear the cache meanwhile.
        var cached = _status;
        if (cached != null && DateTime.Now - _statusAt < TimeSpan.FromSeconds(30))
        {
            return cached;
        }

        // Each check may take up to its 15 s timeout, so running them together keeps a refresh
        // near the slowest one rather than the sum.
        var claude = Task.Run(() => GetCliVersion(Res.z()));
        var codex = Task.Run(() => GetCliVersion(Res.ar()));
        var copilot = Task.Run(() => GetCliVersion(Res.BF()));
        await Task.WhenAll(claude, codex, copilot);

        var status = new JsonObject { [Res.z()] = claude.Result, [Res.ar()] = codex.Result };
        // The copilot entry keeps only the extracted version plus a suffix, and is null when no
        // version can be found.
        var copilotVersion = ToolHost.ExtractVersion(copilot.Result);
        status[Res.BF()] = copilotVersion != null ? copilotVersion + Res.sM() : null;
        status[Res.bT()] = _tools.Count;
        status[Res.sm()] = Res.v();
        _status = status;
        status[Res.sN()] = AccessGuard.McpToken;
        _statusAt = DateTime.Now;
        return status;
    }

    #region External coding CLI
    /// <summary>
    /// Returns the first line of the trimmed output, or null on a nonzero exit, a timeout (code -1)
    /// or blank output. No session id is passed, so this run is never in _running and cannot be
    /// stopped from the panel.
    /// </summary>
    string GetCliVersion(string tool)
    {
        var answer = RunCli(tool, Res.W(), null, 15000, out _, out var exitCode, null);
        return exitCode == 0 && !string.IsNullOrWhiteSpace(answer)
            ? answer.Trim().Split('\n')[0].Trim()
            : null;
    }

    /// <summary>
    /// Starts a new session or resumes one by id depending on "first". With attachments the prompt
    /// is sent on stdin as one JSON stream message with the images inside, otherwise as plain text.
    /// </summary>
    JsonObject RunClaude(string sid, bool first, string body, List<AttachmentItem> atts)
    {
        var session = first ? Res.x() + sid + Res.X() : Res.w() + sid + Res.X();
        string arguments;
        string input;
        if (atts.Count > 0)
        {
            arguments = session + Res.Y();
            input = BuildStreamInput(Res.y() + body, atts);
        }
        else
        {
            arguments = session + Res.Z();
            input = body;
        }

        var raw = RunCli(Res.z(), arguments, input, 300000, out var stderr, out var exitCode, sid);
        // -2 comes only from RunCli when the stop route removed this session's entry.
        if (exitCode == -2)
        {
            return Failure(Localizer.Pick(Res.aA(), Res.aa()));
        }

        // A nonzero exit with some stdout is still parsed, since the output may hold a usable
        // answer.
        if (exitCode != 0 && string.IsNullOrWhiteSpace(raw))
        {
            return Failure(DescribeFailure(Res.aB(), stderr, exitCode));
        }

        var answer = raw;
        JsonObject usage = null;
        try
        {
            // Only the last JSON-looking line is inspected; if it is not a result object or fails
            // to parse, the whole raw output becomes the answer.
            if (JsonNode.Parse(LastJsonLine(raw)) is JsonObject o && (string)o[Res.ab()] == Res.aC())
            {
                // A result flagged as an error becomes a failure carrying up to 400 chars of its
                // text, or a localized fallback when both text fields are missing.
                if (((bool?)o[Res.ac()]).GetValueOrDefault())
                {
                    return Failure(Res.aD() + Truncate((string)o[Res.aC()] ?? (string)o[Res.ad()] ?? Localizer.Pick(Res.aE(), Res.ae()), 400));
                }

                answer = (string)o[Res.aC()] ?? Res.aF();
                // Missing token counts or cost become 0 instead of null, so the panel always
                // receives all three numbers.
                usage = new JsonObject
                {
                    [Res.af()] = ((int?)o[Res.aG()]?[Res.ag()]).GetValueOrDefault(),
                    [Res.aH()] = ((int?)o[Res.aG()]?[Res.ah()]).GetValueOrDefault(),
                    [Res.aI()] = ((double?)o[Res.ai()]).GetValueOrDefault()
                };
            }
        }
        catch
        {
        }

        var reply = ParseCliResponse(answer);
        reply[Res.aJ()] = Res.z();
        if (usage != null)
        {
            reply[Res.aG()] = usage;
        }

        return reply;
    }

    /// <summary>
    /// Refuses over-long prompts, writes image attachments to files, starts a new thread or resumes
    /// the one recorded for this session, then reads the JSON event lines to collect the thread id,
    /// the last agent message and any error.
    /// </summary>
    JsonObject RunCodex(string sid, bool first, string body, List<AttachmentItem> atts)
    {
        var prompt = Res.aj() + body;
        if (prompt.Length > CodexMaxChars)
        {
            var de = Res.aK() + prompt.Length.ToString(Res.ak()) + Res.aL() + CodexMaxChars.ToString(Res.ak()) + Res.al();
            var en = Res.aM() + prompt.Length.ToString(Res.ak()) + Res.am() + CodexMaxChars.ToString(Res.ak()) + Res.aN();
            return Failure(Localizer.Pick(de, en));
        }

        _codexThreads.TryGetValue(sid, out var thread);
        // Once a lost-thread resume has been seen, every non-first message is refused, whatever
        // its session, until the process restarts.
        if (!first && _codexResumeBroken)
        {
            return Failure(Res.an() + Localizer.Pick(Res.aO(), Res.ao()));
        }

        var files = SaveAttachments(sid, atts);
        var fileArgs = string.Concat(files.Select(f => Res.SW() + Quote(f) + Res.X()));
        // A new thread is started in the work dir when this is the first message or no thread id
        // was recorded for the session, even on a follow-up.
        var arguments = first || string.IsNullOrEmpty(thread)
            ? Res.aq() + fileArgs + Res.aR() + Quote(_workDir) + Res.aQ()
            : Res.aP() + fileArgs + Res.ap() + Quote(thread) + Res.aQ();

        string raw;
        string stderr;
        int exitCode;
        // The finally deletes the saved attachment files even when RunCli throws.
        try
        {
            raw = RunCli(Res.ar(), arguments, prompt, 300000, out stderr, out exitCode, sid);
        }
        finally
        {
            foreach (var f in files)
            {
                try
                {
                    File.Delete(f);
                }
                catch
                {
                }
            }
        }

        if (exitCode == -2)
        {
            return Failure(Localizer.Pick(Res.aA(), Res.aa()));
        }

        string answer = null;
        string error = null;
        // Lines not starting with '{' are skipped and unparsable lines are ignored, so mixed log
        // output around the events does no harm.
        foreach (var line in (raw ?? Res.aF()).Replace(Res.aS(), Res.aF()).Split('\n'))
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith('{'))
            {
                continue;
            }

            try
            {
                if (JsonNode.Parse(trimmed) is not JsonObject ev)
                {
                    continue;
                }

                var type = (string)ev[Res.ab()];
                // The thread id is stored only when it matches the expected pattern, so a
                // malformed id is never passed back on resume.
                if (type == Res.@as())
                {
                    var threadId = (string)ev[Res.aT()];
                    if (threadId != null && Regex.IsMatch(threadId, Res.at()))
                    {
                        _codexThreads[sid] = threadId;
                        continue;
                    }
                }

                // Only agent-message items count as the answer; a later one replaces an earlier
                // one, so the last message wins.
                if (type == Res.aU() && (string)ev[Res.au()]?[Res.ab()] == Res.aV())
                {
                    answer = (string)ev[Res.au()]?[Res.av()];
                    continue;
                }

                // Both error event types are read, with the text taken either directly or from a
                // nested error object.
                if (type == Res.aW() || type == Res.aw())
                {
                    error = (string)ev[Res.aX()] ?? (string)ev[Res.aw()]?[Res.aX()];
                }
            }
            catch
            {
            }
        }

        // A failed resume is recognized from the error, stderr and stdout together; the flag is
        // set and the thread id, CLI version and an environment value are logged.
        if (answer == null && !first && !string.IsNullOrEmpty(thread) &&
            Regex.IsMatch(error + Res.X() + stderr + Res.X() + raw, Res.ax(), RegexOptions.IgnoreCase))
        {
            _codexResumeBroken = true;
            WriteLog(Res.aY() + thread + Res.ay() + (GetCliVersion(Res.ar()) ?? Res.aZ()) + Res.az()
                + (Environment.GetEnvironmentVariable(Res.BA()) ?? Res.Ba()) + Res.BB());
        }

        if (answer == null)
        {
            return Failure(error != null ? Res.BC() + error : DescribeFailure(Res.Bb(), stderr, exitCode));
        }

        var reply = ParseCliResponse(answer);
        reply[Res.aJ()] = Res.ar();
        return reply;
    }

    /// <summary>
    /// Sends the prompt with saved image and PDF files, deletes the files, and if the reply refuses
    /// without any call or the field checked below, asks once more in the same session.
    /// </summary>
    JsonObject RunCopilot(string sid, bool first, string body, List<AttachmentItem> atts)
    {
        var prompt = Res.Bc() + body;
        var files = SaveAttachments(sid, atts, true);
        var reply = AskCopilot(sid, first, prompt, files, out var failure);
        // Files are deleted before the failure check, so they go on success and failure alike; an
        // exception from AskCopilot would skip this loop.
        foreach (var f in files)
        {
            try
            {
                File.Delete(f);
            }
            catch
            {
            }
        }

        if (failure != null)
        {
            return failure;
        }

        // A refusal without any tool call gets one nudge in the same session.
        if (reply[Res.BD()] is JsonArray calls && calls.Count == 0 && reply[Res.Bd()] == null &&
            CopilotRefusal.IsMatch((string)reply[Res.aX()] ?? Res.aF()))
        {
            WriteLog(Res.BE());
            // The retry passes first = false so it resumes the same session, and sends no files. A
            // failed retry keeps the original reply.
            var retry = AskCopilot(sid, false, Res.Be(), new List<string>(), out var retryFailure);
            if (retryFailure == null)
            {
                reply = retry;
            }
        }

        reply[Res.aJ()] = Res.BF();
        return reply;
    }

    /// <summary>
    /// Returns the parsed reply, or null with failure set when the run was stopped, exited nonzero,
    /// printed nothing, or its output starts with the marker checked here.
    /// </summary>
    JsonObject AskCopilot(string sid, bool first, string prompt, List<string> files, out JsonObject failure)
    {
        failure = null;
        var arguments = string.Concat(first ? Res.x() : Res.w(), sid, Res.Bf(), string.Concat(files.Select(f => Res.Sw() + Quote(f))));
        var raw = RunCli(Res.BF(), arguments, prompt, 300000, out var stderr, out var exitCode, sid);
        if (exitCode == -2)
        {
            failure = Failure(Localizer.Pick(Res.aA(), Res.aa()));
            return null;
        }

        var answer = (raw ?? Res.aF()).Trim();
        if (exitCode != 0 || answer.Length == 0 || answer.StartsWith(Res.BG()))
        {
            // stderr and stdout are joined so that the classification in DescribeFailure also sees
            // messages printed to stdout.
            failure = Failure(DescribeFailure(Res.Bg(), (stderr + Res.BH() + raw).Trim(), exitCode));
            return null;
        }

        return ParseCliResponse(answer);
    }

    /// <summary>
    /// Keeps at most 40 attachments; empty data, unknown kinds, a media type not allowed for the
    /// kind, and data failing the pattern check are dropped silently. A null array yields an empty
    /// list.
    /// </summary>
    static List<AttachmentItem> ReadAttachments(JsonArray arr)
    {
        var accepted = new List<AttachmentItem>();
        foreach (var a in arr ?? [])
        {
            var kind = (string)a?[Res.Bh()];
            var media = ((string)a?[Res.BI()] ?? Res.aF()).ToLowerInvariant();
            var data = (string)a?[Res.Bi()] ?? Res.aF();
            if (data.Length == 0 || accepted.Count >= 40)
            {
                continue;
            }

            // One kind must carry a media type from ImageTypes; the only other accepted kind must
            // carry exactly the single media type compared here.
            if ((kind == Res.BJ() ? ImageTypes.Contains(media) : kind == Res.Bj() && media == Res.BK()) &&
                Regex.IsMatch(data, Res.Bk()))
            {
                accepted.Add(new AttachmentItem(kind, media, data));
            }
        }

        return accepted;
    }

    /// <summary>
    /// Builds one JSON line for stdin: a text block followed by one block per attachment whose
    /// source holds the media type and base64 data.
    /// </summary>
    static string BuildStreamInput(string text, List<AttachmentItem> atts)
    {
        var content = new JsonArray(new JsonObject { [Res.ab()] = Res.av(), [Res.av()] = text });
        foreach (var a in atts)
        {
            content.Add(new JsonObject
            {
                [Res.ab()] = a.Kind,
                [Res.BL()] = new JsonObject { [Res.ab()] = Res.Bl(), [Res.BM()] = a.Media, [Res.Bi()] = a.Data }
            });
        }

        return new JsonObject
        {
            [Res.ab()] = Res.Bm(),
            [Res.aX()] = new JsonObject { [Res.BN()] = Res.Bm(), [Res.Bn()] = content }
        }.ToJsonString() + Res.BH();
    }

    List<string> SaveAttachments(string sid, List<AttachmentItem> atts)
    {
        return SaveAttachments(sid, atts, false);
    }

    /// <summary>
    /// Writes each selected attachment as a file named from the session id and a running number
    /// starting at 1, so the second file of session s ends up as s + separator + "2" + extension.
    /// </summary>
    List<string> SaveAttachments(string sid, List<AttachmentItem> atts, bool includePdf)
    {
        var files = new List<string>();
        var dir = Path.Combine(_workDir, Res.BO());
        var n = 0;
        // The folder is created inside the loop, so nothing is created when no attachment
        // qualifies. PDFs are written only when includePdf is true.
        foreach (var item in atts.Where(a => a.Kind == Res.BJ() || includePdf && a.Media == Res.BK()))
        {
            Directory.CreateDirectory(dir);
            var media = item.Media;
            // A media type without its own branch falls back to the last extension.
            var ext = media == Res.Bo() ? Res.BQ()
                : media == Res.BP() ? Res.Bq()
                : media == Res.Bp() ? Res.BR()
                : media == Res.BK() ? Res.Br()
                : Res.BS();
            n++;
            var path = Path.Combine(dir, sid + Res.Ba() + n + ext);
            File.WriteAllBytes(path, Convert.FromBase64String(item.Data));
            files.Add(path);
        }

        return files;
    }

    /// <summary>
    /// Scans lines from the end and returns the first one that starts with '{' and contains the
    /// marker; if none does, falls back to LastBraceLine.
    /// </summary>
    static string LastJsonLine(string raw)
    {
        foreach (var line in Enumerable.Reverse(raw.Replace(Res.aS(), Res.aF()).Split('\n')))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('{') && trimmed.Contains(Res.Bs()))
            {
                return trimmed;
            }
        }

        return LastBraceLine(raw);
    }

    /// <summary>
    /// Turns CLI output into the reply object: text, two optional fields and a normalized calls
    /// array. Output without a JSON object, or JSON that is not an object, becomes a successful
    /// plain-text reply with no calls.
    /// </summary>
    internal static JsonObject ParseCliResponse(string raw)
    {
        var json = ExtractJson(raw);
        if (json == null)
        {
            return new JsonObject
            {
                [Res.BT()] = true, [Res.aX()] = raw?.Trim() ?? Res.aF(), [Res.BD()] = new JsonArray()
            };
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj)
            {
                throw new FormatException();
            }

            var calls = new JsonArray();
            // Each call takes its name from the first of three keys that is present and its
            // arguments from either of two keys, defaulting to an empty object; calls without a
            // name are dropped.
            foreach (var c in obj[Res.BD()]?.AsArray() ?? [])
            {
                var fn = (string)c?[Res.Bt()] ?? (string)c?[Res.BU()] ?? (string)c?[Res.Bu()];
                if (string.IsNullOrEmpty(fn))
                {
                    continue;
                }

                calls.Add(new JsonObject
                {
                    [Res.Bt()] = fn, [Res.BV()] = (c[Res.BV()] ?? c[Res.Bv()] ?? new JsonObject()).DeepClone()
                });
            }

            return new JsonObject
            {
                [Res.BT()] = true,
                [Res.aX()] = (string)obj[Res.aX()] ?? Res.aF(),
                [Res.Bd()] = (string)obj[Res.Bd()],
                [Res.BW()] = obj[Res.BW()]?.DeepClone(),
                [Res.BD()] = calls
            };
        }
        catch
        {
            return new JsonObject
            {
                [Res.BT()] = true, [Res.aX()] = raw.Trim(), [Res.BD()] = new JsonArray()
            };
        }
    }

    /// <summary>
    /// Returns the first group of the pattern match when it matches; otherwise the balanced object
    /// starting at the first '{', or null when there is none or it never closes.
    /// </summary>
    static string ExtractJson(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        var m = Regex.Match(raw, Res.Bw());
        if (m.Success)
        {
            return m.Groups[1].Value;
        }

        var start = raw.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        // Braces inside strings are ignored, with backslash escapes honored. Example: for x
        // {"a":"}"} y the '}' inside "}" is skipped, depth reaches 0 at the closing brace, and
        // {"a":"}"} is returned.
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = start; i < raw.Length; i++)
        {
            var ch = raw[i];
            if (inString)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (ch == '\\')
                {
                    escaped = true;
                }
                else if (ch == '"')
                {
                    inString = false;
                }
            }
            else if (ch == '"')
            {
                inString = true;
            }
            else if (ch == '{')
            {
                depth++;
            }
            else if (ch == '}')
            {
                if (--depth == 0)
                {
                    return raw.Substring(start, i - start + 1);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the last trimmed line starting with '{', or the whole trimmed output when no line
    /// does.
    /// </summary>
    static string LastBraceLine(string raw)
    {
        var lines = raw.Replace(Res.aS(), Res.aF()).Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith('{'))
            .ToList();
        return lines.Count > 0 ? lines[lines.Count - 1] : raw.Trim();
    }

    /// <summary>
    /// Runs one CLI in the private work dir and returns its stdout. A run of a session that
    /// is stopped from the panel ends with code -2, a timeout with code -1.
    /// </summary>
    string RunCli(string tool, string arguments, string input, int timeoutMs, out string err, out int code, string sid)
    {
        err = Res.aF();
        code = -1;
        // stdin is redirected only when there is input, so version checks inherit no pipe. Both
        // encodings are UTF-8 without a BOM.
        var info = new ProcessStartInfo
        {
            FileName = Res.BX(),
            Arguments = Res.Bx() + tool + Res.X() + arguments,
            WorkingDirectory = _workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = input != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false)
        };
        info.Environment[Res.BY()] = Res.By();
        info.Environment[Res.BZ()] = ToolHost.BuildSearchPath();

        // stdout and stderr are read asynchronously into buffers, each locked because the events
        // fire on other threads, so a chatty stderr cannot fill its pipe and block the child.
        using var process = new Process { StartInfo = info };
        var outBuf = new StringBuilder();
        var errBuf = new StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (outBuf)
                {
                    outBuf.AppendLine(e.Data);
                }
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
            {
                lock (errBuf)
                {
                    errBuf.AppendLine(e.Data);
                }
            }
        };

        bool aborted;
        try
        {
            process.Start();
        }
        catch (Exception e)
        {
            // A start failure returns empty output with code -1 and the exception message as
            // stderr, and nothing is registered in _running.
            err = e.Message;
            return Res.aF();
        }

        // Registered before waiting so the stop route can find the process; a newer run under the
        // same id overwrites the entry.
        if (sid != null)
        {
            _running[sid] = process;
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (input != null)
        {
            try
            {
                // Written as BOM-less UTF-8 bytes on the raw stream, then stdin is closed so the
                // CLI sees end of input.
                var bytes = new UTF8Encoding(false).GetBytes(input);
                process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                process.StandardInput.BaseStream.Flush();
                process.StandardInput.Close();
            }
            catch
            {
                // The CLI may have exited before reading stdin.
            }
        }

        var done = process.WaitForExit(timeoutMs);
        aborted = sid != null && !_running.ContainsKey(sid); // the stop endpoint removed the entry
        if (sid != null)
        {
            // Only this run's own entry: a newer run under the same session id keeps its own.
            _running.TryRemove(new KeyValuePair<string, Process>(sid, process));
        }

        // On timeout or stop the process tree is killed and whatever output was gathered so far is
        // returned with code -1 or -2.
        if (!done | aborted)
        {
            KillTree(process);
            code = aborted ? -2 : -1;
            err = aborted
                ? Localizer.Pick(Res.aA(), Res.aa())
                : Localizer.Pick(Res.Bz() + timeoutMs / 1000 + Res.bA(), Res.ba() + timeoutMs / 1000 + Res.bA());
            return outBuf.ToString();
        }

        process.WaitForExit(); // flush async output.

        code = process.ExitCode;
        err = errBuf.ToString();
        return outBuf.ToString();
    }

    /// <summary>
    /// Starts a separate command with the process id to end the whole tree and waits up to 3 s for
    /// it; every error is ignored.
    /// </summary>
    static void KillTree(Process p)
    {
        try
        {
            using var kill = Process.Start(new ProcessStartInfo(Res.bB(), Res.bb() + p.Id + Res.bC())
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            kill?.WaitForExit(3000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks a localized message from stderr substrings in a fixed order: the first three markers,
    /// then a second set named with the CLI derived from the label prefix, then a check applied
    /// only to one label, then a fourth, else the exit code with up to 400 chars.
    /// </summary>
    static string DescribeFailure(string label, string stderr, int code)
    {
        var text = (stderr ?? Res.aF()).Trim();
        if (text.Contains(Res.bc()) || text.Contains(Res.bD()) || text.Contains(Res.bd()))
        {
            return Localizer.Pick(label + Res.bE(), label + Res.be());
        }

        var lower = text.ToLowerInvariant();
        var cli = label.StartsWith(Res.bF()) ? Res.z() : label.StartsWith(Res.bf()) ? Res.bg() : Res.bG();
        if (lower.Contains(Res.bH()) || lower.Contains(Res.bh()) || lower.Contains(Res.bI()))
        {
            return Localizer.Pick(label + Res.bi() + cli + Res.bJ(), label + Res.bj() + cli + Res.bK());
        }

        if (label.StartsWith(Res.bf()) && (lower.Contains(Res.bk()) || lower.Contains(Res.bL()) || lower.Contains(Res.bl())))
        {
            return Localizer.Pick(label + Res.bM() + Truncate(text, 300), label + Res.bm() + Truncate(text, 300));
        }

        if (lower.Contains(Res.bN()))
        {
            return Localizer.Pick(label + Res.bn() + Truncate(text, 300), label + Res.bO() + Truncate(text, 300));
        }

        return Localizer.Pick(label + Res.bo() + code + Res.bP() + Truncate(text, 400),
            label + Res.bp() + code + Res.bP() + Truncate(text, 400));
    }

    /// <summary>
    /// Failure shape shared by every error path: ok false, the message, and an empty calls array so
    /// the panel can read calls without a null check.
    /// </summary>
    static JsonObject Failure(string message)
    {
        return new JsonObject { [Res.BT()] = false, [Res.aw()] = message, [Res.BD()] = new JsonArray() };
    }

    /// <summary>
    /// Every occurrence of the delimiter inside the value is removed first, so the value cannot end
    /// the argument early.
    /// </summary>
    static string Quote(string v)
    {
        return Res.bQ() + v.Replace(Res.bQ(), Res.aF()) + Res.bQ();
    }

    /// <summary>
    /// null becomes an empty string; longer text is cut to max chars and a suffix is added.
    /// </summary>
    static string Truncate(string v, int max)
    {
        if (v == null)
        {
            return Res.aF();
        }

        return v.Length > max ? v.Substring(0, max) + Res.bq() : v;
    }

    /// <summary>
    /// Prefixes each entry with a timestamp and replaces two separator strings before appending;
    /// failures are swallowed so logging never breaks a request.
    /// </summary>
    static void WriteLog(string line)
    {
        try
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(Program.DataDir, Res.bR()),
                    DateTime.Now.ToString(Res.br()) + line.Replace(Res.aS(), Res.X()).Replace(Res.BH(), Res.X()) + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
    #endregion

    // Messages from the page: a new tool manifest or the result of a relayed tool call.
    void HandleHubMessage(JsonObject message)
    {
        // A manifest message replaces the tool list; a result message completes the pending call
        // with its id. Other types are ignored.
        var type = (string)message[Res.bS()];
        if (type == Res.bs() && message[Res.bT()] is JsonArray tools)
        {
            // A deep copy makes the stored manifest independent of the message object.
            _tools = (JsonArray)tools.DeepClone();
            return;
        }

        if (type == Res.bt())
        {
            var id = (string)message[Res.bU()];
            // An id no longer in the dictionary belongs to a call that timed out, so its late
            // result is dropped.
            if (id != null && _pendingCalls.TryRemove(id, out var pending))
            {
                pending.TrySetResult(message[Res.aC()]?.DeepClone());
            }
        }
    }

    /// <summary>
    /// Reads one JSON-RPC request or a batch; unreadable JSON or any other root gets 400.
    /// </summary>
    async Task HandleMcpRequest([ParameterMarker] HttpContext ctx)
    {
        JsonNode payload;
        try
        {
            payload = await JsonNode.ParseAsync(ctx.Request.Body);
        }
        catch
        {
            ctx.Response.StatusCode = 400;
            return;
        }

        switch (payload)
        {
            case JsonArray batch:
            {
                var replies = new JsonArray();
                foreach (var node in batch)
                {
                    if (node is JsonObject call && await HandleRpc(call) is { } reply)
                    {
                        replies.Add(reply);
                    }
                }

                // If every entry in the batch was a notification, nothing is written and the
                // response is 202 with no body.
                await WriteResponse(ctx, replies.Count > 0 ? replies : null);
                break;
            }
            case JsonObject single:
                await WriteResponse(ctx, await HandleRpc(single));
                break;
            default:
                ctx.Response.StatusCode = 400;
                break;
        }
    }

    static async Task WriteResponse(HttpContext ctx, JsonNode response)
    {
        if (response == null)
        {
            // 202 without a body is how notifications are acknowledged.
            ctx.Response.StatusCode = 202;
            return;
        }

        ctx.Response.ContentType = Res.bZ();
        ctx.Response.Headers[Res.SX()] = Res.Sx();
        await ctx.Response.WriteAsync(response.ToJsonString());
    }

    /// <summary>
    /// Answers one JSON-RPC request of the tool endpoint. Tool calls are relayed to the
    /// page over the hub and answered once the page reports the result (60 s at most).
    /// Notifications (no id) get no answer.
    /// </summary>
    async Task<JsonObject> HandleRpc(JsonObject request)
    {
        // JSON-RPC notifications carry no id and get no answer, so they return null before the
        // method is checked.
        var id = request[Res.Fe()]?.DeepClone();
        var method = (string)request[Res.SY()];
        if (id == null)
        {
            return null;
        }

        JsonNode result;
        // The first branch answers the handshake, reusing the client's value from params under the
        // same key or a default, and reports the server name and Program.Version.
        if (method == Res.Sy())
        {
            result = new JsonObject
            {
                [Res.sa()] = (string)request[Res.Dc()]?[Res.sa()] ?? Res.sB(),
                [Res.sb()] = new JsonObject { [Res.bT()] = new JsonObject { [Res.sC()] = false } },
                [Res.sc()] = new JsonObject { [Res.Bu()] = Res.Sx(), [Res.eO()] = Program.Version },
                [Res.sD()] = Res.sd()
            };
        }
        else if (method == Res.SZ())
        {
            result = new JsonObject();
        }
        else if (method == Res.Sz())
        {
            var list = new JsonArray();
            foreach (var tool in _tools)
            {
                var entry = new JsonObject
                {
                    [Res.Bu()] = (string)tool?[Res.Bu()], [Res.sE()] = (string)tool?[Res.sE()]
                };
                // A tool without a schema gets an object schema with only its type set, so every
                // listed entry has one.
                var schema = tool?[Res.se()]?.DeepClone();
                if (schema == null)
                {
                    schema = new JsonObject();
                    schema[Res.ab()] = Res.cy();
                }

                entry[Res.se()] = schema;
                list.Add(entry);
            }

            result = new JsonObject { [Res.bT()] = list };
        }
        else if (method == Res.sA())
        {
            var name = (string)request[Res.Dc()]?[Res.Bu()];
            var args = request[Res.Dc()]?[Res.Bv()]?.DeepClone() ?? new JsonObject();
            // The tool call returns an error result instead of relaying when unlicensed or when no
            // page is connected to the hub.
            if (LicenseManager.Current?.IsFeatureAllowed(Res.t()) != true)
            {
                result = ToolText(Localizer.Pick(Res.sF(), Res.sf()), true);
            }
            else if (_hub.ClientCount == 0)
            {
                result = ToolText(Localizer.Pick(Res.sG(), Res.sg()), true);
            }
            else
            {
                var callId = Res.sH() + Guid.NewGuid().ToString(Res.Ci());
                // RunContinuationsAsynchronously keeps the waiting code below from running inline
                // on the hub thread that calls TrySetResult.
                var pending = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendingCalls[callId] = pending;
                // Broadcast goes to every connected page; the first result reported for the id
                // wins, as HandleHubMessage removes the entry.
                _hub.Broadcast(new JsonObject
                {
                    [Res.bS()] = Res.sh(), [Res.bU()] = callId, [Res.Bt()] = name, [Res.BV()] = args
                });
                var winner = await Task.WhenAny(pending.Task, Task.Delay(60000));
                // Removed in both cases, so a timed-out call leaves nothing behind and a late
                // answer finds no entry.
                _pendingCalls.TryRemove(callId, out _);
                if (winner != pending.Task)
                {
                    result = ToolText(Localizer.Pick(Res.sI(), Res.si()), true);
                }
                else
                {
                    var output = pending.Task.Result;
                    // The page's output counts as an error only when it is an object with a
                    // non-null error field.
                    var isError = output is JsonObject o && o[Res.aw()] != null;
                    result = ToolResult(output, isError);
                    WriteLog(Res.sJ() + name + Res.sj() + Truncate(output?.ToJsonString(), 300));
                }
            }
        }
        else
        {
            // An unknown method gets the JSON-RPC error code -32601 (method not found) with the
            // method name appended.
            return new JsonObject
            {
                [Res.sK()] = Res.sk(),
                [Res.Fe()] = id,
                [Res.aw()] = new JsonObject { [Res.Pi()] = -32601, [Res.aX()] = Localizer.Pick(Res.sL(), Res.sl()) + method }
            };
        }

        return new JsonObject
        {
            [Res.sK()] = Res.sk(), [Res.Fe()] = id, [Res.aC()] = result
        };
    }

    // Tool result content: the page's reply as text, plus any images it carried.
    static JsonObject ToolResult(JsonNode output, bool isError)
    {
        // Without an images array the whole output is sent as text, with a fallback string for
        // null. Otherwise the images are split off, the rest becomes the text block, and each
        // image with both data and a media type becomes an image block.
        if (output is not JsonObject obj || obj[Res.bu()] is not JsonArray images)
        {
            return ToolText(output?.ToJsonString() ?? Res.bV(), isError);
        }

        var rest = (JsonObject)obj.DeepClone();
        rest.Remove(Res.bu());
        var content = new JsonArray(new JsonObject { [Res.ab()] = Res.av(), [Res.av()] = rest.ToJsonString() });
        foreach (var image in images)
        {
            var data = (string)image?[Res.Bi()];
            if (data == null)
            {
                continue;
            }

            var media = (string)image?[Res.BI()];
            if (media != null)
            {
                content.Add(new JsonObject { [Res.ab()] = Res.BJ(), [Res.Bi()] = data, [Res.bv()] = media });
            }
        }

        return new JsonObject { [Res.Bn()] = content, [Res.bW()] = isError };
    }

    static JsonObject ToolText(string text, bool isError)
    {
        return new JsonObject
        {
            [Res.Bn()] = new JsonArray(new JsonObject { [Res.ab()] = Res.av(), [Res.av()] = text }),
            [Res.bW()] = isError
        };
    }

    /// <summary>
    /// Kind, media type and base64 data of one accepted attachment, as read from the request by
    /// ReadAttachments.
    /// </summary>
    internal sealed record AttachmentItem(string Kind, string Media, string Data);
}
