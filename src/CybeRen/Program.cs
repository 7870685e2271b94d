using Avalonia;

namespace CybeRen;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The screenshot pass and the scenarios run only when a folder for their output is named.
        DevShots.Dir = Environment.GetEnvironmentVariable("BRITEREL_SHOT_DIR")!;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
