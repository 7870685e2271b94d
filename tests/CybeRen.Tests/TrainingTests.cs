/*
 * Fakes a counted run of one car crossing N1 and makes its recording current, then drives
 * TrainingView. Marking the vehicle writes review.csv and moves the car to another class in the
 * run's summary; harvesting crops and then teaching must add a new classes- model. The recording's
 * video file itself is never written, only its runs folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CybeRen.Core;
using CybeRen.Views;
using Xunit;

namespace CybeRen.Tests;

public class TrainingTests
{
    /// <summary>A counted run made by hand as the engine leaves it: one car crossing N1, its crop, and the summary;
    /// the recording is made the current one.</summary>
    static string CountedRun(string id)
    {
        // Each id gets its own videos folder, so the two tests' runs stay apart.
        var recording = new Recording { Path = Path.Combine(TestRoot.Data, "videos-" + id, id + ".mp4"), Id = id, Width = 640, Height = 480, Fps = 25, Seconds = 6 };
        var run = Path.Combine(recording.RunsFolder, "20260101-120000_yolo26s");
        Directory.CreateDirectory(Path.Combine(run, "crops"));
        File.WriteAllText(Path.Combine(run, "summary.json"), """
            {"when":"2026-01-01T12:00:00","model":"yolo26s.pt","classes_model":"","device":"auto","backend":"cpu","video":"","camera":"",
             "frames":150,"fps":25.0,"seconds":6.0,"counts":{"N1":1},"by_class":{"N1":{"car":1}},"classes":{"car":1},"total":1,"check":[]}
            """);
        // The one event names the crop made just below, with the same 80×50 size.
        File.WriteAllText(Path.Combine(run, "events.csv"),
            "event,time,frame,track,line,zone,maneuver,detector,verified,class,disputed,w,h,crop\n" +
            "1,3.00,75,1,N1,frame,N1,car,,car,0,80,50,crops/000001.png\n");
        // ffmpeg writes a single white 80×50 frame as that crop.
        TestRoot.Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "color=white:s=80x50", "-frames:v", "1",
            Path.Combine(run, "crops", "000001.png"));
        // Selection comes after the files exist, so the view finds a complete run.
        Session.Select(recording);
        return run;
    }

    [AvaloniaFact]
    public async Task MarkingAVehicleWritesTheReviewAndChangesTheRunsClasses()
    {
        var run = CountedRun("mark");
        var view = new TrainingView();
        // Marking the first vehicle as a truck returns 1 here.
        Assert.Equal(1, await view.MarkFirstAsync("truck"));
        // review.csv gets a row pairing event 1 with the new class.
        Assert.Contains("1,truck", File.ReadAllLines(Path.Combine(run, "review.csv")));
        var classes = RunSummary.Load(Path.Combine(run, "summary.json"))!.Classes;
        // The car's one count moves to truck in the summary's classes.
        Assert.Equal(1, classes.GetValueOrDefault("truck"));
        Assert.Equal(0, classes.GetValueOrDefault("car"));
        // The page still shows one vehicle and one tile after the mark.
        Assert.Equal((1, 1), (view.Vehicles, view.Tiles));
    }

    [AvaloniaFact]
    public async Task HarvestAndTeachMakeAModelTheChoiceOffers()
    {
        CountedRun("teach");
        var view = new TrainingView();
        // Shown as MainWindow.Go shows a page.
        view.IsVisible = false;
        view.IsVisible = true;
        Assert.NotNull(view.ShownRun);
        Assert.Equal(1, await view.MarkFirstAsync("bus"));
        // The names from before let the final check require a model that did not exist.
        var before = Paths.ClassesModelNames();
        foreach (var text in new[] { "НАРЕЗАТЬ ВЫРЕЗКИ", "ОБУЧИТЬ МОДЕЛЬ" })
        {
            // A button is found by its text, either as plain content or in a TextBlock inside it.
            var button = view.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text
                || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));
            // The button's command runs if it has one, else a Click is raised; polling
            // Session.Busy every 50 ms waits for the work to end.
            if (button.Command != null) button.Command.Execute(null);
            else button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            while (Session.Busy) await Task.Delay(50);
        }
        // A new name beginning classes- must now be offered.
        Assert.Contains(Paths.ClassesModelNames(), name => name.StartsWith("classes-") && !before.Contains(name));
    }
}
