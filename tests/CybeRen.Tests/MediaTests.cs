/*
 * Checks the ffmpeg-based probe and the frame feed against clips made by TestRoot.Sample in one
 * media folder, which later calls reuse once the files exist.
 */
using CybeRen.Core;
using Xunit;

namespace CybeRen.Tests;

public class MediaTests
{
    static string Folder => Path.Combine(TestRoot.Data, "media");

    [Fact]
    public async Task ProbeReadsAVideoAndRefusesText()
    {
        var info = await Ffmpeg.ProbeAsync(TestRoot.Sample(Folder, "probe.avi"));
        // Sample's clips are 640×480 at 25 fps; the six-second length is allowed a tenth of a
        // second either way.
        Assert.Equal((640, 480, 25.0), (info!.Width, info.Height, info.Fps));
        Assert.InRange(info.Seconds, 5.9, 6.1);

        var text = Path.Combine(Folder, "notes.avi");
        File.WriteAllText(text, "not a video");
        // A text file with a video extension probes to null.
        Assert.Null(await Ffmpeg.ProbeAsync(text));
    }

    [Fact]
    public async Task SeekGivesTheSameFrameEachTime()
    {
        var file = TestRoot.Sample(Folder, "seek.avi");
        var info = (await Ffmpeg.ProbeAsync(file))!;
        var first = await FrameAt(file, info, 2.52);
        // Frames come as 4 bytes per pixel: 640 × 480 × 4 = 1,228,800 bytes.
        Assert.Equal(640 * 480 * 4, first.Length);
        Assert.Equal(first, await FrameAt(file, info, 2.52));
        // The box has moved a second later, so a feed stuck on one picture fails here.
        Assert.NotEqual(first, await FrameAt(file, info, 3.52));
    }

    static async Task<byte[]> FrameAt(string file, VideoInfo info, double second)
    {
        // Each call opens its own feed and disposes it, so every seek starts from a fresh feed.
        using var feed = new VideoFeed(file, info, 1280);
        // TrySetResult keeps only the first frame and ignores later ones; asynchronous
        // continuations keep the awaiting code off the thread raising Frame.
        var got = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        feed.Frame += (data, _) => got.TrySetResult(data);
        feed.Seek(second);
        // A feed that never raises Frame fails after 20 seconds instead of hanging.
        return await got.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }
}
