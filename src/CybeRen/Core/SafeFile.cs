using System.Text;

namespace CybeRen.Core;

/// <summary>A power failure mid-save must never leave a settings file that
/// the next launch cannot read - a half-written JSON reconciles nothing.</summary>
public static class SafeFile
{
    /// <summary>UTF-8 without the byte-order mark.</summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    public static void WriteAllText(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The text is written beside the target and then moved over it. On the same volume, a
        // reader sees either the old file or the new one, never half of one.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, Utf8);
        File.Move(tmp, path, overwrite: true);
    }
}
