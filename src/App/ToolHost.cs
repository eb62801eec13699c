/*
 * Exposes HTTP endpoints that report tool versions, start install or update jobs, and open a
 * visible console running a chosen command. Install and update requests go through StartJob, which
 * lets only one JobState run at a time. The work runs on the thread pool and streams child-process
 * output into that job's log. Status requests run four version probes in parallel and attach a
 * snapshot of the current or last job, which the browser polls. Each child process goes through
 * CreateStartInfo, so every probe and job sees the same merged search path and environment
 * overrides.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// Checks, installs and updates command-line tools without the user opening a
/// terminal. Each action is an async job with a progress log the browser polls.
/// </summary>
internal sealed class ToolHost
{
    /// <summary>
    /// Written by the background work and read by status requests under _lock. Log is guarded
    /// separately by locking on the list itself, because output events arrive on other threads.
    /// </summary>
    private sealed class JobState
    {
        public string Kind;
        public string Title;
        public bool   Ok;
        public string Result;
        public bool   Running = true;
        public readonly List<string> Log = new();
        public DateTime Started = DateTime.Now;
    }

    /// <summary>
    /// Holds the running job or the last finished one. It is replaced only inside StartJob, and
    /// only when the previous job is no longer running, so a finished job stays visible to status
    /// polls.
    /// </summary>
    private JobState _job;
    /// <summary>
    /// Called once when each job finishes, after its outcome and Running flag are final.
    /// </summary>
    private readonly Action _changed;
    private readonly object _lock = new();

    public ToolHost(Action changed) { _changed = changed; }

    /// <summary>Registers every endpoint onto the app.</summary>
    public void MapRoutes(WebApplication app)
    {
        app.MapGet(Messages.Dl(), GetStatusAsync);
        app.MapPost(Messages.DM(), InstallTool);
        app.MapPost(Messages.Dm(), StartUpdate);
        // Maps the tool key to a command and starts it in a visible console window in the user's
        // home folder. For the Messages.z() key, the command is the key itself. The process is not
        // awaited, and Dispose only releases the handle; it does not end the process.
        app.MapPost(Messages.DN(), ([FromQuery(Name = "tool")] string? tool) =>
        {
            var command = tool switch
            {
                var t when t == Messages.ar() => Messages.bG(),
                var t when t == Messages.z()  => Messages.z(),
                var t when t == Messages.BF() => Messages.bg(),
                _ => null
            };
            // An unrecognised or missing tool key yields ok=false with a localized message instead
            // of an HTTP error.
            if (command == null)
                return JsonResult(new JsonObject
                {
                    [Messages.BT()] = false,
                    [Messages.cT()] = Localizer.Pick(Messages.dA(), Messages.da())
                });
            try
            {
                Process.Start(new ProcessStartInfo(Messages.BX(), Messages.tu() + command)
                {
                    UseShellExecute = false, CreateNoWindow = false,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment = { [Messages.BZ()] = BuildSearchPath() }
                })?.Dispose();
                return JsonResult(new JsonObject { [Messages.BT()] = true });
            }
            catch (Exception ex)
            {
                return JsonResult(new JsonObject { [Messages.BT()] = false, [Messages.cT()] = ex.Message });
            }
        });
    }

    /// <summary>
    /// Serialises the body and sends it with the content type from Messages.bZ().
    /// </summary>
    private static IResult JsonResult(JsonObject body) =>
        Results.Text(body.ToJsonString(), Messages.bZ());

    private async Task<JsonObject> CollectStatusAsync()
    {
        // The four probes run concurrently, so the request waits for the slowest (at most about 15
        // s) rather than the sum (50 s). A probe that fails, times out or prints nothing becomes
        // JSON null through FirstLine.
        var first  = Task.Run(() => FirstLine(RunCommand(Messages.DZ(), Messages.W(), 10_000, out _)));
        var second = Task.Run(() => FirstLine(RunCommand(Messages.DR(), Messages.W(), 15_000, out _)));
        var third  = Task.Run(() => FirstLine(RunCommand(Messages.Dz(), Messages.W(), 10_000, out _)));
        var fourth = Task.Run(() => FirstLine(RunCommand(Messages.tV(), Messages.W(), 15_000, out _)));
        await Task.WhenAll(first, second, third, fourth);
        var result = new JsonObject
        {
            [Messages.DZ()] = first.Result, [Messages.DR()] = second.Result,
            [Messages.Dz()] = third.Result, [Messages.tV()] = fourth.Result
        };
        // The job snapshot is taken under _lock so it cannot be swapped by StartJob halfway
        // through. Only the last 12 log lines are sent.
        lock (_lock)
        {
            if (_job != null)
                result[Messages.tY()] = new JsonObject
                {
                    [Messages.Bh()] = _job.Kind, [Messages.TH()] = _job.Title, [Messages.jd()] = _job.Running,
                    [Messages.BT()] = _job.Ok, [Messages.aC()] = _job.Result,
                    [Messages.Gy()] = new JsonArray(RecentLog(_job).Select(x => (JsonNode)x).ToArray()),
                    [Messages.ty()] = _job.Started.ToString(Messages.IL())
                };
        }
        return result;
    }

    /// <summary>Creates a managed job unless one is already running (one job at a
    /// time); the work body appends progress lines and sets the outcome.</summary>
    private IResult StartJob(string kind, string title, Func<JobState, Task> work)
    {
        // The check and the replacement of _job happen under one lock, so two concurrent requests
        // cannot both start a job. A second request gets ok=false naming the running job's title.
        lock (_lock)
        {
            if (_job?.Running == true)
                return JsonResult(new JsonObject
                {
                    [Messages.BT()] = false,
                    [Messages.cT()] = Localizer.Pick(Messages.Dn() + _job.Title + Messages.DO(),
                                                     Messages.Do() + _job.Title + Messages.DO())
                });
            var job = _job = new JobState { Kind = kind, Title = title };
            // Fire-and-forget: the HTTP response returns at once. Outcome and progress are read
            // later through CollectStatusAsync.
            _ = Task.Run(async () =>
            {
                // An exception thrown by the work turns into a failed outcome carrying its
                // message, so Running is still cleared in finally.
                try { await work(job); }
                catch (Exception ex) { job.Ok = false; job.Result = ex.Message; }
                finally
                {
                    job.Running = false;
                    WriteDiagnostics(title + Messages.Dq()
                      + (job.Ok ? Messages.BT() : Messages.aE()) + Messages.yK() + job.Result);
                    // a failed step leaves its trace in the diagnostics log
                    if (!job.Ok)
                    {
                        string[] tail;
                        // Up to 60 tail lines are copied under the log lock and written
                        // afterwards, so file I/O never blocks the output collectors.
                        lock (job.Log) tail = job.Log.TakeLast(60).ToArray();
                        foreach (var f in tail) WriteDiagnostics(Messages.aaz() + f);
                    }
                    _changed?.Invoke();
                }
            });
            return JsonResult(new JsonObject { [Messages.BT()] = true });
        }
    }

    //  — the actions —

    private async Task InstallPrimaryToolAsync(JobState job)
    {
        // Runs without the command wrapper and with a 10-minute limit. Success needs both exit
        // code 0 and a non-empty version probe afterwards.
        var exitCode = await RunLoggedAsync(job, Messages.tZ(), Messages.tz(), 600_000, false);
        var version = FirstLine(RunCommand(Messages.z(), Messages.W(), 20_000, out _));
        job.Ok = exitCode == 0 && version != null;
        job.Result = job.Ok
            ? Localizer.Pick(Messages.UB() + version + Messages.Ub(), Messages.UB() + version + Messages.UC())
            : Localizer.Pick(Messages.UA() + exitCode + Messages.IP(), Messages.Ua() + exitCode + Messages.IP());
        // A missing Messages.Dz() probe only appends a note to the result; Ok stays true.
        if (job.Ok && FirstLine(RunCommand(Messages.Dz(), Messages.W(), 10_000, out _)) == null)
            job.Result += Localizer.Pick(Messages.Uc(), Messages.UD());
    }

    private Task InstallSecondToolAsync(JobState job) =>
        InstallNpmPackageAsync(job, Messages.DP(), Messages.ar(), Messages.Bb());

    private Task InstallThirdToolAsync(JobState job) =>
        InstallNpmPackageAsync(job, Messages.Dp(), Messages.BF(), Messages.DQ());

    private async Task InstallNpmPackageAsync(JobState job, string package, string exe, string name)
    {
        // If the Messages.DR() probe prints nothing, the job fails at once without attempting the
        // install.
        if (FirstLine(RunCommand(Messages.DR(), Messages.W(), 15_000, out _)) == null)
        {
            job.Ok = false;
            job.Result = Localizer.Pick(name + Messages.Ud(), name + Messages.UE());
            return;
        }
        var exitCode = await RunLoggedAsync(job, Messages.DR(), Messages.Ue() + package, 600_000, true);
        // Verification reads the first version-like match in the executable's first output line.
        // If none is found, the job fails even on exit code 0.
        var version = ExtractVersion(FirstLine(RunCommand(exe, Messages.W(), 20_000, out _)));
        job.Ok = exitCode == 0 && version != null;
        job.Result = job.Ok
            ? Localizer.Pick(name + Messages.X() + version + Messages.Ub(), name + Messages.X() + version + Messages.UC())
            : Localizer.Pick(Messages.UA() + exitCode + Messages.IP(), Messages.Ua() + exitCode + Messages.IP());
    }

    private async Task InstallByIdAsync(JobState job, string id, string name)
    {
        // Same early exit as InstallNpmPackageAsync, but with the Messages.tV() probe.
        if (FirstLine(RunCommand(Messages.tV(), Messages.W(), 15_000, out _)) == null)
        {
            job.Ok = false;
            job.Result = Localizer.Pick(Messages.Uv() + name + Messages.UW(), Messages.Uw() + name + Messages.UX());
            return;
        }
        // Allows 15 minutes. Success is judged only by exit code 0, with no version check
        // afterwards.
        var exitCode = await RunLoggedAsync(job, Messages.tV(), Messages.Ux() + id + Messages.UY(), 900_000, true);
        job.Ok = exitCode == 0;
        job.Result = job.Ok
            ? Localizer.Pick(name + Messages.ua(), name + Messages.uB())
            : Localizer.Pick(name + Messages.Uy() + exitCode + Messages.UZ(), name + Messages.Uz() + exitCode + Messages.uA());
    }

    /// <summary>
    /// Handles each tool independently and collects one summary line per tool. A missing tool, an
    /// up-to-date tool or an available update that is not applied does not mark the job failed.
    /// Only a failed lookup or a failed update does.
    /// </summary>
    private async Task UpdateToolsAsync(JobState job)
    {
        var lines = new List<string>();
        var allOk = true;
        var tools = new (string Package, string Exe, string Name)[]
        {
            (Messages.Uf(), Messages.z(), Messages.bF()),
            (Messages.DP(), Messages.ar(), Messages.UG()),
            (Messages.Dp(), Messages.BF(), Messages.bf())
        };
        foreach (var (package, exe, name) in tools)
        {
            // Searches the whole probe output for the first version match. An empty output
            // (failure, timeout or non-zero exit) means not installed.
            var installed = ExtractVersion(RunCommand(exe, Messages.W(), 20_000, out _));
            if (installed == null)
            {
                // The third tool is skipped silently when absent; the other two get a "not
                // installed" line.
                if (exe != Messages.BF())
                    lines.Add(Localizer.Pick(name + Messages.Ug(), name + Messages.UH()));
                continue;
            }
            // The listing must both succeed and mention the package name. RunCommand returns an
            // empty string on non-zero exit, so a failed listing counts as not installed that way.
            var viaNpm = RunCommand(Messages.DR(), Messages.Uh() + package + Messages.UI(), 30_000, out var listExit)
                .Contains(package) && listExit == 0;

            // The primary tool, when not installed through the package listing, is updated by its
            // own command instead of the package path below.
            if (exe == Messages.z() && !viaNpm)
            {
                AppendLog(job, Localizer.Pick(Messages.UB() + installed + Messages.Ui(), Messages.UB() + installed + Messages.UJ()));
                // Records the log position before the run, so LastLineSince only reports lines
                // from this command.
                var mark = LogCount(job);
                var exitCode = await RunLoggedAsync(job, Messages.z(), Messages.dJ(), 600_000, true);
                var after = ExtractVersion(RunCommand(Messages.z(), Messages.W(), 20_000, out _));
                if (exitCode != 0)
                {
                    allOk = false;
                    lines.Add(Localizer.Pick(Messages.Uj() + exitCode + Messages.cg(), Messages.UK() + exitCode + Messages.cg())
                              + LastLineSince(job, mark));
                    continue;
                }
                // An unchanged or unreadable version after a successful run is reported as already
                // up to date.
                lines.Add(after != null && after != installed
                    ? Messages.Uk() + installed + Messages.UM() + after
                    : Localizer.Pick(Messages.Uk() + installed + Messages.UL(), Messages.Uk() + installed + Messages.Ul()));
                continue;
            }

            AppendLog(job, Localizer.Pick(name + Messages.Um() + installed + Messages.UN(), name + Messages.Um() + installed + Messages.Un()));
            var latest = ExtractVersion(RunCommand(Messages.DR(), Messages.UO() + package + Messages.Uo(), 60_000, out _));
            if (latest == null)
            {
                allOk = false;
                lines.Add(Localizer.Pick(name + Messages.UP(), name + Messages.Up()));
                continue;
            }
            // Example: latest parts [1,10,0] against installed [1,9,3] is newer at the second
            // part; equal parts mean no update.
            if (!IsNewerVersion(latest, installed))
            {
                lines.Add(Localizer.Pick(name + Messages.X() + installed + Messages.UL(), name + Messages.X() + installed + Messages.Ul()));
                continue;
            }
            // A newer release exists, but the tool was not installed through the package listing,
            // so only the available version is reported.
            if (!viaNpm)
            {
                lines.Add(Localizer.Pick(name + Messages.X() + latest + Messages.UQ(), name + Messages.X() + latest + Messages.Uq()));
                continue;
            }

            // Before installing, leftover directories are deleted, or moved aside if locked. After
            // installing (below), they are only deleted.
            CleanStaleInstalls(package, true);
            var start = LogCount(job);
            var code = await RunLoggedAsync(job, Messages.DR(), Messages.Ue() + package + Messages.UR(), 600_000, true);
            var now = ExtractVersion(RunCommand(exe, Messages.W(), 20_000, out _));
            if (code != 0)
            {
                allOk = false;
                // When the captured output contains either signal string, a hint naming the tool
                // is appended to the failure line.
                lines.Add(Localizer.Pick(name + Messages.Ur() + code + Messages.cg(), name + Messages.US() + code + Messages.cg())
                          + LastLineSince(job, start)
                          + (HasSignalSince(job, start)
                              ? Localizer.Pick(Messages.Us() + name + Messages.UT() + name + Messages.Ut(),
                                               Messages.Us() + name + Messages.UU() + name + Messages.Uu())
                              : Messages.aF()));
            }
            else
            {
                // If the post-install probe prints no version, the looked-up latest version is
                // reported instead.
                lines.Add(name + Messages.X() + installed + Messages.UM() + (now ?? latest));
            }
            CleanStaleInstalls(package, false);
        }
        job.Ok = allOk;
        job.Result = string.Join(Messages.UV(), lines) + Messages.DO();
    }

    //  — job log helpers —

    private static void AppendLog(JobState job, string line)
    {
        // Locked because collector events and status reads touch the same list from other threads.
        lock (job.Log) job.Log.Add(line);
    }

    private static string[] RecentLog(JobState job)
    {
        lock (job.Log) return job.Log.TakeLast(12).ToArray();
    }

    private static int LogCount(JobState job)
    {
        lock (job.Log) return job.Log.Count;
    }

    private static bool HasSignalSince(JobState job, int start)
    {
        // Math.Min keeps Skip within the current list length. The match is ordinal and
        // case-sensitive on either marker.
        lock (job.Log)
            return job.Log.Skip(Math.Min(start, job.Log.Count))
                .Any(l => l.Contains(Messages.tv()) || l.Contains(Messages.tW()));
    }

    private static string LastLineSince(JobState job, int start)
    {
        string line;
        // Skips lines starting with the Messages.tw() prefix, which RunLoggedAsync puts on its
        // command echo, so the result is real output.
        lock (job.Log)
            line = job.Log.Skip(Math.Min(start, job.Log.Count))
                .LastOrDefault(l => !l.StartsWith(Messages.tw()));
        // Example: a 200-character line becomes its first 160 characters plus Messages.bq(). No
        // suitable line yields Messages.aF().
        if (!string.IsNullOrEmpty(line))
            return Messages.Dq() + (line.Length > 160 ? line.Substring(0, 160) + Messages.bq() : line);
        return Messages.aF();
    }

    /// <summary>Removes leftover package directories; when one is locked and
    /// renaming is allowed, moves it aside instead.</summary>
    private static void CleanStaleInstalls(string package, bool allowRename)
    {
        try
        {
            // The root folder is the first output line of a command. Package names without '/' are
            // ignored.
            var root = FirstLine(RunCommand(Messages.DR(), Messages.Dr(), 30_000, out _));
            var slash = package.IndexOf('/');
            if (root == null || slash < 0) return;
            // Example: for package "scope/name", the directory searched is root/scope, with a
            // pattern built around "name".
            var scopeDir = Path.Combine(root, package.Substring(0, slash));
            if (!Directory.Exists(scopeDir)) return;
            foreach (var dir in Directory.GetDirectories(scopeDir, Messages.DO() + package.Substring(slash + 1) + Messages.DS()))
            {
                try { Directory.Delete(dir, true); }
                catch
                {
                    // A directory whose name already contains the Messages.Ds() marker is not
                    // renamed again. Every failure here is swallowed, so cleanup never fails the
                    // job.
                    if (allowRename && !Path.GetFileName(dir).Contains(Messages.Ds()))
                    {
                        try { Directory.Move(dir, dir + Messages.Ds() + DateTime.Now.ToString(Messages.DT())); }
                        catch { }
                    }
                }
            }
        }
        catch { }
    }

    //  — shared helpers —

    internal static string ExtractVersion(string text)
    {
        // Null input is searched as Messages.aF(). Only the first match is returned, or null when
        // there is none.
        var match = Regex.Match(text ?? Messages.aF(), Messages.Dt());
        return match.Success ? match.Value : null;
    }

    internal static bool IsNewerVersion(string candidate, string current)
    {
        var left = ParseVersionParts(candidate);
        var right = ParseVersionParts(current);
        // The first differing part decides. Equal parts return false, so a version is never newer
        // than itself.
        for (var i = 0; i < 3; i++)
        {
            if (left[i] != right[i]) return left[i] > right[i];
        }
        return false;
    }

    private static string FirstLine(string text)
    {
        // Removes Messages.aS() occurrences, then returns the first non-blank trimmed line, or
        // null when all lines are blank.
        var line = (text ?? Messages.aF()).Replace(Messages.aS(), Messages.aF()).Split('\n')
            .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        return string.IsNullOrEmpty(line) ? null : line;
    }

    internal static string BuildSearchPath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var parts = new List<string>();
        // Sources in order: the machine value and the user value of Messages.DU(), the current
        // process value of Messages.BZ(), then three fixed folders joined with Messages.cH().
        var sources = new[]
        {
            Environment.GetEnvironmentVariable(Messages.DU(), EnvironmentVariableTarget.Machine),
            Environment.GetEnvironmentVariable(Messages.DU(), EnvironmentVariableTarget.User),
            Environment.GetEnvironmentVariable(Messages.BZ()),
            Path.Combine(home, Messages.Du(), Messages.DV()) + Messages.cH()
                + Path.Combine(appData, Messages.DR()) + Messages.cH()
                + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Messages.Dv())
        };
        foreach (var source in sources)
        {
            // Entries are split on ';', trimmed and expanded. A case-insensitive duplicate is
            // dropped, so the first occurrence keeps its position. Example: "C:\A" from the
            // machine value wins over "c:\a" from the user value.
            foreach (var entry in (source ?? Messages.aF()).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var expanded = Environment.ExpandEnvironmentVariables(entry);
                if (!parts.Contains(expanded, StringComparer.OrdinalIgnoreCase)) parts.Add(expanded);
            }
        }
        return string.Join(';', parts);
    }

    private static ProcessStartInfo CreateStartInfo(string exe, string args, bool useCmd)
    {
        // With useCmd, the executable is run through Messages.BX() with the Messages.Bx() prefix.
        // Output is decoded as UTF-8 without a byte order mark.
        var psi = new ProcessStartInfo
        {
            FileName  = useCmd ? Messages.BX() : exe,
            Arguments = useCmd ? Messages.Bx() + exe + Messages.X() + args : args,
            WorkingDirectory = Path.Combine(Program.DataDir, Messages.t()),
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding  = new UTF8Encoding(false)
        };
        // The working directory under Program.DataDir is created first, because Process.Start
        // fails if it is missing.
        Directory.CreateDirectory(psi.WorkingDirectory);
        psi.Environment[Messages.BZ()] = BuildSearchPath();
        psi.Environment[Messages.BY()] = Messages.By();
        psi.Environment[Messages.DW()] = Messages.By();
        psi.Environment[Messages.Dw()] = Messages.DX();
        psi.Environment[Messages.Dx()] = Messages.DX();
        psi.Environment[Messages.DY()] = Messages.DX();
        return psi;
    }

    internal static string RunCommand(string exe, string args, int timeoutMs, out int exitCode)
    {
        // -1 signals timeout or start failure to callers that inspect the code.
        exitCode = -1;
        try
        {
            using var process = Process.Start(CreateStartInfo(exe, args, true));
            // Both streams are read asynchronously before waiting, so a child that fills a pipe
            // buffer cannot deadlock against WaitForExit. Error output is drained and discarded.
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                KillTree(process);
                return Messages.aF();
            }
            // The parameterless wait also waits for the redirected streams to reach end of file,
            // so output.Result holds the complete text.
            process.WaitForExit();
            exitCode = process.ExitCode;
            // A non-zero exit returns an empty string, so callers treat a failing command like an
            // absent one.
            return exitCode == 0 ? output.Result : Messages.aF();
        }
        catch
        {
            return Messages.aF();
        }
    }

    /// <summary>Starts and waits, streaming every output line into the job log
    /// (noise-filtered) and killing the tree on timeout.</summary>
    private static async Task<int> RunLoggedAsync(JobState job, string exe, string args,
                                                  int timeoutMs, bool useCmd = true)
    {
        var collector = new OutputCollector { Job = job };
        // The command echo carries the Messages.tw() prefix, which LastLineSince uses to skip it.
        lock (job.Log) job.Log.Add(Messages.tw() + exe + Messages.X() + args);
        using var p = new Process { StartInfo = CreateStartInfo(exe, args, useCmd) };
        // Handlers are attached before Start, and line reading begins after it, as Process
        // requires for asynchronous output.
        p.OutputDataReceived += collector.OnOutputReceived;
        p.ErrorDataReceived  += collector.OnErrorReceived;
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        using var cts = new CancellationTokenSource(timeoutMs);
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException)
        {
            // Timeout kills the whole tree and logs the limit in whole minutes (600_000 → 10,
            // 900_000 → 15) before returning -1.
            KillTree(p);
            lock (job.Log)
                job.Log.Add(Localizer.Pick(Messages.Bz() + timeoutMs / 60_000 + Messages.UF(),
                                           Messages.ba() + timeoutMs / 60_000 + Messages.UF()));
            return -1;
        }
        return p.ExitCode;
    }

    /// <summary>Kills a whole stuck process tree.</summary>
    private static void KillTree(Process process)
    {
        try
        {
            // Runs an external command against the process id and waits at most 3 s. Errors are
            // ignored, so a process that has already exited is harmless.
            Process.Start(new ProcessStartInfo(Messages.bB(), Messages.bb() + process.Id + Messages.bC())
            { CreateNoWindow = true, UseShellExecute = false })?.WaitForExit(3000);
        }
        catch { }
    }

    /// <summary>Mirror of job lines into the shared diagnostics log.</summary>
    private static void WriteDiagnostics(string line)
    {
        try
        {
            // Appends a timestamped line to a file under Program.DataDir. I/O errors are swallowed
            // so logging cannot break job completion.
            var path = Path.Combine(Program.DataDir, Messages.t(), Messages.Dy());
            File.AppendAllText(path, DateTime.Now.ToString(Messages.cc()) + Messages.X() + line + Environment.NewLine);
        }
        catch { }
    }

    private async Task<IResult> GetStatusAsync() => JsonResult(await CollectStatusAsync());

    private IResult InstallTool([FromQuery(Name = "tool")] string tool)
    {
        // Unknown keys map to null and are rejected before a job starts.
        var work = tool switch
        {
            var t when t == Messages.z()  => (Func<JobState, Task>)InstallPrimaryToolAsync,
            var t when t == Messages.ar() => InstallSecondToolAsync,
            var t when t == Messages.BF() => InstallThirdToolAsync,
            var t when t == Messages.DZ() => InstallFourthToolAsync,
            var t when t == Messages.Dz() => InstallFifthToolAsync,
            _ => null
        };
        if (work == null)
            return JsonResult(new JsonObject
            {
                [Messages.BT()] = false,
                [Messages.cT()] = Localizer.Pick(Messages.dA(), Messages.da())
            });
        // The default arm is reached only by the Messages.Dz() key, since unknown keys were
        // rejected above.
        var title = tool switch
        {
            var t when t == Messages.z()  => Localizer.Pick(Messages.dB(), Messages.db()),
            var t when t == Messages.ar() => Localizer.Pick(Messages.dC(), Messages.dc()),
            var t when t == Messages.BF() => Localizer.Pick(Messages.dD(), Messages.dd()),
            var t when t == Messages.DZ() => Localizer.Pick(Messages.dE(), Messages.de()),
            _                             => Localizer.Pick(Messages.dF(), Messages.df())
        };
        return StartJob(Messages.dG() + tool, title, work);
    }

    private Task InstallFourthToolAsync(JobState job) =>
        InstallByIdAsync(job, Messages.dg(), Messages.dH());

    private Task InstallFifthToolAsync(JobState job) =>
        InstallByIdAsync(job, Messages.dh(), Localizer.Pick(Messages.dI(), Messages.di()));

    /// <summary>
    /// Goes through StartJob, so an update and an install can never run together.
    /// </summary>
    private IResult StartUpdate() =>
        StartJob(Messages.dJ(), Localizer.Pick(Messages.dj(), Messages.dK()), UpdateToolsAsync);

    /// <summary>Normalized (major, minor, patch) from a version string, padded
    /// with zeros.</summary>
    internal static int[] ParseVersionParts(string text) =>
        Regex.Matches(text ?? Messages.aF(), Messages.dk()).Take(3)
             .Select(m => int.TryParse(m.Value, out var n) ? n : 0)
             .Concat(new int[3])
             .Take(3).ToArray();

    /// <summary>
    /// Receives both output streams of one process and feeds them into the job log through a single
    /// filter.
    /// </summary>
    private sealed class OutputCollector
    {
        public JobState Job;

        internal void AddOutputLine(string line)
        {
            // Covers the null Data that marks the end of a stream.
            if (string.IsNullOrWhiteSpace(line)) return;
            // Strips Messages.tX() matches and drops lines matching Messages.tx(), so filtered
            // noise never reaches the log.
            line = Regex.Replace(line, Messages.tX(), Messages.aF()).Trim();
            if (line.Length == 0 || Regex.IsMatch(line, Messages.tx())) return;
            lock (Job.Log)
            {
                // Lines are capped at 300 characters. Once the log exceeds 400 lines, index 1 is
                // removed, so the first entry stays and the newest lines are kept.
                Job.Log.Add(line.Length > 300 ? line.Substring(0, 300) + Messages.bq() : line);
                if (Job.Log.Count > 400) Job.Log.RemoveAt(1);
            }
        }

        internal void OnOutputReceived(object sender, DataReceivedEventArgs e) => AddOutputLine(e.Data);

        internal void OnErrorReceived(object sender, DataReceivedEventArgs e) => AddOutputLine(e.Data);
    }
}
