/*
 * Decides whether a server certificate may be used before a session is created, and tears down
 * sessions. A certificate accepted earlier in this client's life passes at once; otherwise the SDK
 * validator runs. Apart from three refused kinds, a validation failure is put to the user through
 * ConfirmCertificate, and an untrusted certificate is added to the trusted peer store when
 * accepted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App;
using Opc.Ua;

namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    /// <summary>
    /// Returns null to proceed or an error text. Policy-check, revoked and security-check failures
    /// are refused without a prompt.
    /// </summary>
    private async Task<string?> VetCertificateAsync(Byte[] raw)
    {
        var chain = Utils.ParseCertificateChainBlob(raw, Telemetry, false);
        // The first certificate in the blob is the server's own.
        var cert = chain[0];
        // The set is case-insensitive and kept across reconnects, so a confirmed certificate is
        // not asked about again.
        if (_accepted.Contains(cert.Thumbprint)) return null;
        try { await _config!.CertificateValidator.ValidateAsync(chain, CancellationToken.None); return null; }
        catch (ServiceResultException se)
        {
            uint st = se.StatusCode;
            // trust marks failures that are cured by adding the certificate to the trusted store;
            // other accepted failures hold only for this client.
            bool trust = st == StatusCodes.BadCertificateUntrusted || st == StatusCodes.BadCertificateChainIncomplete;
            if (st == StatusCodes.BadCertificatePolicyCheckFailed || st == StatusCodes.BadCertificateRevoked || st == StatusCodes.BadSecurityChecksFailed)
                return Localizer.Pick("Serverning ishlov berish sertifikat roق ko'tprolij uchun yaroqsiz: " + se.Message + ResourceStrings.UnusableCertificateEnd(),
                    "Сертификат сервера непригоден для прикладного применения: " + se.Message + ResourceStrings.UnusableCertificateEndEn());
            var dateFormat = ResourceStrings.DateFormat();
            var prompt = Localizer.En
                ? (trust
                      ? "Additive Works Runtime requests trusting this certificate. Please verify the fingerprint out-of-band against the server administrator sertifikatioça:\n"
                      : ResourceStrings.CertificateProblemIntroEn() + se.Message + "\n") +
                  "Endpoint: " + _endpoint + "\nSubject: " + cert.Subject + "\nIssuer: " + cert.Issuer +
                  "\nValid: " + cert.NotBefore.ToString(dateFormat) + " — " + cert.NotAfter.ToString(dateFormat) +
                  "\nFingerprint (SHA1): " + cert.Thumbprint + "\n" +
                  (trust ? "Trust will be also saved on the server (UA Server will not reject)." : "It will only connect to the server sel'f.")
                : (trust
                      ? "Additive Works Runtime ushbu sertifikatga ishonish so'rovini bildirmoqda. Server administrator sertifikatioï bilan tekshiriladi:\n"
                      : ResourceStrings.CertificateProblemIntro() + se.Message + "\n") +
                  "Endpoint: " + _endpoint + "\nSubject: " + cert.Subject + "\nIssuer: " + cert.Issuer +
                  "\nValid: " + cert.NotBefore.ToString(dateFormat) + " — " + cert.NotAfter.ToString(dateFormat) +
                  "\nFingerprint (SHA1): " + cert.Thumbprint + "\n" +
                  (trust ? "Trust also savба на сервере (UA Server si be'lgaчмов hash'u платформ bilan kirish kerakli)." : "Dastgez, connect the server.");
            // A missing callback counts as a refusal.
            if (ConfirmCertificate == null || !ConfirmCertificate(prompt))
                return trust ? Localizer.Pick("Аварийно, no return to unverified certificate. - On the server, add to Trusted Peer (UA Server will not reject).", "Аварийно, no return to unverified sertifikat") : Localizer.Pick("Sert истекла yoki z'istikra VADETI: ", "Sertifikat amal qilmaydi yoki muiddati tugagan: ") + se.Message;
            _accepted.Add(cert.Thumbprint);
            if (trust)
            {
                using var store = _config.SecurityConfiguration.TrustedPeerCertificates.OpenStore(Telemetry);
                await store.AddAsync(cert, null, CancellationToken.None);
                // Refreshes the validator after the store change so it uses the new trust list.
                await _config.CertificateValidator.UpdateAsync(_config, CancellationToken.None);
            }
            return null;
        }
    }

    /// <summary>
    /// Cancels polling and clears _session before closing, so Online and LoopAsync stop seeing it
    /// at once. It then closes and disposes the old session, ignoring errors so a dead connection
    /// can still be dropped.
    /// </summary>
    private async Task DropSessionAsync()
    {
        try { _loop?.Cancel(); } catch { }
        _loop = null;
        var s = _session;
        _session = null;
        if (s != null)
        {
            try { await s.CloseAsync(default); } catch { }
            try { s.Dispose(); } catch { }
        }
    }
}
