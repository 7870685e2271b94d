using Avalonia;

namespace CybeRen.Views;

/// <summary>
/// Keeps the sizes the styles read on whole device pixels at the window's scaling: the font
/// sizes App.SetFontStep writes and the one-pixel line ("Hairline") of rules and separators.
/// </summary>
public static class PixelGrid
{
    static readonly string[] FontKeys = { "FontBase", "FontPanel", "FontHeader", "FontButton", "FontHint", "FontSwitch", "FontCaption" };

    /// <summary>The scaling applied last.</summary>
    public static double Scale { get; private set; } = 1;

    public static void Apply(double scaling)
    {
        var app = Application.Current;
        if (app == null || scaling <= 0) return;
        Scale = scaling;
        foreach (var key in FontKeys)
            if (app.TryGetResource(key, null, out var value) && value is double size)
                app.Resources[key] = OnGrid(size);
        // One device pixel at scaling 1, 1.25 and 1.5; two at 2.
        app.Resources["Hairline"] = OnGrid(1);
    }

    /// <summary>The nearest size that is a whole number of device pixels (at least one).</summary>
    static double OnGrid(double size) => Math.Max(1, Math.Round(size * Scale)) / Scale;
}
