// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua.Client), which can't be had here: the session
// interface the OPC files call, a session factory that fails as it does when no server answers, and the
// endpoint choice among descriptions already in hand.
using Opc.Ua;

namespace Opc.Ua.Client;

public interface ISession : IDisposable
{
    bool Connected { get; }
    NamespaceTable NamespaceUris { get; }

    Task<ReadResponse> ReadAsync(object? requestHeader, double maxAge, TimestampsToReturn timestamps,
        ReadValueIdCollection nodesToRead, CancellationToken ct);

    Task<BrowseResponse> BrowseAsync(object? requestHeader, object? view, uint maxReferencesPerNode,
        BrowseDescriptionCollection nodesToBrowse, CancellationToken ct);

    Task<BrowseResponse> BrowseNextAsync(object? requestHeader, bool releaseContinuationPoints,
        ByteStringCollection continuationPoints, CancellationToken ct);

    Task<WriteResponse> WriteAsync(object? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);

    Task CloseAsync(CancellationToken ct);
}

public sealed class DefaultSessionFactory
{
    public DefaultSessionFactory(ITelemetryContext telemetry) { }

    /// <summary>Fails as it does when no server answers: there is no OPC UA transport here.</summary>
    public Task<ISession> CreateAsync(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint,
        bool updateBeforeConnect, string sessionName, uint sessionTimeout, IUserIdentity identity,
        IList<string>? preferredLocales, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromException<ISession>(new ServiceResultException(StatusCodes.BadNotConnected,
            $"No OPC UA server answered at {endpoint.Description.EndpointUrl} (this build has no OPC UA transport)."));
    }
}

public static class CoreClientUtils
{
    /// <summary>The highest security level among the secured endpoints, or among the unsecured ones.</summary>
    public static EndpointDescription SelectEndpoint(ApplicationConfiguration configuration, Uri url,
        EndpointDescriptionCollection endpoints, bool useSecurity, ITelemetryContext telemetry) =>
        endpoints.Where(e => (e.SecurityMode != MessageSecurityMode.None) == useSecurity)
            .OrderByDescending(e => e.SecurityLevel).FirstOrDefault()
        ?? throw new ArgumentException($"None of the endpoints of {url} is {(useSecurity ? "secured" : "unsecured")}.");
}
