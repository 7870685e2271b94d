/*
 * Tests that run counting end to end on a sample recording. Placed makes the sample, probes it,
 * adds it to the session library and saves one counting line and a full-frame zone for it. Both
 * tests await Placed before Session.CountAsync.
 */
using Avalonia.Headless.XUnit;
using CybeRen.Core;
using Xunit;

namespace CybeRen.Tests;

public class EngineTests
{
    /// <summary>A sample recording added to the library as RecordingsView adds one, with one
    /// vertical line across the box's path whose arrow points the way the box goes.</summary>
    static async Task<Recording> Placed(string name, int seconds)
    {
        var file = TestRoot.Sample(Path.Combine(TestRoot.Data, "counted"), name, seconds);
        // Width, height, frame rate and length come from the probe, not from the requested
        // seconds.
        var info = (await Ffmpeg.ProbeAsync(file))!;
        var recording = new Recording
        {
            Path = file, Width = info.Width, Height = info.Height, Fps = info.Fps, Seconds = info.Seconds,
            Id = Session.Library.UniqueId(Path.GetFileNameWithoutExtension(file)),
        };
        Session.Library.Items.Add(recording);
        // The camera is saved to the recording's lines file before Placed returns.
        new Camera
        {
            File = recording.LinesFile, Width = info.Width, Height = info.Height,
            // Drawn bottom to top, so the arrow points right.
            Lines = { new CountLine { Id = "N1", X1 = 320, Y1 = 470, X2 = 320, Y2 = 10, Pos = "N1", Zone = "frame" } },
            Zones = { new Zone { Id = "frame", X2 = info.Width, Y2 = info.Height } },
        }.Save();
        return recording;
    }

    [AvaloniaFact]
    public async Task CountsTheBoxOnce()
    {
        var recording = await Placed("once.avi", 6);
        await Session.CountAsync([recording]);
        var run = Assert.Single(recording.Runs());
        Assert.Equal(1, run.Summary.Counts["N1"]);
    }

    [AvaloniaFact]
    public async Task StopLeavesNoRunFolder()
    {
        var recording = await Placed("stopped.avi", 120);
        // Cancels at the first progress report; the 120-second sample keeps counting running long
        // enough for that.
        Action<CountProgress> stop = _ => Session.CancelOperation();
        Session.Counting += stop;
        try { await Session.CountAsync([recording]); }
        finally { Session.Counting -= stop; }
        Assert.False(Session.Busy);
        // Passes whether the runs folder is absent or empty.
        Assert.Empty(Directory.Exists(recording.RunsFolder) ? Directory.GetDirectories(recording.RunsFolder) : Array.Empty<string>());
    }
}
