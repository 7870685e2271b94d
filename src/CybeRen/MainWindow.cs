/*
 * Builds the program's single main window and routes navigation, status display and shutdown
 * through it. The top band holds the brand, one button per work section and the language, theme
 * and font chips. Every page view is stacked in one grid cell, and only one is visible. Below them
 * sit a collapsible journal and a bottom bar with docs, notices, operation progress, the tool
 * buttons and the start button. Navigation state is just `_work` and `_page`, and ShowPage derives
 * all visibility and checked states from them. Session, Log and Lang events drive ApplyState,
 * ApplyProgress and the journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CybeRen.Core;
using CybeRen.Views;

namespace CybeRen;

public sealed class MainWindow : Window
{
    public const string ProgramName = "CybeRen";

    /// <summary>
    /// The order here sets the menu column order and the Ctrl+digit keys: Ctrl+1..5 open these
    /// sections and Ctrl+6..8 open ToolIds. Every id must be registered through Add before the menu
    /// loops run, or `_pages[id]` throws.
    /// </summary>
    private static readonly string[] WorkIds = ["recordings", "camera", "count", "results", "training"];
    private static readonly string[] ToolIds = ["setup", "settings", "about"];

    /// <summary>
    /// Holds each page by id. Each view is added to `_body` once and afterwards only has its
    /// visibility switched, so a hidden view keeps its state.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = [];

    private readonly Dictionary<string, ToggleButton> _workSwitches = [];
    /// <summary>
    /// Holds the small hint line under each work button, keyed by the same ids. ApplyState rewrites
    /// these texts whenever session or language state changes.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _workState = [];
    private readonly Dictionary<string, ToggleButton> _toolSwitches = [];

    private readonly Border _band = new();
    private readonly Grid _body = new();
    private readonly Border _journalBox = new();
    private readonly StackPanel _journal = new();
    private readonly ScrollViewer _journalScroll = new();
    private readonly TextBlock _notice = new();
    private readonly TextBlock _busyText = new();
    /// <summary>
    /// The range 0..1 lets Session.Progress be used as the value directly. A negative progress
    /// switches the bar to indeterminate in ApplyProgress.
    /// </summary>
    private readonly ProgressBar _busyBar = new() { Minimum = 0, Maximum = 1, Width = 170, Height = 6 };
    private readonly StackPanel _busy = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private readonly ToggleButton _journalToggle = Ui.Chip("icon:scroll-text|ЖУРНАЛ");
    /// <summary>
    /// A notice is cleared 14 seconds after the latest one arrived, because the Notice handler
    /// restarts this timer on every message.
    /// </summary>
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(14) };
    private readonly Button _start = new();
    private readonly TextBlock _startName = new() { Text = "СЧИТАТЬ", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _startHint = new() { HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>
    /// These fields are assigned in the constructor once the chip groups exist. ApplyLanguage and
    /// ApplyTheme still use `?.` on them, so a call made earlier does not fail.
    /// </summary>
    private Ui.ChipGroup _language = null!;
    private Ui.ChipGroup _theme = null!;
    private Control _startPlay = null!;
    private Control _startStop = null!;

    /// <summary>
    /// Remembers the last work section even while a tool page is shown, so leaving a tool page
    /// returns here.
    /// </summary>
    private string _work = "recordings";
    /// <summary>
    /// Holds either "work" or the id of an open tool page; Current combines it with `_work`.
    /// </summary>
    private string _page = "work"; // "work" when a work area is open
    /// <summary>
    /// This is set once the user confirms losing unsaved line edits. The second Close() then passes
    /// the Closing handler without asking again.
    /// </summary>
    private bool _closeWithoutEdits;

    public MainWindow()
    {
        Title = ProgramName;
        Width = 1280;
        Height = 860;
        MinWidth = 1100;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Runs after the default size is set so that it can shrink that size, and the minimums, to
        // the screen.
        FitToScreen();

        // Без «полупикселей»: линии ложатся по границам пикселей, иначе весь интерфейс
        // выглядит нечётко, а при растягивании окна начинает плыть.
        PixelGrid.Apply(RenderScaling);
        // Re-applies the pixel grid whenever the render scaling of the window changes, not just
        // once at startup.
        ScalingChanged += (_, _) => PixelGrid.Apply(RenderScaling);

        // Local helper that wraps a header block in a Border with the "piece" style class.
        static Border Piece(Control child)
        {
            var piece = new Border { Child = child };
            piece.Classes.Add("piece");
            return piece;
        }

        // If the icon asset cannot be loaded, the exception is swallowed and the window keeps its
        // default icon.
        try { Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://CybeRen/Assets/app.ico"))); }
        catch { }

        // Gives the rest of the program the owner window and a navigation callback, so any code
        // can open a section by id through Go.
        Session.Owner = this;
        Session.Go = Go;
        // Language, theme and font step are applied before any control is built, so new controls
        // start in the saved look.
        Lang.Set(Session.Settings.LanguageInUse);
        App.SetTheme(Session.Settings.Theme);
        App.SetFontStep(Session.Settings.FontStep);

        // Work pages pass an empty static hint, because their hint line is filled with live counts
        // by ApplyState.
        Add("recordings", "ЗАПИСИ", "", "film", "Записи с камер: добавить файлы или папку, отметить, какие считать. Сами файлы остаются там, где лежат.", new RecordingsView());
        Add("camera", "КАМЕРА", "", "cctv", "Линии, ворота и зоны записи поверх видео: провести мышью, растянуть за концы, назвать манёвры. У каждой записи расстановка своя; кнопки под видео ведут по записям подряд.", new CameraView());
        Add("count", "СЧЁТ", "", "sigma", "Счёт записей из очереди: модель, на чём считать, ход счёта по манёврам.", new CountView());
        Add("results", "ИТОГИ", "", "chart-column", "Итоги счёта выбранной записи по манёврам и классам, сравнение с ручным подсчётом, таблица событий.", new ResultsView());
        Add("training", "ОБУЧЕНИЕ", "", "graduation-cap", "Классы машин: модель классов для счёта и вырезки посчитанных машин, которым класс можно поставить вручную. Отметка сразу исправляет итоги прогона и остаётся примером для обучения модели.", new TrainingView());
        Add("setup", "УСТАНОВКА", "движок, FFmpeg", "wrench", "Что установлено: Python, PyTorch, модель, FFmpeg — и кнопки, которые это ставят.", new SetupView());
        Add("settings", "НАСТРОЙКИ", "работа программы", "sliders-horizontal", "Как работает сама программа: скорость счёта и где хранится файл проекта с линиями записей.", new SettingsView());
        Add("about", "О ПРОГРАММЕ", "версия, клавиши", "info", "О программе, клавиши, папки.", new AboutView());

        // Шапка.
        var mark = new Image { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        try { mark.Source = new Bitmap(AssetLoader.Open(new Uri("avares://CybeRen/Assets/app.png"))); }
        catch { }
        var brand = new TextBlock { Text = ProgramName.ToUpperInvariant(), FontSize = 15, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        var version = new TextBlock { Text = AboutView.Version, VerticalAlignment = VerticalAlignment.Center };
        version.Classes.Add("caption");
        var brandBox = Piece(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 8, 0),
            Children = { mark, brand, version } });

        // Разделы работы: каждый на своём месте, чтобы из любого было видно,
        // где что открывается.
        var menu = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Each pass adds one star-width column for the button, plus an Auto column for a separator
        // before every button except the first. With five ids, the buttons land in columns 0, 2,
        // 4, 6 and 8 and the separators in 1, 3, 5 and 7.
        foreach (var id in WorkIds)
        {
            var page = _pages[id];
            var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            hint.Classes.Add("hint");
            Lang.Follow(hint);
            var word = new TextBlock { Text = page.Title, FontSize = 13, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            Ui.PixelWord(word);
            Ui.PixelWord(hint);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Ui.Icon(page.Icon, 16), word } };
            // Слева у кнопки раздела — цветная метка: её состояние видно глазом с любого
            // экрана, не подбирая по тексту подписи.
            var marker = new Border { CornerRadius = new CornerRadius(7, 0, 0, 7) };
            marker.Classes.Add("marker");
            var label = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(11, 0, 14, 0),
                Spacing = 1,
                Children = { row, hint },
            };
            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { marker, label }
            };
            Grid.SetColumn(marker, 0);
            Grid.SetColumn(label, 1);
            var button = new ToggleButton { Content = content };
            button.Classes.Add("app");
            AutomationProperties.SetName(button, page.Title);
            ToolTip.SetTip(button, page.Tip);
            // The lambda captures the loop's `id`, which is fresh on each pass, so each button
            // opens its own section.
            button.Click += (_, _) => GoWork(id);
            _workSwitches[id] = button;
            _workState[id] = hint;
            // An empty ColumnDefinitions list means this is the first button, which needs no
            // separator.
            if (menu.ColumnDefinitions.Count > 0)
            {
                // Разделитель идёт только ПЕРЕД каждой кнопкой, кроме первой: так
                // полоса делится на участки по одному на кнопку, не больше.
                var separator = new Border();
                separator.Classes.Add("vsep");
                Grid.SetColumn(separator, menu.ColumnDefinitions.Count);
                menu.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                menu.Children.Add(separator);
            }
            Grid.SetColumn(button, menu.ColumnDefinitions.Count);
            menu.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            menu.Children.Add(button);
        }
        var menuBox = Piece(menu);

        // Общие вещи: язык, тема и размер шрифта — рядом.
        var language = new Ui.ChipGroup(
            [("ru", "RU", "Русский"), ("en", "EN", "English")],
            Session.Settings.LanguageInUse, accent: false);
        // ApplyLanguage syncs the chip back with `fire: false`, so this subscription does not
        // loop.
        language.Changed += ApplyLanguage;
        _language = language;
        var theme = new Ui.ChipGroup(
            [("dark", "icon:moon", "Тёмная тема"), ("light", "icon:sun", "Светлая тема")],
            Session.Settings.Theme, accent: false);
        theme.Changed += ApplyTheme;
        _theme = theme;
        var size = new Ui.ChipGroup(
            [("-1", "a", "Мельче"), ("0", "A", "Обычный размер шрифта"), ("1", "A+", "Крупнее")],
            Session.Settings.FontStep.ToString(), accent: false);
        // The chip ids "-1", "0" and "1" are the only values passed to int.Parse here. The step is
        // saved before App.SetFontStep applies it.
        size.Changed += id => { Session.Settings.FontStep = int.Parse(id); Session.Settings.Save(); App.SetFontStep(Session.Settings.FontStep); };
        foreach (var chips in new[] { language.Panel, theme.Panel, size.Panel })
            chips.VerticalAlignment = VerticalAlignment.Center;
        var options = Piece(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 2, 0), Children = { language.Panel, new Border { Classes = { "vsep" }, Margin = new Thickness(2, 0, 6, 0) }, theme.Panel, size.Panel } });

        var bar = new Grid { Margin = new Thickness(10, 8) };
        bar.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        bar.ColumnSpacing = 10;
        Grid.SetColumn(brandBox, 0);
        Grid.SetColumn(menuBox, 1);
        Grid.SetColumn(options, 2);
        bar.Children.Add(brandBox);
        bar.Children.Add(menuBox);
        bar.Children.Add(options);
        _band.Classes.Add("band");
        _band.Child = bar;
        Ui.Paint(_band, Border.BorderBrushProperty, "SectionInk");

        // Все разделы лежат слоями в одном месте; показывается один (_body).
        foreach (var page in _pages.Values)
        {
            page.View.IsVisible = false;
            _body.Children.Add(page.View);
        }

        // Журнал — полоса над нижней панелью; скрытый журнал не занимает места.
        var journalPanel = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        _journalScroll.Content = _journal;
        _journalScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var copyJournal = Ui.Btn("КОПИРОВАТЬ", () => _ = CopyJournalAsync(), "small",
            "Копирует журнал в буфер обмена.");
        // This only removes the lines shown in the window; the daily log files are not touched.
        var clearJournal = Ui.Btn("ОЧИСТИТЬ", () => _journal.Children.Clear(), "small",
            "Очищает окно журнала. Файл журнала за день остаётся в папке logs.");
        var logFolder = Ui.Btn("ПАПКА ЖУРНАЛОВ", () => Shell.Open(Paths.Logs), "small",
            "Открыть папку с файлами журнала: по одному на день.");
        var journalTitle = Ui.Text("ЖУРНАЛ", "cardtitle");
        journalTitle.VerticalAlignment = VerticalAlignment.Center;
        journalTitle.Margin = new Thickness(0, 0, 10, 5);
        var journalHead = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(10, 6, 10, 0),
            Children =
            {
                journalTitle,
                copyJournal, clearJournal, logFolder,
            },
        };
        Grid.SetRow(journalHead, 0);
        Grid.SetRow(_journalScroll, 1);
        _journalScroll.Margin = new Thickness(10, 0, 10, 8);
        journalPanel.Children.Add(journalHead);
        journalPanel.Children.Add(_journalScroll);
        _journalBox.Child = journalPanel;
        _journalBox.Height = 210;
        _journalBox.IsVisible = false;
        _journalBox.Classes.Add("bar");

        // Полоса снизу — одна на все разделы: документация, сообщение,
        // ход операции и журнал справа.
        var docs = Ui.Btn("F1 DOCS", () => OpenDocs(), "small", "Документация проекта на языке интерфейса.");
        _journalToggle.Click += (_, _) => ToggleJournal();
        ToolTip.SetTip(_journalToggle, "Показать или скрыть журнал: всё, что делает программа, и вывод движка и установщиков. Ctrl+J.");
        _notice.Classes.Add("caption");
        _notice.TextTrimming = TextTrimming.CharacterEllipsis;
        _notice.VerticalAlignment = VerticalAlignment.Center;
        _busyText.Classes.Add("caption");
        _busyText.VerticalAlignment = VerticalAlignment.Center;
        // The same cancel action is used by the start button while busy and by window closing.
        var busyStop = Ui.Btn("СТОП", Session.CancelOperation, "small warn",
            "Останавливает выполняемую операцию. Прерванный счёт не оставляет недописанных итогов.");
        busyStop.Margin = new Thickness(0);
        _busyBar.VerticalAlignment = VerticalAlignment.Center;
        _busy.Children.Add(_busyText);
        _busy.Children.Add(_busyBar);
        _busy.Children.Add(busyStop);
        var strip = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(12, 6, 12, 0),
            ColumnSpacing = 12,
        };
        // The chained assignment resets both margins to zero in one statement.
        docs.Margin = _journalToggle.Margin = new Thickness(0);
        Grid.SetColumn(docs, 0);
        Grid.SetColumn(_notice, 1);
        Grid.SetColumn(_busy, 2);
        Grid.SetColumn(_journalToggle, 3);
        strip.Children.Add(docs);
        strip.Children.Add(_notice);           // сообщение раздела — в сгиб полосы, без своей плашки
        strip.Children.Add(_busy);             // и ход операции: идёт счёт — видно с любого раздела
        strip.Children.Add(_journalToggle);

        // Разделы помощи: кнопка с именем и подписью под ним; повторный щелчок
        // возвращает к разделу работы.
        var tools = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var id in ToolIds)
        {
            var page = _pages[id];
            var tool = new ToggleButton();
            tool.Content = new StackPanel
            {
                Children =
                {
                    NameRow(page.Icon, page.Title),
                    Hint(page.Hint),
                },
            };
            tool.MinWidth = 96;
            tool.Classes.Add("nav");
            tool.Margin = new Thickness(0, 0, 6, 6);
            AutomationProperties.SetName(tool, page.Title);
            // Tool buttons toggle: GoTool sends a second click on the open tool back to the work
            // page, as the tooltip tells the user.
            ToolTip.SetTip(tool, page.Tip + "\nЕщё раз — вернуться к разделу работы.");
            tool.Click += (_, _) => GoTool(id);
            _toolSwitches[id] = tool;
            tools.Children.Add(tool);
        }

        // Запуск: считает всё, что отмечено в записях. В полосе — чтобы был виден
        // с любого раздела; перед ним — кнопки разделов.
        _startHint.Classes.Add("hint");
        Lang.Follow(_startHint);
        _startPlay = Ui.Icon("play", 13);
        _startStop = Ui.Icon("square", 13);
        // Only one of the play and stop icons is visible at a time; ApplyState swaps them by
        // Session.Busy.
        _startStop.IsVisible = false;
        var startLabel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _startPlay, _startStop, _startName },
        };
        _startName.VerticalAlignment = VerticalAlignment.Center;
        Ui.PixelWord(_startName);
        _start.Content = new StackPanel
        {
            Children = { startLabel, _startHint },
        };
        _start.Classes.Add("act");
        _start.Classes.Add("run");
        _start.Margin = new Thickness(0, 0, 0, 6);
        _start.MinWidth = 190;
        AutomationProperties.SetName(_start, "СЧИТАТЬ");
        _start.Click += (_, _) => StartOrStop();
        ToolTip.SetTip(_start, "Считает по порядку записи, отмеченные в разделе ЗАПИСИ. "
            + "Очередь можно оставить на ночь: запись без линий пропускается, запись, на которой счёт не удался, тоже — остальные считаются. "
            + "Пока идёт счёт, компьютер сам не уснёт; закрытая крышка ноутбука усыпить его может. Пока счёт идёт, кнопка останавливает его.");

        var bottomBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(12, 8, 12, 2),
            ColumnSpacing = 16,
        };
        Grid.SetColumn(tools, 0);
        Grid.SetColumn(_start, 1);
        bottomBar.Children.Add(tools);
        bottomBar.Children.Add(_start);

        var barBox = new Border { Classes = { "bar" }, Child = new StackPanel { Children = { strip, bottomBar } } };
        Grid.SetRow(_band, 0);
        Grid.SetRow(_body, 1);
        Grid.SetRow(_journalBox, 2);
        Grid.SetRow(barBox, 3);
        // Rows run top to bottom: band, page body (takes the free height), journal (Auto, zero
        // when hidden), bottom bar.
        Content = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"), Children = { _band, _body, _journalBox, barBox } };

        // Строки журнала попадают в окно журнала.
        Log.Line += (time, level, text) => Session.UI(() => AddJournal(time, level, text));

        // The notice colour is chosen from the level, with any other level shown muted. The timer
        // is stopped and started again so the 14 s countdown starts from this message.
        Session.Notice += (text, level) =>
        {
            _notice.Text = text;
            _notice.Ink(level switch
            {
                Level.Ok => "Run",
                Level.Warn => "AmberInk",
                Level.Bad => "BurnInk",
                _ => "TextMuted",
            });
            _noticeTimer.Stop();
            _noticeTimer.Start();
        };
        // Clears the text and stops the timer, so each notice triggers at most one clear.
        _noticeTimer.Tick += (_, _) => { _notice.Text = ""; _noticeTimer.Stop(); };
        // Busy changes show or hide the progress group. They also refresh the labels, because the
        // start button turns into a stop button while busy.
        Session.BusyChanged += () =>
        {
            _busy.IsVisible = Session.Busy;
            ApplyProgress();
            ApplyState();
        };
        Session.ProgressChanged += ApplyProgress;
        Session.Refresh += ApplyState;
        Session.CurrentChanged += ApplyState;
        Lang.Changed += ApplyState;
        KeyDown += OnKey;

        // The handler is async, but Closing reads `e.Cancel` when the handler reaches its first
        // await. That is why Cancel is set before awaiting the dialog, and a confirmed close calls
        // Close() again instead of clearing Cancel.
        Closing += async (_, e) =>
        {
            // Правки линий не теряются молча: проверяем их ДО того, как останавливать
            // операции и сбрасывать настройки, — иначе при отмене закрытия программа
            // оказалась бы остановленной наполовину.
            if (!_closeWithoutEdits)
            {
                // A null result means nothing would be lost, and an unset SaveEdits delegate also
                // gives null. In both cases closing proceeds.
                var lost = Session.SaveEdits?.Invoke(null);
                if (lost != null)
                {
                    e.Cancel = true;
                    if (await Dialogs.Confirm(this,
                        Lang.F("Линии записи «{0}» не сохранить: {1}\n\nЗакрыть программу без этих правок?", lost.Recording.Name, Lang.T(lost.Problem)),
                        "ЗАКРЫТЬ БЕЗ ПРАВОК", danger: true))
                    {
                        _closeWithoutEdits = true;
                        Close();
                    }
                    return;
                }
            }
            // Идущая операция останавливается: иначе счёт продолжался бы после закрытия окна.
            Session.CancelOperation();
            Session.Settings.Save();
            Session.Library.Save();
        };

        // Окно открывается на последнем рабочем разделе.
        _work = WorkIds.Contains(Session.Settings.Section) ? Session.Settings.Section : "recordings";
        // Selects the first recording, or null when the library is empty.
        Session.Select(Session.Library.Items.FirstOrDefault());
        // ShowPage must run before Lang.Walk and ApplyState so that the right view and button
        // states exist when text is translated and filled in.
        ShowPage();
        Lang.Walk(this);
        ApplyState();
        // Startup checks run once the window is open. FFmpeg is only checked when the engine is
        // installed, because of the else-if. The folder check and the background queries run in
        // every case.
        Opened += (_, _) =>
        {
            if (!Engine.Installed)
            {
                Session.Notify("Движок счёта не установлен: откройте раздел УСТАНОВКА.", Level.Warn);
                // В просмотре не уводим экран с раздела записей: на снимке он нужен показанным,
                // а раздел открывается кнопкой.
                if (DevShots.Dir == null) { Go("setup"); View<SetupView>("setup").OfferAsync(); }
            }
            else if (!Ffmpeg.Ready)
            {
                Session.Notify("FFmpeg не найден: видео в разделе КАМЕРА не покажется. Откройте раздел УСТАНОВКА.", Level.Warn);
            }
            if (!Paths.WorkReachable)
                Session.Notify(Lang.F("Рабочая папка недоступна: {0}", Paths.DataRoot), Level.Bad);
            Session.FindRecordings();
            Session.AskEngineAsync();   // готов ли движок
            Session.AskMachineAsync();  // какие видеокодеки умеет эта машина
            if (DevShots.Dir != null) DevShots.RunAsync(this);  // внутренний просмотр разделов
        };
    }

    /// На маленьком экране окно не должно вылезать за рабочую область: иначе не
    /// видны кнопки в его нижней части.
    private void FitToScreen()
    {
        try
        {
            // Without a primary screen the defaults stay as they are. WorkingArea is in physical
            // pixels, so it is divided by the scaling to get window units. For example, 1920x1040
            // at scaling 1.5 gives 1280x693.3, so Height drops from 860 to 693.3 while MinHeight
            // stays 620.
            var screen = Screens.Primary;
            if (screen == null) return;
            var area = screen.WorkingArea;
            var scaling = screen.Scaling > 0 ? screen.Scaling : 1;
            Width = Math.Min(Width, area.Width / scaling);
            Height = Math.Min(Height, area.Height / scaling);
            // The minimums are lowered after the size so that MinWidth and MinHeight never exceed
            // the fitted size.
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }
        catch { }
    }

    // --- Страницы --------------------------------------------------

    private void Add(string id, string title, string hint, string icon, string tip, Control view)
    {
        // Registering an id twice replaces the earlier page.
        _pages[id] = new Page(id, title, hint, tip, icon, view);
    }

    /// Значок и имя посередине кнопки — чтобы кнопка читалась с любого расстояния.
    private static StackPanel NameRow(string icon, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children = { Ui.Icon(icon, 13), Ui.Label(text) },
    };

    /// Подпись под именем: под какие куски программы сделана кнопка.
    private static TextBlock Hint(string text)
    {
        var t = new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        t.Classes.Add("hint");
        return t;
    }

    /// В раздел работы. Открытый журнал можно не закрывать — рабочие разделы журнал не занимают.
    private void GoWork(string id)
    {
        // Picking a work section also closes any open tool page and persists the choice. This is
        // what the constructor reads back as Settings.Section on the next start.
        _work = id;
        _page = "work";
        Session.Settings.Section = id;
        Session.Settings.Save();
        ShowPage();
    }

    /// В раздел помощи (установка, настройки, о программе); второй щелчок — обратно
    /// к разделу работы.
    private void GoTool(string id)
    {
        // Clicking the open tool returns to the work page, and clicking another tool switches to
        // it. Tool pages are never saved to settings.
        _page = _page == id ? "work" : id;
        ShowPage();
    }

    /// <summary>
    /// Used through Session.Go. Unlike GoTool it never toggles: a tool id always opens that tool.
    /// Ids in neither list are ignored.
    /// </summary>
    public void Go(string id)
    {
        if (WorkIds.Contains(id)) GoWork(id);
        else if (ToolIds.Contains(id)) { _page = id; ShowPage(); }
    }

    private void ShowPage()
    {
        var page = Current;
        // Exactly one view is visible, because Current yields a single id.
        foreach (var p in _pages.Values) p.View.IsVisible = p.Id == page;
        // The work button for `_work` stays checked even while a tool page is open, marking where
        // a return will lead.
        foreach (var (id, button) in _workSwitches) button.IsChecked = id == _work;
        foreach (var (id, button) in _toolSwitches) button.IsChecked = id == _page;
    }

    /// Вью раздела по его id.
    public T View<T>(string id) where T : Control => (T)_pages[id].View;

    /// <summary>
    /// Returns the tool id while a tool page is open, otherwise the remembered work section.
    /// </summary>
    public string Current => _page == "work" ? _work : _page;
    public IEnumerable<string> PageIds => WorkIds.Concat(ToolIds);

    private void ApplyProgress()
    {
        // A negative Session.Progress makes the bar indeterminate and leaves its last value
        // untouched.
        _busyBar.IsIndeterminate = Session.Progress < 0;
        if (Session.Progress >= 0) _busyBar.Value = Session.Progress;
        _busyText.Text = Session.BusyText;
    }

    /// Пометки на кнопках разделов и на кнопке запуска.
    private void ApplyState()
    {
        var recordings = Session.Library.Items;
        var queued = Session.Queue();
        _workState["recordings"].Text = recordings.Count == 0 ? Lang.T("нет записей") : Lang.F("записей: {0}", recordings.Count);
        // For example, three recordings with one not yet placed makes the camera hint read "без
        // линий: 1". With all placed it reads "линии у всех записей".
        var unplaced = recordings.Count(r => !r.Placed);
        _workState["camera"].Text = recordings.Count == 0 ? Lang.T("нет записи")
            : unplaced == 0 ? Lang.T("линии у всех записей")
            : Lang.F("без линий: {0}", unplaced);
        // The percent only appears when busy and LastCount is set. Math.Max turns an indeterminate
        // (negative) progress into 0, and P0 shows 0.42 as 42 with a percent sign, formatted by
        // the current culture.
        _workState["count"].Text = Session.Busy && Session.LastCount != null ? Lang.F("идёт: {0}", Math.Max(0, Session.Progress).ToString("P0"))
            : Lang.F("в очереди: {0}", queued.Count);
        var counted = recordings.Count(r => r.Counted);
        _workState["results"].Text = counted == 0 ? Lang.T("нет итогов") : Lang.F("посчитано: {0}", counted);
        // Shows the classes model's file name without extension when Paths.ClassesModel returns a
        // string, otherwise the detector fallback text.
        _workState["training"].Text = Paths.ClassesModel(Session.Settings.ClassesModel) is string m ? Path.GetFileNameWithoutExtension(m) : Lang.T("по детектору");

        var busy = Session.Busy;
        // While busy the button stays enabled so it can stop the run. Otherwise it needs a
        // non-empty queue and an installed engine.
        _start.IsEnabled = busy || (queued.Count > 0 && Engine.Installed);
        Ui.SetClass(_start, "run", !busy);
        Ui.SetClass(_start, "warn", busy);
        _startName.Text = busy ? Lang.T("СТОП") : Lang.T("СЧИТАТЬ");
        _startPlay.IsVisible = !busy;
        _startStop.IsVisible = busy;
        var queuedUnplaced = queued.Count(r => !r.Placed);
        // The hint checks in order: busy text, missing engine, empty queue, queued recordings
        // without lines, then the plain queue count. The first matching case wins.
        _startHint.Text = busy ? Session.BusyText
            : !Engine.Installed ? Lang.T("движок не установлен")
            : queued.Count == 0 ? Lang.T("очередь пуста")
            : queuedUnplaced > 0 ? Lang.F("в очереди: {0}, без линий: {1}", queued.Count, queuedUnplaced)
            : Lang.F("записей в очереди: {0}", queued.Count);
    }

    private void StartOrStop()
    {
        // Пока идёт счёт, кнопка останавливает его тем же путём, что кнопка «СТОП»;
        // иначе считает всю очередь.
        if (Session.Busy) Session.CancelOperation();
        else Session.CountQueueAsync();
    }

    // --- Смена языка и шрифта -------------------------------------

    public void ApplyLanguage(string id)
    {
        // The chip is re-selected with `fire: false` so that a call from elsewhere updates it
        // without raising Changed again. ApplyState runs last because its texts come from Lang.
        Session.Settings.Language = id;
        Session.Settings.Save();
        Lang.Set(id);
        Lang.Walk(this);
        _language?.Select(id, fire: false);
        ApplyState();
    }

    /// <summary>
    /// Unlike language, a theme change needs no ApplyState, since none of the status texts depend
    /// on the theme.
    /// </summary>
    public void ApplyTheme(string id)
    {
        Session.Settings.Theme = id;
        Session.Settings.Save();
        App.SetTheme(id);
        _theme?.Select(id, fire: false);
    }

    // --- Журнал ----------------------------------------------------

    /// Показывает или прячет журнал.
    public void ShowJournal(bool on)
    {
        // Toggling only on a real change keeps `_journalToggle` in step with the box visibility.
        if (_journalBox.IsVisible != on) ToggleJournal();
    }

    private void AddJournal(DateTime time, LogLevel level, string text)
    {
        // Each line is "HH:mm:ss", two spaces, then the text. Raw output is shown muted, and
        // levels not listed use the main text colour.
        var line = new TextBlock { Text = $"{time:HH:mm:ss}  {text}", TextWrapping = TextWrapping.Wrap };
        line.Classes.Add("mono"); line.FontSize = 11;
        line.Ink(level switch
        {
            LogLevel.Ok => "Run",
            LogLevel.Warn => "AmberInk",
            LogLevel.Error => "BurnInk",
            LogLevel.Raw => "TextMuted",
            _ => "TextMain",
        });
        _journal.Children.Add(line);
        while (_journal.Children.Count > 500) _journal.Children.RemoveAt(0);
        // The scroll is posted at Background priority so it runs after the new line is laid out;
        // otherwise the extent would not yet include it.
        Dispatcher.UIThread.Post(() => _journalScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private void ToggleJournal()
    {
        _journalBox.IsVisible = !_journalBox.IsVisible;
        _journalToggle.IsChecked = _journalBox.IsVisible;
        // Scrolling to the end on show makes lines that arrived while hidden visible at once.
        if (_journalBox.IsVisible) Dispatcher.UIThread.Post(() => _journalScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private async Task CopyJournalAsync()
    {
        // Copies only the lines currently shown (at most 500), joined with the platform newline;
        // the copy is skipped when no clipboard is available.
        var text = string.Join(Environment.NewLine, _journal.Children.OfType<TextBlock>().Select(t => t.Text));
        var clipboard = Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
        Session.Notify(Lang.T("Журнал скопирован"), Level.Note);
    }

    // --- Клавиши ---------------------------------------------------

    private void OnKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // In a text box every key except F1 is left to the box, so typing digits or Escape never
        // switches pages.
        if (e.Source is TextBox && e.Key != Avalonia.Input.Key.F1) return;  // в поле ввода — свои клавиши, кроме справки
        if (e.Key == Avalonia.Input.Key.F1)                     // справка
        {
            OpenDocs();
            e.Handled = true;
            return;
        }
        // Esc из раздела помощи — обратно к разделу работы.
        if (e.Key == Avalonia.Input.Key.Escape && _page != "work" && e.KeyModifiers == Avalonia.Input.KeyModifiers.None) { _page = "work"; ShowPage(); e.Handled = true; return; }
        if (e.KeyModifiers == Avalonia.Input.KeyModifiers.Control)
        {
            if (e.Key == Avalonia.Input.Key.J)
            {
                ToggleJournal();
                e.Handled = true;
            }
            else if (e.Key is >= Avalonia.Input.Key.D1 and <= Avalonia.Input.Key.D9)
            {
                // There are 8 ids, so Ctrl+1..8 map to index 0..7; Ctrl+6 gives index 5, which is
                // "setup". Ctrl+9 gives index 8, which is ignored but still marked handled. Only
                // the top-row digit keys count.
                var all = WorkIds.Concat(ToolIds).ToArray();
                var index = e.Key - Avalonia.Input.Key.D1;
                if (index < all.Length) Go(all[index]);
                e.Handled = true;
            }
        }
    }

    /// Документация проекта на языке интерфейса; если файла нет — раздел О ПРОГРАММЕ.
    private void OpenDocs()
    {
        // The English guide is used when the interface language is "en" and the Russian one
        // otherwise. SKILL.md is the second choice, and the About page opens when neither file
        // exists.
        var file = Lang.Code == "en" ? "USER_GUIDE_EN.md" : "USER_GUIDE_RU.md";
        var manual = new[] { Path.Combine(Paths.Root, "Docs", file), Path.Combine(Paths.Root, "SKILL.md") }
            .FirstOrDefault(File.Exists);
        if (manual != null) Shell.Open(manual);
        else Go("about");
    }

    /// <summary>Раздел приложения: заголовок на кнопке раздела и страница.</summary>
    private sealed record Page(string Id, string Title, string Hint, string Tip, string Icon, Control View);
}
