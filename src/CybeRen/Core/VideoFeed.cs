using System.Diagnostics;
using System.Globalization;

namespace CybeRen.Core;

/// <summary>The picture of one recording, decoded by ffmpeg into BGRA frames (Width*4 bytes a
/// row) on a reading thread of its own. Frames arrive through <see cref="Frame"/> on that
/// thread. A seek starts ffmpeg anew from that second, so the same second always gives the same
/// picture; play and step read on from there.</summary>
public sealed class VideoFeed : IDisposable
{
    readonly string _path;
    readonly double _fps;
    readonly int _frameBytes;
    readonly object _gate = new();
    // Commands from the caller, taken by the reading thread.
    double? _seek;
    bool _play, _disposed;
    int _steps;
    // The ffmpeg reading now: started at _start seconds, _read frames taken from it so far.
    Process? _ffmpeg;
    double _start;
    long _read;
    double _position;

    public VideoFeed(string path, VideoInfo info, int maxWidth)
    {
        _path = path;
        _fps = info.Fps > 0 ? info.Fps : 25;
        // The recording's aspect is kept; ffmpeg's scaler wants even sizes.
        int width = Math.Min(info.Width > 0 ? info.Width : maxWidth, maxWidth);
        double aspect = info.Width > 0 && info.Height > 0 ? (double)info.Height / info.Width : 0.75;
        Width = Math.Max(2, width / 2 * 2);
        Height = Math.Max(2, (int)Math.Round(Width * aspect / 2) * 2);
        _frameBytes = Width * Height * 4;
        new Thread(Read) { IsBackground = true, Name = "VideoFeed" }.Start();
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>One frame and its second in the recording, raised on the reading thread.</summary>
    public event Action<byte[], double>? Frame;

    /// <summary>The recording has run out; raised on the reading thread.</summary>
    public event Action? Ended;

    /// <summary>Second of the frame delivered last.</summary>
    public double Position { get { lock (_gate) return _position; } }

    public bool Playing { get { lock (_gate) return _play; } }

    /// <summary>Shows the frame at that second, also while paused; playing goes on from there.</summary>
    public void Seek(double second) => Command(() => { _seek = Math.Max(0, second); _steps = 0; });

    public void Play() => Command(() => _play = true);

    public void Pause() => Command(() => { _play = false; _steps = 0; });

    /// <summary>One frame forward, paused.</summary>
    public void Step() => Command(() => { _play = false; _steps++; });

    public void Dispose()
    {
        Process? ffmpeg;
        lock (_gate)
        {
            _disposed = true;
            _play = false;
            ffmpeg = _ffmpeg;
            _ffmpeg = null;
            Monitor.PulseAll(_gate);
        }
        // Killing ffmpeg ends a read the thread may be waiting in.
        Stop(ffmpeg);
    }

    void Command(Action change)
    {
        lock (_gate)
        {
            change();
            Monitor.PulseAll(_gate);
        }
    }

    void Read()
    {
        var clock = new Stopwatch();
        long paced = 0;
        bool wasPlaying = false;
        while (true)
        {
            double? seek;
            bool play, step;
            Process? ffmpeg;
            lock (_gate)
            {
                while (!_disposed && _seek == null && !_play && _steps == 0) Monitor.Wait(_gate);
                if (_disposed) break;
                seek = _seek;
                _seek = null;
                play = _play;
                step = !play && seek == null && _steps > 0;
                if (step) _steps--;
                ffmpeg = _ffmpeg;
            }

            if (seek is { } second)
            {
                if (!Open(second, out ffmpeg)) break;
                if (!Deliver(ffmpeg)) End();
                // Playing goes on at the recording's pace from the frame just shown.
                clock.Restart();
                paced = 1;
                wasPlaying = play;
                continue;
            }
            if (step)
            {
                if (ffmpeg != null && !Deliver(ffmpeg)) End();
                continue;
            }

            // Playing. After the end, play starts again from the beginning.
            if (ffmpeg == null)
            {
                if (!Open(0, out ffmpeg)) break;
                wasPlaying = false;
            }
            if (!wasPlaying)
            {
                clock.Restart();
                paced = 1;
                wasPlaying = true;
            }
            var wait = TimeSpan.FromSeconds(paced / _fps) - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                // Any command wakes the wait early and is looked at first.
                lock (_gate)
                    if (!_disposed && _seek == null && _play) Monitor.Wait(_gate, wait);
                lock (_gate) wasPlaying = _play;
                continue;
            }
            if (!Deliver(ffmpeg)) End();
            paced++;
        }
        lock (_gate)
        {
            Stop(_ffmpeg);
            _ffmpeg = null;
        }
    }

    /// <summary>Starts ffmpeg at that second in place of the one reading now; false once disposed.
    /// A reader that could not start is null and reads as a recording with no frames.</summary>
    bool Open(double second, out Process? ffmpeg)
    {
        Process? old;
        lock (_gate)
        {
            old = _ffmpeg;
            _ffmpeg = null;
        }
        Stop(old);
        var tool = Ffmpeg.Find("ffmpeg") ?? "ffmpeg";
        var psi = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        // -ss before -i seeks the input, and decoding from there stops at the exact frame.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-nostdin",
                     "-ss", second.ToString("0.######", CultureInfo.InvariantCulture), "-i", _path,
                     "-an", "-sn", "-vf", $"scale={Width}:{Height}", "-pix_fmt", "bgra", "-f", "rawvideo", "-" })
            psi.ArgumentList.Add(a);
        ffmpeg = null;
        try { ffmpeg = Process.Start(psi); }
        catch (Exception ex) { Log.Warn("ffmpeg: " + ex.Message); }
        lock (_gate)
        {
            if (_disposed)
            {
                Stop(ffmpeg);
                return false;
            }
            _ffmpeg = ffmpeg;
            _start = second;
            _read = 0;
            return true;
        }
    }

    /// <summary>Reads the next frame and hands it on; false at the end.</summary>
    bool Deliver(Process? ffmpeg)
    {
        if (ffmpeg == null) return false;
        var frame = new byte[_frameBytes];
        int got;
        try { got = ffmpeg.StandardOutput.BaseStream.ReadAtLeast(frame, _frameBytes, false); }
        catch (Exception) { got = 0; }
        double second;
        lock (_gate)
        {
            // A frame from a reader replaced or stopped meanwhile is not shown.
            if (got < _frameBytes || ffmpeg != _ffmpeg) return false;
            second = _start + _read / _fps;
            _read++;
            _position = second;
        }
        Frame?.Invoke(frame, second);
        return true;
    }

    /// <summary>The recording ran out: playing stops and the reader goes, unless a seek or the
    /// end of the feed came meanwhile.</summary>
    void End()
    {
        Process? ffmpeg;
        lock (_gate)
        {
            if (_disposed || _seek != null) return;
            _play = false;
            _steps = 0;
            ffmpeg = _ffmpeg;
            _ffmpeg = null;
        }
        Stop(ffmpeg);
        Ended?.Invoke();
    }

    static void Stop(Process? ffmpeg)
    {
        if (ffmpeg == null) return;
        try { if (!ffmpeg.HasExited) ffmpeg.Kill(); }
        catch { }
        ffmpeg.Dispose();
    }
}
