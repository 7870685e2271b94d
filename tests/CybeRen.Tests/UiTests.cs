using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using CybeRen.Views;
using Xunit;

namespace CybeRen.Tests;

public class UiTests
{
    // An ink painted by a view follows the theme chips: the brush changes when the theme does.
    [AvaloniaFact]
    public void InkFollowsTheTheme()
    {
        App.SetTheme("dark");
        var text = new TextBlock { Text = "ЛИНИИ" };
        text.Ink("SectionInk");
        var window = new Window { Content = text };
        window.Show();
        var dark = ((ISolidColorBrush)text.Foreground!).Color;

        App.SetTheme("light");
        var light = ((ISolidColorBrush)text.Foreground!).Color;
        window.Close();
        App.SetTheme("dark");

        Assert.NotEqual(dark, light);
    }
}
