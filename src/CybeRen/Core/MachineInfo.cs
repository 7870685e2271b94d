using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Text.Json;
using System.Collections.Generic;

namespace CybeRen.Core;

/// <summary>What the computer this is running on can do, as reported by the
/// installer's own probe script. Every read checks the answer instead of
/// trusting one expected key: a script's failure comes back as a sentence
/// where its numbers should be. If the probe cannot be run or read, the
/// answer is null.</summary>
public sealed class MachineInfo
{
    public List<string> Adapters { get; init; } = new();
    public bool Nvidia { get; init; }
    public string NvidiaName { get; init; } = "";
    public string NvidiaDriver { get; init; } = "";
    public int NvidiaMemoryGb { get; init; }
    public bool Intel { get; init; }
    public bool Amd { get; init; }
    public string Cpu { get; init; } = "";
    public int RamGb { get; init; }
    public string Os { get; init; } = "";
    public string Torch { get; init; } = "cpu";
    public string TorchVersion { get; init; } = "";
    public bool Rtx { get; init; }
    public bool TensorRt { get; init; }
    public string TensorRtVersion { get; init; } = "";
    public bool CardOld { get; init; }
    public string Ffmpeg { get; init; } = "latest";
    public string CudaMinimumDriver { get; init; } = "";
    public bool Winget { get; init; }
    public List<string> Problems { get; init; } = new();
    /// <summary>
    /// This is the only flag that defaults to true. Only a literal false turns it off, and a
    /// missing or odd value leaves it true.
    /// </summary>
    public bool VcRedist { get; init; } = true;

    public static async Task<MachineInfo?> ReadAsync()
    {
        // Without the probe script there is nothing to ask, so the answer is null rather than a
        // guess.
        var script = Paths.Install("Check-Machine.ps1");
        if (!File.Exists(script)) return null;
        // Windows PowerShell is started by its full path under the system folder, not looked up on
        // the search path.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell",
            "v1.0", "powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each item itself, so a script path with spaces arrives as one
        // argument.
        foreach (var a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-Json" })
            psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            // Standard error is drained alongside standard output, both before waiting for exit,
            // so neither full pipe can stall the script.
            var errors = p.StandardError.ReadToEndAsync();
            var output = await p.StandardOutput.ReadToEndAsync();
            await errors;
            await p.WaitForExitAsync();
            // Only the last JSON line: anything the script printed on its way
            // here must not be parsed as its answer.
            var json = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith('{'));
            // Output with no JSON line counts the same as a probe that could not run.
            if (json == null) return null;
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Every field goes through a checking helper, so a key of the wrong kind takes its
            // default instead of throwing.
            return new MachineInfo
            {
                Adapters = Strings(root, "adapters"),
                Nvidia = Bool(root, "nvidia"), NvidiaName = Str(root, "nvidia_name"),
                NvidiaDriver = Str(root, "nvidia_driver"),
                Intel = Bool(root, "intel"), Amd = Bool(root, "amd"),
                Torch = Str(root, "torch"), TorchVersion = Str(root, "torch_version"),
                Rtx = Bool(root, "rtx"), TensorRt = Bool(root, "tensorrt"),
                TensorRtVersion = Str(root, "tensorrt_version"), NvidiaMemoryGb = Int(root, "nvidia_memory_gb"),
                Cpu = Str(root, "cpu"), RamGb = Int(root, "ram_gb"),
                Os = Str(root, "os"), Ffmpeg = Str(root, "ffmpeg"),
                CudaMinimumDriver = Str(root, "cuda_minimum_driver"),
                Problems = Strings(root, "problems"),
                VcRedist = !root.TryGetProperty("vcredist", out var vc) || vc.ValueKind != JsonValueKind.False,
                Winget = Bool(root, "winget"), CardOld = Bool(root, "card_old"),
            };
        }
        catch (Exception ex)
        {
            // Any failure ends here as null: the process not starting, malformed JSON, a number
            // GetInt32 cannot hold (such as 7.5), or a non-string item in a list.
            Log.Warn("Check-Machine: " + ex.Message);
            return null;
        }
    }

    /// <summary>Checked, not assumed: only a real boolean counts.</summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing key, a non-string value or a JSON null all read as "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Only a real number counts; anything else reads as zero.</summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Accepts a list or a lone string. A lone string becomes a one-item list, and empty items in a
    /// list are dropped.
    /// </summary>
    private static List<string> Strings(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return e.TryGetProperty(name, out var one) && one.ValueKind == JsonValueKind.String
                ? new List<string> { one.GetString()! } : new List<string>();
        return v.EnumerateArray().Select(i => i.GetString() ?? "").Where(s => s.Length > 0).ToList();
    }
}
