/*
 * Lists the library's recordings as one row each and lets the user add them through a file or
 * folder picker, or forget them. The constructor builds the card once and hooks Show to the
 * session's refresh and current-recording events and to language changes, so any change rebuilds
 * every row from Session.Library.Items instead of patching rows. Row controls write straight into
 * their Recording, save the library and raise Session.Changed. Both pickers end in AddAsync, which
 * probes and fingerprints each new path, saves the library once and selects the first recording it
 * added.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CybeRen.Core;

namespace CybeRen.Views;

// The recordings the section is handed. These are the files themselves,
// looked at once and remembered: added, never moved, copied or renamed.
public sealed class RecordingsView : UserControl
{
    /// <summary>
    /// _rows receives one Border per recording and is emptied and refilled by Show; _empty is
    /// visible only while the library holds no recordings.
    /// </summary>
    readonly StackPanel _rows = new() { Spacing = 0 };
    readonly TextBlock _empty = Ui.Note("Записей пока нет. Добавьте файлы или папку с видео: программа запомнит, где они лежат, и ничего не скопирует.");

    public RecordingsView()
    {
        var addFiles = Ui.Btn("ДОБАВИТЬ ФАЙЛЫ…", () => AddFilesAsync(), kind: "run", tip: "Выбрать один или несколько видеофайлов. Файлы остаются на месте.");
        var addFolder = Ui.Btn("ДОБАВИТЬ ПАПКУ…", () => AddFolderAsync(), tip: "Добавить все видеофайлы из папки (без вложенных папок).");
        var card = Ui.Card("ЗАПИСИ", Ui.VStack(8, Ui.Wrap(addFiles, addFolder), _empty, _rows),
            "Записи с камер. Отметка слева берёт запись в очередь кнопки СЧИТАТЬ. Щелчок по строке выбирает запись для разделов КАМЕРА и ИТОГИ. Новая запись приходит без линий: их проводят в разделе КАМЕРА, по записям подряд.");
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Children = { card } }
        };
        // Show is run once here so the list is filled before any of these events fire.
        Session.Refresh += Show; Session.CurrentChanged += Show; Lang.Changed += Show;
        Show();
    }

    /// <summary>
    /// Each call throws away all rows and builds new ones, so checkbox state, the picked highlight
    /// and run counts come fresh from the Recording objects, and the old rows' handlers leave with
    /// them.
    /// </summary>
    void Show()
    {
        _rows.Children.Clear();
        var recordings = Session.Library.Items;
        _empty.IsVisible = recordings.Count == 0;
        foreach (var recording in recordings)
        {
            // IsChecked is set in the initializer, before the handler below is attached, so
            // filling the row does not save the library or raise Session.Changed.
            var queued = new CheckBox { IsChecked = recording.Queued, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0, Padding = new Thickness(0) };
            ToolTip.SetTip(queued, "Считать эту запись кнопкой СЧИТАТЬ. Отметку можно менять и во время счёта: запись, до которой очередь ещё не дошла, выйдет из неё или войдёт в неё.");
            queued.IsCheckedChanged += (_, _) => { recording.Queued = queued.IsChecked == true; Session.Library.Save(); Session.Changed(); };
            var name = new TextBlock { Text = recording.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            var folder = Ui.Note(Path.GetDirectoryName(recording.Path) ?? "");
            folder.TextTrimming = TextTrimming.CharacterEllipsis; folder.TextWrapping = TextWrapping.NoWrap;
            var nameBlock = new StackPanel { Children = { name, folder } };
            // When the file is gone, the row shows a missing-file caption in BurnInk in place of
            // the probed video info.
            var video = Ui.Text(recording.Exists ? recording.Info.Text : Lang.T("файл не найден"), "caption");
            if (!recording.Exists) Ui.Ink(video, "BurnInk");
            var placed = recording.Placed;
            var linesText = Ui.Text(placed ? Lang.T("линии расставлены") : Lang.T("линий нет"), "caption");
            if (!placed) Ui.Ink(linesText, "AmberInk");
            // Runs() is called once per row; runs[0] supplies the time shown for the last run, and
            // the ИТОГИ button is enabled only when the list has entries.
            var runs = recording.Runs();
            var countedDot = Ui.Dot(runs.Count > 0 ? "Run" : "CrumbInk", 9);
            var counted = Ui.Text(runs.Count > 0 ? Lang.F("прогонов: {0}, последний {1}", runs.Count, Ui.Ago(runs[0].Summary.When)) : Lang.T("не считано"), "caption");
            var countedBlock = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Children = { countedDot, counted } };
            var camera = Ui.Btn("КАМЕРА", () => { Session.Select(recording); Session.Go?.Invoke("camera"); }, "small", "Открыть эту запись в разделе КАМЕРА: линии, ворота, зоны.", "cctv");
            var results = Ui.Btn("ИТОГИ", () => { Session.Select(recording); Session.Go?.Invoke("results"); }, "small", "Итоги счёта этой записи.", "chart-column"); results.IsEnabled = runs.Count > 0;
            var remove = Ui.IconBtn("x", () => Remove(recording), "del", "Убрать запись из списка. Сам файл и итоги счёта остаются на диске.", false, 15);
            foreach (var button in new[] { camera, results }) button.Margin = new Thickness(0, 0, 5, 0);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { camera, results, remove } };
            // The six columns take the six cells below in order; each row has its own Grid, so the
            // fixed 170 and 230 widths keep the middle columns lined up from row to row.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,2*,170,*,230,Auto"), ColumnSpacing = 12 };
            Control[] cells = { queued, nameBlock, video, linesText, countedBlock, buttons };
            for (var column = 0; column < cells.Length; column++) { cells[column].VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(cells[column], column); grid.Children.Add(cells[column]); }
            var row = new Border { Child = grid, Cursor = new Cursor(StandardCursorType.Hand) };
            row.Classes.Add("row"); Ui.SetClass(row, "picked", recording == Session.Current);
            // A press whose source is a CheckBox or Button is left to that control; a press
            // anywhere else on the row selects the recording.
            row.PointerPressed += (_, e) => { if (e.Source is not CheckBox and not Button) Session.Select(recording); };
            _rows.Children.Add(row);
        }
        // Lang.Walk runs after the loop, once every new control exists.
        Lang.Walk(_rows);
    }

    // Forget a recording. The file, its run history and its project stay put.
    void Remove(Recording recording)
    {
        Session.Library.Items.Remove(recording);
        Session.Library.Save();
        // If the removed recording was current, the selection moves to the first one left, or to
        // null when the list is now empty.
        if (Session.Current == recording) Session.Select(Session.Library.Items.FirstOrDefault());
        Session.Changed();
    }

    async Task AddFilesAsync()
    {
        // Without an owner window there is no StorageProvider to open a picker with, so nothing
        // happens.
        if (Session.Owner is not { } owner) return;
        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Lang.T("Записи с камер"), AllowMultiple = true,
            SuggestedStartLocation = await StartFolderAsync(owner),
            FileTypeFilter = [new FilePickerFileType(Lang.T("Видео")) { Patterns = Library.VideoPatterns },
                FilePickerFileTypes.All]
        });
        // Picked items with no local path are dropped. Cancelling yields an empty list, which
        // AddAsync returns on at once.
        await AddAsync(picked.Select(f => f.TryGetLocalPath()).Where(p => p != null).Cast<string>().ToList());
    }

    async Task AddFolderAsync()
    {
        if (Session.Owner is not { } owner) return;
        var picked = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Lang.T("Папка с записями"),
            SuggestedStartLocation = await StartFolderAsync(owner)
        });
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } folder) return;
        // Only files directly in the folder are taken. The case-insensitive sort fixes which one
        // is added first and selected: for b.mp4 and A.mp4, A.mp4 comes first.
        await AddAsync(Directory.EnumerateFiles(folder).Where(Library.IsVideo).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList());
    }

    // Where a file dialog should open: the folder the recordings live in, else
    // the folder one was last asked for.
    static async Task<IStorageFolder?> StartFolderAsync(Window owner)
    {
        var prefer = Session.Settings.RecordingsFolder;
        // A configured RecordingsFolder is used only while it exists; otherwise LastFolder is
        // tried under the same rule. If neither exists, null lets the picker choose its own start.
        var start = prefer.Length > 0 && Directory.Exists(prefer) ? prefer : Session.Settings.LastFolder;
        return start.Length > 0 && Directory.Exists(start)
            ? await owner.StorageProvider.TryGetFolderFromPathAsync(start) : null;
    }

    // Adding reads each file with ffprobe; it can take a moment for a long
    // recording.
    static async Task AddAsync(IReadOnlyList<string> paths)
    {
        // This return comes before the ffprobe check, so an empty pick produces no notice at all.
        if (paths.Count == 0) return;
        if (Ffmpeg.Find("ffprobe") == null)
        {
            Session.Notify("FFmpeg не найден: запись нельзя прочитать. Откройте раздел УСТАНОВКА.", Level.Bad);
            return;
        }
        // LastFolder comes from the first path even if that path is then skipped as known or fails
        // to probe.
        Session.Settings.LastFolder = Path.GetDirectoryName(paths[0]) ?? "";
        Session.Settings.Save();
        var added = 0; var recalled = 0; var unreadable = 0; Recording? first = null;
        foreach (var path in paths)
        {
            // A path already in the library is skipped silently and counts toward neither total,
            // so adding the same folder of readable videos twice adds nothing and ends with the
            // "already in the list" notice.
            if (Session.Library.Find(path) != null) continue;
            var info = await Ffmpeg.ProbeAsync(path);
            // A null probe result means the file is not added, gets its own warning and is counted
            // as unreadable for the closing notice.
            if (info == null) { Session.Notify(Lang.F("{0}: не удалось прочитать как видео.", Path.GetFileName(path)), Level.Warn); unreadable++; continue; }
            var recording = new Recording
            {
                Path = path, Width = info.Width, Height = info.Height, Fps = info.Fps,
                Seconds = info.Seconds, Id = Session.Library.UniqueId(Path.GetFileNameWithoutExtension(path))
            };
            // Fingerprinting runs on the thread pool, off the UI thread. Recall then receives the
            // filled-in recording, and a true result is counted toward the recalled total.
            recording.Fingerprint = await Task.Run(() => Keepsake.Fingerprint(path));
            if (Keepsake.Recall(recording)) recalled++;
            Session.Library.Items.Add(recording);
            first ??= recording; added++;
        }
        // The library is saved once, after every path, rather than per recording. Only the first
        // newly added recording is selected.
        Session.Library.Save();
        if (first != null) Session.Select(first);
        Session.Changed();
        // With 3 new files, one of them with lines restored, the notice reads added 3, from the
        // project file 1, at Ok level; with 0 added it is a Warn, and none when the files that
        // were new could not be read, since each has had its own notice.
        if (added > 0 || unreadable == 0) Session.Notify(added == 0 ? Lang.T("Эти записи уже в списке.")
            : recalled > 0 ? Lang.F("Добавлено записей: {0}; линии из файла проекта рядом с ними: {1}", added, recalled)
            : Lang.F("Добавлено записей: {0}", added), added > 0 ? Level.Ok : Level.Warn);
    }
}
