using System.Runtime.InteropServices;

namespace CybeRen.Core;

/// <summary>Keeps the computer from falling asleep by itself while counting (a closed laptop lid
/// still can). Windows' execution state is per thread, so both calls come on the UI thread.</summary>
public static class Awake
{
    const uint Continuous = 0x80000000, SystemRequired = 0x00000001;

    public static bool Held { get; private set; }

    public static void Hold()
    {
        if (OperatingSystem.IsWindows()) SetThreadExecutionState(Continuous | SystemRequired);
        Held = true;
    }

    public static void Release()
    {
        if (OperatingSystem.IsWindows()) SetThreadExecutionState(Continuous);
        Held = false;
    }

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);
}
