/*
 * Runs the newest built Start.exe under Mono from a fresh temporary root, checking its exit codes
 * before and after App/CybeRen.exe exists and the working folder it gives the app it starts.
 */
using Xunit;

namespace CybeRen.Tests;

public class LauncherTests
{
    /// <summary>Start.exe, run with Mono from a root of its own: --self-test answers whether
    /// App/CybeRen.exe is there, and a plain start runs it with the root as working folder.</summary>
    [Fact]
    public void SelfTestAndStart()
    {
        // Takes the most recently written Start.exe of the Debug and Release builds; First throws
        // if neither exists.
        var start = new[] { "Debug", "Release" }
            .Select(c => Path.Combine(TestRoot.Repo, "src", "Start", "bin", c, "net48", "Start.exe"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var root = Directory.CreateTempSubdirectory("cyberen-start").FullName;
        File.Copy(start, Path.Combine(root, "Start.exe"));
        var launcher = Path.Combine(root, "Start.exe");

        // With no App/CybeRen.exe yet, the self-test exits with 1.
        Assert.Equal(1, Mono(launcher, "--self-test"));

        var app = Path.Combine(root, "App", "CybeRen.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(app)!);
        // The app is a shell script that writes its working folder to started.txt, made executable
        // so it can be started.
        File.WriteAllText(app, "#!/bin/sh\npwd > started.txt\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The self-test now exits with 0, and the flag is accepted in capitals too.
        Assert.Equal(0, Mono(launcher, "--SELF-TEST"));
        Assert.Equal(0, Mono(launcher));

        var started = Path.Combine(root, "started.txt");
        // The app runs apart from the launcher, so the test polls up to 50 × 100 ms = 5 seconds
        // for its file.
        for (int i = 0; i < 50 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.Equal(root, File.ReadAllText(started).Trim());
    }

    static int Mono(params string[] args)
    {
        // ArgumentList passes each argument as one item; WaitForExit and then ExitCode give the
        // launcher's status.
        var info = new System.Diagnostics.ProcessStartInfo("mono");
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(info)!;
        p.WaitForExit();
        return p.ExitCode;
    }
}
