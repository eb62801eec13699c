// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua), which can't be had here: the application
// configuration the OPC files build and validate, and the telemetry handle they pass around.
namespace Opc.Ua;

public enum ApplicationType { Client }

public sealed class ApplicationConfiguration
{
    public string? ApplicationName { get; set; }
    public string? ApplicationUri { get; set; }
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration SecurityConfiguration { get; set; } = null!;
    public TransportConfigurationCollection? TransportConfigurations { get; set; }
    public TransportQuotas? TransportQuotas { get; set; }
    public ClientConfiguration? ClientConfiguration { get; set; }
    public CertificateValidator CertificateValidator { get; private set; } = null!;

    /// <summary>
    /// Checks that the names and stores are given, creates the store folders and sets up the
    /// certificate validator.
    /// </summary>
    public Task ValidateAsync(ApplicationType applicationType, CancellationToken ct)
    {
        var sec = SecurityConfiguration;
        if (string.IsNullOrWhiteSpace(ApplicationName) || ApplicationType != applicationType || sec == null
            || string.IsNullOrWhiteSpace(sec.ApplicationCertificate?.StorePath)
            || string.IsNullOrWhiteSpace(sec.ApplicationCertificate.SubjectName)
            || string.IsNullOrWhiteSpace(sec.TrustedPeerCertificates?.StorePath))
            throw new ServiceResultException(StatusCodes.BadConfigurationError,
                "The application configuration lacks a name, the application certificate or the trusted store.");
        foreach (var path in new[] { sec.ApplicationCertificate.StorePath, sec.TrustedPeerCertificates.StorePath,
                     sec.TrustedIssuerCertificates?.StorePath, sec.RejectedCertificateStore?.StorePath })
            if (!string.IsNullOrWhiteSpace(path)) Directory.CreateDirectory(path);
        CertificateValidator = new CertificateValidator(sec);
        return Task.CompletedTask;
    }
}

public sealed class SecurityConfiguration
{
    public CertificateIdentifier ApplicationCertificate { get; set; } = null!;
    public CertificateTrustList TrustedPeerCertificates { get; set; } = null!;
    public CertificateTrustList? TrustedIssuerCertificates { get; set; }
    public CertificateTrustList? RejectedCertificateStore { get; set; }
    public bool AutoAcceptUntrustedCertificates { get; set; }
    public bool RejectSHA1SignedCertificates { get; set; }
    public int MinimumCertificateKeySize { get; set; }
    public bool AddAppCertToTrustedStore { get; set; }
}

public sealed class CertificateIdentifier
{
    public string? StoreType { get; set; }
    public string StorePath { get; set; } = "";
    public string SubjectName { get; set; } = "";
}

public sealed class CertificateTrustList
{
    public string? StoreType { get; set; }
    public string StorePath { get; set; } = "";

    /// <summary>
    /// The stub ignores StoreType and the telemetry and always opens a folder store; the OPC UA
    /// stack picks the kind of store from StoreType.
    /// </summary>
    public DirectoryCertificateStore OpenStore(ITelemetryContext telemetry) => new(StorePath);
}

/// <summary>
/// This class is empty in the stub; in the OPC UA stack it is a list of transport configurations.
/// </summary>
public sealed class TransportConfigurationCollection { }

public sealed class TransportQuotas
{
    public int OperationTimeout { get; set; }
}

public sealed class ClientConfiguration
{
    public int DefaultSessionTimeout { get; set; }
}

public interface ITelemetryContext { }

public static class DefaultTelemetry
{
    public static ITelemetryContext Create(Action<object> configure)
    {
        var context = new Context();
        configure(context);
        return context;
    }

    private sealed class Context : ITelemetryContext { }
}

public static class SecurityPolicies
{
    public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
    public const string Basic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
    public const string Basic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
    public const string Basic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
}
