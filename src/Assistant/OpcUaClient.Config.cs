/*
 * Builds the OPC UA client configuration that this partial class keeps in _config. It sets up
 * certificate stores under the program's data folder, strict trust settings, and a validation hook
 * that lets a failing certificate through only when its thumbprint is in _accepted. The list and
 * remove methods build the configuration when no connect has done so yet, then work on the trusted
 * peer store. Removal works in this order: the store, then the in-process approvals, then a
 * validator reload, so the reload sees both changes.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using App;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    /// <summary>
    /// The order matters: ValidateAsync runs first, then the event is attached to the validator
    /// that the configuration now holds, and then the instance certificate is checked.
    /// </summary>
    private async Task<ApplicationConfiguration> BuildConfigAsync()
    {
        // Each store gets its own subfolder (own, trusted, issuer, rejected) under one folder in
        // the program's data directory.
        var pki = Path.Combine(Program.DataDir, "editor-pki");
        // Creates each store directory so the stores exist before validation.
        string StoreDir(string name) { var d = Path.Combine(pki, name); Directory.CreateDirectory(d); return d; }
        // Untrusted certificates are never auto-accepted, SHA-1 signatures are rejected and keys
        // need at least 2048 bits, so the _accepted hook is the only way past a failed check.
        var cfg = new ApplicationConfiguration
        {
            ApplicationName = "Additive Works Runtime",
            ApplicationUri = ResourceStrings.ApplicationUriPrefix() + Dns.GetHostName() + ResourceStrings.ApplicationUriSuffix(),
            ApplicationType = ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "LocalJseX509Store",
                    StorePath = StoreDir("own"),
                    SubjectName = "CN=Additive Works Runtime Editor Client"
                },
                TrustedPeerCertificates = new CertificateTrustList
                { StoreType = "LocalJseX509Store", StorePath = StoreDir("trusted") },
                TrustedIssuerCertificates = new CertificateTrustList
                { StoreType = "LocalJseX509Store", StorePath = StoreDir("issuer") },
                RejectedCertificateStore = new CertificateTrustList
                { StoreType = "LocalJseX509Store", StorePath = StoreDir("rejected") },
                AutoAcceptUntrustedCertificates = false,
                RejectSHA1SignedCertificates = true,
                MinimumCertificateKeySize = 2048,
                AddAppCertToTrustedStore = false
            },
            TransportConfigurations = new TransportConfigurationCollection(),
            TransportQuotas = new TransportQuotas { OperationTimeout = 10000 },
            ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60000 }
        };
        await cfg.ValidateAsync(ApplicationType.Client, CancellationToken.None);
        // A certificate that fails validation is accepted only when its thumbprint is in
        // _accepted.
        cfg.CertificateValidator.CertificateValidation += (_, e) =>
            e.Accept = e.Certificate != null && _accepted.Contains(e.Certificate.Thumbprint);
        // Checks the client's own application instance certificate in the own store before the
        // configuration is handed back.
        await new ApplicationInstance(cfg, Telemetry)
        { ApplicationName = "Additive Works Runtime",
          ApplicationType = ApplicationType.Client }
            .CheckApplicationInstanceCertificatesAsync(false, 0, CancellationToken.None);
        return cfg;
    }

    /// <summary>
    /// Builds the configuration on demand so this works before any connect.
    /// </summary>
    public async Task<JsonArray> ListTrustedCertificatesAsync()
    {
        // A configuration built here is kept in _config, so later calls and connects reuse it.
        if (_config == null) _config = await BuildConfigAsync();
        using var store = _config.SecurityConfiguration.TrustedPeerCertificates.OpenStore(Telemetry);
        var list = new JsonArray();
        foreach (var cert in await store.EnumerateAsync(CancellationToken.None))
        {
            // Each entry gives the thumbprint, the subject and the expiry time, formatted with the
            // program's date format.
            list.Add(new JsonObject
            {
                [ResourceStrings.ThumbprintKey()] = cert.Thumbprint,
                [ResourceStrings.SubjectKey()] = cert.Subject,
                [ResourceStrings.ExpiresKey()] = cert.NotAfter.ToString(ResourceStrings.DateFormat()),
            });
        }
        return list;
    }

    public async Task RemoveTrustedCertificateAsync(string thumbprint)
    {
        if (_config == null) _config = await BuildConfigAsync();
        // The store is disposed before the validator is reloaded.
        using (var store = _config.SecurityConfiguration.TrustedPeerCertificates.OpenStore(Telemetry))
            await store.DeleteAsync(thumbprint, CancellationToken.None);
        // The thumbprint is also removed from the in-process approvals. The validator reload
        // applies the removal without a restart.
        _accepted.Remove(thumbprint);
        await _config.CertificateValidator.UpdateAsync(_config, CancellationToken.None);
    }
}
