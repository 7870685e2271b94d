using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace CybeRen.Core;

/// <summary>ffmpeg, ffprobe and ffplay: the copy the installer put in the program's folder
/// first, else the one on the system's search path.</summary>
public static class Ffmpeg
{
    /// <summary>Full path of the tool, or null when neither place has it.</summary>
    public static string? Find(string tool)
    {
        var own = Path.Combine(Paths.FfmpegBin, tool + ".exe");
        if (File.Exists(own)) return own;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in new[] { tool, tool + ".exe" })
            {
                var path = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(path)) return path;
            }
        return null;
    }

    /// <summary>Video can be read: ffmpeg decodes, ffprobe measures.</summary>
    public static bool Ready => Find("ffmpeg") != null && Find("ffprobe") != null;

    /// <summary>Frame size, frame rate and length of the first video stream; null for a file
    /// that is not a readable video. Fps is 0 when the file does not say.</summary>
    public static async Task<VideoInfo?> ProbeAsync(string path)
    {
        var probe = Find("ffprobe");
        if (probe == null) return null;
        var psi = new ProcessStartInfo(probe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries",
                     "stream=width,height,avg_frame_rate,r_frame_rate,duration:format=duration", "-of", "json", path })
            psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            var error = p.StandardError.ReadToEndAsync();
            var output = await p.StandardOutput.ReadToEndAsync();
            await error;
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) return null;
            using var doc = JsonDocument.Parse(output);
            if (!doc.RootElement.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0) return null;
            var s = streams[0];
            int width = s.TryGetProperty("width", out var w) ? w.GetInt32() : 0;
            int height = s.TryGetProperty("height", out var h) ? h.GetInt32() : 0;
            if (width <= 0 || height <= 0) return null;
            double fps = Rate(s, "avg_frame_rate") is > 0 and var avg ? avg : Rate(s, "r_frame_rate");
            double seconds = Number(s, "duration");
            if (seconds <= 0 && doc.RootElement.TryGetProperty("format", out var format)) seconds = Number(format, "duration");
            return new VideoInfo(width, height, fps, seconds);
        }
        catch (Exception ex)
        {
            Log.Warn("ffprobe: " + ex.Message);
            return null;
        }
    }

    /// <summary>"25/1" as 25; "0/0", missing or odd as 0.</summary>
    static double Rate(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.GetString() is not { } text) return 0;
        var parts = text.Split('/');
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) return 0;
        if (parts.Length == 1) return num;
        return double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var den) && den > 0 ? num / den : 0;
    }

    /// <summary>ffprobe writes numbers as strings, and "N/A" when it does not know.</summary>
    static double Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
           && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>Opens the recording in FFplay from the given second, the given width wide, with the
    /// transparent picture of the lines (drawn at the recording's own size) laid over it.</summary>
    public static Process? Play(string path, double startSeconds, string title, string? overlayPng, int width)
    {
        var player = Find("ffplay");
        if (player == null) return null;
        var scale = $"scale={width}:-2";
        // Both the video and the picture are scaled to the same width; drawn at the recording's
        // size, they keep the same aspect and so come out the same size.
        var graph = overlayPng == null ? scale
            : $"movie=filename={Graph(Option(overlayPng.Replace('\\', '/')))},{scale}[lines];[in]{scale}[video];[video][lines]overlay[out]";
        var psi = new ProcessStartInfo(player) { UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-window_title", title,
                     "-ss", Math.Max(0, startSeconds).ToString("0.###", CultureInfo.InvariantCulture), "-vf", graph, path })
            psi.ArgumentList.Add(a);
        try { return Process.Start(psi); }
        catch (Exception ex)
        {
            Log.Warn("ffplay: " + ex.Message);
            return null;
        }
    }

    /// <summary>Escapes a filter option's value (the first of ffmpeg's two escaping levels).</summary>
    static string Option(string value) => Escape(value, "\\':");

    /// <summary>Escapes text put into a filter graph (the second level).</summary>
    static string Graph(string value) => Escape(value, "\\'[],;");

    static string Escape(string value, string special)
    {
        var sb = new StringBuilder();
        foreach (var c in value)
        {
            if (special.Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>mm:ss, and h:mm:ss from an hour on.</summary>
    public static string Clock(double seconds)
    {
        var total = (long)Math.Max(0, seconds);
        long h = total / 3600, m = total / 60 % 60, s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }
}
