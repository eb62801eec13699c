// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua), which can't be had here: endpoint
// descriptions, user identities and endpoint discovery. No network protocol is rebuilt, so discovery
// fails as it does when no server answers.
namespace Opc.Ua;

public enum MessageSecurityMode { None, Sign, SignAndEncrypt }

public enum UserTokenType { Anonymous, UserName }

public enum DiagnosticsMasks { None }

public sealed class UserTokenPolicy
{
    public UserTokenType TokenType { get; set; }
    public string? SecurityPolicyUri { get; set; }
}

public sealed class EndpointDescription
{
    public string? EndpointUrl { get; set; }
    public string? SecurityPolicyUri { get; set; }
    public MessageSecurityMode SecurityMode { get; set; }
    public byte SecurityLevel { get; set; }
    public List<UserTokenPolicy> UserIdentityTokens { get; set; } = new();
    public byte[]? ServerCertificate { get; set; }
}

public sealed class EndpointDescriptionCollection : List<EndpointDescription> { }

public interface IUserIdentity { }

public sealed class AnonymousIdentityToken { }

public sealed class UserIdentity : IUserIdentity
{
    public UserIdentity(AnonymousIdentityToken token) { }

    public UserIdentity(string user, byte[] password) { }
}

public sealed class EndpointConfiguration
{
    public static EndpointConfiguration Create(ApplicationConfiguration configuration) => new();
}

public sealed class ConfiguredEndpoint
{
    public ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration configuration) =>
        Description = description;

    internal EndpointDescription Description { get; }
}

public sealed class DiscoveryClient : IDisposable
{
    private readonly Uri _url;

    private DiscoveryClient(Uri url) => _url = url;

    public static Task<DiscoveryClient> CreateAsync(ApplicationConfiguration configuration, Uri url,
        DiagnosticsMasks masks, CancellationToken ct) => Task.FromResult(new DiscoveryClient(url));

    /// <summary>Fails as a client does when no server answers: there is no OPC UA transport here.</summary>
    public Task<EndpointDescriptionCollection> GetEndpointsAsync(IList<string>? profileUris, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromException<EndpointDescriptionCollection>(new ServiceResultException(StatusCodes.BadNotConnected,
            $"No OPC UA server answered at {_url} (this build has no OPC UA transport)."));
    }

    public void Dispose() { }
}
