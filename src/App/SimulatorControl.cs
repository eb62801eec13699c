using System;
using System.Globalization;
using System.Threading.Tasks;
using Renci.SshNet;

namespace App;

/// <summary>
/// Sets the time step of a simulated controller over SSH: the factor (simulated seconds per real second) is
/// written into the step file of the simulator that serves the given RTDE port, in the login's home folder,
/// which the simulator reads while it runs.
/// </summary>
internal static class SimulatorControl
{
    public static readonly double[] Steps = { 0.25, 0.5, 1, 2, 4 };

    public static string StepFile(int rtdePort) => $".simulator-step-{rtdePort}";

    public static Task<(bool Ok, string Message)> ConfigureStepAsync(string host, int sshPort, string sshUser, int rtdePort, double factor) => Task.Run(() =>
    {
        string value = factor.ToString(CultureInfo.InvariantCulture);
        string error = null;
        foreach (var (user, password) in SftpFetcher.BuildLoginList(host, sshUser, null))
        {
            using var ssh = new SshClient(host, sshPort, user, password);
            ssh.ConnectionInfo.Timeout = TimeSpan.FromSeconds(5);
            try { ssh.Connect(); }
            catch (Exception ex) { error = ex.Message; continue; }
            using var command = ssh.RunCommand($"printf '%s\\n' {value} > {StepFile(rtdePort)}");
            return command.ExitStatus == 0
                ? (true, $"Simulator {host}:{rtdePort}: time step x{value}")
                : (false, $"Simulator {host}:{rtdePort}: {command.Error.Trim()}");
        }
        return (false, $"SSH {host}:{sshPort}: {error}");
    });
}
