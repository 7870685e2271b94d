using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(CybeRen.Tests.TestRoot))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CybeRen.Tests;

/// <summary>The program's root for the tests: the stand-ins of stubs/ laid out in a scratch folder
/// as dist/ would hold them, installed by their own installer scripts, and a scratch work folder.
/// Set before anything reads Paths.</summary>
public static class TestRoot
{
    public static string Repo { get; } = FindRepo();
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "cyberen-tests-" + Environment.ProcessId);
    public static string Data => Path.Combine(Root, "data");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Data);
        Copy(Path.Combine(Repo, "stubs"), Root);
        Copy(Path.Combine(Repo, "tests"), Path.Combine(Root, "tests"), "placement_cases.json");
        Environment.SetEnvironmentVariable("BRITEREL_TRAFFIC_ROOT", Root);
        Environment.SetEnvironmentVariable("BRITEREL_TRAFFIC_DATA", Data);
        foreach (var script in new[] { "Build_Portable_Env.cmd", "Install-Portable-FFmpeg-Gyan.cmd" })
            Run(Path.Combine(Root, "install", script));
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A black clip with a white box driven across it from left to right at the given
    /// height, one crossing of the frame's middle in about three seconds.</summary>
    public static string Sample(string folder, string name, int seconds = 6, int y = 200, int w = 80, int h = 50)
    {
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, name);
        if (!File.Exists(file))
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", $"color=black:s=640x480:r=25:d={seconds}", "-f", "lavfi", "-i", $"color=white:s={w}x{h}:r=25",
                "-filter_complex", $"[0][1]overlay=x='t*200-100':y={y}:shortest=1", "-c:v", "mpeg4", "-q:v", "3", file);
        return file;
    }

    public static void Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
    }

    static void Copy(string from, string to, string pattern = "*")
    {
        if (!Directory.Exists(from)) return;
        foreach (var file in Directory.EnumerateFiles(from, pattern, SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, File.GetUnixFileMode(file));
        }
    }

    static string FindRepo()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "src", "CybeRen"))) return dir.FullName;
        throw new DirectoryNotFoundException("repository root");
    }
}
