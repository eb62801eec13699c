// Stand-in for the add-on render package's service (a CAD renderer, which can't be had here). PackageManager starts
// it with one render request (JSON) on standard input, as MediaJobService builds it: the source file, the output
// file, the progress log, the job name and the quality. It renders in 4 x (quality + 1) steps of a quarter second,
// each step writing its share of the source into the output and a progress line into the log, and answers with one
// JSON object on standard output. A failure is a non-zero exit with the message on standard error.
using System.Text.Json.Nodes;
using M = Resources.Messages;

try
{
    var req = JsonNode.Parse(Console.In.ReadToEnd())!.AsObject();
    var src = (string)req[M.pu()]!;
    var quality = (int)req[M.aAi()]!;
    var bytes = File.ReadAllBytes(src);
    if (bytes.Length == 0) throw new InvalidDataException($"{Path.GetFileName(src)}: empty file");
    var steps = 4 * (quality + 1);
    using (var log = new StreamWriter(new FileStream((string)req[M.Gy()]!, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true })
    using (var output = File.Create((string)req[M.Vx()]!))
        for (var i = 1; i <= steps; i++)
        {
            Thread.Sleep(250);
            var from = (int)((long)bytes.Length * (i - 1) / steps);
            output.Write(bytes, from, (int)((long)bytes.Length * i / steps) - from);
            log.WriteLine($"{M.eI()}{100 * i / steps}%");
        }
    Console.Out.Write(new JsonObject
    {
        [M.FN()] = new JsonObject { [M.aAi()] = quality, [M.aAL()] = new JsonArray($"{req[M.Bu()]}: {bytes.Length} bytes, {steps} steps") },
    }.ToJsonString());
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
