// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua), which can't be had here: node ids, values,
// status codes and the request/response shapes that the OPC files use. No server traffic lives here.
namespace Opc.Ua;

public enum IdType { Numeric, String, Guid, Opaque }

public sealed class NodeId
{
    internal NodeId(ushort ns, IdType idType, object identifier)
    {
        NamespaceIndex = ns;
        IdType = idType;
        Identifier = identifier;
    }

    public ushort NamespaceIndex { get; }
    public IdType IdType { get; }
    public object Identifier { get; }

    /// <summary>Reads "[ns=N;]i=…", "s=…", "g=…" or "b=…"; anything else throws.</summary>
    public static NodeId Parse(string text)
    {
        ushort ns = 0;
        var rest = text;
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            int semi = rest.IndexOf(';');
            if (semi < 0) throw new FormatException("Invalid NodeId: " + text);
            ns = ushort.Parse(rest.AsSpan(3, semi - 3));
            rest = rest[(semi + 1)..];
        }
        if (rest.Length < 2 || rest[1] != '=') throw new FormatException("Invalid NodeId: " + text);
        var value = rest[2..];
        return rest[0] switch
        {
            'i' => new NodeId(ns, IdType.Numeric, uint.Parse(value)),
            's' => new NodeId(ns, IdType.String, value),
            'g' => new NodeId(ns, IdType.Guid, Guid.Parse(value)),
            'b' => new NodeId(ns, IdType.Opaque, Convert.FromBase64String(value)),
            _ => throw new FormatException("Invalid NodeId: " + text),
        };
    }

    public override string ToString()
    {
        var id = Identifier is byte[] b ? Convert.ToBase64String(b) : Identifier.ToString();
        var kind = IdType switch { IdType.Numeric => "i", IdType.String => "s", IdType.Guid => "g", _ => "b" };
        return (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + kind + "=" + id;
    }

    public override bool Equals(object? obj) => obj is NodeId other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

public sealed class ExpandedNodeId
{
    internal NodeId? Inner { get; init; }

    /// <summary>
    /// The stub ignores the namespace table and returns the wrapped id; the OPC UA stack resolves a
    /// namespace URI through the table.
    /// </summary>
    public static NodeId? ToNodeId(ExpandedNodeId? id, NamespaceTable namespaces) => id?.Inner;
}

public sealed class NamespaceTable { }

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new(0, IdType.Numeric, 85u);
}

public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(0, IdType.Numeric, 33u);
}

public static class Attributes
{
    public const uint Value = 13;
    public const uint DataType = 14;
    public const uint UserAccessLevel = 18;
}

public readonly struct StatusCode
{
    internal StatusCode(uint code) => Code = code;
    internal uint Code { get; }

    public static bool IsGood(StatusCode status) => (status.Code & 0xC0000000) == 0;
    public override string ToString() => "0x" + Code.ToString("X8");
}

public static class StatusCodes
{
    public const uint BadSecurityChecksFailed = 0x80130000;
    internal const uint BadCertificateTimeInvalid = 0x80140000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadCertificateRevoked = 0x801D0000;
    internal const uint BadConfigurationError = 0x80890000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadCertificateChainIncomplete = 0x810D0000;
    public const uint BadCertificatePolicyCheckFailed = 0x81140000;
}

public sealed class ServiceResultException : Exception
{
    public ServiceResultException(uint statusCode, string message) : base(message) => StatusCode = statusCode;

    public uint StatusCode { get; }
}

public sealed class Variant
{
    public Variant(object? value) => Value = value;
    internal object? Value { get; }
}

public sealed class DataValue
{
    public DataValue(Variant value) => Value = value.Value;

    public object? Value { get; }
    public StatusCode StatusCode { get; init; }
}

public enum TimestampsToReturn { Neither }

public sealed class ReadValueId
{
    public NodeId NodeId { get; set; } = null!;
    public uint AttributeId { get; set; }
}

public sealed class ReadValueIdCollection : List<ReadValueId>
{
    public ReadValueIdCollection() { }
    public ReadValueIdCollection(IEnumerable<ReadValueId> items) : base(items) { }
}

public sealed class WriteValue
{
    public NodeId NodeId { get; set; } = null!;
    public uint AttributeId { get; set; }
    public DataValue Value { get; set; } = null!;
}

public sealed class WriteValueCollection : List<WriteValue> { }

public enum BrowseDirection { Forward }

[Flags]
public enum NodeClass { Object = 1, Variable = 2 }

public enum BrowseResultMask { All = 63 }

public sealed class BrowseDescription
{
    public NodeId NodeId { get; set; } = null!;
    public BrowseDirection BrowseDirection { get; set; }
    public NodeId ReferenceTypeId { get; set; } = null!;
    public bool IncludeSubtypes { get; set; }
    public uint NodeClassMask { get; set; }
    public uint ResultMask { get; set; }
}

public sealed class BrowseDescriptionCollection : List<BrowseDescription> { }

public sealed class ByteStringCollection : List<byte[]> { }

public sealed class LocalizedText
{
    public string? Text { get; init; }
}

public sealed class QualifiedName
{
    public string? Name { get; init; }
}

public sealed class ReferenceDescription
{
    public ExpandedNodeId NodeId { get; init; } = null!;
    public NodeClass NodeClass { get; init; }
    public LocalizedText? DisplayName { get; init; }
    public QualifiedName? BrowseName { get; init; }
}

public sealed class BrowseResult
{
    public List<ReferenceDescription> References { get; init; } = new();
    public byte[]? ContinuationPoint { get; init; }
}

public sealed class ReadResponse
{
    public List<DataValue> Results { get; init; } = new();
}

public sealed class BrowseResponse
{
    public List<BrowseResult> Results { get; init; } = new();
}

public sealed class WriteResponse
{
    public List<StatusCode> Results { get; init; } = new();
}
