using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeRen.Core;

public sealed class Recording
{
    public string Path { get; set; } = "";
    public string Camera { get; set; } = "";
    public bool Queued { get; set; } = true;

    /// <summary>
    /// Stable identity; names the runs folder and, when no camera is set, the camera config.
    /// Empty falls back to <see cref="Stem"/>.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>Content fingerprint, used to recognise the file after it has been moved.</summary>
    public string Fingerprint { get; set; } = "";

    /// <summary>
    /// The camera config is named after Camera if set, else Id, else the file stem.
    /// </summary>
    [JsonIgnore] public string LinesFile => System.IO.Path.Combine(Paths.Cameras, (Camera.Length > 0 ? Camera : Id.Length > 0 ? Id : Stem) + ".json");
    [JsonIgnore] public bool Placed => File.Exists(LinesFile);

    /// <summary>Stored video properties, so readers need not open the file.</summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public double Fps { get; set; }
    public double Seconds { get; set; }

    // A list written on Windows keeps backslashes, which are no separator elsewhere.
    [JsonIgnore] public string Name => System.IO.Path.GetFileName(Path.Replace('\\', '/'));
    [JsonIgnore] public string Stem => System.IO.Path.GetFileNameWithoutExtension(Name);
    [JsonIgnore] public bool Exists => File.Exists(Path);

    [JsonIgnore]
    public VideoInfo Info => new(Width, Height, Fps > 0 ? Fps : 25, Seconds);

    /// <summary>One folder per recording, one subfolder per run.</summary>
    [JsonIgnore] public string RunsFolder => System.IO.Path.Combine(Paths.Output, Id.Length > 0 ? Id : Stem);

    /// <summary>Reference counts for this recording, grouped by camera config.</summary>
    [JsonIgnore] public string ReferenceFile => System.IO.Path.Combine(Paths.Reference, System.IO.Path.GetFileNameWithoutExtension(LinesFile), Stem + ".json");

    public List<Run> Runs()
    {
        var runs = new List<Run>();
        if (!Directory.Exists(RunsFolder)) return runs;

        // Output used to sit flat in the recording's folder: adopt that tree as one run.
        AdoptFlatRun();

        foreach (var folder in Directory.EnumerateDirectories(RunsFolder))
        {
            var file = System.IO.Path.Combine(folder, "summary.json");
            if (!File.Exists(file)) continue;
            var summary = RunSummary.Load(file);
            // A folder without summary.json, or whose summary loads as null, is not a run.
            if (summary is not null) runs.Add(new(folder, summary));
        }
        // Newest first. Folder name is the tiebreak: it starts with the
        // yyyyMMdd-HHmmss start time.
        runs.Sort((a, b) => b.Summary.When != a.Summary.When
            ? b.Summary.When.CompareTo(a.Summary.When)
            : string.CompareOrdinal(b.Folder, a.Folder));
        return runs;
    }

    /// <summary>
    /// Reading this scans and loads every run, and it can move a flat tree into a run folder.
    /// </summary>
    [JsonIgnore] public bool Counted => Directory.Exists(RunsFolder) && Runs().Count > 0;

    /// <summary>
    /// The name is the start time to the second, then the model file name without extension. The
    /// folder is not created here.
    /// </summary>
    public string NewRunFolder(string model)
        => System.IO.Path.Combine(RunsFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + System.IO.Path.GetFileNameWithoutExtension(model));

    /// <summary>Wrap a flat tree in a folder of its own, named after the summary file's write time.</summary>
    void AdoptFlatRun()
    {
        var summaryFile = System.IO.Path.Combine(RunsFolder, "summary.json");
        if (!File.Exists(summaryFile)) return;
        try
        {
            var model = System.IO.Path.GetFileNameWithoutExtension(RunSummary.Load(summaryFile)?.Model ?? "run");
            var folder = System.IO.Path.Combine(RunsFolder, File.GetLastWriteTime(summaryFile).ToString("yyyyMMdd-HHmmss") + "_" + model);
            Directory.CreateDirectory(folder);
            // Only top-level files move, and existing run subfolders stay put. Once summary.json
            // has moved, later calls find nothing to adopt.
            foreach (var file in Directory.EnumerateFiles(RunsFolder))
                File.Move(file, System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file)));
        }
        catch (Exception ex) { Log.Warn("output: " + ex.Message); }
    }
}

/// <summary>One count run: its folder and summary. The folder name is the id.</summary>
public sealed record Run(string Folder, RunSummary Summary)
{
    public string Id => System.IO.Path.GetFileName(Folder);
    public string SummaryFile => System.IO.Path.Combine(Folder, "summary.json");
    public string EventsFile => System.IO.Path.Combine(Folder, "events.csv");
}

public sealed class Library
{
    /// <summary>Indented, with non-ASCII text written as is.</summary>
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public List<Recording> Items { get; set; } = new();
    static string FilePath => System.IO.Path.Combine(Paths.Config, "recordings.json");

    /// <summary>Video file patterns, one list for every caller.</summary>
    public static readonly string[] VideoPatterns = { "*.avi", "*.mp4", "*.mov", "*.mkv", "*.mts", "*.m2ts", "*.mpg", "*.wmv", "*.ts", "*.webm" };

    /// <summary>
    /// p[1..] drops the leading "*", so "*.avi" becomes a case-insensitive ".avi" suffix test.
    /// </summary>
    public static bool IsVideo(string path) => VideoPatterns.Any(p => path.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase));

    public static Library Load()
    {
        // A missing, unreadable or null file yields an empty library, and the error is not
        // reported.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Library>(File.ReadAllText(FilePath)) ?? new(); }
        catch { }
        return new();
    }

    public void Save()
    {
        // A failed save is logged, not thrown, and the in-memory list is left as it is.
        try { SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options)); }
        catch (Exception ex) { Log.Warn("recordings: " + ex.Message); }
    }

    public Recording? Find(string path) => Items.FirstOrDefault(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Re-associate recordings whose file has gone missing by searching <paramref name="folder"/>.
    /// Matches on file name (case-insensitive). A recording with a fingerprint takes the first
    /// candidate with the same fingerprint; one without takes a file name found only once.
    /// Paths already in the library are not taken again.
    /// Returns the number of recordings repointed.
    /// </summary>
    public int Relocate(string folder)
    {
        var missing = Items.Where(r => !r.Exists).ToList();
        if (missing.Count == 0 || !Directory.Exists(folder)) return 0;

        var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Unreadable folders are skipped. If enumeration still fails, the files indexed so far
            // are used.
            foreach (var f in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                if (!IsVideo(f)) continue;
                var name = System.IO.Path.GetFileName(f);
                if (!index.TryGetValue(name, out var list)) index[name] = list = new();
                list.Add(f);
            }
        }
        catch (Exception ex) { Log.Warn("recordings: " + ex.Message); }

        int repointed = 0;
        foreach (var rec in missing)
        {
            if (!index.TryGetValue(rec.Name, out var cands)) continue;
            string? match = null;
            if (rec.Fingerprint.Length > 0)
                match = cands.FirstOrDefault(f => { try { return Keepsake.Fingerprint(f) == rec.Fingerprint; } catch { return false; } });
            else if (cands.Count == 1)
                match = cands[0];
            // This also keeps two missing recordings from taking the same file, because the first
            // one repointed is then found by Find.
            if (match is null || Find(match) is not null) continue; // ambiguous, or that path already recorded
            rec.Path = match;
            repointed++;
        }
        return repointed;
    }

    /// <summary>
    /// An id based on <paramref name="stem"/> that no other recording uses and no existing
    /// camera config is named after; a numbered suffix is added when needed.
    /// </summary>
    public string UniqueId(string stem)
    {
        // Compares the effective id, Id or else Stem, because runs and camera configs fall back to
        // the stem. A config file of that name also counts, since LinesFile names configs after
        // the id when no camera is set.
        bool Taken(string id) => Items.Any(r => string.Equals(r.Id.Length > 0 ? r.Id : r.Stem, id, StringComparison.OrdinalIgnoreCase))
                                 || File.Exists(System.IO.Path.Combine(Paths.Cameras, id + ".json"));
        if (!Taken(stem)) return stem;
        // If "clip" is taken this gives "clip-2", then "clip-3", stopping at the first free name.
        for (var n = 2; ; n++) if (!Taken(stem + "-" + n)) return stem + "-" + n;
    }
}

/// <summary>One row of the in-app log.</summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Text);

/// <summary>In-app and also written to files.</summary>
public static class Log
{
    /// <summary>Raised once per line so an open log window can append without reloading.</summary>
    public static event Action<DateTime, LogLevel, string>? Line;

    /// <summary>
    /// One lock covers both buffer and file, so lines from several threads do not interleave in the
    /// file.
    /// </summary>
    static readonly object Gate = new();
    static readonly Queue<LogEntry> Buffer = new();

    public static List<LogEntry> Recent()
    {
        // Returns a copy, so callers can enumerate while logging goes on.
        lock (Gate) return Buffer.ToList();
    }
    public static void Info(string text) => Write(LogLevel.Info, text);
    public static void Ok(string text) => Write(LogLevel.Ok, text);
    public static void Warn(string text) => Write(LogLevel.Warn, text);
    public static void Error(string text) => Write(LogLevel.Error, text);
    public static void Raw(string text) => Write(LogLevel.Raw, text);

    static void Write(LogLevel level, string text)
    {
        var time = DateTime.Now;
        lock (Gate)
        {
            Buffer.Enqueue(new(time, level, text));
            while (Buffer.Count > BufferSize) Buffer.Dequeue();
        }
        try
        {
            // One file per local day. Line breaks are flattened so each entry is one file line,
            // while the in-app text keeps them.
            lock (Gate) File.AppendAllText(
                System.IO.Path.Combine(Paths.Logs, time.ToString("yyyy-MM-dd") + ".log"),
                $"{time:HH:mm:ss} {level,-5} {text.Replace('\n', ' ').Replace('\r', ' ')}{Environment.NewLine}");
        }
        catch { }
        // Raised outside the lock on the logging thread, even when the file write failed. A
        // throwing subscriber does not stop logging.
        try { Line?.Invoke(time, level, text); } catch { }
    }

    /// <summary>In-app log cap.</summary>
    public const int BufferSize = 4000;
}
