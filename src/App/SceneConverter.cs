/*
 * Builds a compact scene object from a nested JSON document, and separately flattens nested string
 * groups into one object. BuildScene follows a fixed path to a settings object. Input and output
 * items, filtered by a lowercased kind string, become signal entries through AddSignal, which
 * drops zero-length vectors. Lights are kept only when enabled and with a positive amount.
 * ReadDouble and ReadBool read missing or differently typed values as null or false, so absent
 * fields fall back to defaults.
 */
using System.Text.Json.Nodes;
namespace App {
    internal static class SceneConverter {
        public static JsonObject BuildScene(JsonObject document, string label) {
            // Each step is null-conditional, so any missing level leaves container, model and
            // settings null.
            var container = document?[Resources.Messages.Hy()]?[Resources.Messages.HZ()];
            var model = container?[Resources.Messages.Hz()];
            // Settings counts only when it is a JsonObject; any other node type leads to the early
            // return below.
            var settings = model?[Resources.Messages.hA()] as JsonObject;
            var signals = new JsonArray();
            var lights = new JsonArray();

            // The signals and lights arrays are placed in the scene now and filled later, so
            // entries added to them still appear in the returned object.
            var scene = new JsonObject {
                [Resources.Messages.hC()] = label,
                [Resources.Messages.nQ()] = model?[Resources.Messages.nQ()]?.ToString() ?? Resources.Messages.aF(),
                [Resources.Messages.OK()] = signals,
                [Resources.Messages.Ok()] = lights,
                [Resources.Messages.IM()] = Resources.Messages.mb(),
            };
            // Without settings, the scene keeps its empty arrays and gets no nP or Fk entries.
            if (settings == null) return scene;

            scene[Resources.Messages.nP()] = new JsonObject {
                [Resources.Messages.nL()] = ReadNumericFields(settings[Resources.Messages.Ox()]),
                [Resources.Messages.nl()] = ReadNumericFields(settings[Resources.Messages.OY()]),
            };
            // Each flag comes from HasLimits on a child of the settings' Fk object; the Ol entry
            // is read from the OM child.
            scene[Resources.Messages.Fk()] = new JsonObject {
                [Resources.Messages.OL()] = HasLimits(settings[Resources.Messages.Fk()]?[Resources.Messages.OL()]),
                [Resources.Messages.Ol()] = HasLimits(settings[Resources.Messages.Fk()]?[Resources.Messages.OM()]),
                [Resources.Messages.Om()] = HasLimits(settings[Resources.Messages.Fk()]?[Resources.Messages.Om()]),
            };

            var inputItems = settings[Resources.Messages.Oy()]?[Resources.Messages.OK()]?.AsArray() ?? new JsonArray();
            foreach (var item in inputItems) {
                // A missing kind falls back to aF(). The lowercased result is what IsExcluded and
                // the Contains checks see.
                string kind = ((string?)item?[Resources.Messages.OZ()] ?? Resources.Messages.aF()).ToLowerInvariant();
                var signal = item?[Resources.Messages.Oz()];
                if (signal == null || IsExcluded(kind)) continue;

                string name = (string?)item[Resources.Messages.Bu()] ?? Resources.Messages.aF();
                bool firstFlag = ReadBool(signal[Resources.Messages.oA()]);
                bool secondFlag = ReadBool(signal[Resources.Messages.oa()]);

                // For nM kinds, one signal is added from the oB vector, and the ob vector is used
                // instead when oB is zero.
                if (kind.Contains(Resources.Messages.nM())) {
                    var node = IsZeroVector(signal[Resources.Messages.oB()]) ? signal[Resources.Messages.ob()] : signal[Resources.Messages.oB()];
                    AddSignal(signals, name, Resources.Messages.ni(), Resources.Messages.nM(), node, firstFlag, secondFlag);
                } else {
                    // && binds tighter than ||. So a kind with neither nL nor Oe (nor OE) gets a
                    // first signal only when ob is non-zero, and a kind with only Oe gets just the
                    // second signal.
                    bool both = kind.Contains(Resources.Messages.OE()) || (kind.Contains(Resources.Messages.nL()) && kind.Contains(Resources.Messages.Oe()));
                    bool addFirst = both || kind.Contains(Resources.Messages.nL()) || !kind.Contains(Resources.Messages.Oe()) && !IsZeroVector(signal[Resources.Messages.ob()]);
                    bool addSecond = both || kind.Contains(Resources.Messages.Oe());

                    if (addFirst) AddSignal(signals, name, Resources.Messages.ni(), Resources.Messages.nL(), signal[Resources.Messages.ob()], firstFlag, secondFlag);
                    // The second signal prefers the oC vector and falls back to ob when oC is
                    // zero.
                    if (addSecond) AddSignal(signals, name, Resources.Messages.ni(), Resources.Messages.nl(), IsZeroVector(signal[Resources.Messages.oC()]) ? signal[Resources.Messages.ob()] : signal[Resources.Messages.oC()], firstFlag, secondFlag);
                }
            }

            var outputItems = settings[Resources.Messages.Oy()]?[Resources.Messages.oc()]?.AsArray() ?? new JsonArray();
            foreach (var item in outputItems) {
                // Output items take their kind from the nM key, not OZ as input items do.
                string kind = ((string?)item?[Resources.Messages.nM()] ?? Resources.Messages.aF()).ToLowerInvariant();
                var signal = item?[Resources.Messages.oD()];
                if (signal == null || IsExcluded(kind)) continue;

                string name = (string?)item[Resources.Messages.Bu()] ?? Resources.Messages.aF();
                bool firstFlag = ReadBool(signal[Resources.Messages.oA()]);
                bool secondFlag = ReadBool(signal[Resources.Messages.oa()]);

                // The od and oE vectors are checked separately, so one output item can add zero,
                // one or two signals, all in group Fk.
                if (!IsZeroVector(signal[Resources.Messages.od()])) AddSignal(signals, name, Resources.Messages.Fk(), Resources.Messages.no(), signal[Resources.Messages.od()], firstFlag, secondFlag);
                if (!IsZeroVector(signal[Resources.Messages.oE()])) AddSignal(signals, name, Resources.Messages.Fk(), Resources.Messages.nO(), signal[Resources.Messages.oE()], firstFlag, secondFlag);
            }

            var lightItems = settings[Resources.Messages.oe()]?[Resources.Messages.oe()]?.AsArray() ?? new JsonArray();
            foreach (var light in lightItems) {
                double amount = ReadDouble(light?[Resources.Messages.oF()]) ?? 0;
                double enabledValue = ReadDouble(light?[Resources.Messages.of()]) ?? 0;
                // A missing amount or enabled value reads as 0, so such lights are skipped. For
                // example, enabled 1 with amount 0.5 is kept, and enabled 0 is dropped.
                if (enabledValue == 0 || amount <= 0) continue;
                var position = light[Resources.Messages.oG()];
                lights.Add(new JsonObject {
                    [Resources.Messages.Bu()] = (string?)light[Resources.Messages.Bu()] ?? Resources.Messages.aF(),
                    [Resources.Messages.jh()] = new JsonArray { ReadDouble(position?[Resources.Messages.gP()]) ?? 0, ReadDouble(position?[Resources.Messages.kB()]) ?? 0, ReadDouble(position?[Resources.Messages.kb()]) ?? 0 },
                    [Resources.Messages.jf()] = amount
                });
            }
            return scene;
        }
        /// <summary>
        /// Collects every non-blank string found under a seven-level path. Any missing or
        /// non-object level returns an empty object.
        /// </summary>
        public static JsonObject FlattenStrings(JsonObject document) {
            var result = new JsonObject();
            var groups = document?[Resources.Messages.Hy()]?[Resources.Messages.HZ()]?[Resources.Messages.og()]?[Resources.Messages.oH()]?[Resources.Messages.kT()]?[Resources.Messages.oh()]?[Resources.Messages.oI()] as JsonObject;
            if (groups == null) return result;

            foreach (var group in groups) {
                // Keys of entries in groups whose name contains oi() get oJ() put in front of
                // them.
                bool prefixed = group.Key.Contains(Resources.Messages.oi());
                if (group.Value is not JsonObject entries) continue;
                foreach (var entry in entries) {
                    string text;
                    // A non-string value makes the explicit conversion throw, and the catch skips
                    // that entry. Null and whitespace texts are dropped on the next line, and a
                    // later duplicate key overwrites an earlier one.
                    try { text = (string)entry.Value!; } catch { continue; }
                    if (!string.IsNullOrWhiteSpace(text)) result[prefixed ? Resources.Messages.oJ() + entry.Key : entry.Key] = text;
                }
            }
            return result;
        }
        private static void AddSignal(JsonArray target, string name, string group, string kind, JsonNode? node,
                             bool firstFlag, bool secondFlag) {
            // A null node counts as zero in IsZeroVector, so the indexing below only runs on a
            // non-null node.
            if (IsZeroVector(node)) return;
            var vector = node[Resources.Messages.oj()];
            target.Add(new JsonObject {
                [Resources.Messages.Bu()] = name,
                [Resources.Messages.Bh()] = group,
                [Resources.Messages.en()] = kind,
                [Resources.Messages.nr()] = new JsonArray { ReadDouble(vector?[Resources.Messages.gP()]) ?? 0, ReadDouble(vector?[Resources.Messages.kB()]) ?? 0, ReadDouble(vector?[Resources.Messages.kb()]) ?? 0 },
                [Resources.Messages.nS()] = ReadDouble(node[Resources.Messages.oK()]) ?? 0,
                [Resources.Messages.lD()] = firstFlag,
                [Resources.Messages.fh()] = secondFlag
            });
        }
        /// <summary>
        /// Only the eight fixed keys are copied, and each only when its value reads as a number. A
        /// null source yields an empty object.
        /// </summary>
        internal static JsonObject ReadNumericFields(JsonNode? source) {
            var result = new JsonObject();
            foreach (string key in new[] { Resources.Messages.ns(), Resources.Messages.nt(), Resources.Messages.nu(), Resources.Messages.nv(), Resources.Messages.nw(), Resources.Messages.nx(), Resources.Messages.ny(), Resources.Messages.nz() }) {
                if (ReadDouble(source?[key]) is double number) result[key] = number;
            }
            return result;
        }
        /// <summary>
        /// Absent values default to 255 and so do not count. The result is true if either the ok or
        /// the oL value is below 255; for example, ok = 100 gives true.
        /// </summary>
        private static bool HasLimits(JsonNode? source) =>
            (ReadDouble(source?[Resources.Messages.ok()]) ?? 255) < 255 || (ReadDouble(source?[Resources.Messages.oL()]) ?? 255) < 255;
        /// <summary>
        /// An empty kind is always excluded. Otherwise kinds containing Ob, or exactly equal to cm
        /// or GJ, are excluded.
        /// </summary>
        private static bool IsExcluded(string kind) => kind.Length == 0 || kind.Contains(Resources.Messages.Ob()) || kind == Resources.Messages.cm() || kind == Resources.Messages.GJ();
        private static bool IsZeroVector(JsonNode? source) {
            var vector = source?[Resources.Messages.oj()];
            double a = ReadDouble(vector?[Resources.Messages.gP()]) ?? 0, b = ReadDouble(vector?[Resources.Messages.kB()]) ?? 0, c = ReadDouble(vector?[Resources.Messages.kb()]) ?? 0;
            // Compares the squared length of the oj vector, with missing parts taken as 0, against
            // 1e-12, which means a length below 1e-6.
            return a * a + b * b + c * c < 1e-12;
        }
        /// <summary>
        /// Only a JsonValue convertible to double yields a number; objects, arrays, null and
        /// non-numeric values give null.
        /// </summary>
        private static double? ReadDouble(JsonNode? source) => source is JsonValue v && v.TryGetValue(out double d) ? d : null;
        /// <summary>
        /// Only a JSON value holding boolean true gives true; anything else, including a missing
        /// node, gives false.
        /// </summary>
        private static bool ReadBool(JsonNode? source) => source is JsonValue v && v.TryGetValue(out bool b) && b;
    }
}
