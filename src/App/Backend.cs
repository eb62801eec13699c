/*
 * Installs middleware that checks each request's host, port and Origin header and then requires a
 * per-process token. A token given once in the query sets an HttpOnly strict cookie and redirects
 * to the same URL without that parameter, and later requests present the cookie. API paths may
 * instead send an Authorization header carrying McpToken, which is a separate token kept in a file
 * under Program.DataDir.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Resources;

namespace App;

static class AccessGuard
{
    static string? _mcpToken;
    /// <summary>
    /// The token is loaded lazily on first access and then cached for the rest of the process.
    /// </summary>
    public static string McpToken => _mcpToken ??= LoadOrCreateMcpToken();

    public static string BuildTokenUrl(int port) => Messages.GF() + port + Messages.Gf() + Token;

    public static void AddOriginGuard(WebApplication app, int port)
    {
        // The cookie name includes the port, so instances running on different ports do not share
        // a cookie.
        string cookie = Messages.GG() + port, origin1 = Messages.GF() + port, origin2 = Messages.Gg() + port;
        app.Use(async (c, next) =>
        {
            var host = c.Request.Host;
            // A wrong port or unknown host gets a 403 before any token check.
            if ((host.Port != port || (host.Host != Messages.om() && !host.Host.Equals(Messages.Fa(), StringComparison.OrdinalIgnoreCase))))
            { await DenyAsync(c, 403, Localizer.Pick(Messages.aBK(), Messages.aBk())); return; }
            var origin = c.Request.Headers.Origin.ToString();
            // A request with no Origin header passes this check, and only a present Origin that
            // does not match is rejected.
            if (origin.Length > 0 && !Array.Exists([origin1, origin2], x => string.Equals(x, origin, StringComparison.OrdinalIgnoreCase) ) )
            { await DenyAsync(c, 403, Localizer.Pick(Messages.aBL(), Messages.aBl())); return; }

            if (c.Request.Query.TryGetValue(Messages.ji() , out var tokenParam))
            {
                // A wrong token sets no cookie but still redirects, so the follow-up request fails
                // the cookie check.
                if (SecureEquals(tokenParam.ToString(), Token)) c.Response.Cookies.Append(cookie, Token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = Messages.Ck() , IsEssential = true });
                // The query is rebuilt without the token parameter so the token does not stay in
                // the address bar after the redirect.
                var rest = new QueryString(QueryString.Create(c.Request.Query.Where(kv => kv.Key != Messages.ji() ).Select(kv => new KeyValuePair<string,StringValues>(kv.Key, kv.Value))).Value ?? "");
                c.Response.Redirect(c.Request.PathBase + c.Request.Path + rest);
                return;
            }
            var path = c.Request.Path;
            bool api = path.StartsWithSegments(Messages.v() );
            bool ok = SecureEquals(c.Request.Cookies[cookie]!, Token);
            if (!ok && api)
            {
                var auth = c.Request.Headers.Authorization.ToString();
                // This drops the first seven header characters and compares the trimmed rest
                // against McpToken, not Token.
                ok = auth.StartsWith(Messages.aBM() , StringComparison.OrdinalIgnoreCase) && SecureEquals(auth.Substring(7).Trim(), McpToken);
            }
            if (!ok) { await DenyAsync(c, 401, api ? Localizer.Pick(Messages.aBn(), Messages.aBO()) : Localizer.Pick(Messages.aBm(), Messages.aBN())); return; }
            await next();
        });
    }

    static Task DenyAsync(HttpContext c, int code, string msg)
    {
        c.Response.StatusCode = code; c.Response.ContentType = Messages.GH(); return c.Response.WriteAsync(msg);
    }

    static bool SecureEquals(string provided, string expected)
    {
        if (string.IsNullOrEmpty(provided) || string.IsNullOrEmpty(expected)) return false;
        // Unequal lengths return early, and equal-length values are compared in fixed time so the
        // timing does not reveal a matching prefix.
        if (provided.Length != expected.Length) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(provided), Encoding.ASCII.GetBytes(expected));
    }

    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex string.
    /// </summary>
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    static string LoadOrCreateMcpToken()
    {
        string path = Path.Combine(Program.DataDir, Messages.Gh());
        // If reading or writing the file throws, the per-process Token is used instead.
        try
        {
            string token = File.Exists(path) ? File.ReadAllText(path).Trim() : Messages.aF();
            // A stored value is kept only if it has at least 32 characters, all hex digits;
            // otherwise a new token replaces it.
            if (token.Length >= 32 && token.All(char.IsAsciiHexDigit)) return token;
            token = NewToken(); File.WriteAllText(path, token); return token;
        }
        catch { return Token; }
    }
    /// <summary>
    /// A new token is generated on every start, so cookies from an earlier run are rejected.
    /// </summary>
    public static string Token { get; } = NewToken();
}

[AttributeUsage(AttributeTargets.Parameter)]
internal sealed class ParameterMarkerAttribute : Attribute;
