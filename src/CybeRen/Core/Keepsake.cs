using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CybeRen.Core;

/// <summary>
/// The project file cyberen.json: a second copy of every recording's lines, beside the recordings
/// or in one chosen folder, as Session.Settings says now. A recording is found in it by the
/// fingerprint of its content, so its lines come back when it is added again from anywhere.
/// Shape: {"recordings": {"&lt;fingerprint&gt;": {"Name": "&lt;file name&gt;", "Lines": {lines document}}}}.
/// </summary>
public static class Keepsake
{
    public const string FileName = "cyberen.json";

    /// <summary>How much of each end of the file the fingerprint reads.</summary>
    const int Piece = 1 << 20;

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The folder used in "folder" mode when none was chosen.</summary>
    public static string DefaultFolder => Path.Combine(Paths.DataRoot, "keepsake");

    /// <summary>
    /// SHA-256 of the length and the first and last MiB, hex: quick on a large recording, and
    /// different for files of the same name and other content. Throws when the file cannot be read.
    /// </summary>
    public static string Fingerprint(string path)
    {
        using var stream = File.OpenRead(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = stream.Length;
        hash.AppendData(BitConverter.GetBytes(length));
        var buffer = new byte[Piece];
        int read = stream.ReadAtLeast(buffer, (int)Math.Min(length, Piece), false);
        hash.AppendData(buffer, 0, read);
        if (length > Piece)
        {
            // The tail starts after the head, so a file under 2 MiB is read once.
            stream.Position = Math.Max(Piece, length - Piece);
            read = stream.ReadAtLeast(buffer, (int)(length - stream.Position), false);
            hash.AppendData(buffer, 0, read);
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Writes the recording's lines file into the project file under its fingerprint. Never throws
    /// (a failure is logged). True when it changed the recording (it filled the fingerprint), so
    /// the caller saves the library.
    /// </summary>
    public static bool Remember(Recording recording)
    {
        bool changed = false;
        try
        {
            if (recording.Fingerprint.Length == 0 && recording.Exists)
            {
                recording.Fingerprint = Fingerprint(recording.Path);
                changed = true;
            }
            string? file = Chosen(recording);
            if (recording.Fingerprint.Length == 0 || !recording.Placed || file is null) return changed;
            var lines = JsonNode.Parse(File.ReadAllText(recording.LinesFile));
            // An unreadable project file throws here and is left as it is, rather than replaced.
            var root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();
            if (root["recordings"] is not JsonObject recordings) root["recordings"] = recordings = new JsonObject();
            recordings[recording.Fingerprint] = new JsonObject { ["Name"] = recording.Name, ["Lines"] = lines };
            SafeFile.WriteAllText(file, root.ToJsonString(Options));
        }
        catch (Exception e) { Log.Warn("cyberen.json: " + e.Message); }
        return changed;
    }

    /// <summary>
    /// Writes the lines file back from the project file when it is missing: the chosen place
    /// first, then beside the recording. True when it did.
    /// </summary>
    public static bool Recall(Recording recording)
    {
        try
        {
            if (recording.Placed) return false;
            if (recording.Fingerprint.Length == 0)
            {
                if (!recording.Exists) return false;
                recording.Fingerprint = Fingerprint(recording.Path);
            }
            foreach (var file in new[] { Chosen(recording), Beside(recording) }.Distinct())
            {
                if (file is null || !File.Exists(file)) continue;
                try
                {
                    if (JsonNode.Parse(File.ReadAllText(file))?["recordings"]?[recording.Fingerprint]?["Lines"] is JsonObject lines)
                    {
                        SafeFile.WriteAllText(recording.LinesFile, lines.ToJsonString(Options));
                        return true;
                    }
                }
                catch (Exception e) { Log.Warn("cyberen.json: " + e.Message); }
            }
        }
        catch (Exception e) { Log.Warn("cyberen.json: " + e.Message); }
        return false;
    }

    /// <summary>Where Session.Settings puts the project file now; null beside a recording whose folder is gone.</summary>
    static string? Chosen(Recording recording)
    {
        var settings = Session.Settings;
        if (settings.KeepsakeMode == "folder")
            return Path.Combine(settings.KeepsakeFolder.Length > 0 ? settings.KeepsakeFolder : DefaultFolder, FileName);
        return Beside(recording);
    }

    static string? Beside(Recording recording)
    {
        var folder = Path.GetDirectoryName(recording.Path);
        return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : Path.Combine(folder, FileName);
    }
}
