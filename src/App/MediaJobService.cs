/*
 * Runs media render jobs through an installed package over HTTP. A POST either uses a file
 * resolved from a picked token, or extracts an uploaded zip into a per-job staging folder; it then
 * registers a MediaJob and starts RunJobAsync in the background. RunJobAsync waits on a one-slot
 * semaphore, so renders run one at a time, and sends the request through SendWarpRequest with a
 * time limit. The status, download and delete endpoints read and change the same MediaJob objects
 * held in a concurrent dictionary, and removing a job deletes its folder.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Messages = Resources.Messages;
namespace App {
internal sealed class MediaJobService : IDisposable {
  private readonly PackageManager _packages;
  private readonly Func<string, string> _pickedPath;
  private readonly ConcurrentDictionary<string, MediaJob> _jobs = new();
  /// <summary>
  /// One slot, so a queued job waits until the running render's finally block releases it.
  /// </summary>
  private readonly SemaphoreSlim _renderSlot = new(1);
  public MediaJobService(PackageManager packages, Func<string, string> pickedPath) {
    _packages = packages;
    _pickedPath = pickedPath;
    try {
      // Job folders last written more than twelve hours ago are cleared at startup, and any error
      // is swallowed so construction still succeeds.
      if (Directory.Exists(Root)) foreach (var dir in Directory.GetDirectories(Root)) if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddHours(-12)) Directory.Delete(dir, true);
    } catch { }
  }
  public void MapEndpoints(WebApplication app) {
    app.MapGet(Messages.PT(), () => Results.Json(new { installed = _packages.HasInstalledDir(Messages.PV()), compatible = IsCompatible(), formats = Formats.OrderBy(f => f) }));
    app.MapPost(Messages.Pt(), async ([ParameterMarker] HttpContext ctx, [FromQuery(Name = "main")] string? main, [FromQuery(Name = "name")] string? name, [FromQuery(Name = "quality")] int? quality, [FromQuery(Name = "picked")] string? picked) => {
      if (!_packages.HasInstalledDir(Messages.PV())) return Results.Json(new { error = Localizer.Pick(Messages.aAG(), Messages.aAg()) }, statusCode: 409);
      // A null result means the picked token did not resolve, which the next line turns into a
      // 400.
      var pickedFile = picked is null ? null : _pickedPath(picked);
      if (picked is not null && pickedFile is null) return Results.BadRequest();
      // Trailing numeric parts are skipped, so "movie.mkv.001" yields "mkv" and is checked against
      // Formats.
      var ext = GetExtension(pickedFile ?? main);
      if (string.IsNullOrEmpty(pickedFile ?? main) || ext is null || !Formats.Contains(ext)) return Results.BadRequest();
      // Quality defaults to 2 and is clamped to 0..4, so 9 becomes 4.
      var job = new MediaJob { Id = Guid.NewGuid().ToString(Messages.Ci()), Name = string.IsNullOrWhiteSpace(name) ? Messages.ug() : name, Quality = Math.Clamp(quality ?? 2, 0, 4) };
      job.Dir = Path.Combine(Root, job.Id);
      // A picked file is rendered where it lies, so only the job folder is created to hold the
      // output and log.
      if (pickedFile is not null) {
        Directory.CreateDirectory(job.Dir);
        job.Src = pickedFile;
        _jobs[job.Id] = job;
        _ = Task.Run(() => RunJobAsync(job));
        return Results.Json(new { id = job.Id });
      }
      var stage = Path.Combine(job.Dir, Messages.pu());
      Directory.CreateDirectory(stage);
      var part = Path.Combine(job.Dir, Messages.aAH());
      try {
        // The body is written to a file because ZipFile.OpenRead needs a path, and the finally
        // deletes it whether or not extraction succeeds.
        await using (var s = File.Create(part)) await ctx.Request.Body.CopyToAsync(s);
        ExtractZip(part, stage);
      } catch (Exception e) {
        DeleteDir(job.Dir);
        return Results.Json(new { error = Localizer.Pick(Messages.aAh(), Messages.aAI()) + e.Message }, statusCode: 400);
      } finally { try { File.Delete(part); } catch { } }
      // "main" is non-null here: pickedFile is null, and the earlier check rejected an empty pickedFile ?? main.
      job.Src = Path.GetFullPath(Path.Combine(stage, main!.Replace('/', Path.DirectorySeparatorChar)));
      // After normalizing, the source must stay inside the staging folder and exist, so a main of
      // "../x" is rejected and the folder is deleted.
      if (!job.Src.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(job.Src)) {
        DeleteDir(job.Dir);
        return Results.BadRequest();
      }
      _jobs[job.Id] = job;
      _ = Task.Run(() => RunJobAsync(job));
      return Results.Json(new { id = job.Id });
    });
    app.MapGet(Messages.PU(), ([FromQuery(Name = "id")] string? id) => {
      if (id is null || !_jobs.TryGetValue(id, out var job)) return Results.NotFound();
      string? last = null;
      try {
        // The log is opened with shared access because the render may still be writing it. The
        // last line with the matching prefix wins, with its first six characters dropped, and read
        // errors leave progress null.
        if (File.Exists(job.Log)) foreach (var line in ReadShared(job.Log).Split('\n')) if (line.StartsWith(Messages.eI())) last = line[6..].Trim();
      } catch { }
      // Elapsed time counts from job creation while the job is queued, and from the render start
      // once RunJobAsync resets Started.
      var response = Results.Json(new { job.State, progress = last, error = job.Error, elapsed = (int)(DateTime.UtcNow - job.Started).TotalSeconds, info = job.Info });
      // A job in the state set by RunJobAsync's catch block is removed once this response is
      // built, so its error is reported once and later polls return 404.
      if (job.State == Messages.aw()) Remove(job);
      return response;
    });
    app.MapGet(Messages.Pu(), ([FromQuery(Name = "id")] string? id) => {
      // The output is read into memory before Remove deletes the folder that holds it.
      if (id is null || !_jobs.TryGetValue(id, out var job) || job.State != Messages.eJ()) return Results.NotFound();
      var bytes = File.ReadAllBytes(job.Output);
      Remove(job);
      return Results.Bytes(bytes, Messages.ej());
    });
    app.MapDelete(Messages.PU(), ([FromQuery(Name = "id")] string? id) => {
      if (id is not null && _jobs.TryGetValue(id, out var job)) {
        var rendering = job.State == Messages.jd();
        // RunJobAsync checks for this state after its await and in its catch, so a job deleted
        // mid-render records neither a result nor an error.
        job.State = Messages.eK();
        job.Cancel.Cancel();
        if (rendering) try { _packages.StopService(Messages.PV()); } catch { }
        Remove(job);
      }
      return Results.Ok();
    });
  }
  private static readonly TimeSpan MaxRun = TimeSpan.FromMinutes(120);
  public static readonly HashSet<string> Formats = new(StringComparer.OrdinalIgnoreCase) { Messages.pF(), Messages.pf(), Messages.pG(), Messages.pg(), Messages.pH(), Messages.ph(), Messages.pI(), Messages.pi(), Messages.pJ(), Messages.pj(), Messages.pK(), Messages.pk(), Messages.pL(), Messages.pl(), Messages.pM(), Messages.pm(), Messages.pN(), Messages.pn(), Messages.pO(), Messages.po(), Messages.pP(), Messages.pp(), Messages.pQ(), Messages.pq(), Messages.fM(), Messages.dW(), Messages.pR(), Messages.dy() };
  private static readonly string Root = Path.Combine(Path.GetTempPath(), Messages.hE());
  private async Task RunJobAsync(MediaJob job) {
    // If the job is deleted while queued, the wait is cancelled and the method returns here, so
    // the finally that releases the slot never runs for a slot that was not taken.
    try { await _renderSlot.WaitAsync(job.Cancel.Token); } catch (OperationCanceledException) { return; }
    try {
      if (job.State == Messages.eK()) return;
      job.State = Messages.jd();
      job.Started = DateTime.UtcNow;
      // The request ends on a user delete or after MaxRun, 120 minutes, whichever comes first.
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(job.Cancel.Token);
      cts.CancelAfter(MaxRun);
      var req = new JsonObject { [Messages.pu()] = job.Src, [Messages.Vx()] = job.Output, [Messages.Gy()] = job.Log, [Messages.Bu()] = job.Name, [Messages.aAi()] = job.Quality };
      var res = await _packages.SendWarpRequest(req, cts.Token);
      if (job.State == Messages.eK()) return;
      // A reply without an output file is treated as a failure and handled by the catch.
      if (!File.Exists(job.Output)) throw new InvalidOperationException(Localizer.Pick(Messages.aAJ(), Messages.aAj()));
      // The node is cloned because a JsonNode can belong to only one parent.
      job.Info = res[Messages.FN()]?.DeepClone();
      var warning = job.Info?[Messages.aAK()]?.GetValue<string>();
      if (!string.IsNullOrEmpty(warning)) Logger.Append(Messages.PV(), job.Name + Messages.aAk() + warning);
      if (job.Info?[Messages.aAL()] is JsonArray notes) foreach (var n in notes) Logger.Append(Messages.PV(), $"{job.Name}{Messages.Dq()}{n}");
      job.State = Messages.eJ();
    } catch (Exception e) {
      if (job.State == Messages.eK()) return;
      job.State = Messages.aw();
      job.Error = FriendlyError(e.Message);
      Logger.Append(Messages.PV(), job.Name + Messages.Dq() + e.Message);
    } finally {
      // The staging folder with the extracted upload goes here, while the output and log stay
      // until Remove.
      _renderSlot.Release();
      try { Directory.Delete(Path.Combine(job.Dir, Messages.pu()), true); } catch { }
    }
  }
  private bool IsCompatible() {
    if (!_packages.HasInstalledDir(Messages.PV())) return false;
    if (PackageManager.IsDev) return true;
    var version = _packages.ReadInstalledVersion(Messages.PV());
    // A missing or unparseable version counts as compatible. Otherwise the version must be at
    // least 0.1.2.
    return version is null || !Version.TryParse(version, out var parsed) || parsed >= new Version(0, 1, 2);
  }
  /// <summary>
  /// Known substrings are checked in order and mapped to localized messages. Unmatched non-empty
  /// text is returned as it is.
  /// </summary>
  private static string FriendlyError(string message) { var text = message ?? Messages.aF(); return text.Contains(Messages.Pv(), StringComparison.OrdinalIgnoreCase) || text.Contains(Messages.PW(), StringComparison.OrdinalIgnoreCase) ? Localizer.Pick(Messages.Pw(), Messages.PX()) : text.Contains(Messages.Px(), StringComparison.OrdinalIgnoreCase) || text.Contains(Messages.PY(), StringComparison.OrdinalIgnoreCase) ? Localizer.Pick(Messages.Py(), Messages.PZ()) : text.Contains(Messages.Pz(), StringComparison.OrdinalIgnoreCase) ? Localizer.Pick(Messages.pA(), Messages.pa()) : text.Contains(Messages.pB(), StringComparison.OrdinalIgnoreCase) || text.Contains(Messages.pb(), StringComparison.OrdinalIgnoreCase) ? Localizer.Pick(Messages.pC(), Messages.pc()) : text.Length > 0 ? text : Localizer.Pick(Messages.pD(), Messages.pd()); }
  private static string? GetExtension(string? name) {
    if (string.IsNullOrEmpty(name)) return null;
    var file = Path.GetFileName(name);
    while (true) { var ext = Path.GetExtension(file); if (ext == null || ext.Length <= 1 || !ext[1..].All(char.IsDigit)) break; file = Path.GetFileNameWithoutExtension(file); }
    var extension = Path.GetExtension(file);
    return extension.Length > 1 ? extension[1..] : null;
  }
  private static void ExtractZip(string zipPath, string targetDir) {
    var root = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
    using var archive = ZipFile.OpenRead(zipPath);
    foreach (var entry in archive.Entries) {
      // Entries with an empty Name are directories, and their folders are created as files need
      // them.
      if (string.IsNullOrEmpty(entry.Name)) continue;
      var target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
      // An entry that resolves outside the target, such as "../a.txt", aborts the whole
      // extraction, and the upload handler turns that into a 400.
      if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Localizer.Pick(Messages.pE(), Messages.pe()));
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      entry.ExtractToFile(target, true);
    }
  }
  private static string ReadShared(string path) { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using var reader = new StreamReader(stream); return reader.ReadToEnd(); }
  /// <summary>
  /// The job leaves the dictionary first, so polls return 404 even if the folder deletion fails.
  /// </summary>
  private void Remove(MediaJob job) { _jobs.TryRemove(job.Id, out _); DeleteDir(job.Dir); }
  private static void DeleteDir(string dir) {
    // Up to five attempts are made, 200 ms apart. After the fifth failure the folder is left in
    // place.
    for (var i = 0; i < 5; i++) try { if (Directory.Exists(dir)) Directory.Delete(dir, true); break; } catch { Thread.Sleep(200); }
  }
  /// <summary>
  /// Each job's token is cancelled and its folder removed, without waiting for a running render to
  /// stop.
  /// </summary>
  public void Dispose() { foreach (var j in _jobs.Values) { j.Cancel.Cancel(); Remove(j); } }
  private sealed class MediaJob {
    public string Id = "";
    public string Dir = "";
    public string Name = "";
    public string Src = "";
    public string? Error;
    public JsonNode? Info;
    /// <summary>
    /// Output and Log are derived from Dir, so they are valid only after the POST handler sets Dir.
    /// </summary>
    public string Output => Path.Combine(Dir, Messages.uE());
    public string Log => Path.Combine(Dir, Messages.ud());
    public int Quality = 2;
    public string State = Messages.ue();
    public DateTime Started = DateTime.UtcNow;
    public readonly CancellationTokenSource Cancel = new();
  }
}
}
