using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CybeRen.Core;
using CybeRen.Views;
using Xunit;

namespace CybeRen.Tests;

public class CameraTests
{
    /// <summary>Lines drawn on a recording whose file is gone (so no feed runs) stay unsaved in the
    /// editor when the page is left and shown again, as MainWindow.Go hides and shows it.</summary>
    [AvaloniaFact]
    public void EditsWithoutAFeedSurviveLeavingThePage()
    {
        var recording = new Recording { Path = Path.Combine(TestRoot.Data, "gone", "gone.avi"), Id = "gone", Width = 640, Height = 480, Fps = 25, Seconds = 6 };
        Session.Library.Items.Add(recording);
        var view = new CameraView();
        var window = new Window { Content = view };
        window.Show();
        Session.Select(recording);
        view.Camera!.Lines.Add(new CountLine { Id = "N1", Pos = "N1", Zone = "frame", X1 = 320, Y1 = 470, X2 = 320, Y2 = 10 });
        view.Touched();

        view.IsVisible = false;
        view.IsVisible = true;
        Assert.True(view.Dirty);
        Assert.Single(view.Camera!.Lines);

        view.DiscardEdits();
        window.Close();
        Session.Select(null);
    }
}
