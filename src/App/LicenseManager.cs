using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Messages = Resources.Messages;

namespace Buffers;

/// <summary>
/// Which of the program's features the licence allows. The licence key is kept in the data folder. No key can be
/// verified by this program's own code, so a stored key is reported but never passes: every feature is refused.
/// </summary>
internal sealed class LicenseManager
{
    public sealed record Feature(string Id, string Name, string NameEn);

    /// <summary>The licensed features, by the ids their callers ask for.</summary>
    public static readonly Feature[] Features =
    [
        new(Messages.mC(), "Connexion au robot", "Robot connection"),
        new(Messages.FI(), "Signaux du robot", "Robot signals"),
        new(Messages.Fo(), "Surveillance des efforts", "Force monitor"),
        new(Messages.FP(), "Simulation de convoyeur", "Conveyor simulation"),
        new(Messages.rB(), "OPC UA", "OPC UA"),
        new(Messages.cr(), "Caméra", "Camera"),
        new(Messages.t(), "Assistant et recherche web", "Assistant and web search"),
        new(Messages.aI(), "Enregistrement de fichiers", "File saving"),
        new(Messages.EK(), "Export sous licence", "Licensed export"),
    ];

    /// <summary>The manager the program made; null until then, which callers count as not allowed.</summary>
    public static LicenseManager? Current { get; private set; }

    /// <summary>Raised when the licence state changes, so the feature catalog can be sent again.</summary>
    public event Action? Changed;

    readonly string _keyFile;

    public LicenseManager(string dataDir)
    {
        _keyFile = Path.Combine(dataDir, "license.key");
        Current = this;
    }

    public bool IsFeatureAllowed(string feature) => false;

    public JsonObject GetStatusReport()
    {
        var features = new JsonObject();
        foreach (var f in Features) features[f.Id] = IsFeatureAllowed(f.Id);
        return new JsonObject { ["licensed"] = false, ["key"] = File.Exists(_keyFile), [Messages.FE()] = features };
    }

    /// <summary>Stores the given key (an empty one removes it); the key is refused like any other.</summary>
    public JsonObject Activate(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) File.Delete(_keyFile);
        else File.WriteAllText(_keyFile, key.Trim());
        Changed?.Invoke();
        var report = GetStatusReport();
        report["ok"] = false;
        return report;
    }

    public void MapEndpoints(WebApplication app)
    {
        app.MapGet("/license", () => Results.Json(GetStatusReport()));
        app.MapPost("/license", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            return Results.Json(Activate(await reader.ReadToEndAsync()));
        });
    }
}
