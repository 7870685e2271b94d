using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>
/// Vehicle classes: which classes model verifies the counted vehicles, the cut-outs of the
/// vehicles of one run with a class to set by hand, and the engine's harvest and teach that turn
/// those marks into a model.
/// </summary>
public sealed class TrainingView : UserControl
{
    /// <summary>The class vocabulary of the detector (COCO names), in the order the chips show it.</summary>
    static readonly (string Id, string Label)[] Kinds =
        { ("car", "ЛЕГКОВАЯ"), ("truck", "ГРУЗОВИК"), ("bus", "АВТОБУС"), ("motorcycle", "МОТОЦИКЛ") };

    /// <summary>At most this many tiles are built; a long run would otherwise make thousands of images.</summary>
    const int MostTiles = 60;

    readonly StackPanel _models = new() { Spacing = 8 };
    readonly ComboBox _runs = new() { MinWidth = 320 };
    readonly TextBlock _state = Ui.Note("");
    readonly WrapPanel _tiles = new() { Orientation = Orientation.Horizontal };
    readonly TextBlock _trainingFolder = Ui.Text("", "caption");
    readonly Button _harvest;
    readonly Button _teach;

    List<Run> _shownRuns = new();
    string? _picked;                 // folder of a run picked by hand; null = the newest
    bool _filling;                   // the run list is being refilled, not picked from
    List<Vehicle> _vehicles = new();

    /// <summary>One row of the run's events.csv.</summary>
    sealed record Vehicle(int Event, string Maneuver, string Detector, string Verified, string Class, bool Disputed, string Crop);

    /// <summary>The run whose vehicles are shown: the newest run of the current recording unless another was picked.</summary>
    public Run? ShownRun { get; private set; }

    /// <summary>Vehicles counted in the shown run (rows of events.csv).</summary>
    public int Vehicles => _vehicles.Count;

    /// <summary>Vehicles whose classes model disagrees with the detector.</summary>
    public int Disputed => _vehicles.Count(v => v.Disputed);

    /// <summary>Tiles shown.</summary>
    public int Tiles => _tiles.Children.Count;

    public TrainingView()
    {
        var pick = Ui.Btn("ВЫБРАТЬ ФАЙЛ…", () => PickModelAsync(), "small",
            "Взять модель классов из файла .pt: она копируется в папку моделей программы и выбирается.", "folder-open");
        var modelCard = Ui.Card("МОДЕЛЬ КЛАССОВ", Ui.VStack(8, _models, Ui.Wrap(pick)),
            "Какая модель проверяет класс каждой посчитанной машины. Выбор действует на следующий счёт;"
            + " класс, поставленный вручную, всегда сильнее модели.");

        _harvest = Ui.Btn("НАРЕЗАТЬ ВЫРЕЗКИ", () => HarvestAsync(), tip:
            "Сложить вырезки машин показанного прогона и их классы, с отметками вручную, в папку данных обучения.");
        _teach = Ui.Btn("ОБУЧИТЬ МОДЕЛЬ", () => TeachAsync(), kind: "run", tip:
            "Обучить новую модель классов на собранных вырезках. Она появится среди моделей выше; выбрать её — ваше решение.");
        _trainingFolder.TextWrapping = TextWrapping.Wrap;
        var trainingCard = Ui.Card("ОБУЧЕНИЕ МОДЕЛИ", Ui.VStack(8, Ui.Wrap(_harvest, _teach), _trainingFolder),
            "Вырезки и метки копятся в папке данных обучения (её место — в разделе НАСТРОЙКИ). Из них команда"
            + " обучения делает новую модель классов.");
        foreach (var button in new[] { _harvest, _teach }) button.Margin = new Thickness(0, 0, 8, 0);

        _runs.SelectionChanged += (_, _) =>
        {
            if (_filling || _runs.SelectedIndex < 0 || _runs.SelectedIndex >= _shownRuns.Count) return;
            _picked = _shownRuns[_runs.SelectedIndex].Folder;
            Show();
        };
        var vehiclesCard = Ui.Card("ВЫРЕЗКИ ПРОГОНА", Ui.VStack(8, _runs, _state, _tiles),
            "Посчитанные машины прогона. Кнопка класса под вырезкой ставит класс вручную: итоги прогона"
            + " пересчитываются сразу, а отметка остаётся примером для обучения.");

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10 };
        Grid.SetColumn(modelCard, 0); Grid.SetColumn(trainingCard, 1);
        top.Children.Add(modelCard); top.Children.Add(trainingCard);
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(14, 12, 18, 14), Spacing = 10, Children = { top, vehiclesCard } }
        };

        // Another recording shows its own newest run.
        Session.CurrentChanged += () => { _picked = null; ShowWhenVisible(); };
        Session.Refresh += ShowWhenVisible;
        Lang.Changed += ShowWhenVisible;
        // The page is built with the window but read from disk only when it is shown.
        PropertyChanged += (_, e) => { if (e.Property == IsVisibleProperty && IsVisible) Show(); };
    }

    void ShowWhenVisible()
    {
        if (IsVisible) Show();
    }

    void Show()
    {
        ShowModels();
        ShowRuns();
        ShowVehicles();
        _harvest.IsEnabled = !Session.Busy && ShownRun != null;
        _teach.IsEnabled = !Session.Busy;
        var folder = TrainingFolder();
        _trainingFolder.Text = folder == null ? Lang.T("папка classes рядом с видео каждой записи")
            : Directory.Exists(folder) ? folder
            : Lang.F("{0} — её создаст первая нарезка вырезок", folder);
        Lang.Walk(this);
    }

    /// <summary>The classes model choice: by the detector, the default one, and every model found.</summary>
    void ShowModels()
    {
        var fallback = Paths.DefaultClassesModel;
        var items = new List<(string Id, string Label, string Tip)>
        {
            (Paths.NoClassesModel, Lang.T("ПО ДЕТЕКТОРУ"), Lang.T("Класс машины — тот, что дал детектор. Модель классов его не проверяет.")),
            ("", fallback.Length > 0 ? Lang.F("ПО УМОЛЧАНИЮ: {0}", Path.GetFileNameWithoutExtension(fallback)) : Lang.T("ПО УМОЛЧАНИЮ"),
                Lang.T("Модель классов, которую называет classes_default.json программы.")),
        };
        foreach (var name in Paths.ClassesModelNames())
            items.Add((name, name, Lang.T("Модель классов из папки моделей программы.")));
        var group = new Ui.ChipGroup(items, Session.Settings.ClassesModel, true);
        group.Changed += id =>
        {
            Session.Settings.ClassesModel = id;
            Session.Settings.Save();
            // The section button's hint reads the setting.
            Session.Changed();
        };
        _models.Children.Clear();
        _models.Children.Add(group.Panel);
    }

    void ShowRuns()
    {
        _shownRuns = Session.Current?.Runs() ?? new List<Run>();
        ShownRun = _shownRuns.FirstOrDefault(r => r.Folder == _picked) ?? _shownRuns.FirstOrDefault();
        _filling = true;
        _runs.ItemsSource = _shownRuns.Select(r => Lang.F("{0} · {1} · машин: {2}",
            r.Summary.When.ToString("dd.MM.yyyy HH:mm"), Path.GetFileNameWithoutExtension(r.Summary.Model), r.Summary.Total)).ToList();
        _runs.SelectedIndex = ShownRun == null ? -1 : _shownRuns.IndexOf(ShownRun);
        _runs.IsVisible = _shownRuns.Count > 0;
        _filling = false;
    }

    void ShowVehicles()
    {
        _tiles.Children.Clear();
        var run = ShownRun;
        _vehicles = run == null ? new List<Vehicle>() : Read(run.EventsFile);
        if (run == null)
        {
            _state.Text = Session.Current == null ? Lang.T("Запись не выбрана: выберите её в разделе ЗАПИСИ.")
                : Lang.T("Эта запись ещё не посчитана: вырезки появятся после счёта.");
            return;
        }
        var marks = ReadMarks(run.Folder);
        // Disputed vehicles first: they are the ones worth a look.
        var shown = _vehicles.OrderByDescending(v => v.Disputed).ThenBy(v => v.Event).Take(MostTiles).ToList();
        foreach (var v in shown) _tiles.Children.Add(Tile(run, v, marks.ContainsKey(v.Event)));
        _state.Text = _vehicles.Count == 0 ? Lang.T("В этом прогоне машин не насчитано.")
            : Lang.F("Машин: {0}, спорных: {1}, отмечено вручную: {2}. Показано вырезок: {3}, спорные первыми.",
                _vehicles.Count, Disputed, marks.Count, shown.Count);
    }

    Border Tile(Run run, Vehicle v, bool marked)
    {
        var image = new Image { Height = 96, Stretch = Stretch.Uniform };
        try
        {
            using var stream = File.OpenRead(Path.Combine(run.Folder, v.Crop));
            image.Source = new Bitmap(stream);
        }
        catch { }
        var title = new TextBlock { Text = $"№{v.Event} · {v.Maneuver}", FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var kind = Ui.Text(marked ? Lang.F("{0} — отмечено вручную", KindName(v.Class)) : KindName(v.Class), "caption");
        kind.TextWrapping = TextWrapping.Wrap;
        if (marked) kind.Ink("Run");
        var dispute = Ui.Text(Lang.F("спорная: детектор — {0}, модель — {1}", KindName(v.Detector), KindName(v.Verified)), "caption");
        dispute.Ink("AmberInk");
        dispute.TextWrapping = TextWrapping.Wrap;
        dispute.IsVisible = v.Disputed;
        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var (id, label) in Kinds)
        {
            var chip = Ui.Btn(label, () => MarkAsync(run, v.Event, id), v.Class == id ? "small run" : "small",
                Lang.F("Поставить машине №{0} класс «{1}».", v.Event, KindName(id)));
            chip.Margin = new Thickness(0, 0, 4, 4);
            chip.IsEnabled = !Session.Busy;
            chips.Children.Add(chip);
        }
        var tile = new Border
        {
            Width = 230, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(8),
            Child = new StackPanel { Spacing = 4, Children = { image, title, kind, dispute, chips } },
        };
        tile.Classes.Add("subcard");
        return tile;
    }

    static string KindName(string kind) => kind switch
    {
        "car" => Lang.T("легковая"),
        "truck" => Lang.T("грузовик"),
        "bus" => Lang.T("автобус"),
        "motorcycle" => Lang.T("мотоцикл"),
        "" => Lang.T("нет"),
        _ => kind,
    };

    /// <summary>Marks the first vehicle of the shown run with a class; its event number, or null when there is none or the mark failed.</summary>
    public async Task<int?> MarkFirstAsync(string cls)
    {
        Show();
        if (ShownRun is not { } run || Read(run.EventsFile).FirstOrDefault() is not { } first) return null;
        return await MarkAsync(run, first.Event, cls) ? first.Event : null;
    }

    /// <summary>Writes the mark into the run's review.csv and has the engine classify the run anew, so its results change at once.</summary>
    static Task<bool> MarkAsync(Run run, int number, string cls) =>
        Session.RunAsync(Lang.T("Отметка класса"), async (progress, cancel) =>
        {
            var marks = ReadMarks(run.Folder);
            marks[number] = cls;
            SafeFile.WriteAllText(Path.Combine(run.Folder, "review.csv"),
                "event,class\n" + string.Concat(marks.OrderBy(m => m.Key).Select(m => $"{m.Key},{m.Value}\n")));
            await EngineAsync(["classify", "--run", run.Folder], cancel);
            Session.Notify(Lang.F("Машина №{0}: класс «{1}». Итоги прогона пересчитаны.", number, KindName(cls)), Level.Ok);
        });

    /// <summary>The hand marks of a run: event number → class.</summary>
    static Dictionary<int, string> ReadMarks(string folder)
    {
        var marks = new Dictionary<int, string>();
        // A later row of the same event wins.
        foreach (var row in Report.Records(Path.Combine(folder, "review.csv")))
            if (int.TryParse(row.GetValueOrDefault("event"), out var number)) marks[number] = row.GetValueOrDefault("class") ?? "";
        return marks;
    }

    /// <summary>The vehicles of events.csv, read by the column names of its header.</summary>
    static List<Vehicle> Read(string file)
    {
        var vehicles = new List<Vehicle>();
        foreach (var row in Report.Records(file))
        {
            string Cell(string name) => row.GetValueOrDefault(name) ?? "";
            if (!int.TryParse(Cell("event"), out var number)) continue;
            vehicles.Add(new Vehicle(number, Cell("maneuver"), Cell("detector"), Cell("verified"),
                Cell("class"), Cell("disputed") == "1", Cell("crop")));
        }
        return vehicles;
    }

    /// <summary>
    /// Where harvest and teach keep the training data: the folder chosen in the settings, or the
    /// classes folder beside the current recording; null when that needs a recording and none is chosen.
    /// </summary>
    static string? TrainingFolder()
    {
        if (Session.Settings.TrainingMode == "folder")
            return Session.Settings.TrainingFolder.Length > 0 ? Session.Settings.TrainingFolder : Path.Combine(Paths.DataRoot, "training");
        return Session.Current is { } recording ? Path.Combine(Path.GetDirectoryName(recording.Path) ?? "", "classes") : null;
    }

    /// <summary>Copies a picked model into the program's models folder and chooses it.</summary>
    async Task PickModelAsync()
    {
        if (Session.Owner is not { } owner) return;
        var file = await Dialogs.PickFile(owner, Lang.T("Модель классов"), "Модель классов", "*.pt");
        if (file == null) return;
        var name = Path.GetFileNameWithoutExtension(file);
        try
        {
            Directory.CreateDirectory(Paths.ClassesModels);
            var target = Path.Combine(Paths.ClassesModels, name + ".pt");
            if (Path.GetFullPath(file) != Path.GetFullPath(target)) File.Copy(file, target, true);
        }
        catch (Exception ex)
        {
            Session.Notify(Lang.F("Модель классов не скопирована: {0}", ex.Message), Level.Bad);
            return;
        }
        Session.Settings.ClassesModel = name;
        Session.Settings.Save();
        Session.Notify(Lang.F("Модель классов {0} скопирована в {1} и выбрана.", name, Paths.ClassesModels), Level.Ok);
        Session.Changed();
        Show();
    }

    /// <summary>The engine's harvest: the shown run's cut-outs and classes into the training data.</summary>
    async Task HarvestAsync()
    {
        if (ShownRun is not { } run) return;
        if (TrainingFolder() is not { } folder) { Session.Notify(Lang.T("Запись не выбрана: выберите её в разделе ЗАПИСИ."), Level.Warn); return; }
        await Session.RunAsync(Lang.T("Нарезка вырезок"), async (progress, cancel) =>
        {
            await EngineAsync(["harvest", "--run", run.Folder, "--out", folder], cancel);
            Session.Notify(Lang.F("Вырезки прогона {0} сложены в {1}", run.Id, folder), Level.Ok);
        });
    }

    /// <summary>The engine's teach: a new classes model from the training data, offered among the choices.</summary>
    async Task TeachAsync()
    {
        if (TrainingFolder() is not { } folder) { Session.Notify(Lang.T("Запись не выбрана: выберите её в разделе ЗАПИСИ."), Level.Warn); return; }
        if (!Directory.Exists(folder)) { Session.Notify(Lang.T("Папки данных обучения ещё нет: её создаст первая нарезка вырезок."), Level.Note); return; }
        var name = "classes-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
        await Session.RunAsync(Lang.T("Обучение модели классов"), async (progress, cancel) =>
        {
            Directory.CreateDirectory(Paths.ClassesModels);
            await EngineAsync(["teach", "--data", folder, "--out", Path.Combine(Paths.ClassesModels, name + ".pt")], cancel);
            Session.Notify(Lang.F("Модель классов {0} обучена: её можно выбрать выше.", name), Level.Ok);
        });
        // Session.RunAsync ends with Session.Changed, which rebuilds the choice when the page is shown.
    }

    /// <summary>Runs an engine command; a failure throws with the engine's own text, which Session.RunAsync reports.</summary>
    static async Task EngineAsync(IEnumerable<string> args, CancellationToken cancel)
    {
        string? said = null;
        int code = await Engine.RunAsync(args, e =>
        {
            if (e.GetProperty("event").GetString() == "error" && e.TryGetProperty("text", out var text)) said = text.GetString();
        }, cancel);
        if (code != 0) throw new InvalidOperationException(said ?? Lang.F("движок завершился с кодом {0}, подробности в журнале", code));
    }
}
