/*
 * Reads and rewrites robot controller programs held as JSON trees through ApiClient.
 * GetRobotStateAsync only reads: it picks a program, then reports its tool frames and the
 * operation markers found directly under its main node. UploadMovesAsync checks the request and
 * fetches the program, then lets ApplyMoves edit that one JsonObject in place: it removes the old
 * block and its variables, builds a new folder of move nodes with a waypoint variable per move,
 * and touches the metadata. It then serialises and uploads the same object, switching programs
 * first when the loaded one rejects the upload, and re-counts moves on the stored copy. Every step
 * appends to one shared UploadResult, whose Log survives failures.
 */
namespace App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

//=========================================================================
// ProgramBuilder - writes recorded robot poses into a controller program
//
// The recorded points are grouped below a marker folder named after the
// operation. An existing block for the same operation (or one of its
// aliases) is removed together with its waypoint variables before the new
// block is inserted at the same position.
//=========================================================================
internal static class ProgramBuilder
{
    public const string MarkerPrefix = "BV-Operation: ";

    //---------------------------------------------------------------------
    // Program list, active program, robot state, tool frames and the
    // operation markers found in the selected program.
    //---------------------------------------------------------------------
    public static async Task<JsonObject> GetRobotStateAsync(
        ApiClient api, string program)
    {
        // The three requests run one after another; none of them is checked for failure here
        // except the state response, whose Ok flag is read below.
        List<string> names = await api.GetNamesAsync();
        string active = await api.GetCurrentNameAsync();
        ApiClient.ApiResponse state = await api.GetAsync(Resources.Messages.YA());

        // Choice order: a requested name that is in the list, else the active name if listed, else
        // the first listed name. Example: request "B", list ["A","C"], active "C" gives "C"; with
        // an empty list the result is null.
        string name = (string.IsNullOrEmpty(program) == false && names.Contains(program))
            ? program
            : (active != null && names.Contains(active))
              ? active
              : names.FirstOrDefault();

        JsonObject result = new JsonObject
        {
            [Resources.Messages.BT()] = true,
            [Resources.Messages.VV()] = Resources.Messages.mb()
        };
        // The names are copied into a new JsonArray so the result holds its own nodes.
        result[Resources.Messages.Ya()] = new JsonArray(names.Select(n => (JsonNode)n).ToArray());
        result[Resources.Messages.YB()] = active;
        // A failed state request gives a null entry instead of an error, so the caller always
        // receives a result object.
        result[Resources.Messages.cS()] = state.Ok ? (string)state.Json?[Resources.Messages.cS()] : null;
        result[Resources.Messages.hC()] = name;

        // With no program to choose, the result is returned without frame, marker or installation
        // entries.
        if (name == null)
        {
            return result;
        }

        // A document that cannot be fetched likewise ends the method early with only the entries
        // set so far.
        JsonObject document = await api.GetObjectAsync(name);
        if (document == null)
        {
            return result;
        }

        JsonArray frames = new JsonArray();
        // Every step of this path is null-conditional, so a missing level yields an empty frame
        // list rather than an exception.
        JsonNode tcpSection = document[Resources.Messages.Hy()]?[Resources.Messages.HZ()]?[Resources.Messages.kX()]?[Resources.Messages.kx()];
        string activeTcp = (string)tcpSection?[Resources.Messages.kZ()]?[Resources.Messages.kz()];
        // Outer loop over groups, inner loop over their entries; entries that are not JSON objects
        // are skipped.
        foreach (JsonNode group in tcpSection?[Resources.Messages.LA()]?.AsArray() ?? new JsonArray())
        {
            foreach (JsonNode entry in group?[Resources.Messages.La()]?.AsArray() ?? new JsonArray())
            {
                if (entry is JsonObject tcp)
                {
                    // Each frame carries its id, its name, its group's name, its pose rounded to 7
                    // decimals, and a flag that is true only when its id equals the active id read
                    // above.
                    frames.Add(new JsonObject
                    {
                        [Resources.Messages.Fe()] = (string)tcp[Resources.Messages.Fe()],
                        [Resources.Messages.Bu()] = (string)tcp[Resources.Messages.Bu()],
                        [Resources.Messages.Yb()] = (string)group[Resources.Messages.Bu()],
                        [Resources.Messages.cZ()] = new JsonArray(ReadPose(tcp).Select(v => (JsonNode)Math.Round(v, 7)).ToArray()),
                        [Resources.Messages.xz()] = (string)tcp[Resources.Messages.Fe()] == activeTcp
                    });
                }
            }
        }
        result[Resources.Messages.La()] = frames;

        JsonArray markers = new JsonArray();
        // Markers are looked for only among the direct children of the main node, not inside
        // nested folders. GetChildren may add an empty child array to the node, which only changes
        // this local copy, as it is never uploaded.
        JsonObject main = FindTopLevelNode(document, Resources.Messages.lm()) ?? new JsonObject();
        foreach (JsonNode node in GetChildren(main))
        {
            string marker = GetMarker(node);
            if (marker != null)
            {
                markers.Add(marker);
            }
        }
        result[Resources.Messages.YC()] = markers;
        // Read through null-conditional steps, so a missing section stores null.
        result[Resources.Messages.Hy()] = (string)document[Resources.Messages.Hy()]?[Resources.Messages.Yc()]?[Resources.Messages.Bu()];
        return result;
    }

    //---------------------------------------------------------------------
    // Reads a pose (x, y, z, rx, ry, rz) in metres and radians.
    //---------------------------------------------------------------------
    private static double[] ReadPose(JsonObject tcp)
    {
        // Keys are read in the same order CreateMoveNode writes them, so index 0..2 are positions
        // and 3..5 rotations.
        double[] pose = new double[6];
        string[] keys = new string[]
        {
            Resources.Messages.gP(), Resources.Messages.kB(), Resources.Messages.kb(),
            Resources.Messages.kC(), Resources.Messages.kc(), Resources.Messages.kD()
        };
        for (int i = 0; i < 6; i++)
        {
            JsonNode node = tcp[keys[i]];
            double value = 0d;
            string unit = null;
            // A value may be an object holding a number and a unit, or a bare number; anything
            // else, or a non-numeric value, leaves 0.
            if (node is JsonObject quantity)
            {
                if (quantity[Resources.Messages.Dd()] is JsonValue number && number.TryGetValue(out double parsed))
                {
                    value = parsed;
                }
                unit = (string)quantity[Resources.Messages.kd()];
            }
            else if (node is JsonValue plain && plain.TryGetValue(out double plainValue))
            {
                value = plainValue;
            }

            // One unit is divided by 1000, another by 100, and either of two others is converted
            // from degrees by π/180; an unknown or missing unit passes the value through. Example:
            // 250 in the first unit gives 0.25, and 90 in an angle unit gives about 1.5708.
            pose[i] = unit == Resources.Messages.kE()
                ? value / 1000d
                : unit == Resources.Messages.ke()
                  ? value / 100d
                  : (unit == Resources.Messages.kF() || unit == Resources.Messages.kf())
                    ? value * Math.PI / 180d
                    : value;
        }
        return pose;
    }

    //---------------------------------------------------------------------
    // Public entry: inserts the recorded moves into the program and uploads it.
    //---------------------------------------------------------------------
    public static async Task<UploadResult> UploadMovesAsync(ApiClient api, ProgramRequest request)
    {
        UploadResult result = new UploadResult();
        // An empty point list fails before any request is sent to the controller.
        if (request.Points.Count == 0)
        {
            return Fail(result, Localizer.Pick(Resources.Messages.YD(), Resources.Messages.Yd()));
        }

        // No listed programs means there is nothing to write into.
        List<string> names = await api.GetNamesAsync();
        if (names.Count == 0)
        {
            return Fail(result, Localizer.Pick(Resources.Messages.YE(), Resources.Messages.Ye()));
        }

        string active = await api.GetCurrentNameAsync();
        // An empty requested name falls back to the active program; if both are empty the call
        // fails below.
        string program = string.IsNullOrEmpty(request.Program) ? active : request.Program;
        if (string.IsNullOrEmpty(program))
        {
            return Fail(result, Localizer.Pick(Resources.Messages.YF(), Resources.Messages.Yf()));
        }
        // The name must appear in the controller's list exactly, so only existing programs are
        // ever overwritten.
        if (!names.Contains(program))
        {
            return Fail(result, Localizer.Pick(
                Resources.Messages.YG() + program + Resources.Messages.Yg(),
                Resources.Messages.YH() + program + Resources.Messages.Yh()));
        }
        // Set before any later step, so every failure from here on still reports which program was
        // meant.
        result.Program = program;

        // Unlike the checks above, a missing document throws instead of returning a failed result.
        JsonObject document = await api.GetObjectAsync(program);
        if (document == null)
        {
            throw new InvalidOperationException(Localizer.Pick(
                Resources.Messages.YG() + program + Resources.Messages.YI(),
                Resources.Messages.YH() + program + Resources.Messages.Yi()));
        }

        // ApplyMoves edits document in place and may throw InvalidOperationException, which
        // reaches the caller unchanged.
        ApplyMoves(document, request, result);
        // Serialised only after ApplyMoves, so the text includes the new block, the variables and
        // the touched metadata.
        string text = document.ToJsonString();
        ApiClient.ApiResponse upload = await UploadFileAsync(api, program, text);

        // A Conflict answer is handled by switching programs only when the target is the active
        // program; a Conflict on any other program goes to the checks in the else branch.
        if (upload.Status == HttpStatusCode.Conflict && program == active)
        {
            // Reload set to false turns the Conflict into a plain failure, and the controller is
            // left as it was.
            if (!request.Reload)
            {
                return Fail(result, Localizer.Pick(
                    Resources.Messages.YJ() + program + Resources.Messages.Yj(),
                    Resources.Messages.YJ() + program + Resources.Messages.YK()));
            }
            string error = await ReplaceLoadedProgramAsync(api, program, text, names, result);
            if (error != null)
            {
                return Fail(result, error);
            }
        }
        else
        {
            // Forbidden gets its own message; the server's text is appended to both messages.
            if (upload.Status == HttpStatusCode.Forbidden)
            {
                return Fail(result, Localizer.Pick(Resources.Messages.Yk(), Resources.Messages.YL()) + upload.Meldung);
            }
            if (!upload.Ok)
            {
                return Fail(result, Localizer.Pick(Resources.Messages.Yl(), Resources.Messages.YM()) + upload.Meldung);
            }
        }

        // Verification re-reads the stored program and compares its move count with the count in
        // the edited local copy.
        try
        {
            // CountMoves returns -1 for a null document or a missing main node, while the local
            // copy always has a main node after ApplyMoves, so such a re-read counts as a
            // mismatch.
            int stored = CountMoves(await api.GetObjectAsync(program));
            int expected = CountMoves(document);
            // A mismatch makes the call fail even though the upload itself was accepted.
            if (stored != expected)
            {
                return Fail(result, Localizer.Pick(
                    $"{Resources.Messages.Ym()}{stored}{Resources.Messages.YN()}{expected}{Resources.Messages.DO()}",
                    $"{Resources.Messages.Yn()}{stored}{Resources.Messages.YO()}{expected}{Resources.Messages.DO()}"));
            }
            result.Log.Add(Localizer.Pick(
                $"{Resources.Messages.Ym()}{stored}{Resources.Messages.Yo()}",
                $"{Resources.Messages.Yn()}{stored}{Resources.Messages.YP()}"));
        }
        catch (Exception ex)
        {
            // Errors while verifying are only logged; the upload still counts as done.
            result.Log.Add(Localizer.Pick(Resources.Messages.Yp(), Resources.Messages.YQ()) + ex.Message);
        }

        // The message variant depends on whether an existing block was replaced; Moves comes from
        // ApplyMoves.
        result.Ok = true;
        result.Message = Localizer.Pick(
            (result.Replaced ? Resources.Messages.YR() : Resources.Messages.Yq())
                + $"{Resources.Messages.Yr()}{program}{Resources.Messages.lt()}{result.Moves}{Resources.Messages.YS()}"
                + Resources.Messages.Ys(),
            (result.Replaced ? Resources.Messages.Yt() : Resources.Messages.YT())
                + $"{Resources.Messages.Yr()}{program}{Resources.Messages.lt()}{result.Moves}{Resources.Messages.YU()}"
                + Resources.Messages.Yu());
        return result;
    }

    //---------------------------------------------------------------------
    // The program is loaded on the controller: switch to another program,
    // upload, and load the program again. Returns an error text or null.
    //---------------------------------------------------------------------
    private static async Task<string> ReplaceLoadedProgramAsync(
        ApiClient api, string program, string text, List<string> names, UploadResult result)
    {
        // The state is read again here, as it may have changed since the caller's own request.
        ApiClient.ApiResponse state = await api.GetAsync(Resources.Messages.YA());
        string status = state.Ok ? (string)state.Json?[Resources.Messages.cS()] : null;
        // If the state equals either of two specific values, the program is not switched away, and
        // the status is quoted in the error.
        if (status == Resources.Messages.JM() || status == Resources.Messages.Jm())
        {
            return Localizer.Pick(
                $"{Resources.Messages.YJ()}{program}{Resources.Messages.YV()}{status}{Resources.Messages.Yv()}",
                $"{Resources.Messages.YJ()}{program}{Resources.Messages.YW()}{status}{Resources.Messages.Yw()}");
        }

        // The controller has to load some other program; the first listed name that differs is
        // taken, so a one-program list cannot use this path.
        string other = names.FirstOrDefault(n => n != program);
        if (other == null)
        {
            return Localizer.Pick(
                Resources.Messages.YJ() + program + Resources.Messages.YX(),
                Resources.Messages.YJ() + program + Resources.Messages.Yx());
        }

        // Loads the other program so that the target is no longer the one in use.
        ApiClient.ApiResponse switched = await api.PutJsonAsync(
            Resources.Messages.YY(), new JsonObject { [Resources.Messages.Bu()] = other });
        if (!switched.Ok)
        {
            return Localizer.Pick(Resources.Messages.Yy(), Resources.Messages.YZ()) + switched.Meldung;
        }
        result.Log.Add(Localizer.Pick(
            $"{Resources.Messages.YJ()}{other}{Resources.Messages.Yz()}{program}{Resources.Messages.yA()}",
            $"{Resources.Messages.YJ()}{other}{Resources.Messages.ya()}{program}{Resources.Messages.lT()}"));

        ApiClient.ApiResponse upload = null;
        // Up to 5 tries, each preceded by a 400 ms wait, so the waiting adds up to between 0.4 s
        // and 2 s; any non-Conflict answer ends the loop. After 5 Conflicts, upload holds the last
        // Conflict response. The loop always runs, so upload is never null afterwards.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            await Task.Delay(400);
            upload = await UploadFileAsync(api, program, text);
            if (upload.Status != HttpStatusCode.Conflict)
            {
                break;
            }
        }

        // The original program is loaded back whatever the upload outcome, so the controller ends
        // on the program it started with whenever this call succeeds.
        ApiClient.ApiResponse restored = await api.PutJsonAsync(
            Resources.Messages.YY(), new JsonObject { [Resources.Messages.Bu()] = program });

        // An upload failure reports whether restoring the program also failed, adding that
        // response's text.
        if (!upload.Ok)
        {
            return Localizer.Pick(Resources.Messages.Yl(), Resources.Messages.YM()) + upload.Meldung
                + (restored.Ok
                    ? Resources.Messages.aF()
                    : Localizer.Pick(
                        Resources.Messages.yB() + program + Resources.Messages.yb(),
                        Resources.Messages.yC() + program + Resources.Messages.yc()) + restored.Meldung);
        }
        // Upload succeeded but the original program could not be loaded again; this is still
        // returned as an error.
        if (!restored.Ok)
        {
            return Localizer.Pick(
                $"{Resources.Messages.yD()}{program}{Resources.Messages.yb()}{restored.Meldung}{Resources.Messages.yd()}",
                $"{Resources.Messages.yE()}{program}{Resources.Messages.yc()}{restored.Meldung}{Resources.Messages.ye()}");
        }

        result.Log.Add(Localizer.Pick(
            Resources.Messages.YJ() + program + Resources.Messages.yF(),
            Resources.Messages.YJ() + program + Resources.Messages.yf()));
        return null;
    }

    private static async Task<ApiClient.ApiResponse> UploadFileAsync(ApiClient api, string name, string content)
    {
        // Sends the JSON text as UTF-8 bytes in one multipart file part whose file name is the
        // program name plus a fixed suffix.
        MultipartFormDataContent form = new MultipartFormDataContent();
        ByteArrayContent file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue(Resources.Messages.bZ());
        form.Add(file, Resources.Messages.CI(), name + Resources.Messages.yG());
        return await api.PutContentAsync(Resources.Messages.yg(), form);
    }

    private static UploadResult Fail(UploadResult result, string message)
    {
        // The same instance is returned, so Log lines and Program set before the failure are kept
        // for the caller.
        result.Ok = false;
        result.Message = message;
        return result;
    }

    //---------------------------------------------------------------------
    // Turns free text into an identifier (ASCII letters, digits, '_').
    //---------------------------------------------------------------------
    public static string MakeSafeName(string text, string fallback, int maxLength = 40)
    {
        // Null, empty or whitespace text returns fallback unchanged, without the checks applied
        // below.
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        StringBuilder builder = new StringBuilder(text.Length);
        // Seven fixed replacements run before the character filter, so the filter sees their
        // results rather than the original characters.
        string cleaned = text
            .Replace(Resources.Messages.kG(), Resources.Messages.kg())
            .Replace(Resources.Messages.kH(), Resources.Messages.kh())
            .Replace(Resources.Messages.kI(), Resources.Messages.ki())
            .Replace(Resources.Messages.kJ(), Resources.Messages.kj())
            .Replace(Resources.Messages.kK(), Resources.Messages.kk())
            .Replace(Resources.Messages.kL(), Resources.Messages.kl())
            .Replace(Resources.Messages.kM(), Resources.Messages.km());
        foreach (char c in cleaned)
        {
            // Only ASCII letters, digits and '_' survive; every other character, including
            // non-ASCII letters, becomes '_'. Example: "Pick & Place" becomes "Pick___Place"
            // before trimming.
            builder.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
        }

        string name = builder.ToString().Trim('_');
        // Repeats until the pattern is gone, since one Replace pass can leave a new occurrence
        // where replaced parts meet.
        while (name.Contains(Resources.Messages.kN()))
        {
            name = name.Replace(Resources.Messages.kN(), Resources.Messages.kn());
        }

        // Input made only of dropped characters ends up empty and falls back.
        if (name.Length == 0)
        {
            return fallback;
        }
        // A name must start with a letter; the fallback's first character is put in front, so
        // fallback must be non-empty here. Example: "3D" becomes that character followed by "3D".
        if (!char.IsLetter(name[0]))
        {
            name = fallback.Substring(0, 1) + name;
        }
        // The cut happens last, after any prefix was added, so the last characters are the ones
        // lost.
        return name.Length <= maxLength ? name : name.Substring(0, maxLength);
    }

    private static JsonObject MakeValue(double value, string unit)
    {
        // The number is stored twice: inside a nested object together with its unit, and again at
        // the top level next to a fixed entry.
        return new JsonObject
        {
            [Resources.Messages.kO()] = new JsonObject
            {
                [Resources.Messages.Dd()] = value,
                [Resources.Messages.kd()] = unit
            },
            [Resources.Messages.ko()] = Resources.Messages.kP(),
            [Resources.Messages.Dd()] = value
        };
    }

    private static string NewId()
    {
        // A random GUID string is used for node, folder and point ids, so new ids do not repeat
        // ids already in the tree.
        return Guid.NewGuid().ToString();
    }

    //=====================================================================
    // Program tree helpers
    //=====================================================================
    private static JsonObject FindTopLevelNode(JsonObject document, string type)
    {
        // Only the direct children of the root node are searched; the first child whose type
        // string equals type is returned, and null when none matches.
        JsonNode root = document[Resources.Messages.hC()]?[Resources.Messages.kp()];
        foreach (JsonNode node in root?[Resources.Messages.kQ()]?.AsArray() ?? new JsonArray())
        {
            if ((string)node?[Resources.Messages.kq()]?[Resources.Messages.ab()] == type)
            {
                return (JsonObject)node;
            }
        }
        return null;
    }

    private static JsonArray GetChildren(JsonObject node)
    {
        // A missing or non-array child entry is replaced with an empty array attached to the node,
        // so items callers add stay in the document.
        JsonArray children = node[Resources.Messages.kQ()] as JsonArray;
        if (children == null)
        {
            children = new JsonArray();
            node[Resources.Messages.kQ()] = children;
        }
        return children;
    }

    private static string GetNodeType(JsonNode node)
    {
        return (string)node?[Resources.Messages.kq()]?[Resources.Messages.ab()];
    }

    private static bool IsMoveNode(JsonNode node)
    {
        // Four type strings count as moves when counting and deleting, while CreateMoveNode writes
        // only two of them.
        string type = GetNodeType(node);
        return type == Resources.Messages.kR() || type == Resources.Messages.kr()
            || type == Resources.Messages.kS() || type == Resources.Messages.ks();
    }

    private static string GetMoveName(JsonNode node)
    {
        // The name comes from one parameter's value and falls back to another's; null when neither
        // exists.
        JsonNode parameters = node?[Resources.Messages.kq()]?[Resources.Messages.kT()];
        JsonNode name = parameters?[Resources.Messages.kt()]?[Resources.Messages.Dd()]
            ?? parameters?[Resources.Messages.Bu()]?[Resources.Messages.Dd()];
        return (string)name;
    }

    private static string GetMarker(JsonNode node)
    {
        JsonNode parameters = node?[Resources.Messages.kq()]?[Resources.Messages.kT()];
        string type = GetNodeType(node);
        // Two node types can carry a marker, each keeping its text under its own parameter key:
        // the types written by CreateFolderNode and CreateCommentNode.
        string text = type == Resources.Messages.kU()
            ? (string)parameters?[Resources.Messages.kV()]
            : type == Resources.Messages.ku()
              ? (string)parameters?[Resources.Messages.kv()]
              : null;
        // Case-sensitive ordinal prefix test; any other text or node type gives null.
        if (text == null || !text.StartsWith(Resources.Messages.kW(), StringComparison.Ordinal))
        {
            return null;
        }
        // Only the part after the prefix is returned, which is compared with the operation name
        // and aliases.
        return text.Substring(Resources.Messages.kW().Length);
    }

    private static void CollectIds(JsonNode node, HashSet<string> ids)
    {
        // Walks depth-first, adding the id of the node and of every descendant, so a removed
        // folder gives up the ids of all moves inside it.
        if (node is not JsonObject obj)
        {
            return;
        }
        if (obj[Resources.Messages.kw()] is JsonValue id)
        {
            ids.Add((string)id);
        }
        foreach (JsonNode child in obj[Resources.Messages.kQ()]?.AsArray() ?? new JsonArray())
        {
            CollectIds(child, ids);
        }
    }

    private static FrameInfo ResolveTcp(JsonObject installation, string tcpId)
    {
        // A missing tool section is an error here, whereas GetRobotStateAsync just reports no
        // frames.
        JsonObject section = installation[Resources.Messages.HZ()]?[Resources.Messages.kX()]?[Resources.Messages.kx()] as JsonObject
            ?? throw new InvalidOperationException(Localizer.Pick(Resources.Messages.kY(), Resources.Messages.ky()));
        // An empty request id means the id marked active in the section.
        string id = string.IsNullOrEmpty(tcpId)
            ? (string)section[Resources.Messages.kZ()]?[Resources.Messages.kz()]
            : tcpId;
        foreach (JsonNode group in section[Resources.Messages.LA()]?.AsArray() ?? new JsonArray())
        {
            foreach (JsonNode entry in group?[Resources.Messages.La()]?.AsArray() ?? new JsonArray())
            {
                // The first entry with a matching id in any group wins; its name is needed for the
                // waypoint and reference entries.
                if ((string)entry?[Resources.Messages.Fe()] == id)
                {
                    return new FrameInfo { Name = (string)entry[Resources.Messages.Bu()], Id = id };
                }
            }
        }
        // The message differs depending on whether a requested id was not found or the active id
        // was not found.
        throw new InvalidOperationException(string.IsNullOrEmpty(tcpId)
            ? Localizer.Pick(Resources.Messages.LC(), Resources.Messages.Lc())
            : Localizer.Pick(Resources.Messages.LB(), Resources.Messages.Lb()));
    }

    private static (string Name, JsonObject Parameters) FindMotionProfile(JsonObject installation, string kind)
    {
        JsonArray profiles = installation[Resources.Messages.HZ()]?[Resources.Messages.kX()]?[Resources.Messages.LD()]?[Resources.Messages.Ld()]?[kind] as JsonArray;
        // Prefers the first profile whose flag is true; otherwise the first profile in the list;
        // without a list or any object entry it returns (null, null).
        JsonObject profile = profiles?.OfType<JsonObject>().FirstOrDefault(p => ((bool?)p[Resources.Messages.xz()]).GetValueOrDefault())
            ?? profiles?.OfType<JsonObject>().FirstOrDefault();
        if (profile != null)
        {
            return ((string)profile[Resources.Messages.LE()]?[Resources.Messages.Bu()], profile[Resources.Messages.kT()] as JsonObject);
        }
        return (null, null);
    }

    private static HashSet<string> CollectUsedNames(JsonObject document)
    {
        // Case-insensitive, so a new name differing from an existing one only in case is treated
        // as taken.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonNode settings = document[Resources.Messages.Hy()]?[Resources.Messages.HZ()]?[Resources.Messages.kX()];

        // Collects names from an installation list, from tool groups and their tools, from three
        // kinds of motion profile and from the program's three variable lists.
        foreach (JsonNode node in settings?[Resources.Messages.Le()]?[Resources.Messages.LF()]?.AsArray() ?? new JsonArray())
        {
            names.Add((string)node?[Resources.Messages.Bu()]);
        }

        foreach (JsonNode group in settings?[Resources.Messages.kx()]?[Resources.Messages.LA()]?.AsArray() ?? new JsonArray())
        {
            names.Add((string)group?[Resources.Messages.Bu()]);
            foreach (JsonNode tcp in group?[Resources.Messages.La()]?.AsArray() ?? new JsonArray())
            {
                names.Add((string)tcp?[Resources.Messages.Bu()]);
            }
        }

        foreach (string kind in new string[] { Resources.Messages.fE(), Resources.Messages.Lf(), Resources.Messages.LG() })
        {
            foreach (JsonNode profile in settings?[Resources.Messages.LD()]?[Resources.Messages.Ld()]?[kind]?.AsArray() ?? new JsonArray())
            {
                names.Add((string)profile?[Resources.Messages.LE()]?[Resources.Messages.Bu()]);
            }
        }

        JsonNode variables = document[Resources.Messages.hC()]?[Resources.Messages.kp()]?[Resources.Messages.kq()]?[Resources.Messages.kT()]?[Resources.Messages.Lg()];
        foreach (string kind in new string[] { Resources.Messages.LH(), Resources.Messages.Lh(), Resources.Messages.LI() })
        {
            foreach (JsonNode variable in variables?[kind]?.AsArray() ?? new JsonArray())
            {
                names.Add((string)variable?[Resources.Messages.Bu()]);
            }
        }

        // Entries without a name add null to the set; this removes it.
        names.Remove(null);
        return names;
    }

    private static JsonObject GetVariableLists(JsonObject document)
    {
        // Throws when the root node has no parameters object; otherwise guarantees the variables
        // object and all three lists exist.
        JsonObject parameters = document[Resources.Messages.hC()]?[Resources.Messages.kp()]?[Resources.Messages.kq()]?[Resources.Messages.kT()] as JsonObject
            ?? throw new InvalidOperationException(Localizer.Pick(Resources.Messages.Li(), Resources.Messages.LJ()));
        JsonObject variables = parameters[Resources.Messages.Lg()] as JsonObject;
        if (variables == null)
        {
            variables = new JsonObject();
            parameters[Resources.Messages.Lg()] = variables;
        }
        foreach (string kind in new string[] { Resources.Messages.LH(), Resources.Messages.Lh(), Resources.Messages.LI() })
        {
            // A missing or non-array list is replaced by an empty array, so the casts in the
            // callers succeed.
            if (variables[kind] is not JsonArray)
            {
                variables[kind] = new JsonArray();
            }
        }
        return variables;
    }

    private static void RemoveVariablesOf(JsonObject document, HashSet<string> ids)
    {
        // With nothing removed, GetVariableLists is not called, so the document's variable section
        // is left exactly as it was.
        if (ids.Count == 0)
        {
            return;
        }
        JsonObject variables = GetVariableLists(document);
        foreach (string kind in new string[] { Resources.Messages.LH(), Resources.Messages.Lh(), Resources.Messages.LI() })
        {
            JsonArray list = (JsonArray)variables[kind];
            // Walks backwards so RemoveAt does not shift the entries still to be checked.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // A variable is deleted when its owner id belongs to one of the removed nodes;
                // variables without an owner stay.
                string owner = (string)list[i]?[Resources.Messages.Lj()]?[Resources.Messages.LK()];
                if (owner != null && ids.Contains(owner))
                {
                    list.RemoveAt(i);
                }
            }
        }
    }

    private static void AddWaypointVariable(JsonObject document, string name, string ownerId, string pointId)
    {
        ((JsonArray)GetVariableLists(document)[Resources.Messages.LH()]).Add(new JsonObject
        {
            [Resources.Messages.Bu()] = name,
            [Resources.Messages.Lk()] = Resources.Messages.LL(),
            [Resources.Messages.Lj()] = new JsonObject
            {
                [Resources.Messages.LK()] = ownerId,
                [Resources.Messages.Ll()] = false
            },
            [Resources.Messages.LM()] = new JsonObject
            {
                [Resources.Messages.Fe()] = pointId,
                [Resources.Messages.Lm()] = Resources.Messages.LN()
            }
        });
    }

    private static string MakeUnique(string name, HashSet<string> used)
    {
        string candidate = name;
        int suffix = 2;
        // Appends a counter joined by the same separator used in move names, starting at 2.
        // Example: with "Weld_P1" taken, the result is the name plus separator plus "2", then "3",
        // and so on.
        while (used.Contains(candidate))
        {
            candidate = name + Resources.Messages.kn() + suffix.ToString();
            suffix++;
        }
        // The chosen name is added to the set, so later calls in the same run skip it too.
        used.Add(candidate);
        return candidate;
    }

    private static JsonObject CreateCommentNode(string text, string parentId)
    {
        // A comment node: empty children, a false flag, and its text under the parameter key that
        // GetMarker reads for this type.
        return new JsonObject
        {
            [Resources.Messages.kQ()] = new JsonArray(),
            [Resources.Messages.kq()] = new JsonObject
            {
                [Resources.Messages.eO()] = Resources.Messages.Ln(),
                [Resources.Messages.ab()] = Resources.Messages.ku(),
                [Resources.Messages.LO()] = false,
                [Resources.Messages.kT()] = new JsonObject { [Resources.Messages.kv()] = text }
            },
            [Resources.Messages.kw()] = NewId(),
            [Resources.Messages.Lo()] = parentId
        };
    }

    private static JsonObject CreateFolderNode(string text, string parentId)
    {
        // Same layout as a comment node but with the folder type, a true flag and the folder text
        // key; ApplyMoves uses it both for the operation block and for point groups.
        return new JsonObject
        {
            [Resources.Messages.kQ()] = new JsonArray(),
            [Resources.Messages.kq()] = new JsonObject
            {
                [Resources.Messages.eO()] = Resources.Messages.Ln(),
                [Resources.Messages.ab()] = Resources.Messages.kU(),
                [Resources.Messages.LO()] = true,
                [Resources.Messages.kT()] = new JsonObject { [Resources.Messages.kV()] = text }
            },
            [Resources.Messages.kw()] = NewId(),
            [Resources.Messages.Lo()] = parentId
        };
    }

    private static JsonObject CreateReference(string name)
    {
        // A small entry that names one item the move depends on.
        return new JsonObject
        {
            [Resources.Messages.ab()] = Resources.Messages.LP(),
            [Resources.Messages.Lp()] = Resources.Messages.LQ(),
            [Resources.Messages.Lq()] = new JsonObject { [Resources.Messages.Dd()] = name }
        };
    }

    //---------------------------------------------------------------------
    // One joint or linear move to a recorded pose.
    //---------------------------------------------------------------------
    private static JsonObject CreateMoveNode(RobotPoint point, string name, string nodeId, string pointId,
        string parentId, FrameInfo tcp, JsonObject installation, ProgramRequest request)
    {
        // Every value of Move except one (compared ignoring case) makes a joint move, including
        // the default value set in RobotPoint.
        bool joint = !string.Equals(point.Move, Resources.Messages.LR(), StringComparison.OrdinalIgnoreCase);
        JsonObject parameters = new JsonObject();
        JsonObject motion = new JsonObject();
        string profileName = null;

        // Unless SpeedMode equals one specific value, values come from the first matching motion
        // profile of the move's kind.
        if (request.SpeedMode != Resources.Messages.Lr())
        {
            (string foundName, JsonObject profile) = FindMotionProfile(installation, joint ? Resources.Messages.fE() : Resources.Messages.Lf());
            if (profile != null)
            {
                profileName = foundName;
                // Profile values are deep-cloned because a JsonNode can belong to only one parent;
                // each missing field gets the same default used without a profile.
                motion[Resources.Messages.Ke()] = profile[Resources.Messages.Ke()]?.DeepClone()
                    ?? MakeValue(joint ? request.JointSpeed : request.LinearSpeed, joint ? Resources.Messages.Ls() : Resources.Messages.LS());
                motion[Resources.Messages.LT()] = profile[Resources.Messages.LT()]?.DeepClone()
                    ?? MakeValue(joint ? 1.3962634015954636 : 1.2, joint ? Resources.Messages.LU() : Resources.Messages.Lt());
                motion[Resources.Messages.Lu()] = (string)profile[Resources.Messages.LV()] ?? Resources.Messages.Lv();
                motion[Resources.Messages.LW()] = profile[Resources.Messages.LW()]?.DeepClone() ?? MakeValue(20d, Resources.Messages.Lw());
                motion[Resources.Messages.LX()] = profile[Resources.Messages.LX()]?.DeepClone() ?? MakeValue(4d, Resources.Messages.Lw());
            }
        }

        // No profile found, or profiles skipped: request speeds are used, and only the linear
        // speed is raised to at least 0.001.
        if (profileName == null)
        {
            motion[Resources.Messages.Ke()] = MakeValue(joint ? request.JointSpeed : Math.Max(0.001, request.LinearSpeed), joint ? Resources.Messages.Ls() : Resources.Messages.LS());
            motion[Resources.Messages.LT()] = MakeValue(joint ? 1.3962634015954636 : 1.2, joint ? Resources.Messages.LU() : Resources.Messages.Lt());
            motion[Resources.Messages.Lu()] = Resources.Messages.Lx();
            motion[Resources.Messages.LW()] = MakeValue(20d, Resources.Messages.Lw());
            motion[Resources.Messages.LX()] = MakeValue(4d, Resources.Messages.Lw());
        }

        if (profileName != null)
        {
            // The profile's name is written only when its values were taken, and a reference to it
            // is added below.
            parameters[Resources.Messages.LY()] = profileName;
        }
        parameters[Resources.Messages.Ly()] = joint ? Resources.Messages.Lz() : Resources.Messages.LZ();
        // The name object also holds the point id and the node id, linking the move to its
        // waypoint variable.
        parameters[Resources.Messages.kt()] = new JsonObject
        {
            [Resources.Messages.kO()] = new JsonObject
            {
                [Resources.Messages.Bu()] = name,
                [Resources.Messages.LM()] = false,
                [Resources.Messages.ab()] = Resources.Messages.lA(),
                [Resources.Messages.Lk()] = Resources.Messages.LL(),
                [Resources.Messages.Fe()] = pointId,
                [Resources.Messages.Lm()] = Resources.Messages.la(),
                [Resources.Messages.lB()] = nodeId
            },
            [Resources.Messages.ko()] = Resources.Messages.kP(),
            [Resources.Messages.Dd()] = name
        };

        JsonObject pose = new JsonObject();
        string[] poseKeys = new string[]
        {
            Resources.Messages.gP(), Resources.Messages.kB(), Resources.Messages.kb(),
            Resources.Messages.kC(), Resources.Messages.kc(), Resources.Messages.kD()
        };
        for (int i = 0; i < 6; i++)
        {
            // Positions are rounded to 9 decimals and tagged with one unit, rotations with
            // another, in the order ReadPose reads them back.
            pose[poseKeys[i]] = MakeValue(Math.Round(point.Pose[i], 9), i < 3 ? Resources.Messages.jH() : Resources.Messages.lb());
        }

        JsonObject waypoint = new JsonObject
        {
            [Resources.Messages.lC()] = Resources.Messages.iS(),
            [Resources.Messages.fi()] = new JsonObject
            {
                [Resources.Messages.Bu()] = tcp.Name,
                [Resources.Messages.Fe()] = tcp.Id
            },
            [Resources.Messages.cZ()] = pose
        };
        // Joint values are written only when Q has at least six entries; entries past six are
        // ignored and each kept value is rounded to 10 decimals.
        if (point.Q != null && point.Q.Length >= 6)
        {
            string[] jointKeys = new string[]
            {
                Resources.Messages.iS(), Resources.Messages.lc(), Resources.Messages.lD(),
                Resources.Messages.ld(), Resources.Messages.lE(), Resources.Messages.le()
            };
            JsonObject joints = new JsonObject();
            for (int i = 0; i < 6; i++)
            {
                joints[jointKeys[i]] = Math.Round(point.Q[i], 10);
            }
            waypoint[Resources.Messages.lF()] = joints;
        }
        parameters[Resources.Messages.LL()] = waypoint;

        parameters[Resources.Messages.lf()] = new JsonObject
        {
            [Resources.Messages.Ke()] = motion,
            [Resources.Messages.lG()] = new JsonObject { [Resources.Messages.lg()] = false },
            [Resources.Messages.lH()] = new JsonObject { [Resources.Messages.lH()] = false }
        };

        // The move refers to its own name, to one fixed item and to the tool frame, plus the
        // profile when one was used.
        JsonArray references = new JsonArray
        {
            new JsonObject
            {
                [Resources.Messages.ab()] = Resources.Messages.lh(),
                [Resources.Messages.Lp()] = Resources.Messages.lI(),
                [Resources.Messages.Lq()] = new JsonObject { [Resources.Messages.Bu()] = name }
            },
            CreateReference(Resources.Messages.iS()),
            CreateReference(tcp.Name)
        };
        if (profileName != null)
        {
            references.Add(CreateReference(profileName));
        }

        return new JsonObject
        {
            [Resources.Messages.kQ()] = new JsonArray(),
            [Resources.Messages.kq()] = new JsonObject
            {
                [Resources.Messages.eO()] = Resources.Messages.Ln(),
                [Resources.Messages.ab()] = joint ? Resources.Messages.kR() : Resources.Messages.kr(),
                [Resources.Messages.LO()] = false,
                [Resources.Messages.kT()] = parameters
            },
            [Resources.Messages.kw()] = nodeId,
            [Resources.Messages.Lo()] = parentId,
            [Resources.Messages.li()] = references
        };
    }

    private static void TouchMetadata(JsonObject document)
    {
        // Unix time in milliseconds, written to two metadata fields when the metadata object
        // exists.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (document[Resources.Messages.hC()]?[Resources.Messages.hc()] is JsonObject metadata)
        {
            metadata[Resources.Messages.lJ()] = now;
            metadata[Resources.Messages.lj()] = now;
            metadata[Resources.Messages.lK()] = Resources.Messages.lk();
        }
        ((JsonObject)document[Resources.Messages.hC()])[Resources.Messages.lL()] = new JsonObject
        {
            [Resources.Messages.ll()] = Resources.Messages.aF(),
            [Resources.Messages.lM()] = new JsonArray()
        };
    }

    //---------------------------------------------------------------------
    // Number of moves in the main sequence, -1 if there is none.
    //---------------------------------------------------------------------
    public static int CountMoves(JsonObject document)
    {
        // -1 means no count, kept apart from 0, which means a main node without moves.
        if (document == null)
        {
            return -1;
        }
        JsonObject main = FindTopLevelNode(document, Resources.Messages.lm());
        if (main != null)
        {
            // Nested moves are counted too. Example: a block folder holding one move and a group
            // folder with three moves counts 4.
            return CountNestedMoves(main);
        }
        return -1;
    }

    private static int CountNestedMoves(JsonNode node)
    {
        JsonArray children = node?[Resources.Messages.kQ()] as JsonArray ?? new JsonArray();
        // Counts every move below the node, at any depth, but never the node itself.
        return children.Sum(child => (IsMoveNode(child) ? 1 : 0) + CountNestedMoves(child));
    }

    //---------------------------------------------------------------------
    // Replaces the block of the requested operation with the recorded moves.
    //---------------------------------------------------------------------
    public static void ApplyMoves(JsonObject document, ProgramRequest request, UploadResult result)
    {
        // Both checks and the tool lookup run before anything is removed, so these errors leave
        // the document as it was.
        JsonObject main = FindTopLevelNode(document, Resources.Messages.lm());
        if (main == null)
        {
            throw new InvalidOperationException(Localizer.Pick(Resources.Messages.lN(), Resources.Messages.ln()));
        }
        JsonObject installation = document[Resources.Messages.Hy()] as JsonObject
            ?? throw new InvalidOperationException(Localizer.Pick(Resources.Messages.lO(), Resources.Messages.lo()));
        FrameInfo tcp = ResolveTcp(installation, request.TcpId);
        JsonArray children = GetChildren(main);
        string mainId = (string)main[Resources.Messages.kw()];
        // Move names begin with the operation name shortened to 24 characters, leaving room for
        // the point name within the 40-character limit.
        string prefix = MakeSafeName(request.Operation, Resources.Messages.lP(), 24);
        int insertAt = -1;
        HashSet<string> removedIds = new HashSet<string>();

        // Only the first child whose marker matches is replaced; the loop stops after it.
        for (int i = 0; i < children.Count; i++)
        {
            string marker = GetMarker(children[i]);
            if (marker == null)
            {
                continue;
            }
            // The marker must equal the operation or one of its aliases, ignoring case; other
            // markers stay.
            if (!string.Equals(marker, request.Operation, StringComparison.OrdinalIgnoreCase)
                && !request.Aliases.Any(alias => string.Equals(marker, alias, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The prefix is built from the marker found, not from the requested operation, so an
            // alias block's moves are matched under the alias's own name.
            string markerPrefix = MakeSafeName(marker, Resources.Messages.lP(), 24);
            insertAt = i;
            int end = i + 1;
            // A comment marker also claims the moves that follow it, as long as their names start
            // with its prefix and separator; a folder marker covers only itself and its contents.
            // Example: comment, Weld_P1, Weld_P2, Home gives end = i + 3.
            if (GetNodeType(children[i]) == Resources.Messages.ku())
            {
                while (end < children.Count && IsMoveNode(children[end])
                    && (GetMoveName(children[end]) ?? Resources.Messages.aF()).StartsWith(markerPrefix + Resources.Messages.kn(), StringComparison.OrdinalIgnoreCase))
                {
                    end++;
                }
            }

            int removed = 0;
            for (int j = i; j < end; j++)
            {
                // Counts both top-level moves and the moves inside removed folders, for the log
                // line.
                removed += (IsMoveNode(children[j]) ? 1 : 0) + CountNestedMoves(children[j]);
            }
            // Removed back to front so indices stay valid; the ids of each removed subtree are
            // kept for the variable cleanup.
            for (int j = end - 1; j >= i; j--)
            {
                CollectIds(children[j], removedIds);
                children.RemoveAt(j);
            }

            result.Replaced = true;
            if (!string.Equals(marker, request.Operation, StringComparison.OrdinalIgnoreCase))
            {
                result.Log.Add(Localizer.Pick(
                    $"{Resources.Messages.lp()}{marker}{Resources.Messages.lQ()}{removed}{Resources.Messages.lq()}{request.Operation}{Resources.Messages.lR()}",
                    $"{Resources.Messages.lr()}{marker}{Resources.Messages.lS()}{removed}{Resources.Messages.ls()}{request.Operation}{Resources.Messages.lT()}"));
            }
            else
            {
                result.Log.Add(Localizer.Pick(
                    $"{Resources.Messages.lp()}{request.Operation}{Resources.Messages.lt()}{removed}{Resources.Messages.lU()}",
                    $"{Resources.Messages.lr()}{request.Operation}{Resources.Messages.lt()}{removed}{Resources.Messages.lu()}"));
            }
            break;
        }

        // Old variables are deleted before used names are collected, so the new moves can take
        // over the old names.
        RemoveVariablesOf(document, removedIds);
        // With no matching marker, the block is added at the end of the main sequence.
        if (insertAt < 0)
        {
            insertAt = children.Count;
        }

        HashSet<string> usedNames = CollectUsedNames(document);
        // The marker text uses the raw operation string, not the shortened name, so GetMarker
        // returns it unchanged next time.
        JsonObject block = CreateFolderNode(Resources.Messages.kW() + request.Operation, mainId);
        string blockId = (string)block[Resources.Messages.kw()];
        JsonObject group = null;
        int groupIndex = -1;
        int groups = 0;
        int comments = 0;

        foreach (RobotPoint point in request.Points)
        {
            // Each pose needs exactly six values; a bad point throws and leaves the whole upload
            // undone.
            if (point.Pose == null || point.Pose.Length != 6)
            {
                throw new InvalidOperationException(Localizer.Pick(
                    Resources.Messages.lV() + point.Name + Resources.Messages.lv(),
                    Resources.Messages.lW() + point.Name + Resources.Messages.lw()));
            }

            // A blank Folder puts the point directly in the block and drops the current group, so
            // a later point with a folder opens a new one.
            if (string.IsNullOrWhiteSpace(point.Folder))
            {
                group = null;
            }
            else if (group == null || point.Group != groupIndex)
            {
                group = CreateFolderNode(point.Folder.Trim(), blockId);
                groupIndex = point.Group;
                GetChildren(block).Add(group);
                groups++;
            }

            JsonObject parent = group ?? block;
            string parentId = (string)parent[Resources.Messages.kw()];
            // A comment is placed just before its move in the same parent.
            if (!string.IsNullOrWhiteSpace(point.Comment))
            {
                GetChildren(parent).Add(CreateCommentNode(point.Comment.Trim(), parentId));
                comments++;
            }

            // Prefix, separator and point name are combined and cut to 40 characters again, then
            // made unique against every name in use.
            string moveName = MakeUnique(
                MakeSafeName(prefix + Resources.Messages.kn() + MakeSafeName(point.Name, Resources.Messages.lX(), 40), Resources.Messages.lX(), 40),
                usedNames);
            string nodeId = NewId();
            string pointId = NewId();
            GetChildren(parent).Add(CreateMoveNode(point, moveName, nodeId, pointId, parentId, tcp, installation, request));
            // One waypoint variable is added per move and linked to it through the node id.
            AddWaypointVariable(document, moveName, nodeId, pointId);
        }

        // The block goes where the old one was, so the order of other steps in the main sequence
        // is kept.
        children.Insert(insertAt, block);
        // Every point produces one move, so the count equals the number of points.
        result.Moves = request.Points.Count;

        if (groups + comments > 0)
        {
            result.Log.Add(Localizer.Pick(
                $"{Resources.Messages.lx()}{groups}{Resources.Messages.lY()}{comments}{Resources.Messages.ly()}",
                $"{Resources.Messages.lZ()}{groups}{Resources.Messages.lz()}{comments}{Resources.Messages.MA()}"));
        }

        TouchMetadata(document);
        result.Log.Add(Localizer.Pick(
            $"{request.Points.Count}{Resources.Messages.Ma()}{tcp.Name}{Resources.Messages.MB()}"
                + (request.SpeedMode == Resources.Messages.Lr() ? Resources.Messages.MC() : Resources.Messages.Mb()),
            $"{request.Points.Count}{Resources.Messages.Mc()}{tcp.Name}{Resources.Messages.MB()}"
                + (request.SpeedMode == Resources.Messages.Lr() ? Resources.Messages.Md() : Resources.Messages.MD())));
    }

    //=====================================================================
    // Data
    //=====================================================================
    public sealed class RobotPoint
    {
        /// <summary>
        /// Point name, used in move names and in error messages.
        /// </summary>
        public string Name;
        /// <summary>
        /// Six values, positions then rotations, as CreateMoveNode writes them; any other length
        /// makes ApplyMoves throw.
        /// </summary>
        public double[] Pose;
        /// <summary>
        /// Optional joint values, used only when there are at least six.
        /// </summary>
        public double[] Q;
        public string Comment;
        public string Folder;
        /// <summary>
        /// Consecutive points with the same Group number and a Folder share one folder.
        /// </summary>
        public int Group;
        /// <summary>
        /// The default value makes a joint move; only one value, compared ignoring case, makes a
        /// linear one.
        /// </summary>
        public string Move = Resources.Messages.vk();
    }

    public sealed class ProgramRequest
    {
        /// <summary>
        /// Empty means the active program.
        /// </summary>
        public string Program;
        /// <summary>
        /// Empty means the tool frame marked active.
        /// </summary>
        public string TcpId;
        public string Operation = Resources.Messages.aF();
        /// <summary>
        /// Marker names whose blocks are replaced as well, compared ignoring case.
        /// </summary>
        public List<string> Aliases = new List<string>();
        public string SpeedMode = Resources.Messages.LE();
        /// <summary>
        /// Speeds used when no motion profile is applied; the linear one is raised to at least
        /// 0.001.
        /// </summary>
        public double JointSpeed = 1.0471975511965976;
        public double LinearSpeed = 0.25;
        /// <summary>
        /// Allows switching to another program when the active program rejects the upload with
        /// Conflict.
        /// </summary>
        public bool Reload = true;
        public List<RobotPoint> Points = new List<RobotPoint>();
    }

    public sealed class UploadResult
    {
        public bool Ok;
        public string Message;
        public string Program;
        public int Moves;
        public bool Replaced;
        /// <summary>
        /// Log lines are added in each step and kept even when the call fails.
        /// </summary>
        public List<string> Log = new List<string>();
    }

    private sealed class FrameInfo
    {
        /// <summary>
        /// Name and id of the tool frame that ResolveTcp found, written into every move of one
        /// upload.
        /// </summary>
        public string Name;
        public string Id;
    }
}
