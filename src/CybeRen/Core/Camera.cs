using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeRen.Core;

/// <summary>
/// The lines document of one recording: its counting lines, gates and zones in frame pixels, kept
/// in config/cameras/&lt;id&gt;.json. The engine reads the same file, so the property names are the
/// file's format.
/// </summary>
public sealed class Camera
{
    /// <summary>Indented, non-ASCII names written as is; read case-insensitively.</summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Full path of the lines file; Save writes here.</summary>
    [JsonIgnore] public string File { get; set; } = "";

    /// <summary>The stem of File, so that a recording linked by Id names this very file.</summary>
    [JsonIgnore] public string Id => Path.GetFileNameWithoutExtension(File);

    public string Name { get; set; } = "";

    /// <summary>The frame size the lines were drawn for; 0 when the file does not say.</summary>
    public int Width { get; set; }
    public int Height { get; set; }

    /// <summary>In drawing order.</summary>
    public List<CountLine> Lines { get; set; } = new();
    public List<Zone> Zones { get; set; } = new();

    /// <summary>Throws when the file cannot be read or is not a lines document; a bare {} loads.</summary>
    public static Camera Load(string file)
    {
        var camera = JsonSerializer.Deserialize<Camera>(System.IO.File.ReadAllText(file), Options) ?? new Camera();
        camera.File = file;
        return camera;
    }

    /// <summary>Throws when the file cannot be written.</summary>
    public void Save() => SafeFile.WriteAllText(File, JsonSerializer.Serialize(this, Options));

    /// <summary>Null when the lines may be saved, else the Russian message the views show through Lang.</summary>
    public string? Problem() => Broken()?.Message;

    /// <summary>
    /// The first placement problem: its name (as tests/placement_cases.json and the engine name
    /// it) and its message. The engine refuses a lines file with any of them.
    /// </summary>
    public (string Name, string Message)? Broken()
    {
        // The line rows' zone choice and the zone delete button keep at least one zone.
        if (Zones.Count == 0) return ("no_zone", "Одна зона должна остаться.");
        foreach (var line in Lines)
        {
            if (!Zones.Any(z => z.Id == line.Zone))
                return ("unknown_zone", string.Format("Линия «{0}» в зоне «{1}», а такой зоны нет.", line.Id, line.Zone));
            if (line.Gate)
            {
                // A gate counts under "<branch>:in" and "<branch>:out", so it needs a branch.
                if (line.Branch.Length == 0)
                    return ("no_branch", string.Format("У ворот «{0}» нет имени ветки.", line.Id));
            }
            else if (line.Pos.Length == 0)
                return ("no_maneuver", string.Format("У линии «{0}» нет имени манёвра.", line.Id));
            else if (IsGateName(line.Pos) || IsGateName(line.Neg))
                return ("gate_maneuver", string.Format("Линия «{0}» не ворота: имена манёвров вида «ветка:in» ей не подходят.", line.Id));
        }
        return null;
    }

    internal static bool IsGateName(string name) => name.EndsWith(":in", StringComparison.Ordinal) || name.EndsWith(":out", StringComparison.Ordinal);
}

/// <summary>One counting line or gate, in frame pixels. The arrow is the left normal of P1→P2.</summary>
public sealed class CountLine
{
    public string Id { get; set; } = "";
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }

    /// <summary>Maneuver of crossings along the arrow.</summary>
    public string Pos { get; set; } = "";

    /// <summary>Maneuver of crossings against the arrow; "" leaves them uncounted.</summary>
    public string Neg { get; set; } = "";

    /// <summary>Id of the zone the line counts in.</summary>
    public string Zone { get; set; } = "";

    /// <summary>A gate of a branch of a junction or roundabout: entries and exits instead of Pos/Neg.</summary>
    public bool Gate { get; set; }
    public string Branch { get; set; } = "";

    /// <summary>Along the arrow is an entry (else an exit).</summary>
    public bool PosIsEntry { get; set; } = true;

    /// <summary>A check line: shown, but left out of the total.</summary>
    public bool Check { get; set; }
}

/// <summary>A counting zone in whole frame pixels, cropped and enlarged Scale times before detection.</summary>
public sealed class Zone
{
    public string Id { get; set; } = "";
    public int X1 { get; set; }
    public int Y1 { get; set; }
    public int X2 { get; set; }
    public int Y2 { get; set; }
    public int Scale { get; set; } = 1;

    /// <summary>The zone's own detector file, "" for the run's.</summary>
    public string Model { get; set; } = "";
}
