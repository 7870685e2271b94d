/*
 * Builds the counting page: the queue of marked recordings, the model and device choices, a
 * description of this machine, and live progress for each recording being counted. The constructor
 * lays out the cards once and subscribes Show to the session and language events. Show rebuilds
 * the queue rows and refreshes the device chips, then hands the progress panel to ShowRuns while
 * anything is counting. ShowRuns keeps one RunBlock per counting recording in _blocks, in step
 * with the children of _runs. Both Show and ShowRuns call ShowMachine, which rebuilds its tiles
 * only when their text differs from the last set shown.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>Count queue, settings and progress: one recording or all of them in turn.</summary>
public sealed class CountView : UserControl
{
    /// <summary>
    /// Thrown away and rebuilt whole on every Show, one row per queued recording.
    /// </summary>
    readonly StackPanel _queue = new() { Spacing = 0 };
    /// <summary>
    /// Enabled only while the session is idle and the current recording exists and has its lines
    /// placed.
    /// </summary>
    readonly Button _trial;
    /// <summary>
    /// Title and state line over the progress panel: Show sets the idle text, and ShowRuns sets
    /// them while counting.
    /// </summary>
    readonly TextBlock _runTitle = Ui.Text("", "cardtitle");
    readonly TextBlock _runState = Ui.Note("");
    /// <summary>
    /// Holds the Root of each RunBlock in _blocks; a panel is added here and removed from here only
    /// together with its dictionary entry.
    /// </summary>
    readonly StackPanel _runs = new() { Spacing = 10 };
    /// <summary>
    /// Chips for back ends missing from Session.Backends are disabled by Show; the auto chip is
    /// never touched.
    /// </summary>
    readonly Ui.ChipGroup _device;
    /// <summary>
    /// Warns, in the burn ink, when the chosen device is not among the back ends this machine
    /// reports.
    /// </summary>
    readonly TextBlock _deviceNote = Ui.Text("", "caption");
    readonly WrapPanel _machine = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Signature of the machine tiles last built. It starts empty and a real signature never is, so
    /// the first ShowMachine always builds.
    /// </summary>
    string _machineShown = "";

    /// <summary>
    /// Builds every card once, then wires the session events to Show and ShowRuns and draws the
    /// first state.
    /// </summary>
    public CountView()
    {
        // Each chip is the weights file name used as the setting value, a short label, and a
        // tooltip whose paragraphs are joined by Paragraphs; the selection starts from
        // Settings.Model.
        var model = new Ui.ChipGroup(new[] {
            ("yolo26n.pt", "YOLO26N", Paragraphs(
                "YOLO26n — nano, самая лёгкая модель семейства Ultralytics YOLO26.",
                "Параметров 2,4 млн, файл весов 5 МБ. Оценка mAP 50–95 на COCO — 40,9.",
                "Самая быстрая. Чаще остальных пропускает мелкие, дальние и частично закрытые машины.",
                "Когда брать: слабая машина без видеокарты NVIDIA, быстрая прикидка, пробные прогоны.",
                "mAP — оценка точности на общем наборе снимков COCO: чем выше, тем реже модель пропускает и путает объекты. Это не точность счёта на ваших записях — её показывает раздел ИТОГИ.",
                "Числа счёта от модели зависят. После смены модели посчитайте запись заново и сравните прогоны в разделе ИТОГИ.",
                "Веса скачаются сами при первом счёте с этой моделью.")),
            ("yolo26s.pt", "YOLO26S", Paragraphs(
                "YOLO26s — small, малая модель.",
                "Параметров 9,5 млн, файл весов 20 МБ. Оценка mAP 50–95 на COCO — 48,6. Тяжелее nano примерно в 4 раза.",
                "На ней сделан первый эталонный прогон. На встроенной графике Intel запись 640×480 считается примерно в темпе самой записи.",
                "Когда брать: машина без видеокарты NVIDIA; отправная точка для сравнения с другими моделями.",
                "mAP — оценка точности на общем наборе снимков COCO: чем выше, тем реже модель пропускает и путает объекты. Это не точность счёта на ваших записях — её показывает раздел ИТОГИ.",
                "Числа счёта от модели зависят. После смены модели посчитайте запись заново и сравните прогоны в разделе ИТОГИ.",
                "Веса скачаются сами при первом счёте с этой моделью.")),
            ("yolo26m.pt", "YOLO26M", Paragraphs(
                "YOLO26m — medium, средняя модель.",
                "Параметров 20,4 млн, файл весов 42 МБ. Оценка mAP 50–95 на COCO — 53,1. Тяжелее nano примерно в 12 раз, тяжелее small в 3 раза.",
                "Лучше видит дальние и частично закрытые машины. На графике Intel будет считать заметно медленнее самой записи.",
                "Когда брать: есть видеокарта NVIDIA и на дальних линиях модель small теряет машины.",
                "mAP — оценка точности на общем наборе снимков COCO: чем выше, тем реже модель пропускает и путает объекты. Это не точность счёта на ваших записях — её показывает раздел ИТОГИ.",
                "Числа счёта от модели зависят. После смены модели посчитайте запись заново и сравните прогоны в разделе ИТОГИ.",
                "Веса скачаются сами при первом счёте с этой моделью.")),
            ("yolo26l.pt", "YOLO26L", Paragraphs(
                "YOLO26l — large, большая модель.",
                "Параметров 24,8 млн, файл весов 51 МБ. Оценка mAP 50–95 на COCO — 55,0. Тяжелее nano примерно в 16 раз.",
                "Немного точнее средней и немного медленнее её.",
                "Когда брать: видеокарта NVIDIA, а medium всё ещё недосчитывает дальние машины.",
                "mAP — оценка точности на общем наборе снимков COCO: чем выше, тем реже модель пропускает и путает объекты. Это не точность счёта на ваших записях — её показывает раздел ИТОГИ.",
                "Числа счёта от модели зависят. После смены модели посчитайте запись заново и сравните прогоны в разделе ИТОГИ.",
                "Веса скачаются сами при первом счёте с этой моделью.")),
            ("yolo26x.pt", "YOLO26X", Paragraphs(
                "YOLO26x — extra large, самая тяжёлая модель семейства.",
                "Параметров 55,7 млн, файл весов 113 МБ. Оценка mAP 50–95 на COCO — 57,5. Тяжелее nano примерно в 35 раз, вдвое тяжелее large.",
                "Самая точная и самая медленная.",
                "Когда брать: сильная видеокарта NVIDIA и запись, где важна каждая дальняя машина. На машине без NVIDIA счёт займёт многие часы.",
                "mAP — оценка точности на общем наборе снимков COCO: чем выше, тем реже модель пропускает и путает объекты. Это не точность счёта на ваших записях — её показывает раздел ИТОГИ.",
                "Числа счёта от модели зависят. После смены модели посчитайте запись заново и сравните прогоны в разделе ИТОГИ.",
                "Веса скачаются сами при первом счёте с этой моделью.")) },
            Session.Settings.Model, true);
        // Saved at once, with no redraw: nothing that Show builds reads the model.
        model.Changed += id =>
        {
            Session.Settings.Model = id;
            Session.Settings.Save();
        };
        _device = new Ui.ChipGroup(new[] {
            ("auto", "АВТО", "Программа выбирает сама, по надёжности: видеокарта NVIDIA (TensorRT, если он установлен, иначе CUDA), иначе DirectML, иначе OpenVINO, иначе процессор."),
            ("tensorrt", "TENSORRT", "Видеокарта NVIDIA RTX через TensorRT: модель собрана в один движок под эту видеокарту. Самый быстрый путь — в несколько раз быстрее CUDA; числа счёта те же с точностью до единичных машин. При первом счёте каждой модели движок собирается около минуты."),
            ("cuda", "CUDA", "Видеокарта NVIDIA через PyTorch. Работает на любой видеокарте NVIDIA, в том числе GTX; на RTX медленнее, чем TensorRT."),
            ("directml", "DIRECTML", "Любая видеокарта с DirectX 12: Intel, AMD, NVIDIA. Запасной путь для машины без CUDA: медленнее, зато работает почти везде. На встроенной графике Intel получасовая запись считается около полутора часов."),
            ("openvino-gpu", "OPENVINO", "Графика Intel через OpenVINO. На ней он вдвое быстрее DirectML, но наименее надёжен для очереди из многих записей: случались зависания на старте счёта. Применять в крайнем случае."),
            ("cpu", "ПРОЦЕССОР", "Без видеокарты. Работает всегда, но в разы медленнее: получасовая запись считается часами.") },
            Session.Settings.Device, true);
        // Unlike a model change, this one redraws, because the engine tile and the missing
        // back-end note both depend on the chosen device.
        _device.Changed += id =>
        {
            Session.Settings.Device = id;
            Session.Settings.Save();
            Show();
        };

        // Puts a caption in an auto-width column beside chips that fill the rest. The label sits
        // at the top with a 7 px margin so it lines up with the first row of chips when they wrap.
        Grid Choice(string caption, Control chips)
        {
            var label = Ui.Text(caption, "caption");
            label.VerticalAlignment = VerticalAlignment.Top;
            label.Margin = new Avalonia.Thickness(0, 7, 0, 0);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
            Grid.SetColumn(label, 0); Grid.SetColumn(chips, 1);
            grid.Children.Add(label); grid.Children.Add(chips);
            return grid;
        }
        var setup = Ui.Card("КАК СЧИТАТЬ", Ui.VStack(8,
            Choice("Модель:", model.Panel),
            Choice("Считать на:", Ui.VStack(4, _device.Panel, _deviceNote))),
            "Настройки действуют на следующий счёт. Менять модель стоит только вместе со сверкой на записях с ручным подсчётом: числа счёта от модели зависят. Сколько записей считать разом, потоки и приоритет счёта — в разделе НАСТРОЙКИ.");

        // The 60 limits the run, which the tooltip describes as the first minute. A null Current
        // gives an empty list, though the button is disabled in that state anyway.
        _trial = Ui.Btn("ПРОБНЫЙ ПРОГОН", () => Session.CountAsync(
            Session.Current != null ? new[] { Session.Current } : Array.Empty<Recording>(), 60),
            tip: "Считает первую минуту выбранной записи и сохраняет кадры с рамками и линиями — проверить, что линии стоят правильно, до счёта на часы. Итоги записи не трогает.");

        var queueHead = Ui.Text("ОЧЕРЕДЬ", "cardtitle");
        ToolTip.SetTip(queueHead, "Записи, отмеченные в разделе ЗАПИСИ. Кнопка СЧИТАТЬ внизу считает их по порядку.");
        // With horizontal scrolling disabled, the rows are held to the card width instead of
        // growing sideways.
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border { Child = _queue, Padding = new Avalonia.Thickness(0, 0, 12, 0) } };   // right gap for the overlaid scrollbar

        // Row order is heading, scrolling queue, rule, trial button; only the queue row is
        // star-sized, so it takes whatever height is left.
        var queueGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), RowSpacing = 8 };
        Control[] queueRows = { queueHead, scroll, Ui.Rule(), Ui.Wrap(_trial) };
        // Each control's row index is its position in queueRows, so reordering the array reorders
        // the card.
        for (var i = 0; i < queueRows.Length; i++) { Grid.SetRow(queueRows[i], i); queueGrid.Children.Add(queueRows[i]); }
        // The minimum height keeps a few queue rows visible when the upper cards take most of the
        // window.
        var queueCard = new Border { Child = queueGrid, MinHeight = 170 };
        queueCard.Classes.Add("card");

        var runs = Ui.Card("ХОД СЧЁТА", Ui.VStack(8, _runTitle, _runState, _runs),
            "Сколько машин насчитано по каждому манёвру к этому моменту. Когда записи считаются по нескольку разом, у каждой свой ряд чисел.");

        var machineCard = Ui.Card("ЭТА МАШИНА", _machine,
            "На чём идёт счёт: процессор, память, видеокарта с драйвером и Windows. " +
            "«Движок» — то, чем считает программа: пока счёт не идёт, здесь стоит выбранное в «Считать на»; " +
            "во время счёта — то, на чём запись считается на самом деле.");
        // The machine card keeps its natural height above the settings card, which gets the rest
        // of the column.
        var side = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 10 };
        Grid.SetRow(machineCard, 0); Grid.SetRow(setup, 1);
        side.Children.Add(machineCard); side.Children.Add(setup);

        // The progress card gets three fifths of the width and the side column two fifths.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("3*,2*"), ColumnSpacing = 10 };
        Grid.SetColumn(runs, 0); Grid.SetColumn(side, 1);
        row.Children.Add(runs); row.Children.Add(side);

        // The top row takes its natural height and the queue card below takes all the remaining
        // height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 10, Margin = new Avalonia.Thickness(14, 12, 18, 14) };
        Grid.SetRow(row, 0); Grid.SetRow(queueCard, 1);
        grid.Children.Add(row); grid.Children.Add(queueCard);
        Content = grid;

        Session.Refresh += Show;
        Session.CurrentChanged += Show;
        Session.BusyChanged += Show;
        // Progress events redraw only the run panel and the machine tiles, not the queue.
        Session.Counting += p => ShowRuns();
        Lang.Changed += Show;       // queue rows, the settings card and machine tiles are built in code
        Show();
    }

    /// <summary>
    /// Called on refresh, current-recording, busy and language changes, and when the device choice
    /// changes.
    /// </summary>
    void Show()
    {
        _queue.Children.Clear();
        // Each state check below takes precedence over the ones after it: a recording being
        // counted shows as counting even if its file is now missing.
        var queue = Session.Queue();
        // With nothing queued, the note is the only child, and the loop below adds nothing.
        if (queue.Count == 0) _queue.Children.Add(Ui.Note("Очередь пуста: отметьте записи в разделе ЗАПИСИ."));
        var counting = Session.CountingAll;
        foreach (var r in queue)
        {
            string state; string ink;
            if (counting.Contains(r)) { state = Lang.T("считается"); ink = "Run"; }
            else if (!r.Exists) { state = Lang.T("файл не найден"); ink = "BurnInk"; }
            else if (!r.Placed) { state = Lang.T("будет пропущена"); ink = "AmberInk"; }
            else
            {
                // The property pattern covers both a null and an empty list, so either one falls
                // through to the waiting state.
                var done = r.Runs();
                if (done is { Count: > 0 }) { state = Lang.F("прогонов: {0} — добавится новый", done.Count); ink = "TextMuted"; }
                else { state = Lang.T("ждёт"); ink = "TextMuted"; }
            }
            var name = new TextBlock { Text = r.Name, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center };
            var stamp = Ui.Text(r.Info.Text, "caption");
            var lines = Ui.Text(r.Placed ? Lang.T("линии расставлены") : Lang.T("линий нет"), "caption");
            var stateText = Ui.Text(state, "caption"); stateText.Ink(ink);
            // Name and state get twice the share of the lines column, and the stamp has a fixed
            // 170 px so the times line up from row to row.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,170,*,2*"), ColumnSpacing = 12 };
            Control[] cells = { name, stamp, lines, stateText };
            for (var c = 0; c < cells.Length; c++)
            {
                cells[c].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(cells[c], c); grid.Children.Add(cells[c]);
            }
            var row = new Border { Child = grid };
            row.Classes.Add("row");
            _queue.Children.Add(row);
        }
        // Recomputed on every Show, so the busy and current-recording events re-enable the button
        // as soon as a run ends or a placed recording is selected.
        _trial.IsEnabled = !Session.Busy && Session.Current is { Exists: true, Placed: true };

        // A null list means the back ends are not known yet; the chips and the note then keep
        // whatever they last showed.
        var backends = Session.Backends;
        if (backends != null)
        {
            foreach (var id in new[] { "tensorrt", "cuda", "directml", "openvino-gpu", "cpu" })
                _device.SetEnabled(id, backends.Contains(id));
            var chosen = Session.Settings.Device;
            // Auto can never be missing. An explicit choice, such as cuda on a machine that
            // reports only cpu, turns the note on.
            var missing = chosen != "auto" && !backends.Contains(chosen);
            _deviceNote.Text = missing ? Lang.T("на этой машине не установлено — откройте УСТАНОВКУ") : "";
            _deviceNote.Ink(missing ? "BurnInk" : "TextMuted");
        }
        ShowMachine();
        // While counting, ShowRuns owns the panel. When the session is busy but nothing is
        // counting, the panel is left as it was. Only the idle case resets it.
        if (Session.CountingAll.Count > 0) ShowRuns();
        else if (!Session.Busy)
        {
            _runTitle.Text = Lang.T("Счёт не идёт.");
            _runState.Text = Lang.T("Нажмите СЧИТАТЬ внизу справа.");
            // Both are cleared together so that _blocks never refers to a panel that is no longer
            // in _runs, and the next run starts with fresh blocks.
            _runs.Children.Clear(); _blocks.Clear();
        }
        Lang.Walk(_queue);
    }

    /// <summary>What this machine is, for the support call that always opens with it.</summary>
    void ShowMachine()
    {
        // Each entry is a caption, a value and an optional ink resource; every entry is later
        // turned into one tile.
        var show = new List<(string Name, string Value, string? Ink)>();
        var info = Session.Machine;
        if (info != null)
        {
            // Strips trademark marks and the trailing model noise. For example, "Brand(R)
            // Model(TM) X1 CPU @ 2.0GHz" loses (R) and (TM), then everything from " CPU" to the
            // end, leaving "Brand Model X1".
            var cpu = System.Text.RegularExpressions.Regex.Replace(info.Cpu,
                @"\(R\)|\(TM\)|\s+\d+-Core Processor$|\s+CPU\b.*$|\s+Processor$", "").Trim();
            // Empty strings and a zero memory size drop their tile instead of showing a blank one.
            if (cpu.Length > 0) show.Add(("CPU", cpu, null));
            if (info.RamGb > 0) show.Add(("ПАМЯТЬ", Lang.F("{0} ГБ", info.RamGb), null));
            // The NVIDIA name wins when there is one; otherwise all the adapters are joined with a
            // dot. The memory size is appended only for NVIDIA, and only when it is known.
            var card = info.Nvidia ? info.NvidiaName : string.Join(" · ", info.Adapters);
            if (card.Length > 0)
                show.Add(("ВИДЕОКАРТА", info.Nvidia && info.NvidiaMemoryGb > 0
                    ? card + " · " + Lang.F("{0} ГБ", info.NvidiaMemoryGb) : card, null));
            if (info.NvidiaDriver.Length > 0) show.Add(("ДРАЙВЕР", info.NvidiaDriver, null));
            if (info.Os.Length > 0) show.Add(("WINDOWS", info.Os, null));
        }
        else show.Add(("МАШИНА", Lang.T("определяется…"), null));

        // The engine of the calculation in hand, remembered on the recording — not recomputed.
        var backend = Session.CountingAll.Select(r => Session.Counts.GetValueOrDefault(r)?.Backend)
                            .FirstOrDefault(b => !string.IsNullOrEmpty(b));
        // The ink "Run" marks the engine actually in use; an idle page shows the chosen setting in
        // the default ink.
        var chosen = Session.Settings.Device;
        show.Add(backend != null
            ? ("ДВИЖОК", BackendShort(backend), "Run")
            : ("ДВИЖОК", chosen == "auto" ? Lang.T("АВТО") : BackendShort(chosen), null));

        // Rebuilt only when that changes: once a second this is called, and rebuilding the tiles
        // would throw away a selection made with the mouse while reading the machine.
        var signature = string.Join("\n", show.Select(t => Lang.T(t.Name) + "|" + t.Value + "|" + t.Ink));
        // The caption is translated into the signature, so a language change still rebuilds the
        // tiles even when the values are the same.
        if (signature == _machineShown) return;
        _machineShown = signature;

        _machine.Children.Clear();
        foreach (var (name, value, ink) in show) _machine.Children.Add(Tile(Lang.T(name), value, ink));
    }

    /// <summary>
    /// The progress panel of each recording currently being counted, keyed by the recording and
    /// reused from one progress event to the next.
    /// </summary>
    readonly Dictionary<Recording, RunBlock> _blocks = new();
    /// <summary>
    /// Id of the total tile in RunBlock.Values, which shares that dictionary with the turn keys.
    /// </summary>
    const string TotalKey = "\u0001total";

    /// <summary>
    /// One recording's slice of the progress card: a head with name and state, then a wrap of
    /// tiles. Values holds each tile's value text by column id, so updates can change the text in
    /// place.
    /// </summary>
    sealed class RunBlock
    {
        public readonly StackPanel Root = new() { Spacing = 4 };
        public readonly TextBlock Name = new() { FontWeight = FontWeight.SemiBold };
        public readonly TextBlock State = Ui.Text("", "caption");
        public readonly WrapPanel Tiles = new() { Orientation = Orientation.Horizontal };
        public readonly StackPanel Head;
        public readonly Dictionary<string, TextBlock> Values = new();

        public RunBlock()
        {
            // The head is hidden when only one recording counts, because the card title and state
            // line already carry its name and speed.
            Head = Ui.HStack(12, Name, State);
            Root.Children.Add(Head);
            Root.Children.Add(Tiles);
        }
    }

    /// <summary>
    /// Runs on every progress event and from Show while anything is counting; it updates the
    /// existing blocks rather than rebuilding them.
    /// </summary>
    void ShowRuns()
    {
        var counting = Session.CountingAll;
        // Called here so the engine tile switches to the back end the run reports as soon as that
        // is known.
        ShowMachine();
        // Finished calculations leave the panel.
        foreach (var r in _blocks.Keys.Where(r => !counting.Contains(r)).ToList())
        {
            // The keys are copied with ToList first, since removing entries while enumerating the
            // dictionary would throw.
            _runs.Children.Remove(_blocks[r].Root);
            _blocks.Remove(r);
        }
        if (counting.Count == 0) return;
        var many = counting.Count > 1;
        // Only recordings that have reported progress are kept, so in the many case rows[0] need
        // not be counting[0].
        var rows = counting.Select(r => Session.Counts.GetValueOrDefault(r)).Where(r => r != null).Cast<CountProgress>().ToList();

        if (many)
        {
            _runTitle.Text = Lang.F("Считается записей разом: {0}", counting.Count);
            // The speed is the sum over every reporting run; the back end named is that of the
            // first one.
            _runState.Text = rows.Count == 0 ? Lang.T("Движок загружает модель. Первые числа появятся через несколько секунд; с новой моделью — после того, как скачаются и подготовятся её веса.")
                                             : Lang.F("{0} кадров/с на всех · {1}", rows.Sum(r => r.Rate).ToString("0.0"), BackendName(rows[0].Backend));
        }
        else if (rows.Count == 0)
        {
            _runTitle.Text = Lang.F("{0} — счёт запускается", counting[0].Name);
            _runState.Text = Lang.T("Движок загружает модель. Первые числа появятся через несколько секунд; с новой моделью — после того, как скачаются и подготовятся её веса.");
        }
        else
        {
            // P0 shows the share as a whole percent, e.g. 3000 of 9000 frames gives 0.333, shown
            // as 33 %.
            _runTitle.Text = $"{counting[0].Name} — {Share(rows[0]):P0}";
            _runState.Text = State(rows[0]);
        }

        foreach (var r in counting)
        {
            // A block is created and appended the first time a recording is seen, and reused after
            // that, so its tiles survive between events.
            if (!_blocks.TryGetValue(r, out var b)) { b = _blocks[r] = new RunBlock(); _runs.Children.Add(b.Root); }
            b.Head.IsVisible = many;
            var p = Session.Counts.GetValueOrDefault(r);
            // Until the first progress arrives, the block shows only the starting text and keeps
            // no tiles.
            if (p == null) { b.Name.Text = Lang.F("{0} — счёт запускается", r.Name); b.State.Text = ""; continue; }
            b.Name.Text = $"{r.Name} — {Share(p):P0}";
            // Remaining time in seconds is frames left divided by frames per second, e.g. (9000 −
            // 3000) / 25 = 240 s; a zero rate, or a total not known yet, gives 0.
            var eta = p.Rate > 0 ? Math.Max(0, p.Frames - p.Frame) / p.Rate : 0;
            b.State.Text = Lang.F("{0} кадров/с · осталось около {1}", p.Rate.ToString("0.0"), Ffmpeg.Clock(eta));

            // A separate column per turn direction found in this recording, plus a total.
            // Tiles are rebuilt when the set of columns changes.
            var wanted = new List<(string Id, string Name, string Value)>();
            // When present, the total comes first, under TotalKey, ahead of the per-turn columns.
            if (p.Total is { } total) wanted.Add((TotalKey, Lang.T("ВСЕГО"), total.ToString("N0")));
            foreach (var key in RunSummary.Ordered(p.Counts.Keys)) wanted.Add((key, key, p.Counts[key].ToString("N0")));
            // The tiles are rebuilt only when the list or order of column ids differs from Values.
            // Otherwise only their texts change, which keeps any text the user has selected.
            if (!wanted.Select(w => w.Id).SequenceEqual(b.Values.Keys))
            {
                b.Tiles.Children.Clear(); b.Values.Clear();
                foreach (var (id, name, value) in wanted)
                {
                    b.Tiles.Children.Add(Tile(name, value, out var tileValue));
                    b.Values[id] = tileValue;
                }
            }
            else foreach (var (id, _, value) in wanted) b.Values[id].Text = value;
        }
    }

    /// <summary>
    /// A zero or unknown frame total gives 0 instead of dividing by zero; 3000 of 9000 frames gives
    /// 0.333.
    /// </summary>
    static double Share(CountProgress run) => run.Frames <= 0 ? 0 : (double)run.Frame / run.Frames;

    /// <summary>
    /// Status line for a single recording: speed, time left, worker count and the long back-end
    /// name.
    /// </summary>
    static string State(CountProgress run) =>
        Lang.F("{0} кадров/с · осталось около {1} · потоков: {2} · {3}",
            run.Rate.ToString("0.0"), Ffmpeg.Clock(run.Rate > 0 ? (run.Frames - run.Frame) / run.Rate : 0),
            run.Workers, BackendName(run.Backend));

    /// <summary>
    /// Ids not listed here come back unchanged, so a new back end still shows its raw id.
    /// </summary>
    public static string BackendName(string backend) => backend switch
    {
        "tensorrt" => Lang.T("видеокарта NVIDIA, TensorRT"),
        "cuda" => Lang.T("видеокарта NVIDIA"),
        "directml" => "DirectML",
        "openvino-gpu" => Lang.T("графика Intel (OpenVINO)"),
        "openvino-cpu" => Lang.T("процессор (OpenVINO)"),
        "cpu" => Lang.T("процессор"),
        _ => backend,
    };

    /// <summary>The back end as a short label for a tile; the long name goes into a tooltip.</summary>
    public static string BackendShort(string backend) => backend switch
    {
        "tensorrt" => "TensorRT",
        "cuda" => "CUDA",
        "directml" => "DirectML",
        "openvino-gpu" => "OpenVINO",
        "openvino-cpu" => "OpenVINO CPU",
        "cpu" => "CPU",
        _ => backend,
    };

    /// <summary>One label with its value over a rule, taking only what it needs.</summary>
    public static Border Tile(string name, string value, string? ink = null)
        => Tile(name, value, out _, ink);

    /// <summary>
    /// One label with its value over a rule, the value handed back so it can be changed in place —
    /// rebuilding the tiles of a running calculation would lose any selection made while reading a run.
    /// </summary>
    public static Border Tile(string name, string value, out TextBlock text, string? ink = null)
    {
        // The caption, then a one-pixel muted divider, then the value, laid out in a horizontal
        // row.
        var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("caption");
        // With no fixed height, the one-pixel divider stretches to the row, less a pixel at top
        // and bottom.
        var rule = new Border { Width = 1, Opacity = 0.45, Margin = new Avalonia.Thickness(0, 1) };
        Ui.Paint(rule, Border.BackgroundProperty, "TextMuted");
        text = new TextBlock { Text = value, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        // With no ink given, the value keeps the default text colour.
        if (ink != null) text.Ink(ink);
        // The right and bottom margins space the tiles apart when the wrap panel moves them onto
        // new lines.
        var tile = new Border
        {
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, Children = { label, rule, text } },
            Margin = new Avalonia.Thickness(0, 0, 8, 8), Padding = new Avalonia.Thickness(10, 5),
        };
        tile.Classes.Add("subcard");
        return tile;
    }

    /// <summary>
    /// A blank line between paragraphs, which is how the model chips' tooltip texts are assembled.
    /// </summary>
    internal static string Paragraphs(params string[] lines) => string.Join("\n\n", lines);
}
