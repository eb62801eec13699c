/*
 * Holds user preferences saved as indented JSON in a file under Program.DataDir. Load reads that
 * file and falls back to defaults on any failure. SetLanguage and SetUiZoom each write the whole
 * object back through Save. SetLanguage also updates the shared Localizer, and SetUiZoom notifies
 * subscribers of the static event.
 */
using System.Text.Json;
using Resources;

namespace App;


internal sealed class AppSettings
{
    public string? LibraryDir { get; set; }
    public bool Fullscreen { get; set; }

    public string? FreeCadDir { get; set; }

    public string? FreeCadMode { get; set; }

    public int? FreeCadMinMB { get; set; }

    public string? RobotDocDir { get; set; }

    public string? QuoteDir { get; set; }

    public int? CameraPort { get; set; }

    public string? NvidiaSource { get; set; }

    public bool? BridgeEnabled { get; set; }
    public int? BridgePort { get; set; }
    public string? BridgeCode { get; set; }

    public double? UiZoom { get; set; }   // 1.0 = 100 %

    public string? Language { get; set; }   // "en" | "fr"

    public string? GpuMode { get; set; }


    public void SetLanguage(string code)
    {
        // The value is stored normalized, so a later Load restores exactly the code Localizer
        // accepts.
        this.Language = Localizer.NormalizeLang(code);
        Localizer.Lang = this.Language;
        Save();
    }


    internal const double UiZoomMin = 0.6, UiZoomMax = 2.5;

    /// <summary>
    /// Null, NaN or infinite input gives 1.0, and finite values are clamped to the range 0.6 to
    /// 2.5; for example, 3.0 becomes 2.5.
    /// </summary>
    public static double ClampZoom(double? zoom) =>
        zoom is double d && double.IsFinite(d) ? Math.Clamp(d, UiZoomMin, UiZoomMax) : 1.0;


    public static event Action<double>? UiZoomChanged;

    public void SetUiZoom(double zoom)
    {
        UiZoom = ClampZoom(zoom);
        Save();
        // This is raised after Save, with the clamped value, and because the event is static it
        // reports changes made through any instance.
        UiZoomChanged?.Invoke(UiZoom.Value);
    }


    static string FilePath => Path.Combine(Program.DataDir, Messages.Gd());

    public static AppSettings Load()
    {
        // A missing file, invalid JSON or a JSON null all yield a default instance, so callers
        // never receive null.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        try
        {
            // Write failures are ignored, so the in-memory change stays even when the file is not
            // updated.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
