using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using M = Resources.Messages;

namespace App.Tests;

/// <summary>The robot controller stand-in (stubs/RobotController), started as its README says, on free loopback ports.</summary>
public sealed class StandIn : IDisposable
{
    public string Host { get; }
    public int Api { get; }
    public int Rtde { get; }
    public int Dashboard { get; }
    public int Secondary { get; }
    /// <summary>
    /// Owned by this instance and killed only in Dispose.
    /// </summary>
    readonly Process _process;

    /// <param name="stepFile">the simulator step file for the data exchange port (removed first: a fresh simulator)</param>
    /// <param name="standardPorts">the controller's own ports (80, 30004, 29999, 30002), on a host of its own</param>
    public StandIn(string host = "127.0.0.1", string version = "10.1.0", bool api = true, Func<int, string>? stepFile = null, bool standardPorts = false)
    {
        Host = host;
        // The program finds the secondary port two below the data exchange's.
        (Api, Rtde, Dashboard) = standardPorts ? (80, 30004, 29999) : (FreePort(), FreePortAboveAFreeOne(), FreePort());
        // With standard ports this gives 30004 - 2 = 30002. Otherwise FreePortAboveAFreeOne has
        // already checked that Rtde - 2 could be bound.
        Secondary = Rtde - 2;
        List<string> args = [Path.Combine(AppContext.BaseDirectory, "RobotController.dll"), "--host", host, "--version", version,
            "--rtde", Rtde.ToString(), "--dashboard", Dashboard.ToString(), "--secondary", Secondary.ToString()];
        if (api) args.AddRange(["--api", Api.ToString()]);
        if (stepFile != null)
        {
            // stepFile is called twice with the same Rtde, so the file deleted here must be the
            // path passed to the simulator.
            File.Delete(stepFile(Rtde));
            args.AddRange(["--step-file", stepFile(Rtde)]);
        }
        _process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true })!;
        var until = DateTime.UtcNow.AddSeconds(60);
        // Polls the API port, or the data exchange port when the API is off, every 200 ms for up
        // to 60 s.
        while (!Answers(host, api ? Api : Rtde))
        {
            if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("The stand-in controller did not start.");
            Thread.Sleep(200);
        }
    }

    /// <summary>The hub's connect message for this controller.</summary>
    public JsonObject Connect(string id) => new()
    {
        [M.bS()] = M.Vl(), [M.Fe()] = id, [M.NJ()] = Host, [M.Nj()] = Api, [M.NK()] = Rtde, [M.Vt()] = Dashboard,
    };

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is released again before
    /// returning, so the caller binds it later.
    /// </summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Retries until the port two below a free port can also be bound; e.g. if 40002 is free, 40000
    /// is tried, and on a SocketException a new port is drawn.
    /// </summary>
    static int FreePortAboveAFreeOne()
    {
        while (true)
        {
            int port = FreePort();
            try
            {
                var below = new TcpListener(IPAddress.Loopback, port - 2);
                below.Start();
                below.Stop();
                return port;
            }
            catch (SocketException) { }
        }
    }

    /// <summary>
    /// Only a completed TCP connection counts; the client is disposed at once.
    /// </summary>
    public static bool Answers(string host, int port)
    {
        try { using var c = new TcpClient(host, port); return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Errors are swallowed so a process that has already exited does not fail disposal.
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
    }
}

/// <summary>
/// The controller's SSH side: Debian's openssh-server on loopback with a login of its own, whose password is the
/// controller's factory password that SftpFetcher and SimulatorControl try.
/// </summary>
public sealed class SshHost : IDisposable
{
    public const string User = "standin";
    public string Home => "/home/" + User;
    public int Port { get; } = StandIn.FreePort();
    readonly Process _process;
    /// <summary>
    /// Holds the generated host key and the sshd config and is deleted in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("sshd-").FullName;

    public SshHost()
    {
        // Creates the login only if id finds no such user, then always resets its password.
        // /run/sshd must exist before sshd starts; useradd and chpasswd need root.
        Run("sh", "-c", $"id -u {User} >/dev/null 2>&1 || useradd -m -s /bin/sh {User}; echo {User}:easybot | chpasswd; mkdir -p /run/sshd");
        // An ed25519 host key with an empty passphrase, so sshd can load it unattended.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(_dir, "key"));
        File.WriteAllText(Path.Combine(_dir, "config"), $"""
            Port {Port}
            ListenAddress 127.0.0.1
            HostKey {_dir}/key
            PasswordAuthentication yes
            KbdInteractiveAuthentication no
            UsePAM no
            PermitRootLogin no
            PidFile none
            Subsystem sftp internal-sftp
            """);
        // -D keeps sshd in the foreground so Kill stops it, and -e sends its log to the redirected
        // stderr read in the error below.
        _process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", Path.Combine(_dir, "config")]) { RedirectStandardError = true })!;
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!StandIn.Answers("127.0.0.1", Port))
        {
            if (_process.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("sshd did not start: " + _process.StandardError.ReadToEnd());
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Standard output is read to the end before waiting. Standard error is read only when the exit
    /// code is nonzero, to form the exception message.
    /// </summary>
    public static string Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {p.StandardError.ReadToEnd()}");
        return output;
    }

    public void Dispose()
    {
        try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
        // What the tests left in the login's home: safety files and simulator step files.
        foreach (var file in Directory.GetFiles(Home, "*.installation").Concat(Directory.GetFiles(Home, ".simulator-step-*")))
            File.Delete(file);
    }
}
