/*
 * Handles node-level work on the open session: browsing the address space into a flat list of
 * variables, writing values to nodes, and converting robot signal levels into each node's value
 * type. BrowseTreeAsync runs NodeWalker, which recurses through object nodes via
 * BrowseReferencesAsync, then reads each found variable's data type and access level in batches.
 * Both write paths take the target type first from the last value read for the node, held in
 * _values under _lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App;
using Opc.Ua;
using Opc.Ua.Client;

namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    /// <summary>
    /// Returns an ok flag and whether the walk stopped at a limit. On success it also returns one
    /// item per variable, holding its node id, path, type name and writable flag.
    /// </summary>
    public async Task<JsonObject> BrowseTreeAsync(string start, int maxDepth = 10, int maxCount = 20000)
    {
        var walker = new NodeWalker { maxDepth = maxDepth, maxCount = maxCount, session = _session };
        if (walker.session?.Connected != true)
            return new JsonObject
            {
                [ResourceStrings.OkKey()] = false,
                [ResourceStrings.MessageKey()] = Localizer.Pick(ResourceStrings.BrowseNotConnected(), ResourceStrings.BrowseNotConnectedEn()),
            };
        walker.vars = new List<(NodeId, string)>();
        walker.seen = new HashSet<NodeId>();
        // A blank start browses from the standard Objects folder; any other text goes to
        // NodeId.Parse, which throws on malformed input.
        var root = string.IsNullOrWhiteSpace(start) ? ObjectIds.ObjectsFolder : NodeId.Parse(start);
        walker.truncated = false;
        await walker.WalkAsync(root, "", 0);

        var items = new JsonArray();
        // Reads 500 variables per request with two attributes each, so 1200 variables take reads
        // of 1000, 1000 and 400 ReadValueIds.
        for (int offset = 0; offset < walker.vars.Count; offset += 500)
        {
            var batch = walker.vars.Skip(offset).Take(500).ToList();
            var ids = new ReadValueIdCollection();
            foreach (var (node, _) in batch)
            {
                ids.Add(new ReadValueId { NodeId = node, AttributeId = Attributes.DataType });
                ids.Add(new ReadValueId { NodeId = node, AttributeId = Attributes.UserAccessLevel });
            }
            var resp = await walker.session.ReadAsync(null, 0, TimestampsToReturn.Neither, ids, CancellationToken.None);
            for (int i = 0; i < batch.Count; i++)
            {
                // Results follow the order they were added: index 2i is variable i's data type and
                // 2i+1 is its user access level.
                var dataType = resp.Results[2 * i].Value as NodeId;
                // A missing access level counts as 0. Bit value 2 is CurrentWrite, so it marks the
                // variable as writable for this user.
                byte access = resp.Results[2 * i + 1].Value is byte b ? b : (byte)0;
                items.Add(new JsonObject
                {
                    [ResourceStrings.NodeIdKey()] = batch[i].Item1.ToString(),
                    [ResourceStrings.PathKey()] = batch[i].Item2,
                    [ResourceStrings.TypeKey()] = TypeName(dataType),
                    [ResourceStrings.WritableKey()] = (access & 2) != 0,
                });
            }
        }
        return new JsonObject
        {
            [ResourceStrings.OkKey()] = true,
            [ResourceStrings.ItemsKey()] = items,
            [ResourceStrings.TruncatedKey()] = walker.truncated,
        };
    }

    /// <summary>
    /// Lists forward hierarchical references, subtypes included, to objects and variables only. It
    /// follows continuation points with BrowseNext until the server returns none, so paged child
    /// lists are read in full.
    /// </summary>
    private static async Task<List<ReferenceDescription>> BrowseReferencesAsync(ISession session, NodeId node)
    {
        var descriptions = new BrowseDescriptionCollection
        {
            new BrowseDescription
            {
                NodeId = node,
                BrowseDirection = BrowseDirection.Forward,
                ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                IncludeSubtypes = true,
                NodeClassMask = (uint)(NodeClass.Object | NodeClass.Variable),
                ResultMask = (uint)BrowseResultMask.All,
            }
        };
        var list = new List<ReferenceDescription>();
        var first = (await session.BrowseAsync(null, null, 0, descriptions, CancellationToken.None)).Results[0];
        list.AddRange(first.References);
        var continuation = first.ContinuationPoint;
        while (continuation != null && continuation.Length != 0)
        {
            var next = await session.BrowseNextAsync(null, false,
                new ByteStringCollection { continuation }, CancellationToken.None);
            list.AddRange(next.Results[0].References);
            continuation = next.Results[0].ContinuationPoint;
        }
        return list;
    }

    /// <summary>
    /// Numeric ids 1 to 12 in namespace 0 are the built-in types, so 11 gives Double. Other
    /// namespace-0 numeric ids get the unknown prefix plus the id, and anything else gets the
    /// unknown-type text. The names match the keys of DefaultForType.
    /// </summary>
    private static string TypeName(NodeId? dataType)
    {
        if (dataType == null || dataType.NamespaceIndex != 0 || dataType.IdType != IdType.Numeric)
            return ResourceStrings.UnknownType();
        return (uint)dataType.Identifier switch
        {
            1 => "Boolean",
            2 => "SByte",
            3 => "Byte",
            4 => "Int16",
            5 => "UInt16",
            6 => "Int32",
            7 => "UInt32",
            8 => "Int64",
            9 => "UInt64",
            10 => "Float",
            11 => "Double",
            12 => "String",
            _ => ResourceStrings.UnknownTypePrefix() + dataType.Identifier?.ToString(),
        };
    }

    /// <summary>
    /// Writes the current level of each mapped robot signal in one request. A mapping is skipped
    /// when its robot is missing or offline, the signal has no level, or the value's invariant text
    /// equals the last text written to that node. Only good results update _written, so rejected
    /// writes are retried next time. Errors become warnings instead of reaching the fire-and-forget
    /// caller or the poll loop.
    /// </summary>
    private async Task WriteMapsAsync(List<SignalMapping> maps)
    {
        // Captured once, so DropSessionAsync clearing _session midway does not affect this write.
        var session = _session;
        if (session == null || !session.Connected) return;
        var writes = new WriteValueCollection();
        var pending = new List<(string, string)>();
        foreach (var map in maps)
        {
            var robot = _sessionOf(map.RobotId);
            double? level = robot?.Online == true ? robot.GetSignal(map.Signal) : null;
            if (!level.HasValue) continue;
            object? current;
            lock (_lock) _values.TryGetValue(map.NodeId, out current);
            var value = ConvertForTarget(level.Value, map.Invert, current);
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (_lock)
            {
                if (_written.TryGetValue(map.NodeId, out var last) && last == text) continue;
            }
            writes.Add(new WriteValue
            {
                NodeId = NodeId.Parse(map.NodeId),
                AttributeId = Attributes.Value,
                Value = new DataValue(new Variant(value)),
            });
            // Kept index-aligned with writes, so resp.Results[i] belongs to pending[i].
            pending.Add((map.NodeId, text!));
        }
        if (writes.Count == 0) return;
        try
        {
            var resp = await session.WriteAsync(null, writes, CancellationToken.None);
            for (int i = 0; i < pending.Count; i++)
            {
                if (StatusCode.IsGood(resp.Results[i]))
                {
                    lock (_lock) _written[pending[i].Item1] = pending[i].Item2;
                    continue;
                }
                Warn(Localizer.Pick(
                    $"{ResourceStrings.WriteRejected()}{pending[i].Item1}{ResourceStrings.WriteRejectedStatus()}{resp.Results[i]}",
                    $"{ResourceStrings.WriteRejectedEn()}{pending[i].Item1}{ResourceStrings.WriteRejectedStatusEn()}{resp.Results[i]}"));
            }
        }
        catch (Exception ex)
        {
            Warn(Localizer.Pick(ResourceStrings.WriteFailed(), ResourceStrings.WriteFailedEn()) + ErrText(ex));
        }
    }

    /// <summary>
    /// Returns null on a good status and localized error text otherwise. A JSON bool or number is
    /// shaped by ConvertForTarget to the type of the last read value, or else to the zero that
    /// DefaultForType gives for the type name. Other values are cast to string.
    /// </summary>
    public async Task<string?> WriteNodeValueAsync(string nodeId, JsonNode? value, string? type = null)
    {
        var session = _session;
        if (session == null || !session.Connected)
            return Localizer.Pick(ResourceStrings.WriteNotConnected(), ResourceStrings.WriteNotConnectedEn());
        if (string.IsNullOrWhiteSpace(nodeId) || ParseNodeId(nodeId) == null)
            return Localizer.Pick(ResourceStrings.InvalidNodeId(), ResourceStrings.InvalidNodeIdEn()) + nodeId;
        object? current;
        lock (_lock) _values.TryGetValue(nodeId, out current);
        // Example: a node never read, with type "Int16" and value 7.6, gives (short)8. With no
        // type either, a bool falls back to bool and a number to double.
        current ??= DefaultForType(type);
        object? converted;
        if (value is JsonValue jb && jb.TryGetValue<bool>(out var flag))
            converted = ConvertForTarget(flag ? 1 : 0, false, current ?? false);
        else if (value is JsonValue jd && jd.TryGetValue<double>(out var number))
            converted = ConvertForTarget(number, false, current ?? 0d);
        else
            converted = (string?)value;
        var resp = await session.WriteAsync(null, new WriteValueCollection
        {
            new WriteValue
            {
                NodeId = NodeId.Parse(nodeId),
                AttributeId = Attributes.Value,
                Value = new DataValue(new Variant(converted)),
            }
        }, CancellationToken.None);
        return StatusCode.IsGood(resp.Results[0])
            ? null
            : Localizer.Pick(ResourceStrings.WriteStatus(), ResourceStrings.WriteStatusEn()) + resp.Results[0].ToString();
    }

    /// <summary>
    /// on is whether the level is nonzero, flipped by invert. Without invert, integer targets get
    /// the rounded level, clamped at 0 for unsigned types and to range for byte and sbyte; with
    /// invert, numeric targets get 1 or 0. Bool, string and unknown targets get on. Examples: level
    /// 300 to byte gives 255, and -3 to uint gives 0.
    /// </summary>
    private static object ConvertForTarget(double value, bool invert, object? target)
    {
        bool on = (value != 0) ^ invert;
        return target switch
        {
            bool => on,
            int => invert ? (on ? 1 : 0) : (int)Math.Round(value),
            uint => invert ? (uint)(on ? 1 : 0) : (uint)Math.Max(0d, Math.Round(value)),
            short => (short)(invert ? (on ? 1 : 0) : Math.Round(value)),
            ushort => (ushort)(invert ? (on ? 1 : 0) : Math.Max(0d, Math.Round(value))),
            long => invert ? (on ? 1 : 0) : (long)Math.Round(value),
            byte => (byte)(invert ? (on ? 1 : 0) : Math.Clamp(Math.Round(value), 0d, 255d)),
            sbyte => (sbyte)(invert ? (on ? 1 : 0) : Math.Clamp(Math.Round(value), -128d, 127d)),
            ulong => invert ? (ulong)(on ? 1 : 0) : (ulong)Math.Max(0d, Math.Round(value)),
            float => invert ? (on ? 1f : 0f) : (float)value,
            double => invert ? (on ? 1d : 0d) : value,
            string => on ? ResourceStrings.TrueText() : ResourceStrings.FalseText(),
            _ => on,
        };
    }

    /// <summary>
    /// Gives a zero of the matching CLR type for each TypeName name, so ConvertForTarget takes the
    /// right branch; unknown names give null.
    /// </summary>
    private static object? DefaultForType(string? type) => type switch
    {
        "Boolean" => false,
        "SByte" => (sbyte)0,
        "Byte" => (byte)0,
        "Int16" => (short)0,
        "UInt16" => (ushort)0,
        "Int32" => 0,
        "UInt32" => 0u,
        "Int64" => 0L,
        "UInt64" => 0ul,
        "Float" => 0f,
        "Double" => 0d,
        "String" => "",
        _ => null,
    };

    /// <summary>
    /// Reduces a read value to on or off for input mappings. Strings are on only when their trimmed
    /// text equals one of four configured true words, and other convertible values are on when
    /// nonzero. Null, DateTime and other types give null.
    /// </summary>
    private static bool? ToBool(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case bool b:
                return b;
            case string s:
                var text = s.Trim();
                return text == ResourceStrings.TrueText() || text == ResourceStrings.TrueVariant1()
                       || text == ResourceStrings.TrueVariant2() || text == ResourceStrings.TrueVariant3();
            case IConvertible c when c is not DateTime:
                return Convert.ToDouble(c, CultureInfo.InvariantCulture) != 0;
            default:
                return null;
        }
    }

    public void Dispose()
    {
        try { _loop?.Cancel(); } catch { }
        try { _session?.Dispose(); } catch { }
    }

    /// <summary>
    /// Holds one browse's state, which BrowseTreeAsync fills in before WalkAsync runs; vars and
    /// seen are null until then.
    /// </summary>
    private sealed class NodeWalker
    {
        public int maxDepth;
        public List<(NodeId, string)> vars = null!;
        public int maxCount;
        public bool truncated;
        public ISession? session;
        public HashSet<NodeId> seen = null!;

        /// <summary>
        /// Walks depth-first: the root is depth 0 and each object child is walked at depth+1. With
        /// maxDepth 10, objects at depth 11 are not browsed and truncated is set.
        /// </summary>
        internal async Task WalkAsync(NodeId node, string path, int depth)
        {
            if (depth > maxDepth || vars.Count >= maxCount)
            {
                truncated = true;
                return;
            }
            foreach (var reference in await BrowseReferencesAsync(session!, node))
            {
                var id = ExpandedNodeId.ToNodeId(reference.NodeId, session!.NamespaceUris);
                // seen makes a node reached by several paths appear once and ends reference
                // cycles; unmapped ids and standard-namespace objects are skipped.
                if (id == null || !seen.Add(id)
                    || (id.NamespaceIndex == 0 && reference.NodeClass == NodeClass.Object))
                    continue;
                var name = reference.DisplayName?.Text ?? reference.BrowseName?.Name ?? id.ToString();
                var full = path.Length == 0 ? name : path + ResourceStrings.PathSeparator() + name;
                if (reference.NodeClass == NodeClass.Variable)
                {
                    vars.Add((id, full));
                    // Checked after each add, so at most maxCount variables are collected.
                    if (vars.Count >= maxCount)
                    {
                        truncated = true;
                        return;
                    }
                }
                else if (reference.NodeClass == NodeClass.Object)
                {
                    await WalkAsync(id, full, depth + 1);
                }
            }
        }
    }
}
