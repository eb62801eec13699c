/*
 * Turns a profile, given as raw bytes or text, into a JsonObject. Bytes are gunzipped when they
 * carry the gzip header and are read as UTF-8. Text may be wrapped in an XML document: a child
 * element holds the INI body, and the document's settings are copied into the result. ParseIni
 * reduces the INI body to case-insensitive sections of key/value strings, and which of two section
 * names is present picks BuildFromGeneral or BuildFromScene. Both builders start from BuildBase
 * and fill the fixture array it already placed in the result. They then add two numeric tables,
 * three limit flags and one more string, all read through Get and the small parsers at the end.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace App;

/// <summary>
/// Holds no state; every method works only on its arguments, so calls can be made in any order.
/// </summary>
internal static class ProfileConverter
{
    // ── Public entry point ────────────────────────────────────────────────────

    public static JsonObject FromBytes(byte[] data, string name)
    {
        // The input is checked for the two gzip magic bytes 0x1F 0x8B; anything else, including
        // data of two bytes or fewer, is decoded directly as UTF-8. Either way the string goes on
        // to FromText with the name unchanged.
        string text;

        // Handle both plain text and gzip-compressed input.
        if (data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B)
        {
            using GZipStream gzip = new(new MemoryStream(data), CompressionMode.Decompress);
            using StreamReader reader = new(gzip, Encoding.UTF8);
            // Reads the whole decompressed stream as UTF-8; a corrupt gzip body throws from the
            // stream instead of falling back to plain text.
            text = reader.ReadToEnd();
        }
        else
        {
            text = Encoding.UTF8.GetString(data);
        }

        return FromText(text, name);
    }

    public static JsonObject FromText(string text, string name)
    {
        // A null text is replaced before trimming, so the calls below never see null.
        text ??= Resources.Messages.aF();

        // An XML wrapper may carry the INI text in a child element.
        // The wrapper's settings are captured and the inner text is parsed as INI.
        string trimmed = text.TrimStart(new[] { '\uFEFF', ' ', '\r', '\n', '\t' });
        // Stays null unless the XML wrapper is found; only then is a settings object attached to
        // the result at the end.
        JsonObject? xmlSettings = null;

        // The test runs on a copy stripped of a leading byte-order mark and whitespace, so a
        // wrapper preceded by blank lines is still recognised; plain INI text keeps its original
        // form.
        if (trimmed.StartsWith(Resources.Messages.nd()))
        {
            // Throws on malformed XML, so a text that begins like the wrapper but is not
            // well-formed fails here instead of being read as INI.
            XDocument document = XDocument.Parse(trimmed);
            // Value joins all text inside the first matching child element; a missing root or
            // child yields null and the input is rejected.
            string? inner = document.Root?.Element(Resources.Messages.nE())?.Value;
            if (inner is null)
                throw new InvalidDataException(Localizer.Pick(Resources.Messages.ne(), Resources.Messages.nF()));

            // Root cannot be null here, because the child lookup above already succeeded on it.
            xmlSettings = ReadXmlSettings(document.Root!);
            text = inner;   // continue parsing on the unwrapped text
        }

        // Standard key=value INI format
        Dictionary<string, Dictionary<string, string>> ini = ParseIni(text);

        JsonObject result;
        // The first section test wins, so a text holding both marker sections is built as the
        // general form; a text with neither is rejected with an InvalidDataException.
        if (ini.ContainsKey(Resources.Messages.nf()))
            result = BuildFromGeneral(ini, name);
        else if (ini.ContainsKey(Resources.Messages.nG()))
            result = BuildFromScene(ini, name);
        else
            throw new InvalidDataException(
                Localizer.Pick(Resources.Messages.ng(),
                            Resources.Messages.nH()));

        // Added last so it sits under the same key whichever builder ran.
        if (xmlSettings is not null)
            result[Resources.Messages.Fn()] = xmlSettings;

        return result;
    }

    private static JsonObject BuildFromGeneral(
        Dictionary<string, Dictionary<string, string>> ini,
        string name)
    {
        JsonArray fixtures = new();
        // BuildBase stores this same JsonArray instance in the result, so fixtures added in the
        // loop below appear in the returned object without reassigning it.
        JsonObject result = BuildBase(ini, name, fixtures, Resources.Messages.nh());
        // Records which builder produced the result; BuildFromScene writes false under the same
        // key.
        result[Resources.Messages.nI()] = true;

        // Slots run from 0 to 7: keys are built from a prefix plus the zero-based index, while
        // generated names use index + 1, so slot 0 gets the name ending in 1.
        for (int index = 0; index < 8; index++)
        {
            // The same key is read from three sections, each giving its own fixture type;
            // ParseVector drops entries that are absent, shorter than four numbers or near the
            // origin.
            double[]? first = ParseVector(Get(ini, Resources.Messages.nf(),
                Resources.Messages.ni() + index));
            double[]? second = ParseVector(Get(ini, Resources.Messages.nJ(),
                Resources.Messages.ni() + index));
            double[]? third = ParseVector(Get(ini, Resources.Messages.nj(),
                Resources.Messages.ni() + index));

            string fixtureName = Localizer.Pick(Resources.Messages.nK() + (index + 1),
                Resources.Messages.nk() + (index + 1));

            // Fixtures are appended in section order for each slot, so a slot with all three
            // vectors adds three fixtures sharing one name.
            if (first is not null) fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nL(), first));
            if (second is not null) fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nl(), second));
            if (third is not null) fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nM(), third));

            // Read with ParseArray rather than ParseVector because it must hold at least six
            // numbers; values 6 to 9, when present, form two pairs checked against 255.
            double[]? extra = ParseArray(Get(ini, Resources.Messages.nm(),
                Resources.Messages.ni() + index));
            if (extra is not null && extra.Length >= 6 && Magnitude(extra) > 1e-6)
            {
                // A pair counts as limited when either value is below 255. For example,
                // [1,0,0,0.5,1,1,255,100] makes firstLimited true because extra[7] is 100, and
                // secondLimited false because there is no index 9.
                bool firstLimited  = extra.Length > 7 && (extra[6] < 255 || extra[7] < 255);
                bool secondLimited = extra.Length > 9 && (extra[8] < 255 || extra[9] < 255);
                // Both fixtures reuse the whole extra array; CreateFixture reads only its first
                // six values, so the limit pairs decide only whether each fixture is added.
                if (firstLimited)
                    fixtures.Add(CreateFixture(
                        Localizer.Pick(Resources.Messages.nN() + (index + 1), Resources.Messages.nn() + (index + 1)),
                        Resources.Messages.Fk(), Resources.Messages.nO(), extra));
                if (secondLimited)
                    fixtures.Add(CreateFixture(
                        Localizer.Pick(Resources.Messages.nN() + (index + 1), Resources.Messages.nn() + (index + 1)),
                        Resources.Messages.Fk(), Resources.Messages.no(), extra));
            }
        }

        // ── Assemble output ───────────────────────────────────────────────────
        result[Resources.Messages.nP()] = new JsonObject
        {
            [Resources.Messages.nL()] = ReadMatrix(ini, Resources.Messages.nf()),
            [Resources.Messages.nl()] = ReadMatrix(ini, Resources.Messages.nJ())
        };
        // Only one section is searched here, while BuildFromScene passes two to ReadSections.
        result[Resources.Messages.Fk()] = ReadSections(ini, Resources.Messages.np());
        // A missing entry is replaced rather than left null, so this key is always present in the
        // output.
        result[Resources.Messages.nQ()] = Get(ini, Resources.Messages.nq(), Resources.Messages.nR()) ?? Resources.Messages.aF();

        return result;
    }

    // Parses a bracketed comma-separated vector into a double array, returns null
    // if the string is absent, has fewer than four values or the magnitude is negligible.
    private static double[]? ParseVector(string? text)
    {
        double[]? values = ParseArray(text);
        // Writing !(x > 1e-6) also rejects a NaN magnitude. The length check runs first, so
        // Magnitude never indexes past a short array.
        return values is null || values.Length < 4 || !(Magnitude(values) > 1e-6) ? null : values;
    }

    private static JsonObject CreateFixture(
        string name,
        string place,
        string type,
        double[] values)
    {
        // Callers pass at least four values: values[0..2] become the position array and values[3]
        // a single number. The fifth flag is true only when a nonzero fifth value exists, while
        // the sixth is true when absent, so a four-value vector yields false and true.
        return new JsonObject
        {
            [Resources.Messages.Bu()] = name,
            [Resources.Messages.Bh()] = place,
            [Resources.Messages.en()] = type,
            [Resources.Messages.nr()] = new JsonArray(values[0], values[1], values[2]),
            [Resources.Messages.nS()] = values[3],
            [Resources.Messages.lD()] = values.Length > 4 && values[4] != 0,
            [Resources.Messages.fh()] = !(values.Length > 5) || values[5] != 0
        };
    }

    private static JsonObject ReadMatrix(
        Dictionary<string, Dictionary<string, string>> ini,
        string section)
    {
        // Each of eight output keys is copied only when its INI entry parses as a number; missing
        // or unparseable entries leave the key out rather than writing null, so the object may be
        // empty.
        JsonObject o = new();

        Add(Resources.Messages.ns(), Resources.Messages.nT());
        Add(Resources.Messages.nt(), Resources.Messages.nU());
        Add(Resources.Messages.nu(), Resources.Messages.nV());
        Add(Resources.Messages.nv(), Resources.Messages.nW());
        Add(Resources.Messages.nw(), Resources.Messages.nX());
        Add(Resources.Messages.nx(), Resources.Messages.nY());
        Add(Resources.Messages.ny(), Resources.Messages.nZ());
        Add(Resources.Messages.nz(), Resources.Messages.OA());

        return o;

        // Captures o, ini and section, so each call only names the output key and the INI entry.
        void Add(string key, string entry)
        {
            if (ParseDouble(Get(ini, section, entry)) is { } value) o[key] = value;
        }
    }

    private static JsonObject BuildFromScene(
        Dictionary<string, Dictionary<string, string>> ini,
        string name)
    {
        JsonArray fixtures = new();
        JsonObject result = BuildBase(ini, name, fixtures, Resources.Messages.Oa());
        result[Resources.Messages.nI()] = false;

        for (int index = 0; index < 8; index++)
        {
            // Each slot has its own section, named from a prefix plus the zero-based index;
            // missing slots are skipped without shifting the numbering of later ones.
            string section = Resources.Messages.OB() + index;
            if (!ini.ContainsKey(section)) continue;

            // Lowercased once before the Contains tests below; an empty type, or one containing
            // the excluded marker, skips the slot.
            string type = (Get(ini, section, Resources.Messages.en()) ?? Resources.Messages.aF()).ToLowerInvariant();
            if (type.Length == 0 || type.Contains(Resources.Messages.Ob())) continue;

            double[]? position = ParseArray(Get(ini, section, Resources.Messages.OC()));
            // Needs three numbers and a magnitude of at least 1e-6; unlike ParseVector, a
            // magnitude of exactly 1e-6 passes here.
            if (position is null || position.Length < 3 || Magnitude(position) < 1e-6) continue;

            // Size defaults to 0 when absent or unparseable. The two flags are stored as 1 or 0,
            // so CreateFixture reads them the same way as the fifth and sixth numbers of a general
            // vector; their defaults are false and true.
            double size = ParseDouble(Get(ini, section, Resources.Messages.Oc())) ?? 0;
            double[] values =
            {
                position[0], position[1], position[2], size,
                ParseBool(Get(ini, section, Resources.Messages.OD()), false) ? 1 : 0,
                ParseBool(Get(ini, section, Resources.Messages.Od()), true) ? 1 : 0
            };

            string? label = Get(ini, section, Resources.Messages.Bu());
            // A nonempty label is used unless it equals one marker value; otherwise the slot gets
            // the same generated name as in BuildFromGeneral.
            string fixtureName = label is { Length: > 0 } && label != Resources.Messages.bV()
                ? label
                : Localizer.Pick(Resources.Messages.nK() + (index + 1), Resources.Messages.nk() + (index + 1));

            // This marker takes precedence: a type containing it yields exactly one fixture,
            // whatever else it contains.
            if (type.Contains(Resources.Messages.nM()))
            {
                fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nM(), values));
            }
            else
            {
                // A type gets both fixture kinds when it contains the combined marker or both
                // single markers. Without the second marker it gets only the first kind, and with
                // just the second marker only the second kind, so a type containing neither still
                // yields one fixture.
                bool both = type.Contains(Resources.Messages.OE())
                            || (type.Contains(Resources.Messages.nL()) && type.Contains(Resources.Messages.Oe()));
                if (both || !type.Contains(Resources.Messages.Oe()))
                    fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nL(), values));
                if (both || type.Contains(Resources.Messages.Oe()))
                    fixtures.Add(CreateFixture(fixtureName, Resources.Messages.ni(), Resources.Messages.nl(), values));
            }
        }

        result[Resources.Messages.nP()] = new JsonObject
        {
            [Resources.Messages.nL()] = ReadCurve(ini, Resources.Messages.nG()),
            [Resources.Messages.nl()] = ReadCurve(ini, Resources.Messages.OF())
        };
        // Two sections are searched in order; for each flag, the first section holding its first
        // entry decides.
        result[Resources.Messages.Fk()] = ReadSections(ini, Resources.Messages.Of(), Resources.Messages.OG());
        result[Resources.Messages.nQ()] = Get(ini, Resources.Messages.Og(), Resources.Messages.nQ()) ?? Resources.Messages.aF();

        return result;
    }

    private static JsonObject ReadCurve(
        Dictionary<string, Dictionary<string, string>> ini,
        string section)
    {
        // Uses the same eight keys and entry names as ReadMatrix, read from the section passed in;
        // absent or non-numeric entries are left out.
        JsonObject o = new();

        Add(Resources.Messages.ns(), Resources.Messages.nT());
        Add(Resources.Messages.nt(), Resources.Messages.nU());
        Add(Resources.Messages.nu(), Resources.Messages.nV());
        Add(Resources.Messages.nv(), Resources.Messages.nW());
        Add(Resources.Messages.nw(), Resources.Messages.nX());
        Add(Resources.Messages.nx(), Resources.Messages.nY());
        Add(Resources.Messages.ny(), Resources.Messages.nZ());
        Add(Resources.Messages.nz(), Resources.Messages.OA());

        return o;

        void Add(string key, string entry)
        {
            if (ParseDouble(Get(ini, section, entry)) is { } value) o[key] = value;
        }
    }

    private static JsonObject BuildBase(
        Dictionary<string, Dictionary<string, string>> ini,
        string name,
        JsonArray fixtures,
        string kind)
    {
        JsonArray cells = new();
        // Layout and names come from the same section, and names are matched to layout groups by
        // position.
        string? layout = Get(ini, Resources.Messages.OH(), Resources.Messages.Oh());
        List<string> names = SplitList(Get(ini, Resources.Messages.OH(), Resources.Messages.OI()));
        int count = 0;

        // count advances for every parsed group, including those skipped below, so a name or
        // generated number always refers to the group's position in the layout.
        foreach (double[] cell in SplitGroups(layout))
        {
            count++;
            // A group needs at least four numbers and a positive fourth value; a fifth value of
            // exactly 0 also drops it, while any other fifth value, or none, keeps it.
            if (cell.Length < 4 || cell[3] <= 0) continue;
            if (cell.Length > 4 && cell[4] == 0) continue;

            // With layout [[0,0,0,1],[1,1,1,0],[2,2,2,3]] and names [a, ,c], the first cell is
            // named a, the second group is skipped, and the third takes c from names[2]. Had names
            // held only two entries, the third cell would get the generated prefix plus 2.
            string? cellName = count - 1 < names.Count ? names[count - 1] : null;
            bool generated = string.IsNullOrEmpty(cellName)
                             || cellName == Resources.Messages.bV()
                             || cellName == Resources.Messages.Oi();

            cells.Add(new JsonObject
            {
                [Resources.Messages.Bu()] = generated ? Resources.Messages.OJ() + (count - 1) : cellName,
                [Resources.Messages.jh()] = new JsonArray(cell[0], cell[1], cell[2]),
                [Resources.Messages.jf()] = cell[3]
            });
        }

        // fixtures is stored by reference and is still empty here; the caller fills it after this
        // returns.
        return new JsonObject
        {
            [Resources.Messages.hC()] = name,
            [Resources.Messages.IM()] = Resources.Messages.Oj() + kind,
            [Resources.Messages.OK()] = fixtures,
            [Resources.Messages.Ok()] = cells
        };
    }

    private static JsonObject ReadSections(
        Dictionary<string, Dictionary<string, string>> ini,
        params string[] sections)
    {
        // The second output key is read with a prefix different from its own name; the other two
        // use their key as the prefix.
        return new JsonObject
        {
            [Resources.Messages.OL()] = IsLimited(Resources.Messages.OL()),
            [Resources.Messages.Ol()] = IsLimited(Resources.Messages.OM()),
            [Resources.Messages.Om()] = IsLimited(Resources.Messages.Om())
        };

        // The first section that holds the value decides whether either value is below 255.
        bool IsLimited(string prefix)
        {
            // Values default to 255, so a missing second entry never makes a section limited. A
            // section lacking the first entry is passed over even if it holds the second. If the
            // first section lacks it and the next holds 255 and 10, the result is true; if no
            // section holds it, false.
            foreach (string section in sections)
            {
                double first = ParseDouble(Get(ini, section,
                    prefix + Resources.Messages.Ow())) ?? 255;
                double second = ParseDouble(Get(ini, section,
                    prefix + Resources.Messages.OX())) ?? 255;
                // An entry that exists but does not parse still ends the search, counting as 255.
                if (Get(ini, section, prefix + Resources.Messages.Ow()) is not null) return first < 255 || second < 255;
            }
            return false;
        }
    }

    private static JsonObject ReadXmlSettings(XElement root)
    {
        JsonObject res = new();
        // Without the container element the result is an empty object, which FromText still
        // attaches.
        XElement? ios = root.Element(Resources.Messages.ON());
        if (ios is null) return res;
        Add(Resources.Messages.On(), Resources.Messages.OO()); Add(Resources.Messages.Oo(), Resources.Messages.OP());
        Add(Resources.Messages.Op(), Resources.Messages.OQ()); Add(Resources.Messages.Oq(), Resources.Messages.OR());
        Add(Resources.Messages.Or(), Resources.Messages.OS()); Add(Resources.Messages.Os(), Resources.Messages.OT());
        Add(Resources.Messages.Ot(), Resources.Messages.OU()); Add(Resources.Messages.Ou(), Resources.Messages.OV());
        Add(Resources.Messages.Ov(), Resources.Messages.OW());
        return res;

        // Reads one attribute of the named child, splits it on commas and stores each nonempty
        // trimmed part under prefix, separator and position. The index counts empty parts too, so
        // "1, ,3" stores parts 0 and 2 and leaves 1 out.
        void Add(string element, string prefix)
        {
            string? value = (string?)ios!.Element(element)?.Attribute(Resources.Messages.Dd());
            if (value is null) return;
            string[] parts = value.Split(',');
            for (int index = 0; index < parts.Length; index++)
            {
                string part = parts[index].Trim();
                if (part.Length > 0)
                    res[$"{prefix}{Resources.Messages.X()}{index}"] = part;
            }
        }
    }

    // ═════════════════════════════════════════════════════════════════════════
    //  INI parser
    // ═════════════════════════════════════════════════════════════════════════

    internal static Dictionary<string, Dictionary<string, string>> ParseIni(string text)
    {
        // Section and key lookups ignore case; a section header seen twice reuses its dictionary,
        // so entries merge and a repeated key keeps the last value.
        Dictionary<string, Dictionary<string, string>> sections = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;

        // Use \n as the sole line delimiter.
        // .Trim() on each line handles \r from \r\n endings, tabs, and spaces.
        // Avoid \r as a delimiter — mixed \r\n / \r\n\r\n endings produce spurious
        // empty entries that can shift parser state by one line.
        foreach (string rawLine in text.Split('\n'))
        {
            string line = rawLine.Trim();
            // Blank lines and lines starting with # or ; are ignored; text after a value is kept
            // as part of that value.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string sectionName = line.Substring(1, line.Length - 2).Trim();
                if (!sections.TryGetValue(sectionName, out current))
                    sections[sectionName] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                int separator = line.IndexOf('=');
                // Lines without '=', or starting with it, are skipped, as are pairs before the
                // first header. Only the first '=' splits, so a value may contain more.
                if (separator <= 0 || current is null) continue;
                current[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        return sections;
    }

    private static string? Get(
        Dictionary<string, Dictionary<string, string>> ini,
        string section, string key)
        => ini.TryGetValue(section, out Dictionary<string, string>? entries)
           && entries.TryGetValue(key, out string? value)
            ? value
            : null;


    /// <summary>
    /// Uses invariant culture and NumberStyles.Float, so "1.5e3" parses but "1,5" or thousands
    /// separators do not; any failure returns null.
    /// </summary>
    private static double? ParseDouble(string? text) =>
        text is not null && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;



    /// <summary>
    /// A null text returns the fallback, but any present text, even blank, is true only when it
    /// matches one of two values.
    /// </summary>
    private static bool ParseBool(string? text, bool fallback = false) =>
        text is null ? fallback : text.Trim().Equals(Resources.Messages.DH(), StringComparison.OrdinalIgnoreCase) || text.Trim() == Resources.Messages.By();
    /// <summary>Parses "[a, b, c]" format into a double array.</summary>
    private static double[]? ParseArray(string? text)
    {
        // TrimStart and TrimEnd remove every leading '[' and trailing ']', and empty items are
        // dropped, so "[1,,2]" gives [1,2] and "[]" an empty array rather than null. One
        // non-numeric item makes the whole result null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        string[] parts = text.Trim().TrimStart('[').TrimEnd(']')
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        double[] values = new double[parts.Length];
        for (int index = 0; index < parts.Length; index++)
            if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
                return null;
        return values;
    }

    /// <summary>
    /// Splits a nested list string into a list of double arrays,
    /// one per inner bracketed group.
    /// </summary>
    private static List<double[]> SplitGroups(string? text)
    {
        // Only groups closing at depth 2 are parsed, so a flat list like [1,2,3] yields nothing;
        // [[1,2,3,4],[5,6,7,8]] yields two arrays. A group that ParseArray rejects is left out
        // with no placeholder, so later groups move up one place.
        List<double[]> groups = new();
        if (string.IsNullOrWhiteSpace(text)) return groups;
        int depth = 0;
        int start = -1;
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] == '[')
            {
                depth++;
                if (depth == 2) start = index; // depth 2 = inside one bracket group
            }
            else if (text[index] == ']')
            {
                if (depth == 2 && start >= 0)
                {
                    double[]? group = ParseArray(text[start..(index + 1)]);
                    if (group is not null) groups.Add(group);
                    start = -1;
                }
                depth--;
            }
        }
        return groups;
    }

    private static List<string> SplitList(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();
        // Unlike ParseArray, empty items are kept, so a blank name still occupies its position and
        // names stay aligned with layout groups.
        return text.Trim().TrimStart('[').TrimEnd(']').Split(',').Select(item => item.Trim()).ToList();
    }

    /// <summary>
    /// Uses only the first three values, treating them as a point; every caller checks the length
    /// first.
    /// </summary>
    private static double Magnitude(double[] values)
        => Math.Sqrt(values[0] * values[0] + values[1] * values[1] + values[2] * values[2]);
}
