/*
 * Builds the program's modal windows and wraps the Avalonia storage provider's pickers. Confirm
 * either returns the Answer hook's verdict or shows the window built by Question modally and reads
 * the flag its callback set. Info shows a read-only notice the same way. The three pickers turn
 * the chosen storage item into a local path and return null when nothing is picked. Every method
 * needs an owner window, and the dialogs are centred over it and kept out of the taskbar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System.IO;
using System.Threading.Tasks;

namespace CybeRen.Views;

/// <summary>
/// The program's modal dialogs.
/// </summary>
public static class Dialogs
{
    /// <summary>Hook for the smoke tests: answers confirmations by itself, without a modal dialog
    /// that would block the session.</summary>
    public static System.Func<string, bool>? Answer { get; set; }

    /// <summary>A plain question; true when the user confirms.</summary>
    public static async Task<bool> Confirm(Window owner, string text, string yes, bool danger = false)
    {
        // When the hook is set, no window is created and the hook's return value is the answer, so
        // tests never wait on a modal.
        if (Answer != null) return Answer(text);
        // Stays false unless Yes runs the callback, so closing by Cancel, Esc or the title bar
        // counts as a refusal.
        bool result = false;
        var w = Question(text, yes, danger, r => result = r);
        // ShowDialog completes only after the window closes, so result is final when it is read.
        await w.ShowDialog(owner);
        return result;
    }

    /// <summary>Builds the confirmation window: Yes calls the callback and closes,
    /// Cancel and Esc close.</summary>
    public static Window Question(string text, string yes, bool danger, System.Action<bool> answered)
    {
        var w = new Window
        {
            Title = MainWindow.ProgramName, SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420, MaxWidth = 640, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 580 };
        Core.Lang.Follow(tb);
        // The callback runs before Close, so Confirm sees true once ShowDialog returns. The danger
        // flag only picks which style name is passed.
        var yesBtn = Ui.Btn(yes, () => { answered(true); w.Close(); }, danger ? "danger" : "run");
        var noBtn = Ui.Btn("ОТМЕНА", () => w.Close());
        w.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                tb,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { yesBtn, noBtn },
                },
            },
        };
        // Runs after Content is assigned, so Walk receives the finished window tree.
        Core.Lang.Walk(w);
        // Esc closes the window without calling the callback.
        w.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) w.Close(); };
        return w;
    }

    /// <summary>A notice with one button.</summary>
    public static async Task Info(Window owner, string text)
    {
        var w = new Window
        {
            Title = MainWindow.ProgramName, SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420, MaxWidth = 720, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // A read-only TextBox is used rather than a TextBlock, and MaxHeight 420 caps how tall a
        // long notice can make the window.
        var tb = new TextBox
        {
            Text = text, TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
            MaxWidth = 660, MaxHeight = 420, AcceptsReturn = true,
        };
        tb.Classes.Add("field");
        w.Content = new StackPanel
        {
            Margin = new Thickness(20, 18), Spacing = 16,
            Children =
            {
                tb,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { Ui.Btn("ПОНЯТНО", () => w.Close(), "run") },
                },
            },
        };
        Core.Lang.Walk(w);
        w.KeyDown += (_, e) =>
        {
            // Enter and Esc both just close the window, as the single button does.
            if (e.Key == Avalonia.Input.Key.Escape || e.Key == Avalonia.Input.Key.Enter) w.Close();
        };
        await w.ShowDialog(owner);
    }

    /// <summary>Folder picker.</summary>
    public static async Task<string?> PickFolder(Window owner, string title, string? start = null)
    {
        var options = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        // start is used only when it names an existing directory; otherwise no start location is
        // suggested. TryGetFolderFromPathAsync may itself return null, which also leaves no
        // suggestion.
        if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            options.SuggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(start);
        var picked = await owner.StorageProvider.OpenFolderPickerAsync(options);
        // With AllowMultiple false, at most one folder comes back. TryGetLocalPath can return null
        // for an item with no local path, so callers must handle null in either case.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    /// <summary>File picker.</summary>
    public static async Task<string?> PickFile(Window owner, string title, string filterName, params string[] patterns)
    {
        // The named filter comes first, so it is the default choice, and the All entry still lets
        // any file be picked.
        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Core.Lang.T(filterName)) { Patterns = patterns },
                FilePickerFileTypes.All,
            },
        });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    /// <summary>Picker of where to save.</summary>
    public static async Task<string?> SaveFile(Window owner, string title, string suggestedName, string extension, string filterName)
    {
        // extension is passed without a dot and becomes the pattern "*." + extension, so "json"
        // gives "*.json".
        var saved = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, DefaultExtension = extension,
            FileTypeChoices = new[] { new FilePickerFileType(Core.Lang.T(filterName)) { Patterns = new[] { "*." + extension } } },
        });
        // saved is null when the user cancels, and the null-conditional then returns null.
        return saved?.TryGetLocalPath();
    }
}
