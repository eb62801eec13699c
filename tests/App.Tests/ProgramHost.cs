using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using M = Resources.Messages;

namespace App.Tests;

/// <summary>
/// Starts the program as a user does (README's start command: the program's executable on an X display of its own, with the
/// data-folder and port flags) and signs in as its fallback window's browser does: a stand-in xdg-open on PATH
/// records the token URL that the window opens, and the client follows it to get the session cookie.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    public string DataDir { get; }
    /// <summary>The user's home folder (HOME), removed with the host.</summary>
    public string Home => _root;
    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public HttpClient Http { get; }
    public CookieContainer Cookies { get; } = new();
    readonly Process _process, _xvfb;
    /// <summary>The X display the window is on (for xdotool).</summary>
    public string Display { get; }
    readonly string _root, _urlFile;
    public StringBuilder Output { get; } = new();

    public ProgramHost(IDictionary<string, string>? env = null, params string[] extraArgs)
    {
        _root = Directory.CreateTempSubdirectory("app-test-").FullName;
        DataDir = Path.Combine(_root, "data");
        string bin = Path.Combine(_root, "bin"), urlFile = _urlFile = Path.Combine(_root, "opened.txt");
        Directory.CreateDirectory(bin);
        // A new user's home has its standard folders (the dialogs and default folders start there).
        foreach (var d in new[] { "Desktop", "Documents", "Pictures", "Videos" }) Directory.CreateDirectory(Path.Combine(_root, d));
        // The system browser stand-in: records what the program asks it to open.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{urlFile}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Port = FreePort();
        _xvfb = StartXvfb(Port, out string display);
        Display = display;
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "App"), [M.gJ(), DataDir, M.gj(), Port.ToString(), .. extraArgs])
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.Environment["DISPLAY"] = Display;
        psi.Environment["MONO_WINFORMS_XIM_STYLE"] = "disabled";
        psi.Environment["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["HOME"] = _root;
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies }) { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromSeconds(60) };
        var until = DateTime.UtcNow.AddSeconds(90);
        while (!File.Exists(urlFile) || File.ReadAllText(urlFile).Trim().Length == 0)
        {
            if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("The program did not open its page:\n" + Output);
            Thread.Sleep(200);
        }
        TokenUrl = File.ReadAllLines(urlFile)[0].Trim();
        Http.GetAsync(TokenUrl).GetAwaiter().GetResult();
    }

    /// <summary>The token URL the window opened in the system browser.</summary>
    public string TokenUrl { get; }

    public bool HasExited => _process.HasExited;

    /// <summary>What the program asked the system browser / file manager to open, in order.</summary>
    public string[] Opened() => File.ReadAllLines(_urlFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();

    /// <summary>Waits up to 10 s until the program has asked xdg-open to open this (xdg-open runs on its own).</summary>
    public bool WaitOpened(string what)
    {
        for (int i = 0; i < 50 && !Opened().Contains(what); i++) Thread.Sleep(200);
        return Opened().Contains(what);
    }

    /// <summary>
    /// Answers a dialog as a user does: waits until a window whose whole title matches this pattern shows on the program's display, then
    /// types the text in place of the selected one (if any) and presses the keys, with xdotool.
    /// </summary>
    public void AnswerDialog(string title, string? text, params string[] keys)
    {
        Xdotool("search", "--sync", "--onlyvisible", "--name", "^" + title + "$");
        Thread.Sleep(300);
        if (text != null) { Xdotool("key", "ctrl+a"); Xdotool("type", "--delay", "10", text); }
        foreach (var k in keys) { Xdotool("key", k); Thread.Sleep(300); }
    }

    /// <summary>Runs xdotool on the program's display, as a user at its keyboard (e.g. to answer a file dialog); gives its exit code and output.</summary>
    public (int ExitCode, string Output) Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["DISPLAY"] = Display;
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException("xdotool " + string.Join(" ", args)); }
        return (p.ExitCode, output.Result + error.Result);
    }

    /// <summary>An X server of the test's own on a free display (found from the seed).</summary>
    public static Process StartXvfb(int seed, out string display)
    {
        int n = Enumerable.Range(100 + seed % 500, 500).First(n => !File.Exists($"/tmp/.X{n}-lock"));
        display = ":" + n;
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", [display, "-screen", "0", "1280x1024x24", "-nolisten", "tcp"]))!;
        while (!File.Exists($"/tmp/.X11-unix/X{n}") && !xvfb.HasExited) Thread.Sleep(100);
        return xvfb;
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A hub client as the page opens it: the program's own origin and the session cookie.</summary>
    public async Task<HubClient> ConnectHubAsync()
    {
        var ws = new ClientWebSocket();
        ws.Options.Cookies = Cookies;
        ws.Options.SetRequestHeader("Origin", BaseUrl);
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/{M.gX().TrimStart('/')}"), CancellationToken.None);
        return new HubClient(ws);
    }

    public void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(5000); } catch { }
        try { _xvfb.Kill(); _xvfb.WaitForExit(5000); } catch { }
        Http.Dispose();
        try { Directory.Delete(_root, true); } catch { }
    }
}

/// <summary>One hub WebSocket: sends JSON messages and collects what the hub sends back.</summary>
public sealed class HubClient : IDisposable
{
    readonly ClientWebSocket _ws;
    readonly List<JsonObject> _received = new();
    readonly SemaphoreSlim _signal = new(0);

    public HubClient(ClientWebSocket ws)
    {
        _ws = ws;
        _ = Task.Run(ReceiveLoop);
    }

    async Task ReceiveLoop()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray())) is JsonObject o)
                    lock (_received) _received.Add(o);
                message.SetLength(0);
                _signal.Release();
            }
        }
        catch { }
    }

    public Task SendAsync(JsonObject message) =>
        _ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    public List<JsonObject> Received { get { lock (_received) return _received.ToList(); } }

    /// <summary>Waits for the first message (received so far or later) that matches.</summary>
    public async Task<JsonObject> WaitForAsync(Func<JsonObject, bool> match, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var found = Received.FirstOrDefault(match);
            if (found != null) return found;
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) throw new TimeoutException("No matching hub message; received:\n" + string.Join("\n", Received.Select(m => m.ToJsonString())));
            await _signal.WaitAsync(left < TimeSpan.FromMilliseconds(500) ? left : TimeSpan.FromMilliseconds(500));
        }
    }

    /// <summary>The messages of one type (the hub's type field).</summary>
    public List<JsonObject> OfType(string type) => Received.Where(m => (string?)m[M.bS()] == type).ToList();

    public void Dispose()
    {
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}
