/*
 * Shows the runs of the current recording and, for the picked run, its counts, the manual check
 * and its first events, and writes the report files on request. Show rebuilds every panel from
 * Session.Current. It is triggered by session refreshes, language changes, a new current recording
 * (which also drops the picked run) and clicks on run rows. While the page is hidden, Show only
 * marks it stale and runs once the page becomes visible. The report buttons ask for a folder and
 * call WriteReportAsync, which draws the line pictures on the UI thread and has Report write the
 * files off it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Diagnostics;
using System.Globalization;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>
/// The results of the chosen recording: its runs, the counts of the picked run by maneuver and
/// class, the check against the manual count, the events table and the Word and Excel report.
/// </summary>
public sealed class ResultsView : UserControl
{
    /// <summary>
    /// Only this many rows go into the page's grid; a note gives the full count, and the Excel
    /// report lists every event.
    /// </summary>
    const int EventRows = 100;   // the events table shows the first rows only

    readonly TextBlock _title = Ui.Text("", "cardtitle");
    readonly TextBlock _empty = Ui.Note("");
    readonly StackPanel _runs = new() { Spacing = 0 };
    readonly StackPanel _counts = new() { Spacing = 6 };
    readonly StackPanel _manual = new() { Spacing = 6 };
    readonly StackPanel _events = new() { Spacing = 6 };
    readonly StackPanel _body;
    readonly Button _reportRun;
    readonly Button _reportAll;
    /// <summary>
    /// A picked id that no longer matches any run makes Pick fall back to the newest run.
    /// </summary>
    string? _pickedId;      // the run picked by the user; null = the newest
    /// <summary>
    /// Set by Show when it runs while hidden; cleared at the start of a full rebuild.
    /// </summary>
    bool _stale = true;     // something changed while the page was hidden

    public ResultsView()
    {
        // Both buttons take the same path; the flag chooses every run or only the shown one.
        _reportRun = Ui.Btn("ОТЧЁТ ПО ПРОГОНУ…", () => ReportAsync(false), "small run",
            "Выгрузить итоги показанного прогона в Word и Excel, с картинкой линий и листами проверки. Папку программа спросит.", "folder-open");
        _reportAll = Ui.Btn("ОТЧЁТ ПО ВСЕМ ПРОГОНАМ…", () => ReportAsync(true), "small",
            "То же для всех прогонов записи: по разделу и листу на каждый прогон.", "folder-open");
        foreach (var b in new[] { _reportRun, _reportAll }) b.Margin = new Thickness(0, 0, 5, 5);
        AutomationProperties.SetName(_reportRun, "report-run");
        AutomationProperties.SetName(_reportAll, "report-all");

        // One toggle per kind of vehicle that the audit sheets show; each is saved at once.
        var sheetChips = new List<Control>();
        // These keys are the ones SheetOn and SetSheet switch on; any other key would read as off
        // and never be stored.
        foreach (var (cls, label) in new[] { ("car", "ЛЕГКОВЫЕ"), ("truck", "ГРУЗОВЫЕ"), ("bus", "АВТОБУСЫ"), ("motorcycle", "МОТОЦИКЛЫ") })
        {
            var chip = Ui.Chip(label, "Вырезки машин этого вида идут в листы проверки отчёта.", false);
            chip.IsChecked = SheetOn(cls);
            // Each change is stored and saved right away rather than with the next report.
            chip.IsCheckedChanged += (_, _) => { SetSheet(cls, chip.IsChecked == true); Session.Settings.Save(); };
            chip.Margin = new Thickness(0, 0, 5, 5);
            sheetChips.Add(chip);
        }
        var sheetsLabel = Ui.Text("Листы проверки:", "caption");
        sheetsLabel.VerticalAlignment = VerticalAlignment.Center;
        sheetsLabel.Margin = new Thickness(0, 0, 8, 5);

        var runsCard = Ui.Card("ПРОГОНЫ", Ui.VStack(8, _title, _empty, _runs),
            "Каждый счёт записи оставляет свой прогон: модель и время. Щелчок по строке показывает его итоги ниже. После смены модели посчитайте запись заново и сравните прогоны здесь.");
        var countsCard = Ui.Card("ИТОГИ ПРОГОНА", _counts,
            "Сколько машин посчитано по каждому манёвру и классу. Контрольные линии показаны, но в строку ИТОГО не входят.");
        var manualCard = Ui.Card("СВЕРКА С РУЧНЫМ ПОДСЧЁТОМ", _manual,
            "Ручной подсчёт этой записи (папка reference рабочей папки) против счёта программы: это и есть точность счёта на ваших записях.");
        var reportCard = Ui.Card("ОТЧЁТ", Ui.VStack(8, Ui.Wrap(_reportRun, _reportAll), Ui.Wrap([sheetsLabel, .. sheetChips])),
            "Отчёт Word и Excel: итоги по манёврам и классам, сверка с ручным подсчётом и картинка линий на кадре записи. Рядом, в своей папке, — листы проверки с вырезками посчитанных машин отмеченных видов.");
        var eventsCard = Ui.Card("ТАБЛИЦА СОБЫТИЙ", _events,
            "Каждая посчитанная машина: когда, на какой линии, каким манёвром и какого класса. Линия названа так, как её назвали в разделе КАМЕРА.");

        // Counts and the manual check sit side by side in two equal columns.
        var middle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        Grid.SetColumn(countsCard, 0); Grid.SetColumn(manualCard, 1);
        middle.Children.Add(countsCard); middle.Children.Add(manualCard);

        _body = new StackPanel { Spacing = 10, Margin = new Thickness(14, 12, 18, 14), Children = { runsCard, middle, reportCard, eventsCard } };
        // With horizontal scrolling off, content is laid out to the viewer's width and scrolls
        // only vertically.
        Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _body };

        Session.Refresh += Show;
        // A new recording clears the picked run, so that recording's newest run is shown.
        Session.CurrentChanged += () => { _pickedId = null; Show(); };
        Lang.Changed += Show;
        // Loads when the page is shown: changes made while it was hidden wait until then.
        PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty && IsVisible && _stale) Show(); };
        Show();
    }

    /// <summary>
    /// Any other class reads as off.
    /// </summary>
    static bool SheetOn(string cls) => cls switch
    {
        "car" => Session.Settings.SheetsCars,
        "truck" => Session.Settings.SheetsTrucks,
        "bus" => Session.Settings.SheetsBuses,
        "motorcycle" => Session.Settings.SheetsMotorcycles,
        _ => false,
    };

    static void SetSheet(string cls, bool on)
    {
        switch (cls)
        {
            case "car": Session.Settings.SheetsCars = on; break;
            case "truck": Session.Settings.SheetsTrucks = on; break;
            case "bus": Session.Settings.SheetsBuses = on; break;
            case "motorcycle": Session.Settings.SheetsMotorcycles = on; break;
        }
    }

    /// <summary>The runs of the current recording, newest first, and the one shown.</summary>
    (List<Run> Runs, Run? Shown) Pick()
    {
        // Without a current recording there are no runs; the first of Runs() is taken as the
        // newest.
        var runs = Session.Current?.Runs() ?? new List<Run>();
        // The picked run while it is still listed, otherwise the first; null only when there are
        // no runs.
        return (runs, runs.FirstOrDefault(r => r.Id == _pickedId) ?? runs.FirstOrDefault());
    }

    void Show()
    {
        if (!IsVisible) { _stale = true; return; }
        _stale = false;
        // Every panel is emptied before it is refilled, so repeated calls rebuild rather than
        // append.
        _runs.Children.Clear(); _counts.Children.Clear(); _manual.Children.Clear(); _events.Children.Clear();
        var recording = Session.Current;
        var (runs, shown) = Pick();
        _title.Text = recording?.Name ?? "";
        _empty.IsVisible = shown == null;
        _empty.Text = Lang.T(recording == null ? "Запись не выбрана: выберите её в разделе ЗАПИСИ."
            : "Эта запись ещё не посчитана: итоги появятся после счёта (раздел СЧЁТ).");
        // Both report buttons need a shown run.
        _reportRun.IsEnabled = _reportAll.IsEnabled = shown != null;
        // Lang.Walk runs over the body on this early return too, as it does after a full rebuild.
        if (recording == null || shown == null) { Lang.Walk(_body); return; }

        // Read once per rebuild and used for every run row and the check card; null when the
        // reference file is missing or unreadable.
        var manual = ManualCount.Load(recording.ReferenceFile);
        foreach (var run in runs)
        {
            var s = run.Summary;
            var cells = new List<Control>
            {
                new TextBlock { Text = s.When.ToString("dd.MM.yyyy HH:mm:ss"), FontWeight = FontWeight.SemiBold },
                Ui.Text(Path.GetFileNameWithoutExtension(s.Model), "caption"),
                Ui.Text(s.Backend.Length > 0 ? CountView.BackendShort(s.Backend) : "", "caption"),
                Ui.Text(Lang.F("ИТОГО: {0}", s.Total), "caption"),
                Ui.Text(manual == null ? "" : Lang.F("ручной: {0}, разница {1}", manual.Total(s), Report.Signed(s.Total - manual.Total(s))), "caption"),
            };
            // Each row has its own grid; fixed widths for the first four columns keep the rows
            // lined up.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("170,110,90,110,*"), ColumnSpacing = 12 };
            for (var c = 0; c < cells.Count; c++)
            {
                cells[c].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cells[c], c); grid.Children.Add(cells[c]);
            }
            var row = new Border { Child = grid, Cursor = new Cursor(StandardCursorType.Hand) };
            ToolTip.SetTip(row, run.Folder);
            row.Classes.Add("row"); Ui.SetClass(row, "picked", run == shown);
            // A click stores the run's id, not the object, so the choice survives rebuilds that
            // load the runs again.
            row.PointerPressed += (_, _) => { _pickedId = run.Id; Show(); };
            _runs.Children.Add(row);
        }

        // CountRows always ends with ИТОГО, so the last row is shown in bold.
        _counts.Children.Add(Table(Report.CountRows(shown.Summary), true));
        if (manual == null)
            _manual.Children.Add(Ui.Note("Ручного подсчёта для этой записи нет. Сверка появится, когда в папке reference рабочей папки будет его файл: reference\\<линии>\\<запись>.json."));
        else
            _manual.Children.Add(Table(Report.ManualRows(manual, shown.Summary), true));

        // Events reads the whole file but returns only the first EventRows rows; all is the full
        // count.
        var (head, rows, all) = Report.Events(shown.EventsFile, EventRows);
        if (rows.Count == 0) _events.Children.Add(Ui.Note("Событий нет: в этом прогоне ни одна машина не посчитана."));
        else
        {
            // The header becomes the first row; totalLast is false so the last event is not bold.
            _events.Children.Add(Table([head, .. rows], false));
            if (all > rows.Count) _events.Children.Add(Ui.Note(Lang.F("Показаны первые {0} из {1}. Все события — в файле events.csv прогона и в отчёте Excel.", rows.Count, all)));
        }
        Lang.Walk(_body);
    }

    /// <summary>A plain grid of text: the first row is the header, the last in bold when it is a total.</summary>
    static Grid Table(IReadOnlyList<string[]> rows, bool totalLast)
    {
        // The column count comes from the longest row; shorter rows leave their trailing cells
        // empty.
        var columns = rows.Max(r => r.Length);
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", columns))),
            ColumnSpacing = 18, RowSpacing = 3, HorizontalAlignment = HorizontalAlignment.Left,
        };
        for (var r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < rows[r].Length; c++)
            {
                var cell = r == 0 ? Ui.Text(rows[r][c], "caption") : new TextBlock { Text = rows[r][c] };
                if (r > 0 && totalLast && r == rows.Count - 1) cell.FontWeight = FontWeight.Bold;
                // Numbers line up on the right, names on the left.
                if (c > 0) cell.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    /// <summary>The report buttons: ask for the folder (starting at the last one), remember it, write.</summary>
    async Task ReportAsync(bool all)
    {
        // Without an owner window there is nothing to attach the folder dialog to, and the button
        // does nothing.
        if (Session.Owner is not { } owner) return;
        var folder = await Dialogs.PickFolder(owner, Lang.T("Папка для отчётов"), Session.Settings.ReportFolder);
        if (folder == null) return;
        // The folder is stored and saved before writing, so it is remembered even if writing
        // fails.
        Session.Settings.ReportFolder = folder;
        Session.Settings.Save();
        Session.Changed();
        // Only success is announced here; WriteReportAsync reports its own failures.
        if (await WriteReportAsync(folder, all)) Session.Notify(Lang.F("Отчёт выгружен: {0}", folder), Level.Ok);
    }

    /// <summary>
    /// Writes the Word and the Excel report of the shown run (or of every run of the recording)
    /// at the top of the folder, and the audit sheets in a subfolder. No dialog opens here.
    /// </summary>
    public async Task<bool> WriteReportAsync(string folder, bool all)
    {
        var recording = Session.Current;
        var (runs, shown) = Pick();
        if (recording == null || shown == null)
        {
            Session.Notify("Отчёт не выгружен: у выбранной записи нет прогонов.", Level.Warn);
            return false;
        }
        try
        {
            // The folder is created here as well, because callers may pass a folder without going
            // through the dialog.
            Directory.CreateDirectory(folder);
            var chosen = all ? runs : new List<Run> { shown };
            // The pictures are drawn here, on the UI thread; the files are written off it.
            var pictures = new List<byte[]?>();
            // Pictures are made one at a time in the order of chosen, so pictures[i] belongs to
            // chosen[i] when the parts are paired below.
            foreach (var run in chosen) pictures.Add(await PictureAsync(recording, run));
            // The chosen kinds are read from settings before the background work starts.
            var kinds = new[] { "car", "truck", "bus", "motorcycle" }.Where(SheetOn).ToHashSet();
            // Read again at writing time rather than taken from the page.
            var manual = ManualCount.Load(recording.ReferenceFile);
            // The .docx and .xlsx share this name: the recording's stem plus either the all-runs
            // wording or the shown run's id.
            var name = all ? Lang.F("{0} итоги всех прогонов", recording.Stem) : Lang.F("{0} итоги {1}", recording.Stem, shown.Id);
            // An exception from the Word, Excel or sheet writing surfaces at this await and is
            // caught below.
            await Task.Run(() =>
            {
                var parts = chosen.Select((r, i) => new Report.Part(r, pictures[i])).ToList();
                Report.Word(Path.Combine(folder, name + ".docx"), recording, parts, manual);
                Report.Excel(Path.Combine(folder, name + ".xlsx"), recording, parts, manual);
                // All runs share one sheets folder; file names begin with the run id, and each
                // call deletes only that run's earlier sheets.
                var sheets = Path.Combine(folder, Lang.F("{0} листы проверки", recording.Stem));
                foreach (var run in chosen) Report.Sheets(sheets, recording, run, kinds);
            });
            return true;
        }
        catch (Exception ex)
        {
            Session.Notify(Lang.F("Отчёт не выгружен: {0}", ex.Message), Level.Bad);
            return false;
        }
    }

    /// <summary>
    /// The lines the run was counted by, drawn over a frame of the recording (black when no frame
    /// can be had), as PNG bytes; null when the run keeps no lines.
    /// </summary>
    static async Task<byte[]?> PictureAsync(Recording recording, Run run)
    {
        Camera camera;
        // A failure to load the run's camera.json is logged and gives no picture, so the Word
        // report leaves it out.
        try { camera = Camera.Load(Path.Combine(run.Folder, "camera.json")); }
        catch (Exception ex) { Log.Warn("report: " + ex.Message); return null; }
        // Size comes from the run's camera, then the recording, then 640×480.
        int w = camera.Width > 0 ? camera.Width : recording.Width > 0 ? recording.Width : 640;
        int h = camera.Height > 0 ? camera.Height : recording.Height > 0 ? recording.Height : 480;
        var frame = await FrameAsync(recording);
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is w×h pixels and the
        // frame fills it exactly.
        using var picture = new RenderTargetBitmap(new PixelSize(w, h), new Vector(96, 96));
        using (var context = picture.CreateDrawingContext())
        {
            // The black fill stays visible when there is no frame or the frame fails to decode.
            context.FillRectangle(Brushes.Black, new Rect(0, 0, w, h));
            if (frame != null)
                try
                {
                    using var bitmap = new Bitmap(new MemoryStream(frame));
                    // The frame is stretched to w×h whatever its own size.
                    context.DrawImage(bitmap, new Rect(0, 0, w, h));
                }
                catch (Exception ex) { Log.Warn("report frame: " + ex.Message); }
            // The lines are drawn last, over the frame.
            new LineCanvas { Camera = camera }.Draw(context, 1, default, false);
        }
        using var png = new MemoryStream();
        picture.Save(png);
        return png.ToArray();
    }

    /// <summary>One frame of the recording as PNG, through ffmpeg; null when there is none.</summary>
    static async Task<byte[]?> FrameAsync(Recording recording)
    {
        // There is no frame when the video file is gone or ffmpeg can't be found.
        if (!recording.Exists || Ffmpeg.Find("ffmpeg") is not { } ffmpeg) return null;
        try
        {
            // The seek point is half the duration, capped at 1 s: a 10 s recording gives "1" and a
            // 1.5 s one gives "0.75". The invariant culture keeps the dot that ffmpeg expects.
            var at = Math.Min(1.0, recording.Seconds / 2).ToString("0.###", CultureInfo.InvariantCulture);
            var info = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // -ss before -i seeks in the input, and one video frame is encoded as PNG to standard
            // output ("-").
            foreach (var a in new[] { "-v", "error", "-ss", at, "-i", recording.Path, "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "-" })
                info.ArgumentList.Add(a);
            using var p = Process.Start(info)!;
            using var bytes = new MemoryStream();
            // Standard error is read while the output is copied, so a full error pipe can't stall
            // ffmpeg.
            var error = p.StandardError.ReadToEndAsync();
            await p.StandardOutput.BaseStream.CopyToAsync(bytes);
            await p.WaitForExitAsync();
            await error;
            // A non-zero exit or empty output gives null, and the picture then shows the lines on
            // black.
            return p.ExitCode == 0 && bytes.Length > 0 ? bytes.ToArray() : null;
        }
        catch (Exception ex) { Log.Warn("report frame: " + ex.Message); return null; }
    }
}
