// Stand-in for the OPC UA stack (OPC Foundation's Opc.Ua), which can't be had here: certificate stores
// as folders (certs/*.der), the certificate validator and its event, and reading a server's chain blob.
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Opc.Ua;

/// <summary>A store folder: public certificates in certs/, named by thumbprint.</summary>
public sealed class DirectoryCertificateStore : IDisposable
{
    private readonly string _certs;

    internal DirectoryCertificateStore(string path) => _certs = Path.Combine(path, "certs");

    public Task<X509Certificate2Collection> EnumerateAsync(CancellationToken ct)
    {
        var list = new X509Certificate2Collection();
        if (Directory.Exists(_certs))
            foreach (var file in Directory.EnumerateFiles(_certs, "*.der"))
                list.Add(X509CertificateLoader.LoadCertificateFromFile(file));
        return Task.FromResult(list);
    }

    /// <summary>
    /// The password is ignored and only the public certificate is written; the OPC UA stack's
    /// directory store also keeps a certificate's private key, in a private folder next to certs.
    /// </summary>
    public Task AddAsync(X509Certificate2 certificate, string? password, CancellationToken ct)
    {
        Directory.CreateDirectory(_certs);
        File.WriteAllBytes(Path.Combine(_certs, certificate.Thumbprint + ".der"), certificate.RawData);
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string thumbprint, CancellationToken ct)
    {
        bool found = false;
        if (Directory.Exists(_certs))
            foreach (var file in Directory.EnumerateFiles(_certs, "*.der"))
            {
                string print;
                using (var cert = X509CertificateLoader.LoadCertificateFromFile(file)) print = cert.Thumbprint;
                if (!string.Equals(print, thumbprint, StringComparison.OrdinalIgnoreCase)) continue;
                File.Delete(file);
                found = true;
            }
        return Task.FromResult(found);
    }

    public void Dispose() { }
}

public sealed class CertificateValidationEventArgs : EventArgs
{
    internal CertificateValidationEventArgs(X509Certificate2 certificate) => Certificate = certificate;

    public X509Certificate2? Certificate { get; }
    public bool Accept { get; set; }
}

/// <summary>
/// Trusts a certificate whose chain ends in the trusted store (issuers may come from the issuer
/// store). Otherwise the event may accept it; if not, it is copied to the rejected store and the
/// validation throws.
/// </summary>
public sealed class CertificateValidator
{
    private SecurityConfiguration _security;

    internal CertificateValidator(SecurityConfiguration security) => _security = security;

    public event EventHandler<CertificateValidationEventArgs>? CertificateValidation;

    public Task UpdateAsync(ApplicationConfiguration configuration, CancellationToken ct)
    {
        _security = configuration.SecurityConfiguration;
        return Task.CompletedTask;
    }

    public async Task ValidateAsync(X509Certificate2Collection chain, CancellationToken ct)
    {
        var (code, why) = await CheckAsync(chain, ct);
        if (code == 0) return;
        var e = new CertificateValidationEventArgs(chain[0]);
        CertificateValidation?.Invoke(this, e);
        if (e.Accept) return;
        if (!string.IsNullOrWhiteSpace(_security.RejectedCertificateStore?.StorePath))
            await new DirectoryCertificateStore(_security.RejectedCertificateStore.StorePath).AddAsync(chain[0], null, ct);
        throw new ServiceResultException(code, why);
    }

    /// <summary>
    /// This stub never reads AutoAcceptUntrustedCertificates, so setting it to true changes nothing
    /// here; in the OPC UA stack a true value accepts an untrusted certificate.
    /// </summary>
    private async Task<(uint, string)> CheckAsync(X509Certificate2Collection chain, CancellationToken ct)
    {
        var cert = chain[0];
        if (_security.RejectSHA1SignedCertificates
            && cert.SignatureAlgorithm.Value is "1.2.840.113549.1.1.5" or "1.2.840.10040.4.3" or "1.2.840.10045.4.1")
            return (StatusCodes.BadCertificatePolicyCheckFailed, "The certificate is signed with SHA-1.");
        using (var rsa = cert.GetRSAPublicKey())
            if (rsa != null && rsa.KeySize < _security.MinimumCertificateKeySize)
                return (StatusCodes.BadCertificatePolicyCheckFailed,
                    $"The certificate's key has {rsa.KeySize} bits, fewer than {_security.MinimumCertificateKeySize}.");
        var trusted = await new DirectoryCertificateStore(_security.TrustedPeerCertificates.StorePath).EnumerateAsync(ct);
        using var x = new X509Chain();
        x.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        x.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        x.ChainPolicy.DisableCertificateDownloads = true;
        x.ChainPolicy.CustomTrustStore.AddRange(trusted);
        if (!string.IsNullOrWhiteSpace(_security.TrustedIssuerCertificates?.StorePath))
            x.ChainPolicy.ExtraStore.AddRange(
                await new DirectoryCertificateStore(_security.TrustedIssuerCertificates.StorePath).EnumerateAsync(ct));
        x.ChainPolicy.ExtraStore.AddRange(chain);
        if (x.Build(cert)) return (0, "");
        var flags = x.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
        if (flags.HasFlag(X509ChainStatusFlags.NotTimeValid))
            return (StatusCodes.BadCertificateTimeInvalid, "The certificate is outside its validity period.");
        // A certificate put in the trusted store itself is trusted without its issuers.
        bool listed = trusted.Any(t => t.Thumbprint == cert.Thumbprint);
        if (listed && (flags & ~(X509ChainStatusFlags.PartialChain | X509ChainStatusFlags.UntrustedRoot)) == 0)
            return (0, "");
        if (flags.HasFlag(X509ChainStatusFlags.PartialChain))
            return (StatusCodes.BadCertificateChainIncomplete, "The certificate's issuer is in neither the trusted nor the issuer store.");
        if (flags.HasFlag(X509ChainStatusFlags.UntrustedRoot))
            return (StatusCodes.BadCertificateUntrusted, "The certificate is not trusted.");
        return (StatusCodes.BadSecurityChecksFailed, "The certificate failed validation: " + flags + ".");
    }
}

public static class Utils
{
    /// <summary>Splits concatenated DER certificates; the first is the server's own.</summary>
    public static X509Certificate2Collection ParseCertificateChainBlob(byte[] blob, ITelemetryContext telemetry, bool skipInvalid)
    {
        var list = new X509Certificate2Collection();
        var rest = new ReadOnlyMemory<byte>(blob);
        while (rest.Length > 0)
        {
            try
            {
                AsnDecoder.ReadEncodedValue(rest.Span, AsnEncodingRules.DER, out _, out _, out int length);
                list.Add(X509CertificateLoader.LoadCertificate(rest.Span[..length]));
                rest = rest[length..];
            }
            catch when (skipInvalid) { break; }
        }
        return list;
    }
}
