// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua.Configuration), which can't be had here: the
// application instance, which finds the application's own certificate in its store folder or makes a
// self-signed one there.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Opc.Ua;

namespace Opc.Ua.Configuration;

public sealed class ApplicationInstance
{
    private readonly ApplicationConfiguration _config;

    public ApplicationInstance(ApplicationConfiguration configuration, ITelemetryContext telemetry) => _config = configuration;

    public string? ApplicationName { get; set; }
    public ApplicationType ApplicationType { get; set; }

    /// <summary>
    /// Own store layout: certs/THUMBPRINT.der (public) and private/THUMBPRINT.pfx (with key). A
    /// certificate with the configured subject, a private key, a long enough key and a date still
    /// valid is kept; otherwise a new self-signed one is made.
    /// </summary>
    public async Task<bool> CheckApplicationInstanceCertificatesAsync(bool silent, ushort minimumKeySize, CancellationToken ct)
    {
        var id = _config.SecurityConfiguration.ApplicationCertificate;
        int keySize = Math.Max(Math.Max((int)minimumKeySize, _config.SecurityConfiguration.MinimumCertificateKeySize), 2048);
        var subject = new X500DistinguishedName(id.SubjectName);
        var priv = Path.Combine(id.StorePath, "private");
        if (Directory.Exists(priv))
            foreach (var file in Directory.EnumerateFiles(priv, "*.pfx"))
            {
                using var cert = X509CertificateLoader.LoadPkcs12FromFile(file, null);
                using var key = cert.GetRSAPrivateKey();
                if (cert.SubjectName.Name == subject.Name && key != null && key.KeySize >= keySize
                    && cert.NotBefore <= DateTime.Now && DateTime.Now < cert.NotAfter)
                    return true;
            }

        using var rsa = RSA.Create(keySize);
        var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        if (Uri.TryCreate(_config.ApplicationUri, UriKind.Absolute, out var uri)) san.AddUri(uri);
        san.AddDnsName(Dns.GetHostName());
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature
            | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        Directory.CreateDirectory(priv);
        await File.WriteAllBytesAsync(Path.Combine(priv, made.Thumbprint + ".pfx"), made.Export(X509ContentType.Pfx), ct);
        await new DirectoryCertificateStore(id.StorePath).AddAsync(made, null, ct);
        return true;
    }
}
