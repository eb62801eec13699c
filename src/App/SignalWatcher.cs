using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace App;

/// <summary>
/// Watches the tool flange's digital signals over the controller's HTTP API: polls the flange signal object
/// (name to true/false) under the API root and calls back once for every signal whose value changed, and for
/// each one on the first answer.
/// </summary>
internal sealed class SignalWatcher : IDisposable
{
    public const string Path = "/tool/signals";
    readonly string _url;
    readonly Action<string, bool> _changed;
    readonly CancellationTokenSource _stop = new();
    readonly Dictionary<string, bool> _last = new();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };

    public SignalWatcher(string apiRoot, Action<string, bool> changed)
    {
        _url = apiRoot + Path;
        _changed = changed;
    }

    public void Start() => _ = Task.Run(RunAsync);

    async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                if (JsonNode.Parse(await _http.GetStringAsync(_url, _stop.Token)) is JsonObject signals)
                {
                    foreach (var (name, node) in signals)
                    {
                        if (node is not JsonValue value || !value.TryGetValue(out bool on))
                            continue;
                        if (_last.TryGetValue(name, out bool old) && old == on)
                            continue;
                        _last[name] = on;
                        _changed(name, on);
                    }
                }
                await Task.Delay(200, _stop.Token);
            }
            catch when (!_stop.IsCancellationRequested)
            {
                // An unreachable API or a bad answer is tried again after a pause.
                try { await Task.Delay(2000, _stop.Token); } catch { }
            }
            catch { }
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Dispose();
    }
}
