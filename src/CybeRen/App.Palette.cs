/*
 * Registers the app's colour palette and monospace font as application resources, each stored
 * under a string key. Every brush is a fresh solid brush, and the font family is resolved from the
 * app's embedded assets.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace CybeRen;

public partial class App : Avalonia.Application
{
    private void AddPaletteResources()
    {
        // This base URI lets the relative font path on the last line resolve against the CybeRen
        // assembly's assets.
        var baseUri = new Uri("avares://CybeRen/App.axaml");

        // FromUInt32 reads the value as ARGB, so each leading FF makes the colour fully opaque.
        Resources["WindowBackgroundBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFBF7EE) };
        Resources["WindowBorderBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFB6B3AC) };
        Resources["PanelBackgroundBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFFBF7EE) };
        Resources["PanelBorderBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFB6B3AC) };
        Resources["SecondaryBackgroundBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFD8D6CE) };
        Resources["AccentBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF82B5D0) };
        Resources["AccentBorderBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF82B5D0) };
        Resources["HighlightBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFFD8A788) };
        // The text after '#' names the font family to pick from the fonts found at that path.
        Resources["MonoFont"] = new FontFamily(baseUri, "fonts:JetBrainsMono#JetBrains Mono");
    }
}
