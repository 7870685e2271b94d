namespace CybeRen.Core;

/// <summary>Lines of a recording that could not be saved, and why (a Russian text shown through Lang).</summary>
public sealed record UnsavedLines(Recording Recording, string Problem);

/// <summary>What probing a video tells: frame size, frames per second and length in seconds.</summary>
public sealed record VideoInfo(int Width, int Height, double Fps, double Seconds)
{
    /// <summary>Short, for a caption: "640×480 · 25 к/с · 0:06".</summary>
    public string Text => Lang.F("{0}×{1} · {2} к/с · {3}", Width, Height, Fps.ToString("0.##"), Ffmpeg.Clock(Seconds));
}
