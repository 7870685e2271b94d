using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace CybeRen.Core;

/// <summary>The counting engine (the delivered Python running system_core/main.py) and the
/// installers of its parts. The engine speaks one JSON object a line on its output; everything
/// else it says, and all the installers say, goes to the journal.</summary>
public static class Engine
{
    /// <summary>The runtime's Python and the engine's script are both in place.</summary>
    public static bool Installed => File.Exists(Paths.Python) && File.Exists(Paths.EngineMain);

    /// <summary>Runs the engine with these arguments and hands each event to
    /// <paramref name="onEvent"/> in order, all before the task ends; the elements outlive the
    /// call. Returns the exit code; a stop ends the process tree and throws
    /// OperationCanceledException.</summary>
    public static Task<int> RunAsync(IEnumerable<string> args, Action<JsonElement> onEvent, CancellationToken cancel = default)
    {
        var psi = new ProcessStartInfo(Paths.Python);
        psi.ArgumentList.Add(Paths.EngineMain);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        return RunAsync(psi, line =>
        {
            JsonElement? e = null;
            if (line.TrimStart().StartsWith('{'))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object) e = doc.RootElement.Clone();
                }
                catch (JsonException) { }
            }
            if (e is { } element) onEvent(element);
            else Log.Raw(line);
        }, cancel);
    }

    /// <summary>Runs an installer from the install folder; its output goes to the journal.
    /// Returns the exit code; a stop ends it and throws OperationCanceledException.</summary>
    public static Task<int> InstallAsync(string script, string args, CancellationToken cancel)
    {
        var psi = new ProcessStartInfo(Paths.Install(script));
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        return RunAsync(psi, Log.Raw, cancel);
    }

    /// <summary>Removes what the installers downloaded; the bytes freed, 0 when nothing was there.</summary>
    public static long DropDownloads()
    {
        var folder = Paths.Install("download");
        if (!Directory.Exists(folder)) return 0;
        try
        {
            long bytes = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            Directory.Delete(folder, true);
            return bytes;
        }
        catch (Exception ex)
        {
            Log.Warn("download: " + ex.Message);
            return 0;
        }
    }

    /// <summary>Starts the program in the root, sends each line of its output to
    /// <paramref name="onLine"/> and its errors to the journal, and waits for both to end.</summary>
    static async Task<int> RunAsync(ProcessStartInfo psi, Action<string> onLine, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.WorkingDirectory = Paths.Root;
        Process p;
        try { p = Process.Start(psi)!; }
        catch (Exception ex)
        {
            Log.Error(Lang.F("Не удалось запустить {0}: {1}", psi.FileName, ex.Message));
            return -1;
        }
        using (p)
        {
            var output = Task.Run(() => Pump(p.StandardOutput, onLine));
            var errors = Task.Run(() => Pump(p.StandardError, Log.Raw));
            try
            {
                await p.WaitForExitAsync(cancel);
            }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch { }
                // Nothing it started writes on once the stop is reported.
                await p.WaitForExitAsync();
                await Task.WhenAll(output, errors);
                throw new OperationCanceledException(cancel);
            }
            await Task.WhenAll(output, errors);
            return p.ExitCode;
        }
    }

    /// <summary>Reads lines to the end. A handler that throws loses its line only: the output is
    /// still read, or the program would stall on a full pipe.</summary>
    static void Pump(StreamReader reader, Action<string> onLine)
    {
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            try { onLine(line); }
            catch (Exception ex) { Log.Warn("engine: " + ex.Message); }
        }
    }
}
