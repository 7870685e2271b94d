/*
 * Builds a setup tab that inspects the machine's graphics adapters and asks the engine's "doctor"
 * command what is installed, then marks each install button as needed, installed, blocked or
 * optional. CheckAsync is the hub. It runs on first display, on language change and after every
 * install, and passes the same values to ShowMachine, ShowInstalled and ShowNeeds. ShowNeeds
 * writes each part's Need, which the install-needed button, ApplyEnabled and InstallNeededAsync
 * all read. Every install goes through AskAndInstallAsync, which confirms with the user;
 * InstallAsync then runs the chosen scripts in order inside Session.RunAsync and checks the
 * machine again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>
/// УСТАНОВКА: что стоит на машине и чего ей не хватает.
///
/// Кнопка «УСТАНОВИТЬ НУЖНОЕ» ставит ровно то, чего этой машине не хватает для
/// счёта и показа видео; остальные кнопки ставят по одной части. Перед
/// загрузкой спрашивает, что будет скачано и сколько это гигабайт. Кнопка
/// ПРОВЕРИТЬ СНОВА заново смотрит на машину и спрашивает движок, что установлено.
///
/// В Windows ставится только то, чего в ней нет: Microsoft Visual C++
/// Redistributable. Всё остальное ставится в папку программы.
/// </summary>
public sealed class SetupView : UserControl
{
    /// <summary>
    /// Shown both when an environment install is refused because neither the redistributable nor
    /// winget is present, and as the detail of the machine card's redistributable row.
    /// </summary>
    private const string NoWinget = "Microsoft Visual C++ Redistributable не установлен, а winget на этой машине нет: установите его с сайта Microsoft (aka.ms/vs/17/release/vc_redist.x64.exe) и нажмите ПРОВЕРИТЬ СНОВА.";
    /// <summary>
    /// Only Needed turns a button green and puts its part into the install-needed run.
    /// NotForThisMachine dims the button, and Blocked falls to the default arm of the state text,
    /// which asks for a driver update.
    /// </summary>
    private enum Need { Needed, Installed, NotForThisMachine, WithEnvironment, Blocked, Spare, LastResort }
    /// <summary>
    /// One install button and its script. Need starts as Installed, so before the first check
    /// nothing counts as needed and the install-needed button stays disabled.
    /// </summary>
    private sealed class Part
    {
        public string Id = "";
        public string Name = "";
        public string Hint = "";
        public string Script = "";
        public Need Need = Need.Installed;
        public Button Button = null!;
        public TextBlock State = null!;
    }
    /// <summary>
    /// Rows of the machine card, cleared and rebuilt by ShowMachine on each check.
    /// </summary>
    private readonly StackPanel _machine = new() { Spacing = 0 };
    /// <summary>
    /// Rows of the installed list, cleared and rebuilt by ShowInstalled on each check.
    /// </summary>
    private readonly StackPanel _rows = new() { Spacing = 0 };
    private readonly TextBlock _summary = Ui.Text("", "cardtitle");
    private readonly TextBlock _plan = Ui.Note("");
    /// <summary>
    /// Keeps the order of the AddPart calls, which is both the button order and the order
    /// InstallNeededAsync installs in.
    /// </summary>
    private readonly List<Part> _parts = [];
    private readonly Button _installNeeded;
    private readonly TextBlock _installNeededHint = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Set on first display; language-change rechecks and OfferAsync's wait depend on it.
    /// </summary>
    private bool _loadedOnce;
    private bool _checking;
    /// <summary>
    /// Last machine reading. It stays null until a check finishes or if the reading failed;
    /// Question and AskAndInstallAsync pattern-match it, so null gives the generic texts and skips
    /// the winget refusal.
    /// </summary>
    private MachineInfo? _seen;

    public SetupView()
    {
        // Fire-and-forget; a press during a running check is ignored by CheckAsync's guard.
        var check = Ui.Btn("ПРОВЕРИТЬ СНОВА", () => { _ = CheckAsync(); }, "small",
            "Заново смотрит на машину и спрашивает движок, что установлено.");
        _installNeededHint.Classes.Add("hint");
        Lang.Follow(_installNeededHint);
        var content = Ui.BuildContent("УСТАНОВИТЬ НУЖНОЕ", "download", 13);
        // BuildContent may hand back a control or a plain string; a string is wrapped in a
        // TextBlock so the alignment can be set. AddPart uses the same pattern.
        var label = content as Control ?? new TextBlock { Text = (string)content };
        label.HorizontalAlignment = HorizontalAlignment.Center;
        // The second line under the label shows how many parts a press would install, as written
        // by ShowNeeds.
        _installNeeded = new Button
        {
            Content = new StackPanel
            {
                Children =
                {
                    label,
                    _installNeededHint,
                },
            },
            MinWidth = 230,
        };
        _installNeeded.Classes.Add("act");
        _installNeeded.Classes.Add("run");
        _installNeeded.Margin = new Thickness(0, 0, 0, 4);
        AutomationProperties.SetName(_installNeeded, "УСТАНОВИТЬ НУЖНОЕ");
        ToolTip.SetTip(_installNeeded, "Ставит по очереди всё, что отмечено зелёным: ровно то, чего этой машине "
             + "не хватает для счёта и показа видео. Перед загрузкой спрашивает: что придёт "
             + "под эту машину и сколько это гигабайт. Остальные кнопки ниже — для починки "
             + "одной части.");
        // The returned task is discarded; failures during installation are handled inside
        // Session.RunAsync.
        _installNeeded.Click += (_, _) => { _ = InstallNeededAsync(); };
        // The environment is added first, so whenever it is needed it installs before the model or
        // any other part in the same run.
        AddPart("env", "ОКРУЖЕНИЕ ЦЕЛИКОМ", "Python, PyTorch, Ultralytics", "Build_Portable_Env.cmd",
            "Ставит всё, что нужно движку: свой Python в папку runtime, PyTorch под эту машину "
            + "(с CUDA на видеокарте NVIDIA, иначе для процессора плюс DirectML для любой "
            + "видеокарты), TensorRT на видеокарте NVIDIA RTX и библиотеку распознавания. "
            + "Скачивает от 0,7 до 6 ГБ.");
        AddPart("cuda", "PYTORCH ДЛЯ NVIDIA", "CUDA 12.8, около 3 ГБ", "Install-Torch-CUDA.cmd",
            "PyTorch с CUDA 12.8 для видеокарт NVIDIA RTX 30, 40 и 50. Имеет смысл только на "
            + "машине с такой видеокартой.");
        AddPart("tensorrt", "TENSORRT", "ускорение для RTX, около 3 ГБ", "Install-TensorRT.cmd",
            "TensorRT собирает модель в один движок под вашу видеокарту: счёт идёт в несколько "
            + "раз быстрее, чем на одном PyTorch, а числа те же с точностью до единичных машин. "
            + "Нужен видеокартам NVIDIA RTX; на картах GTX счёт идёт на PyTorch с CUDA. "
            + "Скачивает около 3 ГБ с индекса пакетов NVIDIA. При первом счёте каждой модели "
            + "движок собирается около минуты.");
        AddPart("cpu", "PYTORCH ДЛЯ ПРОЦЕССОРА", "без видеокарты NVIDIA", "Install-Torch-CPU.cmd",
            "PyTorch для машин без видеокарты NVIDIA.");
        AddPart("directml", "DIRECTML", "любая видеокарта", "Install-DirectML.cmd",
            "Запасной путь счёта: ONNX Runtime с DirectML считает на любой видеокарте с "
            + "DirectX 12 — Intel, AMD, NVIDIA. Нужен машине без видеокарты NVIDIA; на машине "
            + "с NVIDIA пригодится, если CUDA не заработала. Скачивает около 60 МБ.");
        AddPart("openvino", "OPENVINO", "графика Intel", "Install-OpenVINO.cmd",
            "Счёт на встроенной графике Intel. Вдвое быстрее DirectML на той же графике, но "
            + "наименее надёжен для очереди из многих записей: случались зависания на старте "
            + "счёта. Ставить в крайнем случае, когда DirectML не подошёл.");
        AddPart("model", "МОДЕЛЬ", "веса распознавания", "Install-Model.cmd",
            "Скачивает веса модели в папку models, около 20 МБ. Без этой кнопки модель скачается "
            + "сама при первом счёте.");
        AddPart("ffmpeg", "FFMPEG", "видео в окне и FFplay", "Install-Portable-FFmpeg-Gyan.cmd",
            "Ставит ffmpeg, ffprobe и ffplay в папку Tools\\ffmpeg: ими окно читает записи, "
            + "показывает видео и открывает плеер. Выпуск FFmpeg подбирается под драйвер NVIDIA: "
            + "новый FFmpeg требует нового драйвера.");

        // Built after all AddPart calls because the wrap panel takes a snapshot of the part
        // buttons at this point.
        var install = Ui.Card("УСТАНОВИТЬ", Ui.VStack(10,
            _plan,
            Ui.Wrap(_installNeeded),
            Ui.Rule(),
            Ui.Wrap(_parts.Select(p => (Control)p.Button).ToArray()),
            Ui.Note("Зелёное — нужно этой машине. Обычное — уже установлено или ставится по желанию. "
                    + "Приглушённое — этой машине не нужно. Ход установки виден в журнале (кнопка "
                    + "ЖУРНАЛ внизу); её можно остановить кнопкой СТОП и запустить заново.")),
            "Каждая кнопка скачивает и ставит свою часть в папку программы и перед загрузкой спрашивает.");
        var machineCard = Ui.Card("ЭТА МАШИНА", _machine,
            "Видеокарты этой машины и то, что из них следует: на чём пойдёт счёт, какой "
            + "PyTorch и какой выпуск FFmpeg ей подходят.");
        var installed = Ui.Card("ЧТО УСТАНОВЛЕНО", Ui.VStack(8, _summary, _rows, Ui.Rule(),
            Ui.Wrap(check)), "Движок счёта работает на своём Python из папки runtime. В Windows "
            + "ставится только Microsoft Visual C++ Redistributable, если его там нет.");
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(14, 12, 18, 14),
                Spacing = 10,
                Children = { machineCard, install, installed },
            },
        };
        Content = scroll;
        // Машина проверяется при первом показе вкладки, а затем заново при смене языка.
        PropertyChanged += (_, e) =>
        {
            // Checks only on the first time the tab becomes visible; later shows reuse the
            // existing state until ПРОВЕРИТЬ СНОВА, a language change or an install.
            if (e.Property == IsVisibleProperty && IsVisible && !_loadedOnce)
            {
                _loadedOnce = true;
                _ = CheckAsync();
            }
        };
        // Re-evaluates which buttons are enabled whenever a session task starts or ends.
        Session.BusyChanged += ApplyEnabled;
        // Texts are produced through Lang when rows are built, so a language switch rebuilds them.
        // Before the first display there is nothing to rebuild.
        Lang.Changed += () => { if (_loadedOnce) _ = CheckAsync(); };
    }

    /// <summary>
    /// True while CheckAsync is running; OfferAsync polls the same flag.
    /// </summary>
    public bool Checking => _checking;

    public string SummaryText => _summary.Text ?? "";

    public string PlanText => _plan.Text ?? "";

    /// <summary>
    /// One entry per part in button order, such as "env=Needed".
    /// </summary>
    public IEnumerable<string> PartStates() => _parts.Select(p => p.Id + "=" + p.Need);

    public bool CanInstallNeeded => _installNeeded.IsEnabled;

    /// <summary>
    /// Raises the Click routed event directly, so the same handler runs as for a real press.
    /// </summary>
    public void PressInstallNeeded() => _installNeeded.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Builds one two-line button. The second line first shows the hint; ShowNeeds later replaces
    /// it with the part's state. The hint is still used in the confirmation question. A click
    /// installs only this part as a one-element list.
    /// </summary>
    private void AddPart(string id, string name, string hint, string script, string tip)
    {
        var part = new Part { Id = id, Name = name, Hint = hint, Script = script };
        var content = Ui.BuildContent(name, "download", 13);
        var label = content as Control ?? new TextBlock { Text = (string)content };
        label.HorizontalAlignment = HorizontalAlignment.Center;
        part.State = new TextBlock { Text = hint, HorizontalAlignment = HorizontalAlignment.Center };
        part.State.Classes.Add("hint");
        Lang.Follow(part.State);
        part.Button = new Button { Content = new StackPanel { Children = { label, part.State } } };
        part.Button.Classes.Add("twoline");
        AutomationProperties.SetName(part.Button, name);
        ToolTip.SetTip(part.Button, tip);
        part.Button.Click += (_, _) => { _ = AskAndInstallAsync([part]); };
        _parts.Add(part);
    }

    /// <summary>
    /// Part buttons depend only on Session.Busy. The install-needed button also needs at least one
    /// part marked Needed. This runs on every busy change and at the end of ShowNeeds.
    /// </summary>
    private void ApplyEnabled()
    {
        foreach (var part in _parts) part.Button.IsEnabled = !Session.Busy;
        _installNeeded.IsEnabled = !Session.Busy && _parts.Any(p => p.Need == Need.Needed);
    }

    /// <summary>Спрашивает и ставит всё, чего этой машине не хватает.</summary>
    private Task InstallNeededAsync()
    {
        // When the environment itself is needed, a model waiting on the environment joins the run,
        // because its script can then run after the environment. Other WithEnvironment parts, such
        // as CUDA or DirectML, are left out. ShowNeeds counts the same extra model in the button
        // hint.
        var withEnvironment = _parts.Any(p => p.Id == "env" && p.Need == Need.Needed);
        return AskAndInstallAsync(_parts.Where(p => p.Need == Need.Needed
            || (withEnvironment && p.Id == "model" && p.Need == Need.WithEnvironment)).ToList());
    }

    /// <summary>
    /// Ждёт, пока машина будет проверена, и, если этой машине есть что ставить,
    /// спрашивает про установку так же, как кнопка УСТАНОВИТЬ НУЖНОЕ.
    /// </summary>
    public async Task OfferAsync()
    {
        // Polls every 250 ms, up to 240 times, or about a minute, until the first check has
        // started and finished. If it times out before any check, every Need is still Installed,
        // so nothing is offered.
        for (var i = 0; i < 240 && (!_loadedOnce || _checking); i++) await Task.Delay(250);
        if (CanInstallNeeded) await InstallNeededAsync();
    }

    /// <summary>
    /// Главный вопрос перед загрузкой: что будет скачано и сколько это гигабайт.
    /// </summary>
    private string Question(IReadOnlyList<Part> parts)
    {
        // The size estimate and the redistributable warning appear only when the environment is
        // among the parts. Other parts are listed by name and hint.
        var withEnvironment = parts.Any(p => p.Id == "env");
        var lines = new List<string>();
        if (withEnvironment)
        {
            lines.Add(Lang.T(Engine.Installed
                ? "Движок счёта будет поставлен заново."
                : "Движок счёта не установлен: без него программа не считает."));
            // Chooses among three estimates from the last machine reading: CUDA with TensorRT,
            // CUDA alone, or anything else, including no reading, which gets the processor and
            // DirectML text.
            lines.Add(Lang.T(_seen is { Torch: "cuda", TensorRt: true }
                ? "Для этой машины понадобится около 15 ГБ на диске: PyTorch с CUDA и TensorRT скачиваются по 3 ГБ каждый, к ним Python и библиотека распознавания."
                : _seen is { Torch: "cuda" }
                ? "Для этой машины скачается PyTorch с CUDA — около 3 ГБ, к нему Python и библиотека распознавания."
                : "Для этой машины понадобится около 5 ГБ на диске: Python, PyTorch для процессора, DirectML и библиотека распознавания."));
        }
        // For example, the model alone gives "Будет скачано и установлено: МОДЕЛЬ — веса
        // распознавания." with the texts passed through Lang.
        var items = parts.Where(p => p.Id != "env")
            .Select(p => Lang.T(p.Name) + " — " + Lang.T(p.Hint)).ToList();
        if (items.Count > 0)
            lines.Add(withEnvironment
                ? Lang.F("Вместе с ним: {0}.", string.Join("; ", items))
                : Lang.F("Будет скачано и установлено: {0}.", string.Join("; ", items)));
        // The Windows-side warning is given only when the environment is included and the reading
        // explicitly says the redistributable is missing. With no reading, the question says
        // nothing is installed in Windows.
        lines.Add(Lang.T(withEnvironment && _seen is { VcRedist: false }
            ? "В Windows будет установлен Microsoft Visual C++ Redistributable: его требует PyTorch, и Windows спросит разрешение администратора. Всё остальное ставится в папку программы."
            : "В Windows ничего не ставится: всё идёт в папку программы."));
        lines.Add(Lang.T("Ход установки виден в журнале, её можно остановить кнопкой СТОП."));
        // Paragraphs are separated by a blank line in the dialog.
        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// Спрашивает, показывает будущие расходы и только потом ставит. Все
    /// кнопки установки идут через него.
    /// </summary>
    private async Task AskAndInstallAsync(IReadOnlyList<Part> parts)
    {
        // Returns quietly on an empty list, while another session task runs, or when there is no
        // owner window to show dialogs on.
        if (parts.Count == 0 || Session.Busy || Session.Owner is not { } owner) return;
        // Only the environment is refused here. Single parts such as FFmpeg or the model can still
        // be installed without the redistributable.
        if (parts.Any(p => p.Id == "env") && _seen is { VcRedist: false, Winget: false })
        {
            await Dialogs.Info(owner, Lang.T(NoWinget));
            return;
        }
        // Declining the dialog leaves everything unchanged, with no recheck.
        if (!await Dialogs.Confirm(owner, Question(parts), "СКАЧАТЬ И УСТАНОВИТЬ")) return;
        await InstallAsync(parts);
    }

    /// <summary>
    /// Ставит по очереди выбранное, после этого сразу проверяет машину сама.
    /// Каждая часть ставится своим установщиком: перед каждым шагом в журнал
    /// и в плашку идёт его название.
    /// </summary>
    private async Task InstallAsync(IReadOnlyList<Part> parts)
    {
        // Shows the journal before starting so the installers' output is visible.
        if (parts.Count == 0) return;
        (Session.Owner as MainWindow)?.ShowJournal(true);
        var done = new List<string>();
        var ok = await Session.RunAsync(Lang.T("Установка"), async (progress, cancel) =>
        {
            // Parts run one at a time in list order. The first non-zero exit code throws, so the
            // remaining parts are skipped and done lists only the parts that finished.
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                // The progress text counts from one, for example "Установка 2/3: FFMPEG".
                progress(Lang.F("Установка {0}/{1}: {2}", i + 1, parts.Count, Lang.T(part.Name)), -1);
                Log.Info(Lang.F("Установка: {0}", Lang.T(part.Name)));
                var code = await Engine.InstallAsync(part.Script, "", cancel);
                if (code != 0)
                    throw new InvalidOperationException(Lang.F("{0}: установщик завершился с кодом {1}, подробности в журнале", Lang.T(part.Name), code));
                done.Add(Lang.T(part.Name));
            }
        });
        // После удачной установки скачанные при ней архивы и установочные
        // файлы больше не нужны. При неудаче файлы остаются.
        if (ok && await Task.Run(Engine.DropDownloads) is var freed and > 0)
            Log.Info(Lang.F("Кэш и скачанные установочные файлы удалены: {0} МБ", (freed / 1048576).ToString()));
        // Reports only parts that finished. If the run failed midway, the finished ones are still
        // listed, at warning level.
        if (done.Count > 0)
            Session.Notify(Lang.F("Установлено: {0}", string.Join(", ", done)),
                ok ? Level.Ok : Level.Warn);
        // Rechecks after success and failure alike so the buttons reflect what actually landed. If
        // a check is already running, this call returns at once.
        await CheckAsync();
    }

    /// <summary>Одна строка с кружком уровня, как в других разделах.</summary>
    private void Row(StackPanel into, Level level, string title, string detail)
    {
        var mark = Ui.Dot(Ui.LevelInk(level), 10);
        mark.Margin = new Thickness(0, 4, 0, 0);
        mark.VerticalAlignment = VerticalAlignment.Top;
        var text = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontWeight = level == Level.Ok ? FontWeight.Normal : FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        };
        if (detail.Length > 0) text.Children.Add(Ui.Note(detail));
        // The dot column takes its own width and the text takes the rest, so long titles wrap
        // instead of widening the card.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
        Grid.SetColumn(mark, 0);
        Grid.SetColumn(text, 1);
        row.Children.Add(mark);
        row.Children.Add(text);
        var border = new Border { Child = row };
        border.Classes.Add("row");
        into.Children.Add(border);
    }

    /// <summary>
    /// Спрашивает движок («doctor») и сведения о видеокартах (Core.MachineInfo) и
    /// расставляет по местам оба списка и таблицу установки.
    /// </summary>
    private async Task CheckAsync()
    {
        // Re-entry guard: a second call during a check returns immediately instead of waiting, and
        // the finally block clears the flag even if reading throws.
        if (_checking) return;
        _checking = true;
        try
        {
            _summary.Text = Lang.T("Проверяю…");
            // Stays null when the engine is not installed or never sent a "doctor" event. All
            // doctor-based values below then read as absent.
            JsonElement? doctor = null;
            // Сведения о машине читаются сразу, пока движок отвечает на «doctor».
            var machineTask = MachineInfo.ReadAsync();
            // The doctor question needs the engine; without it, only the machine reading and file
            // checks are used.
            if (Engine.Installed)
                await Engine.RunAsync(["doctor"], e =>
                {
                    // Keeps the doctor event and ignores other events the engine emits during the
                    // run.
                    if (e.GetProperty("event").GetString() == "doctor") doctor = e;
                });
            // The reading is stored before the views are built because Question and
            // AskAndInstallAsync read it later.
            var machine = await machineTask;
            _seen = machine;
            Session.TakeMachine(machine);
            // Python presence comes from the file itself, so it is known even without a doctor
            // answer.
            var havePython = File.Exists(Paths.Python);
            // Returns a value only for string properties; a missing property or any other JSON
            // kind gives null, which the views treat as "not installed".
            string? Str(string name) => doctor is { } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
            var torch = Str("torch");
            // CUDA counts as available only for a literal JSON true; false, a missing property or
            // another kind all give false.
            var cuda = doctor is { } cudaDoctor && cudaDoctor.TryGetProperty("cuda", out var c) && c.ValueKind == JsonValueKind.True;
            var ultralytics = Str("ultralytics");
            var openvino = Str("openvino");
            var directml = doctor is { } directmlDoctor && directmlDoctor.TryGetProperty("directml", out var dm) && dm.ValueKind == JsonValueKind.True;
            var tensorrt = Str("tensorrt");
            if (doctor is { } doctorAnswer) Session.TakeDoctor(doctorAnswer);
            // Model names come from a JSON array; non-string entries become empty strings. A
            // missing array gives an empty list, meaning no model is downloaded.
            var models = doctor is { } modelsDoctor && modelsDoctor.TryGetProperty("models", out var m) && m.ValueKind == JsonValueKind.Array
                ? m.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [];
            // The own copy counts only when all three executables sit in the program's FFmpeg
            // folder.
            var ownFfmpeg = new[] { "ffmpeg", "ffprobe", "ffplay" }
                .All(t => File.Exists(Path.Combine(Paths.FfmpegBin, t + ".exe")));
            // ShowNeeds runs last because it ends by enabling buttons from the Need values it has
            // just set.
            ShowMachine(machine);
            ShowInstalled(doctor, havePython, torch, cuda, ultralytics, openvino, directml, tensorrt, models, ownFfmpeg, machine);
            ShowNeeds(machine, havePython, torch, cuda, ultralytics, openvino, directml, tensorrt, models, ownFfmpeg);
            Session.Changed();
        }
        finally { _checking = false; }
    }

    /// <summary>Что из видеокарт машины и что из них следует.</summary>
    private void ShowMachine(MachineInfo? machine)
    {
        // Rebuilt from scratch each check. Lang.Walk runs on both exits so the new rows follow the
        // current language.
        _machine.Children.Clear();
        if (machine is null)
        {
            Row(_machine, Level.Warn, Lang.T("Видеокарты определить не удалось"),
                Lang.T("Зелёная подсветка ниже считает, что видеокарты NVIDIA нет."));
            Lang.Walk(_machine);
            return;
        }
        Row(_machine, Level.Ok, machine.Adapters.Count > 0 ? string.Join(" · ", machine.Adapters) : Lang.T("Видеокарты не найдены"),
            Lang.T("Видеокарты этой машины."));
        // A card too old for CUDA is described like a machine without NVIDIA, matching ShowNeeds,
        // where an old card does not count as NVIDIA.
        if (machine.Nvidia && machine.CardOld)
            Row(_machine, Level.Note, Lang.F("{0}: эта видеокарта старше, чем умеет PyTorch с CUDA", machine.NvidiaName),
                Lang.T("Счёт пойдёт через DirectML, как на машине без видеокарты NVIDIA: нужны PyTorch для процессора и DirectML. PyTorch с CUDA считает на видеокартах NVIDIA начиная с GTX 10-й серии."));
        else if (machine.Nvidia)
        {
            // An unreadable driver version is reported before a version too old for CUDA; only one
            // of the two rows appears.
            if (machine.Problems.Contains("driver_unknown"))
                Row(_machine, Level.Bad, Lang.F("{0}: версия драйвера не читается", machine.NvidiaName),
                    Lang.T("Без версии драйвера нельзя подобрать ни PyTorch с CUDA, ни выпуск FFmpeg. Установите или почините драйвер NVIDIA и нажмите ПРОВЕРИТЬ СНОВА."));
            else if (machine.Problems.Contains("driver_old_for_cuda"))
                Row(_machine, Level.Bad, Lang.F("Драйвер NVIDIA {0} стар для счёта на видеокарте", machine.NvidiaDriver),
                    Lang.F("PyTorch с CUDA 12.8 требует драйвер {0} или новее. Обновите драйвер NVIDIA и нажмите ПРОВЕРИТЬ СНОВА.", machine.CudaMinimumDriver));
            else
            {
                Row(_machine, Level.Ok, Lang.F("Счёт пойдёт на видеокарте NVIDIA, драйвер {0}", machine.NvidiaDriver),
                    Lang.T("Нужен PyTorch с CUDA."));
                if (machine.TensorRt)
                    Row(_machine, Level.Ok, Lang.F("TensorRT {0}: видеокарта RTX, счёт в несколько раз быстрее", machine.TensorRtVersion),
                        Lang.T("Модель собирается в один движок под эту видеокарту."));
                else
                    Row(_machine, Level.Note, Lang.T("TensorRT этой видеокарте не ставится: она не RTX"),
                        Lang.T("Счёт пойдёт на PyTorch с CUDA."));
            }
        }
        else
            Row(_machine, Level.Note, Lang.T("Видеокарты NVIDIA нет: счёт пойдёт запасным путём, через DirectML"),
                Lang.T("Нужны PyTorch для процессора и DirectML. Счёт будет медленнее, чем на видеокарте NVIDIA; числа счёта выверяются на CUDA."));
        // Shown regardless of the adapter branch; its detail depends on whether winget can install
        // the redistributable.
        if (!machine.VcRedist)
            Row(_machine, Level.Warn, Lang.T("Microsoft Visual C++ Redistributable не установлен"),
                machine.Winget
                    ? Lang.T("Его требует PyTorch. Установка поставит его в Windows первым шагом, через winget; Windows спросит разрешение администратора.")
                    : Lang.T(NoWinget));
        // The reading's FFmpeg field is empty when no release fits, "latest" when any current
        // release fits, and otherwise names a specific release matched to the driver.
        if (machine.Ffmpeg.Length == 0)
            Row(_machine, Level.Bad, Lang.T("FFmpeg под этот драйвер NVIDIA не подобрать"),
                Lang.T("Драйвер слишком стар или его версия не читается: обновите драйвер NVIDIA."));
        else if (machine.Ffmpeg == "latest")
            Row(_machine, Level.Ok, Lang.T("FFmpeg: подойдёт последний стабильный выпуск"),
                machine.Nvidia ? Lang.T("Драйвер NVIDIA достаточно новый.") : Lang.T("Драйвера NVIDIA нет, подбирать не под что."));
        else
            Row(_machine, Level.Ok, Lang.F("FFmpeg: выпуск {0}, под драйвер NVIDIA {1}", machine.Ffmpeg, machine.NvidiaDriver),
                Lang.T("Более новый FFmpeg требует более нового драйвера."));
        Lang.Walk(_machine);
    }

    /// <summary>Список установленного и сводка того, чего не хватает.</summary>
    private void ShowInstalled(JsonElement? doctor, bool havePython, string? torch, bool cuda, string? ultralytics,
        string? openvino, bool directml, string? tensorrt, List<string> models, bool ownFfmpeg, MachineInfo? machine)
    {
        // Counts one per Bad or Warn row. Note rows and model rows never count. For example, a
        // non-NVIDIA machine with Python but no PyTorch, Ultralytics, DirectML or FFmpeg shows "Не
        // хватает: 4".
        _rows.Children.Clear();
        var missing = 0;
        if (!havePython)
        {
            missing++;
            Row(_rows, Level.Bad, Lang.T("Python движка не установлен"), "");
        }
        else
            Row(_rows, Level.Ok, Lang.F("Python {0}", Str("python") ?? "?"), Paths.Python);
        if (torch is { })
            Row(_rows, Level.Ok, Lang.F("PyTorch {0}", torch), cuda
                ? Lang.F("Видеокарта: {0}", Str("gpu") ?? "NVIDIA")
                : Lang.T("Без CUDA: счёт пойдёт запасным путём."));
        else
        {
            missing++;
            Row(_rows, Level.Bad, Lang.T("PyTorch не установлен"), "");
        }
        // PyTorch present without CUDA on a usable NVIDIA card counts as missing, because it is a
        // build for the processor.
        if (torch is { } && !cuda && machine is { Nvidia: true, CardOld: false })
        {
            missing++;
            Row(_rows, Level.Bad, Lang.T("PyTorch не видит видеокарту NVIDIA"),
                Lang.T("Стоит сборка для процессора: счёт пойдёт в разы медленнее, чем может."));
        }
        // A missing TensorRT counts only when the machine supports it and CUDA already works.
        if (tensorrt is { })
            Row(_rows, Level.Ok, Lang.F("TensorRT {0}", tensorrt), Lang.T("Ускоренный счёт на видеокарте RTX."));
        else if (machine?.TensorRt == true && cuda)
        {
            missing++;
            Row(_rows, Level.Warn, Lang.T("TensorRT не установлен"), Lang.T("Счёт пойдёт на одном PyTorch, в несколько раз медленнее."));
        }
        if (ultralytics is { })
            Row(_rows, Level.Ok, Lang.F("Ultralytics {0}", ultralytics), Lang.T("Распознавание и трекер."));
        else
        {
            missing++;
            Row(_rows, Level.Bad, Lang.T("Ultralytics не установлен"), "");
        }
        if (directml)
            Row(_rows, Level.Ok, Lang.F("DirectML (ONNX Runtime {0})", Str("onnxruntime") ?? "?"),
                Lang.T("Запасной путь: счёт на любой видеокарте с DirectX 12."));
        else if (machine is not { Nvidia: true } or { CardOld: true })
        {
            missing++;
            Row(_rows, Level.Warn, Lang.T("DirectML не установлен"), Lang.T("Без видеокарты NVIDIA счёт идёт через него."));
        }
        // OpenVINO is listed when present but never counted missing.
        if (openvino is { })
            Row(_rows, Level.Note, Lang.F("OpenVINO {0}", openvino), Lang.T("Крайний вариант: наименее надёжен для очереди из многих записей."));
        if (Str("backend") is { } backend)
            Row(_rows, Level.Ok, Lang.F("Счёт пойдёт так: {0}", CountView.BackendName(backend)), "");
        if (models.Count > 0)
            Row(_rows, Level.Ok, Lang.F("Модели: {0}", string.Join(", ", models)),
                Lang.T("Недостающая модель скачается сама при первом счёте с ней."));
        else
            Row(_rows, Level.Note, Lang.T("Модель ещё не скачана"), Lang.T("Она скачается сама при первом счёте, около 20 МБ."));
        // The program's own copy wins over one found in the system. A system copy is a Note and
        // does not count as missing.
        if (ownFfmpeg)
            Row(_rows, Level.Ok, Lang.T("FFmpeg установлен"), Paths.FfmpegBin);
        else if (Ffmpeg.Ready)
            Row(_rows, Level.Note, Lang.T("FFmpeg найден в системе, в папке программы его нет"),
                Path.GetDirectoryName(Ffmpeg.Find("ffmpeg")) ?? "");
        else
        {
            missing++;
            Row(_rows, Level.Bad, Lang.T("FFmpeg не найден"), Lang.T("Без него окно не прочитает записи и не покажет видео."));
        }
        _summary.Text = missing == 0 ? Lang.T("Всё на месте.") : Lang.F("Не хватает: {0}", missing);
        Lang.Walk(_rows);

        // Reads string properties of the doctor answer and returns null when there is no answer.
        string? Str(string name)
        {
            if (doctor is { } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
            return null;
        }
    }

    /// <summary>
    /// Решает для каждой кнопки, нужна ли её часть этой машине. Ненужная
    /// кнопка приглушена, нужная отмечена зелёным, под каждой — надпись
    /// о том, в каком состоянии её часть.
    /// </summary>
    private void ShowNeeds(MachineInfo? machine, bool havePython, string? torch, bool cuda, string? ultralytics,
        string? openvino, bool directml, string? tensorrt, List<string> models, bool ownFfmpeg)
    {
        // An old NVIDIA card and a missing reading both count as no NVIDIA here.
        var nvidia = machine is { Nvidia: true, CardOld: false };
        var rtx = machine?.TensorRt == true;
        // Driver problems block only parts that depend on CUDA: the environment on NVIDIA, CUDA
        // and TensorRT.
        var driverBlocks = machine is { } && (machine.Problems.Contains("driver_unknown")
            || machine.Problems.Contains("driver_old_for_cuda"));
        // The engine can count only with Python, PyTorch and Ultralytics all present. Several
        // parts wait for the environment until then.
        var engineReady = havePython && torch is { } && ultralytics is { };
        // Example: an RTX machine with a good driver and nothing installed gives env Needed, cuda,
        // tensorrt and model WithEnvironment, cpu and openvino NotForThisMachine, and directml
        // Spare. FFmpeg is Needed unless the reading's FFmpeg field is empty.
        Need For(string id) => id switch
        {
            "env" => engineReady ? Need.Installed : nvidia && driverBlocks ? Need.Blocked : Need.Needed,
            "cuda" => !nvidia ? Need.NotForThisMachine : cuda ? Need.Installed
                : driverBlocks ? Need.Blocked : engineReady ? Need.Needed : Need.WithEnvironment,
            "tensorrt" => tensorrt is { } ? Need.Installed : !rtx ? Need.NotForThisMachine
                : driverBlocks ? Need.Blocked : engineReady && cuda ? Need.Needed : Need.WithEnvironment,
            "cpu" => nvidia ? Need.NotForThisMachine
                : torch is { } ? Need.Installed : havePython ? Need.Needed : Need.WithEnvironment,
            "directml" => directml ? Need.Installed
                : nvidia ? Need.Spare : engineReady ? Need.Needed : Need.WithEnvironment,
            "openvino" => openvino is { } ? Need.Installed : nvidia ? Need.NotForThisMachine : Need.LastResort,
            "model" => models.Count > 0 ? Need.Installed : engineReady ? Need.Needed : Need.WithEnvironment,
            "ffmpeg" => ownFfmpeg ? Need.Installed
                : machine is { Ffmpeg: "" } ? Need.Blocked : Need.Needed,
            _ => Need.Installed,
        };
        foreach (var part in _parts)
        {
            part.Need = For(part.Id);
            // Only Needed parts get the green "run" style; the same test drives the state colour
            // below.
            Ui.SetClass(part.Button, "run", part.Need == Need.Needed);
            part.Button.Opacity = part.Need == Need.NotForThisMachine ? 0.5 : 1;
            // The default arm covers Blocked, the only Need without its own text.
            part.State.Text = Lang.T(part.Need switch
            {
                Need.Needed => "нужно установить",
                Need.Installed => "установлено",
                Need.NotForThisMachine => "этой машине не нужно",
                Need.WithEnvironment => "придёт с окружением",
                Need.Spare => "запасной путь, по желанию",
                Need.LastResort => "крайний вариант, по желанию",
                _ => "сначала обновите драйвер NVIDIA",
            });
            // Green for needed, the warning ink for blocked, muted for everything else.
            Ui.Ink(part.State, part.Need == Need.Needed ? "Run" : part.Need == Need.Blocked ? "BurnInk" : "TextMuted");
        }
        // The plan lists exactly the parts marked Needed, in button order.
        var needed = _parts.Where(p => p.Need == Need.Needed).ToList();
        _plan.Text = needed.Count == 0
            ? Lang.T("Этой машине ничего доустанавливать не нужно.")
            : Lang.F("Этой машине нужно: {0}.", string.Join(", ", needed.Select(p => Lang.T(p.Name))));
        Ui.Ink(_plan, needed.Count == 0 ? "TextMuted" : "Run");
        // Adds the model that InstallNeededAsync brings along with the environment. In the RTX
        // example above, env and FFmpeg are needed and the hint reads "частей: 3".
        var extraModel = needed.Any(p => p.Id == "env") && _parts.Any(p => p.Id == "model" && p.Need == Need.WithEnvironment) ? 1 : 0;
        _installNeededHint.Text = needed.Count == 0
            ? Lang.T("всё установлено")
            : Lang.F("частей: {0}", needed.Count + extraModel);
        // Re-enables buttons now that every Need is current, so the install-needed button follows
        // the new plan.
        ApplyEnabled();
    }
}
