/*
 * Opens an OPC UA session in a fixed order: check the address, discover the server's endpoints,
 * pick one for the requested security, build an anonymous or user-name identity, vet the server
 * certificate, then create the session and start polling. A failed step reports an "error_connect"
 * state through SetState and returns with no session, and thrown errors become short localized
 * text through ErrText. ConnectAsync and ResetConnectionAsync both hold _connectLock and first
 * drop the previous session, so connects and resets never overlap.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App;
using Opc.Ua;
using Opc.Ua.Client;

namespace Assistant;

internal sealed partial class OpcUaClient : IDisposable
{
    public async Task ConnectAsync(ConnectionSettings settings)
    {
        // The reconnect that the poll loop starts also takes this lock, so it waits for any
        // user-started connect or reset to finish.
        await _connectLock.WaitAsync();
        try
        {
            // Cancels the old poll loop and clears _session first, so an address check that fails
            // below leaves the client with no session.
            await DropSessionAsync();
            _settings = settings;
            _endpoint = (settings.Endpoint ?? "").Trim();
            if (!_endpoint.StartsWith("opc.tcp://", StringComparison.OrdinalIgnoreCase))
            { SetState("error_connect", Localizer.Pick("Неверный адрес OPC UA", "OPC UA manzili noto'g'ri")); return; }
            SetState(ResourceStrings.StateConnecting(),
                Localizer.Pick("Подключение к ", "Ulanish: ") + _endpoint + "…");
            // Any exception from here on clears _session and is shown through ErrText. That
            // includes the 8000 ms discovery timeout, which covers both creating the discovery
            // client and GetEndpoints.
            try
            {
                // Built once and reused, so certificate and trust settings carry over to later
                // connects.
                if (_config == null) _config = await BuildConfigAsync(); // cert + trust

                String serverUrl = _endpoint;
                EndpointDescriptionCollection endpoints;
                using (var timeout = new CancellationTokenSource(8000))
                using (var discovery = await DiscoveryClient.CreateAsync(_config,
                    new Uri(serverUrl), DiagnosticsMasks.None, timeout.Token))
                    endpoints = await discovery.GetEndpointsAsync(null, timeout.Token);
                // On success, note may still hold the unencrypted-fallback text, which is shown in
                // the ready message.
                var (endpoint, note) = SelectEndpoint(endpoints, settings.Security);
                // On failure, note is the text listing the modes the server offered.
                if (endpoint == null) { SetState("error_connect", note!); return; }
                // Only the chosen endpoint is passed to the SDK selector, and security is
                // requested exactly when its mode is not None.
                endpoint = CoreClientUtils.SelectEndpoint(_config, new Uri(serverUrl),
                    new EndpointDescriptionCollection { endpoint },
                    endpoint.SecurityMode != MessageSecurityMode.None, Telemetry);
                var user = (settings.User ?? "").Trim();
                (String, String)? credential = null;
                IUserIdentity identity;
                // A blank user name means anonymous login, which the endpoint must list among its
                // identity token policies.
                if (user.Length == 0)
                {
                    if (!endpoint.UserIdentityTokens.Any(u => u.TokenType == UserTokenType.Anonymous))
                    { SetState("error_connect", Localizer.Pick("Сервер не разрешает анонимный доступ", "Server anonim foydalanishga ruxsat bermaydi")); return; }
                    identity = new UserIdentity(new AnonymousIdentityToken());
                }
                else
                {
                    // Uses the first user-name token policy; a policy that names no security
                    // policy inherits the endpoint's.
                    var tokenPolicy = endpoint.UserIdentityTokens
                                 .FirstOrDefault(u => u.TokenType == UserTokenType.UserName);
                    if (tokenPolicy == null)
                    { SetState("error_connect", Localizer.Pick("Сервер не принимает вход по логину", "Server login orqali kirishni qabul qilmaydi")); return; }
                    var tokenSecurity = String.IsNullOrEmpty(tokenPolicy.SecurityPolicyUri)
                        ? endpoint.SecurityPolicyUri : tokenPolicy.SecurityPolicyUri;
                    // Refused only when channel and token are both unencrypted, so a None endpoint
                    // whose user-name policy is Basic256Sha256 still passes.
                    if (endpoint.SecurityMode == MessageSecurityMode.None
                        && (tokenSecurity == null || tokenSecurity == SecurityPolicies.None))
                    {
                        // tarmoqda parol ochiq kelib qolmasin
                        SetState("error_connect", Localizer.Pick("Вход по логину без шифрования запрещён — выберите Basic256Sha256", "Shifrlashsiz login orqali kirish man qilingan — Basic256Sha256 ni tanlang"));
                        return;
                    }
                    var key = _endpoint + "\t" + user;
                    // The order is a typed password, then the in-memory one cached for this exact
                    // endpoint and user, then the credential store. Poll-loop reconnects pass no
                    // password and so rely on the last two.
                    var password = !String.IsNullOrEmpty(settings.Password) ? settings.Password
                        : _passwordKey == key && _password != null ? _password
                        : CredentialStore.Retrieve(_endpoint, user);
                    if (String.IsNullOrEmpty(password))
                    { SetState("error_connect", Localizer.Pick($"Пароль для {user} не введён", $"{user} uchun parol kiritilmadi")); return; }
                    // Copied into the cache only after the session is created, so a rejected
                    // password is never cached.
                    credential = (key, password);
                    // The credential store is changed only when a password was typed this time.
                    if (!String.IsNullOrEmpty(settings.Password))
                    {
                        if (settings.Remember) CredentialStore.Store(_endpoint, user, settings.Password);
                        else CredentialStore.Remove(_endpoint, user);
                    }
                    identity = new UserIdentity(user, System.Text.Encoding.UTF8.GetBytes(password));
                }
                // An anonymous connection over a None endpoint is the only case that skips the
                // certificate checks.
                Boolean needsCert =
                    endpoint.SecurityMode != MessageSecurityMode.None
                    || user.Length > 0;
                if (needsCert && endpoint.ServerCertificate is not { Length: > 0 })
                { SetState("error_connect", Localizer.Pick(ResourceStrings.NoServerCertificate(), ResourceStrings.NoServerCertificateEn())); return; }
                // VetCertificateAsync returns null when the certificate passes or the user accepts
                // it, and otherwise returns the error text shown here.
                if (needsCert && endpoint.ServerCertificate is { Length: > 0 } &&
                    await VetCertificateAsync(endpoint.ServerCertificate) is { } certErr)
                { SetState("error_connect", certErr); return; }
                var configuredEndpoint = new ConfiguredEndpoint(null, endpoint,
                    EndpointConfiguration.Create(_config));
                _session = await new DefaultSessionFactory(Telemetry).CreateAsync(
                    _config, configuredEndpoint, false, "Additive Works Runtime", 60000, identity, null, CancellationToken.None);
                if (credential != null) { _passwordKey = credential.Value.Item1; _password = credential.Value.Item2; }
                // Emptying both caches makes the new session reread every node and rewrite every
                // output, rather than skip values that match the old server.
                lock (_lock) { _values.Clear(); _written.Clear(); }
                // For a None endpoint, the message adds the unencrypted label and, when an
                // automatic choice fell back to None, SelectEndpoint's note.
                SetState("ready", Localizer.Pick(
                    $"{ResourceStrings.ConnectedPrefix()}{ModeName(endpoint)}{(user.Length > 0 ? ResourceStrings.UserSeparator() + user : ResourceStrings.AnonymousLabel())}{ResourceStrings.DetailOpen()}{endpoint.EndpointUrl}{ResourceStrings.DetailClose()}"
                    + (endpoint.SecurityMode == MessageSecurityMode.None
                        ? ResourceStrings.UnencryptedLabel() + (note != null ? ResourceStrings.NoteSeparator() + note : "")
                        : ""),
                    $"{ResourceStrings.ConnectedPrefixEn()}{ModeName(endpoint)}{(user.Length > 0 ? ResourceStrings.UserSeparatorEn() + user : ResourceStrings.AnonymousLabelEn())}{ResourceStrings.DetailOpen()}{endpoint.EndpointUrl}{ResourceStrings.DetailClose()}"
                    + (endpoint.SecurityMode == MessageSecurityMode.None
                        ? ResourceStrings.UnencryptedLabelEn() + (note != null ? ResourceStrings.NoteSeparator() + note : "")
                        : "")));
                _loop = new CancellationTokenSource();
                // Polling runs on the thread pool, and DropSessionAsync stops it by cancelling
                // _loop.
                _ = Task.Run(PollLoop);
            }
            catch (Exception ex)
            { _session = null; SetState("error_connect", Localizer.Pick("Подключение не удалось: ", "Ulanmadi: ") + ErrText(ex)); }
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Keeps endpoints whose URL uses the expected scheme and whose policy is in SupportedPolicies.
    /// It then tries the requested modes in order and returns the highest-SecurityLevel endpoint of
    /// the first mode found. A null request uses the default, and a value matching none of the
    /// three named settings tries SignAndEncrypt, then Sign, then None. Example: an automatic
    /// request to a server offering only None returns that endpoint with the fallback note, while
    /// an explicit None request gets no note.
    /// </summary>
    private static (EndpointDescription? Endpoint, string? Note) SelectEndpoint(
        EndpointDescriptionCollection endpoints, string? security)
    {
        var usable = endpoints
            .Where(e => (e.EndpointUrl?.StartsWith(ResourceStrings.EndpointScheme(), StringComparison.OrdinalIgnoreCase) ?? false)
                        && SupportedPolicies.Contains(e.SecurityPolicyUri))
            .ToList();
        var wanted = security ?? ResourceStrings.DefaultSecurity();
        MessageSecurityMode[] modes;
        if (wanted == ResourceStrings.SecuritySignAndEncrypt())
            modes = new[] { MessageSecurityMode.SignAndEncrypt };
        else if (wanted == ResourceStrings.SecuritySign())
            modes = new[] { MessageSecurityMode.Sign };
        else if (wanted == ResourceStrings.SecurityNone())
            modes = new[] { MessageSecurityMode.None };
        else
            modes = new[] { MessageSecurityMode.SignAndEncrypt, MessageSecurityMode.Sign, MessageSecurityMode.None };

        foreach (var mode in modes)
        {
            var found = usable.Where(e => e.SecurityMode == mode)
                              .OrderByDescending(e => e.SecurityLevel)
                              .FirstOrDefault();
            if (found != null)
                return (found, mode == MessageSecurityMode.None && modes.Length > 1
                    ? Localizer.Pick(ResourceStrings.UnencryptedFallbackNote(), ResourceStrings.UnencryptedFallbackNoteEn())
                    : null);
        }
        // The error lists the distinct modes of all endpoints, including ones filtered out above;
        // an empty list gets the no-endpoints text instead.
        var offered = string.Join(ResourceStrings.ListSeparator(), endpoints.Select(ModeName).Distinct());
        return (null, Localizer.Pick(
            ResourceStrings.NoMatchingEndpoint() + (offered.Length > 0 ? offered : ResourceStrings.NoEndpoints()) + ResourceStrings.NoMatchingEndpointEnd(),
            ResourceStrings.NoMatchingEndpointEn() + (offered.Length > 0 ? offered : ResourceStrings.NoEndpointsEn()) + ResourceStrings.NoMatchingEndpointEnd()));
    }

    /// <summary>
    /// For Sign and SignAndEncrypt, appends the policy name found after the last '#' of its URI.
    /// For example, a URI ending in #Basic256Sha256 adds Basic256Sha256 between DetailOpen and
    /// DetailClose.
    /// </summary>
    private static string ModeName(EndpointDescription endpoint)
    {
        string label = endpoint.SecurityMode switch
        {
            MessageSecurityMode.Sign => Localizer.Pick(ResourceStrings.ModeSign(), ResourceStrings.ModeSignEn()),
            MessageSecurityMode.SignAndEncrypt => Localizer.Pick(ResourceStrings.ModeSignAndEncrypt(), ResourceStrings.ModeSignAndEncryptEn()),
            _ => Localizer.Pick(ResourceStrings.ModeNone(), ResourceStrings.ModeNoneEn()),
        };
        var policy = endpoint.SecurityPolicyUri?.Split('#').LastOrDefault();
        if (endpoint.SecurityMode != MessageSecurityMode.None)
            return label + ResourceStrings.DetailOpen() + policy + ResourceStrings.DetailClose();
        return label;
    }

    /// <summary>
    /// Waits on the same lock as ConnectAsync, so a running connect finishes before the session is
    /// dropped and the idle state is reported.
    /// </summary>
    public async Task ResetConnectionAsync()
    {
        await _connectLock.WaitAsync();
        try
        {
            await DropSessionAsync();
            SetState(ResourceStrings.StateIdle(), Localizer.Pick(ResourceStrings.ResetDone(), ResourceStrings.ResetDoneEn()));
        }
        finally { _connectLock.Release(); }
    }

    /// <summary>
    /// Maps three groups of service status codes and two single codes to one localized message
    /// each. Other service errors keep their own message, and an AggregateException is unwrapped
    /// recursively through its first inner exception.
    /// </summary>
    private static string ErrText(Exception ex)
    {
        if (ex is ServiceResultException sre)
        {
            uint code = sre.StatusCode;
            if (code == StatusCodes.BadNotConnected || code == 0x80830000 || code == 0x80AC0000)
                return Localizer.Pick(ResourceStrings.ServerUnreachable(), ResourceStrings.ServerUnreachableEn());
            if (code == 0x80210000 || code == 0x80200000 || code == 0x801F0000)
                return Localizer.Pick(ResourceStrings.LoginRejected(), ResourceStrings.LoginRejectedEn());
            if (code == StatusCodes.BadCertificateUntrusted || code == StatusCodes.BadSecurityChecksFailed)
                return Localizer.Pick(ResourceStrings.CertificateRejected(), ResourceStrings.CertificateRejectedEn());
            if (code == 0x80160000)
                return Localizer.Pick(ResourceStrings.HostNameMismatch(), ResourceStrings.HostNameMismatchEn());
            if (code == 0x80140000)
                return Localizer.Pick(ResourceStrings.CertificateTimeInvalid(), ResourceStrings.CertificateTimeInvalidEn());
            return sre.Message;
        }
        if (ex is AggregateException agg && agg.InnerException != null)
            return ErrText(agg.InnerException);
        return ex.Message;
    }
}
