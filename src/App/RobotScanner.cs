using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace App;

/// <summary>
/// Finds which of a controller's services answer on a host, on their standard ports. The answer uses the same
/// keys as a connect message (API, RTDE, dashboard and SSH port), each holding the port when it answered and
/// null when it didn't, plus the dashboard's version when it gave one.
/// </summary>
internal static class RobotScanner
{
    static readonly (Func<string> Key, int Port)[] Services =
    {
        (Resources.Messages.Nj, 80), (Resources.Messages.NK, 30004), (Resources.Messages.Vt, 29999), (Resources.Messages.Vv, 22),
    };

    public static async Task<JsonObject> ScanHostAsync(string host)
    {
        var result = new JsonObject();
        if (string.IsNullOrEmpty(host))
            return result;
        bool[] open = await Task.WhenAll(Services.Select(s => AnswersAsync(host, s.Port)));
        for (int i = 0; i < Services.Length; i++)
            result[Services[i].Key()] = open[i] ? (JsonNode)Services[i].Port : null;
        if (open[2])
            result[Resources.Messages.eO()] = (await TcpCommandClient.FetchServerDetailsAsync(host, 29999, 1500)).Version;
        return result;
    }

    static async Task<bool> AnswersAsync(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(1500);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
