namespace CybeRen.Core;

/// <summary>Locations, measured from the executable so the program runs from any
/// folder. The folder holding the code and the folder holding your work are
/// kept apart. Set BRITEREL_TRAFFIC_ROOT and BRITEREL_TRAFFIC_DATA to relocate
/// either one.</summary>
public static class Paths
{
    /// <summary>Stored where a picked folder name should be, meaning the
    /// engine uses no classification model at all.</summary>
    public const string NoClassesModel = "none";
    /// <summary>The folder the executable was started from, captured at once.</summary>
    public static string App { get; } = AppContext.BaseDirectory.TrimEnd('\\', '/');

    /// <summary>
    /// Static initializers run in the order they are written. App must come before Root, Root
    /// before Home, and Home before DataRoot, or the later one reads null.
    /// </summary>
    public static string Root { get; } = FindRoot();

    /// <summary>Where your video, settings and reports are kept, until you pick
    /// a folder of your own in Work.</summary>
    public static string Home { get; } = FindHome();

    /// <summary>The folder your work reads and writes, which Work points
    /// anywhere.</summary>
    public static string DataRoot { get; private set; } = FindWork();

    private static string FindRoot()
    {
        var forced = Environment.GetEnvironmentVariable("BRITEREL_TRAFFIC_ROOT");
        // A forced root that does not exist is ignored, and the search below runs instead.
        if (!string.IsNullOrWhiteSpace(forced) && Directory.Exists(forced))
            return Path.GetFullPath(forced);
        // This walks up from the executable. For example, from X\Source\bin\Debug\net10.0 it stops
        // at X, because X\Source\CybeRen.csproj exists there.
        for (var dir = new DirectoryInfo(App); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Start.exe"))
                || File.Exists(Path.Combine(dir.FullName, "Source", "CybeRen.csproj")))
                return dir.FullName;
        }
        return App;   // nothing above us - leave the engine's checks to complain clearly
    }

    /// <summary>BRITEREL_TRAFFIC_DATA outranks everything, so a test range can
    /// never touch a real workstation's settings. Otherwise Home is Root.</summary>
    private static string FindHome()
    {
        // A forced data folder that does not exist is ignored, and Home falls back to Root.
        var forced = Environment.GetEnvironmentVariable("BRITEREL_TRAFFIC_DATA");
        return !string.IsNullOrWhiteSpace(forced) && Directory.Exists(forced)
            ? Path.GetFullPath(forced)
            : Root;
    }

    /// <summary>Settings always stay in Home, never in the work folder: the
    /// work folder is itself one of the settings.</summary>
    public static string SettingsFile
        => Path.Combine(Ensure(Path.Combine(Home, "config")), "settings.json");

    /// <summary>Read once at launch from the settings in Home; anything
    /// missing or unreadable falls back to Home.</summary>
    private static string FindWork()
    {
        try
        {
            var file = Path.Combine(Home, "config", "settings.json");
            // This reads the file directly, not through Settings, and it depends on the key being
            // named exactly WorkFolder.
            if (!File.Exists(file)) return Home;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            // A WorkFolder that is not a string makes GetString throw, which the catch turns into
            // Home. A folder that no longer exists is still accepted; WorkReachable reports that
            // later.
            return doc.RootElement.TryGetProperty("WorkFolder", out var v)
                && v.GetString() is { Length: > 0 } folder
                    ? Path.GetFullPath(folder) : Home;
        }
        catch { return Home; }
    }

    /// <summary>
    /// An empty name returns to Home. A relative name resolves against the current directory.
    /// </summary>
    public static void SetWork(string folder)
        => DataRoot = folder.Length > 0 ? Path.GetFullPath(folder) : Home;

    /// <summary>
    /// The comparison ignores case, as Windows paths do.
    /// </summary>
    public static bool WorkApart => !string.Equals(DataRoot, Home, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the work folder can still be reached - an unplugged
    /// disk, a folder deleted underneath us, a network path that dropped.</summary>
    public static bool WorkReachable
    {
        // CreateDirectory also succeeds for an existing folder. A missing folder that can still be
        // created counts as reachable, and is created by this check.
        get { try { Directory.CreateDirectory(DataRoot); return true; } catch { return false; } }
    }

    /// <summary>
    /// Each read creates the folder. Ensure ignores failure, so a path comes back even when it
    /// cannot be written to.
    /// </summary>
    public static string Config     => Ensure(Path.Combine(DataRoot, "config"));
    public static string Cameras    => Ensure(Path.Combine(DataRoot, "config", "cameras"));
    public static string State      => Ensure(Path.Combine(DataRoot, "._runtime"));
    public static string Logs       => Ensure(Path.Combine(DataRoot, "logs"));
    public static string Output     => Ensure(Path.Combine(DataRoot, "output"));
    /// <summary>
    /// Reference is never created here.
    /// </summary>
    public static string Reference  => Path.Combine(DataRoot, "reference");   // fixtures only, not writable

    /// <summary>The interpreter inside the delivered runtime.</summary>
    public static string Python     => Path.Combine(Root, "runtime", "python.exe");
    public static string EngineMain => Path.Combine(Root, "system_core", "main.py");

    /// <summary>Where an installer shipped with this program is expected to be.</summary>
    public static string Install(string name) => Path.Combine(Root, "install", name);

    /// <summary>Where the installer puts ffmpeg.</summary>
    public static string FfmpegBin => Path.Combine(Root, "Tools", "ffmpeg", "bin");

    /// <summary>Where a bought detector is copied when it is picked.</summary>
    public static string ClassesModels => Path.Combine(Root, "models", "classes");

    /// <summary>Where the project itself keeps the detector it ships with.
    /// Offered by name, and never copied.</summary>
    public static string ShippedClassesModels => Path.Combine(Root, "system_core", "kinds");

    /// <summary>The picker's list: every detector found in either folder,
    /// each name once, sorted.</summary>
    public static IReadOnlyList<string> ClassesModelNames()
    {
        var names = new List<string>();
        // The installer's folder is searched first.
        foreach (var dir in new[] { ClassesModels, ShippedClassesModels })
            if (Directory.Exists(dir))
                foreach (var path in Directory.EnumerateFiles(dir, "*.pt"))
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    // Names are compared without regard to case, so the first spelling found is
                    // the one kept.
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                }
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>The detector cameras are tuned against, as
    /// classes_default.json records it.</summary>
    public static string DefaultClassesModel
    {
        get
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    File.ReadAllText(Path.Combine(Root, "config", "classes_default.json")));
                // A missing file, bad JSON or a non-string "model" all give "", meaning there is
                // no default.
                return doc.RootElement.TryGetProperty("model", out var v) ? v.GetString() ?? "" : "";
            }
            catch { return ""; }
        }
    }

    /// <summary>Resolves a chosen name to a file, looking where the installer
    /// puts them first. Empty means the default detector; NoClassesModel (and
    /// any name with no file behind it) resolves to null.</summary>
    public static string? ClassesModel(string name)
    {
        // The comparison is exact, so "None" is looked up as a file name.
        if (name == NoClassesModel) return null;
        // If the default is empty too, the next line gives null.
        if (name.Length == 0) name = DefaultClassesModel;
        if (name.Length == 0) return null;
        // The installer's folder comes first, so a copied detector shadows a shipped one with the
        // same name.
        foreach (var dir in new[] { ClassesModels, ShippedClassesModels })
        {
            // Names are stored without ".pt"; a name "x.pt" would look for "x.pt.pt".
            var path = Path.Combine(dir, name + ".pt");
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>A shipped default, resolved from where the program itself lives.</summary>
    public static string Data(string name) => Path.Combine(App, "config", name);

    private static string Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }
}
