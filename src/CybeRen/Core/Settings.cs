using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeRen.Core;

/// <summary>What the program remembers between launches. Plain JSON, so it can
/// be deleted to start over.</summary>
public sealed class Settings
{
    /// <summary>
    /// Indented output keeps the file readable and editable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>"" follows the system; "ru" and "en" are explicit choices.</summary>
    public string Language { get; set; } = "";
    public string Theme { get; set; } = "dark";
    public string Section { get; set; } = "recordings";

    /// <summary>Engine run settings.</summary>
    public string Model { get; set; } = "yolo26s.pt";
    public string Device { get; set; } = "auto";
    /// <summary>Recordings processed at once.</summary>
    public int AtOnce { get; set; } = 4;
    public string Priority { get; set; } = "low";
    public int FontStep { get; set; }
    public int Workers { get; set; }

    /// <summary>Which detector verifies the counted cars: "" to use the
    /// default one, a name to use that file instead, or NoClassesModel for
    /// none at all.</summary>
    public string ClassesModel { get; set; } = "";

    /// <summary>Where the printed reports go.</summary>
    public string ReportFolder { get; set; } = "";

    /// <summary>Which detections the audit sheets include, each kind on its
    /// own.</summary>
    public bool SheetsCars { get; set; }
    /// <summary>
    /// Cars are left out of the audit sheets by default, while the other kinds are in.
    /// </summary>
    public bool SheetsTrucks { get; set; } = true;
    public bool SheetsBuses { get; set; } = true;
    public bool SheetsMotorcycles { get; set; } = true;

    /// <summary>Where the bundle saved for later goes: "beside" the recording
    /// itself, or one chosen folder everything is gathered into.</summary>
    public string KeepsakeMode { get; set; } = "beside";
    public string KeepsakeFolder { get; set; } = "";

    /// <summary>Where footage saved for the classifier goes, same choice as
    /// above.</summary>
    public string TrainingMode { get; set; } = "beside";
    public string TrainingFolder { get; set; } = "";

    /// <summary>Where your work is kept: "" until a folder is chosen.</summary>
    public string WorkFolder { get; set; } = "";

    public string RecordingsFolder { get; set; } = "";
    public string LastFolder { get; set; } = "";

    /// <summary>The language actually in use, worked out from the choice
    /// without changing it.</summary>
    [JsonIgnore]
    public string LanguageInUse => LanguageFor(Language, System.Globalization.CultureInfo.CurrentUICulture);

    /// <summary>An explicit choice stands; anything else follows the system,
    /// and a system in neither language reads as English.</summary>
    public static string LanguageFor(string chosen, System.Globalization.CultureInfo system)
        => chosen switch
        {
            "ru" => "ru",
            "en" => "en",
            _ => string.Equals(system.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en",
        };

    /// <summary>
    /// The path is worked out on every access and always points into Home, never the work folder.
    /// </summary>
    private static string FilePath => Paths.SettingsFile;

    public static Settings Load()
    {
        try
        {
            // Keys missing from the file keep the defaults above. A file holding only null also
            // gives fresh defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings()
                : new Settings();
        }
        catch { return new Settings(); }   // corrupt settings must never block startup
    }

    /// <summary>
    /// Properties are written under their C# names. The WorkFolder key is read by Paths before any
    /// Settings object exists, so renaming that property breaks where the work folder is found.
    /// </summary>
    public void Save()
    {
        // A failed save is only logged, so the choice lasts until exit and is lost at the next
        // launch.
        try { SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options)); }
        catch (Exception ex) { Log.Warn("settings: " + ex.Message); }
    }
}
