using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace App;

/// <summary>
/// Client for the controller's dashboard text port: on connect the controller sends one welcome line, then
/// each command is one line and its reply is one line. The connection is opened on first use and reopened
/// after a failure; commands are sent one at a time.
/// </summary>
internal sealed class TcpCommandClient : IDisposable
{
    readonly string _host;
    readonly int _port;
    readonly SemaphoreSlim _gate = new(1, 1);
    TcpClient _tcp;
    StreamReader _reader;
    NetworkStream _stream;

    public TcpCommandClient(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>Sends one command and returns the reply line, trimmed. A timeout or failure closes the connection.</summary>
    public async Task<string> SendCommandAsync(string command, int timeoutMs, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            try
            {
                if (_tcp == null)
                {
                    _tcp = new TcpClient { NoDelay = true };
                    await _tcp.ConnectAsync(_host, _port, cts.Token);
                    _stream = _tcp.GetStream();
                    _reader = new StreamReader(_stream, Encoding.UTF8);
                    await ReadLineAsync(cts.Token);
                }
                byte[] line = Encoding.UTF8.GetBytes(command + "\n");
                await _stream.WriteAsync(line, cts.Token);
                return (await ReadLineAsync(cts.Token)).Trim();
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Close();
                throw new TimeoutException($"No reply from {_host}:{_port} within {timeoutMs} ms.");
            }
            catch
            {
                Close();
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    async Task<string> ReadLineAsync(CancellationToken ct) =>
        await _reader.ReadLineAsync(ct) ?? throw new IOException($"Connection to {_host}:{_port} closed.");

    void Close()
    {
        try { _tcp?.Dispose(); } catch { }
        _tcp = null;
        _stream = null;
        _reader = null;
    }

    public void Dispose()
    {
        Close();
        _gate.Dispose();
    }

    /// <summary>The dotted version number in a version reply ("URSoftware 5.11.1 (...)" gives "5.11.1"); null when it has none.</summary>
    public static string ParseVersion(string reply)
    {
        Match match = Regex.Match(reply ?? "", @"\d+(\.\d+)+");
        return match.Success ? match.Value : null;
    }

    /// <summary>The number before the first dot of a version; -1 when it doesn't start with one.</summary>
    public static int ParseMajorVersion(string version)
    {
        Match match = Regex.Match(version ?? "", @"^\s*(\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, out int major) ? major : -1;
    }

    /// <summary>The serial number reply, trimmed; null when it is empty, holds no digit, or repeats the version.</summary>
    public static string NormalizeSerialNumber(string reply, string version)
    {
        string serial = reply?.Trim();
        if (string.IsNullOrEmpty(serial) || !serial.Any(char.IsDigit) || serial == version)
            return null;
        return serial;
    }

    /// <summary>The value of a "Name: VALUE" reply ("Robotmode: RUNNING" gives "RUNNING"); a reply without a colon is returned whole.</summary>
    public static string ParseReplyValue(string reply)
    {
        if (reply == null)
            return null;
        int colon = reply.LastIndexOf(':');
        return (colon < 0 ? reply : reply[(colon + 1)..]).Trim();
    }

    /// <summary>The text after the first ": " of a reply ("Loaded program: /a.urp" gives "/a.urp"); null when there is none.</summary>
    public static string ExtractPayload(string reply)
    {
        int colon = reply?.IndexOf(": ", StringComparison.Ordinal) ?? -1;
        if (colon < 0)
            return null;
        string payload = reply[(colon + 2)..].Trim();
        return payload.Length > 0 ? payload : null;
    }

    /// <summary>Connects once, asks for the version and returns it with the whole reply; (null, null) when the port doesn't answer.</summary>
    public static async Task<(string Version, string Reply)> FetchServerDetailsAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var client = new TcpCommandClient(host, port);
            string reply = await client.SendCommandAsync(Resources.Messages.xi(), timeoutMs, CancellationToken.None);
            return (ParseVersion(reply), reply);
        }
        catch
        {
            return (null, null);
        }
    }
}
