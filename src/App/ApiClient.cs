/*
 * Wraps one HttpClient to send GET and PUT requests to a server at a given host and port, and
 * returns each reply as an ApiResponse that keeps the raw text and the status code. Every public
 * request method passes through SendAsync, which uses URLs built from BaseUrl or Root, both fixed
 * in the constructor. The typed helpers parse the reply text as JSON and turn failures into null
 * or an empty list instead of throwing. ApiResponse also builds a user message from the status
 * code and the JSON error fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace App
{
  // Minimaler HTTP-Client gegen den Menü-Server: GET und PUT gegen die Basis-URL
  // bzw. die Server-Wurzel, Antworten als Text samt Statuscode.
  internal sealed class ApiClient : IDisposable
  {
    /// <summary>
    /// Shared by all requests until Dispose; its timeout comes from the constructor and is 8
    /// seconds by default.
    /// </summary>
    private readonly HttpClient _http;

    public string BaseUrl { get; }
    public string Root { get; }

    public ApiClient(string host, int port, int timeoutSeconds = 8)
    {
      // Port 80 adds no port part to Root; any other port is appended after a separator, so port
      // 8080 ends the root with 8080.
      Root = Resources.Messages.ma() + host + (port == 80 ? Resources.Messages.aF() : Resources.Messages.JB() + port.ToString());
      BaseUrl = Root + Resources.Messages.mB();
      _http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
    }

    public sealed class ApiResponse
    {
      public string Text = Resources.Messages.aF();
      public HttpStatusCode Status;
      public bool Ok => (int)Status >= 200 && (int)Status < 300;
      /// <summary>
      /// The text is parsed again on each access, and text that is not valid JSON yields null
      /// rather than an exception.
      /// </summary>
      public JsonNode Json { get { try { return JsonNode.Parse(Text); } catch { return null; } } }

      // Nutzermeldung: bei 403 ein fester lokalisierter Text, bei 409 Text samt Fehler,
      // sonst HTTP-Code samt Fehler bzw. Roh-Antwort.
      public string Meldung
      {
        get
        {
          if (Ok) return Resources.Messages.yH();
          string err = null, note = null;
          // A field that is present but not a string makes the cast throw; the empty catch keeps
          // whatever was read before that.
          try { err = (string)Json?[Resources.Messages.aX()]; note = (string)Json?[Resources.Messages.yh()]; } catch { }
          // Without a JSON error field the raw text stands in, cut to 200 characters, so a
          // 500-character page keeps only its first 200.
          if (err == null) err = Text.Length > 200 ? Text.Substring(0, 200) : Text;
          if (Status == HttpStatusCode.Forbidden) return Localizer.Pick(Resources.Messages.yI(), Resources.Messages.yi());
          if (Status == HttpStatusCode.Conflict) return Localizer.Pick(Resources.Messages.yJ(), Resources.Messages.yj()) + err + (note != null ? Resources.Messages.yK() + note : Resources.Messages.aF());
          return Resources.Messages.TF() + (int)Status + Resources.Messages.Dq() + err + (note != null ? Resources.Messages.yK() + note : Resources.Messages.aF());
        }
      }
    }

    private async Task<ApiResponse> SendAsync(HttpMethod method, string url, HttpContent content = null,
      CancellationToken ct = default(CancellationToken))
    {
      // Automatische Neuversuche bei HTTP 429, max. 3 und nur ohne Body;
      // erst danach geht die 429 an den Aufrufer durch.
      for (int attempt = 0; ; attempt++)
      {
        using (var request = new HttpRequestMessage(method, url)) { request.Content = content; using (var r = await _http.SendAsync(request, ct).ConfigureAwait(false))
        {
          ApiResponse response = new ApiResponse { Status = r.StatusCode, Text = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false) };
          if (r.StatusCode == HttpStatusCode.TooManyRequests && attempt < 3 && content == null)
          {
            // The wait grows linearly at 800, 1600 and 2400 ms, so the fourth 429 in a row goes
            // back to the caller.
            await Task.Delay(800 * (attempt + 1), ct).ConfigureAwait(false); continue;
          }
          return response; }}
      }
    }

    // GET relativ zur Basis-URL.
    public Task<ApiResponse> GetAsync(string suffix, CancellationToken ct = default(CancellationToken))
      { return this.SendAsync(HttpMethod.Get, BaseUrl + suffix, null, ct); }

    // GET relativ zur Server-eigenen Wurzel-URL.
    public Task<ApiResponse> GetFromRootAsync(string path, CancellationToken ct = default(CancellationToken))
      { return this.SendAsync(HttpMethod.Get, Root + path, null, ct); }

    // PUT mit JSON-Body relativ zur Basis-URL.
    public Task<ApiResponse> PutJsonAsync(string suffix, JsonObject body, CancellationToken ct = default(CancellationToken))
      { return this.SendAsync(HttpMethod.Put, BaseUrl + suffix, new StringContent(body.ToJsonString(null), Encoding.UTF8, Resources.Messages.bZ()), ct); }

    // PUT mit beliebigem Inhalt.
    public Task<ApiResponse> PutContentAsync(string suffix, HttpContent content, CancellationToken ct = default(CancellationToken))
      { return this.SendAsync(HttpMethod.Put, BaseUrl + suffix, content, ct); }

    // Einzelnen Knoten als JSON-Objekt liefern; null bei Fehler.
    public async Task<JsonObject> GetObjectAsync(string name, CancellationToken ct = default(CancellationToken))
    {
      // Escaping keeps a name with spaces or slashes inside one path segment, so "a b" becomes
      // "a%20b"; a reply that is JSON but not an object also gives null.
      var response = await this.GetAsync(Resources.Messages.yg() + Uri.EscapeDataString(name), ct).ConfigureAwait(false);
      if (!response.Ok) return null;
      try { return JsonNode.Parse(response.Text) as JsonObject; } catch { return null; }
    }

    // Namensliste der vorhandenen Knoten; nur benannte, sortiert; leere Liste bei Fehler.
    public async Task<List<string>> GetNamesAsync(CancellationToken ct = default(CancellationToken))
    {
      var response = await this.GetAsync(Resources.Messages.yg(), ct).ConfigureAwait(false);
      var liste = new List<string>();
      if (!response.Ok) return liste;
      // A missing list field falls back to an empty array, and entries whose name is missing or
      // empty are skipped.
      foreach (var n in response.Json?[Resources.Messages.Ya()]?.AsArray() ?? new JsonArray()) { string s = (string)n?[Resources.Messages.Bu()]; if (!string.IsNullOrEmpty(s)) liste.Add(s); }
      // The sort is ordinal and case-insensitive, and duplicate names are kept.
      liste.Sort(StringComparer.OrdinalIgnoreCase);
      return liste;
    }

    // Namensfeld aus der Antwort des Servers; null bei Fehler.
    public async Task<string> GetCurrentNameAsync(CancellationToken ct = default(CancellationToken))
    {
      var response = await this.GetAsync(Resources.Messages.YY(), ct).ConfigureAwait(false);
      // A missing name field also yields null, so null does not tell a failed request apart from
      // an absent name.
      return response.Ok ? (string)response.Json?[Resources.Messages.Bu()] : null;
    }

    public void Dispose()
    {
      // This ends the shared client, and any request sent afterwards fails.
      _http.Dispose();
    }
  }
}
