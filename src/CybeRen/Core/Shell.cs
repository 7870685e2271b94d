using System.Diagnostics;

namespace CybeRen.Core;

/// <summary>Hands a file or folder to the operating system.</summary>
public static class Shell
{
    public static void Open(string target)
    {
        // Shell execution is needed so that documents and folders open in their associated
        // program, not as executables.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn(Lang.F("Не удалось открыть {0}: {1}", target, ex.Message)); }
    }

    /// <summary>Selects the item in Explorer, opening its folder around it.</summary>
    public static void Reveal(string path)
    {
        // The path is quoted so that spaces survive. Failures are ignored, since the item is only
        // being revealed.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false }); }
        catch { }
    }
}
