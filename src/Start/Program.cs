/*
 * Starts App\CybeRen.exe from the launcher's own directory, using that directory as the working
 * directory, and shows any failure in a message box. A lone --self-test argument only checks that
 * the executable exists. Exit codes are 0 for started, 2 for missing and 1 for a start error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class StartLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Trimming drops the trailing separator, so C:\Tools\ becomes C:\Tools.
        string rootDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string appDir = Path.Combine(rootDir, "App");
        string exePath = Path.Combine(appDir, "CybeRen.exe");

        // The match ignores case; any other arguments are ignored and launching proceeds.
        if (args.Length == 1 && String.Equals(args[0], "--self-test", StringComparison.OrdinalIgnoreCase))
        {
            return File.Exists(exePath) ? 0 : 1;
        }

        if (!File.Exists(exePath))
        {
            ShowError(
                "App\\CybeRen.exe was not found next to Start.exe.\r\n" +
                "Build it with builder_main.cmd, step [01] BUILD APP.\r\n\r\n" +
                "Рядом со Start.exe нет App\\CybeRen.exe.\r\n" +
                "Соберите программу: builder_main.cmd, шаг [01] BUILD APP.");
            return 2;
        }

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.WorkingDirectory = rootDir;
            psi.UseShellExecute = true;
            // The handle is disposed at once and nothing waits, so 0 only means the start
            // succeeded.
            using (Process.Start(psi))
            {
            }
            return 0;
        }
        catch (Exception ex)
        {
            ShowError("Could not start CybeRen.\r\n\r\nНе удалось запустить CybeRen.\r\n\r\n" + ex.Message);
            return 1;
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "CybeRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
