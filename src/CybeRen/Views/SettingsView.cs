/*
 * Builds the settings page as a scrollable two-column grid of cards: recordings, work folder and
 * reports on the left, counting speed, project file and training data on the right. Caption
 * TextBlock fields show current paths or hints, and the Show* methods rewrite them from
 * Session.Settings and Paths; those methods are subscribed to Session.Refresh and Lang.Changed so
 * captions follow outside changes and language switches. Folder pickers go through
 * Dialogs.PickFolder on Session.Owner and change nothing when there is no owner window or the
 * dialog returns null or an empty string. The project-file, training and priority chip groups and
 * both number boxes write straight into Session.Settings and call Save on each change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>папки: записи с их видео и папки выгрузки. настройки и то, что к ним относится - в папке программы</summary>
public sealed class SettingsView : UserControl
{
    /// <summary>
    /// caption labels filled by the Show* methods and the Choose*Async methods, never by the user;
    /// they start empty and get text once the constructor runs the matching Show* call.
    /// </summary>
    private readonly TextBlock _keepsakeFolder = Ui.Text("", "caption");
    private readonly TextBlock _recordingsFolder = Ui.Text("", "caption");
    private readonly TextBlock _reportFolder = Ui.Text("", "caption");
    /// <summary>
    /// assigned in the constructor only after ShowFields has already run, which is safe because
    /// ShowFields does not touch it; ShowWork does, so ShowWork must not run before this is set.
    /// </summary>
    private readonly Ui.ChipGroup _workPlace;
    private readonly TextBlock _workFolder = Ui.Text("", "caption");
    /// <summary>
    /// stays empty unless ShowSpeed finds that more than one recording at once is asked for but
    /// only one is possible here.
    /// </summary>
    private readonly TextBlock _atOnceNote = Ui.Text("", "caption");

    /// <summary>
    /// tooltip for the "recordings at once" number box, attached in the constructor with
    /// ToolTip.SetTip.
    /// </summary>
    private const string AtOnceTip = "Сколько записей очереди считаются одновременно, каждая своим процессом."
        + " Когда одна досчитана, её место занимает следующая.\n\nНа числа счёта не влияет: запись считается"
        + " так же, как в одиночку.\n\nДействует на видеокарте NVIDIA. На остальных записи считаются по одной.";

    /// <summary>
    /// tooltip for the workers number box; the text says 0 means automatic, which matches the box's
    /// Minimum of 0.
    /// </summary>
    private const string WorkersTip = "Сколько потоков одновременно считают моделью внутри одной записи."
        + " 0 — программа выбирает сама: 4 на видеокарте NVIDIA через TensorRT, 3 на встроенной графике Intel.\n\nНа"
        + " результат счёта число потоков не влияет: кадры обрабатываются строго по порядку.\n\nНа видеокарте"
        + " NVIDIA через PyTorch (CUDA) не действует: там кадры идут через модель по одному.";

    private readonly TextBlock _trainingFolder = Ui.Text("", "caption");

    public SettingsView()
    {
        // the lambda discards the returned Task, so the picker runs without blocking the click
        // handler.
        Button recordingsChoose = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => ChooseRecordingsFolderAsync(), "small",
            "Папка с видеозаписями. Подпапки тоже просматриваются.", "folder-open");
        Button recordingsOpen = Ui.Btn("ОТКРЫТЬ", () => Open(Session.Settings.RecordingsFolder), "small",
            "Открыть папку записей.", "folder-open");
        Border recordingsCard = Ui.Card("ЗАПИСИ", Ui.VStack(8, Ui.HStack(8, recordingsChoose, recordingsOpen),
            _recordingsFolder),
            "Где лежат видеозаписи. Программа их только читает и никуда не копирует: в списке хранится путь к"
            + " каждому файлу. С этой папки открывается выбор файлов в разделе ЗАПИСИ. Если записи перенесли или"
            + " скопировали заново в другое место, выберите здесь новую папку: записи списка, которых нет на прежнем"
            + " месте, программа найдёт в ней по имени и отпечатку файла — линии и итоги останутся при них.");
        Button reportChoose = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => ChooseReportFolderAsync(), "small",
            "Папка, в которую выгружаются отчёты.", "folder-open");
        Button reportOpen = Ui.Btn("ОТКРЫТЬ", () => Open(Session.Settings.ReportFolder), "small",
            "Открыть папку отчётов.", "folder-open");
        Border reportCard = Ui.Card("ОТЧЁТЫ", Ui.VStack(8, Ui.HStack(8, reportChoose, reportOpen), _reportFolder),
            "Куда выгружаются отчёты Word и Excel. Кнопки отчёта в разделе ИТОГИ открывают выбор папки на этом"
            + " месте. Отчёт всегда можно выгрузить заново: числа берутся из итогов счёта.");

        // the project-file and training captions are included here even though their cards are
        // built further down, so every path caption wraps the same way.
        foreach (TextBlock path in new[] { _recordingsFolder, _reportFolder, _workFolder, _keepsakeFolder, _trainingFolder })
        {
            path.TextWrapping = TextWrapping.Wrap; // длинный путь переносится и не распирает карточку
        }
        // only the recordings and reports captions are set here; the work caption waits for
        // ShowWork at the end of the work card, after _workPlace exists.
        ShowFields();
        // re-run on every session refresh and language change so a path moved elsewhere, or a
        // translated hint, appears without reopening the page.
        Session.Refresh += ShowFields;
        Lang.Changed += ShowFields;

        // the initial chip comes from whether WorkFolder is empty: an empty string means the
        // program folder, anything else means a user folder.
        _workPlace = new Ui.ChipGroup(new[]
        {
            ("program",
                "В ПАПКЕ ПРОГРАММЫ", "Список записей, линии, итоги счёта, ведомости ручного счёта и журнал лежат в"
                + " папке самой программы. Так программа работает сразу после установки."),
            ("folder",
                "В ПАПКЕ ПОЛЬЗОВАТЕЛЯ", "Всё, что относится к вашим записям, лежит в выбранной папке, а в папке"
                + " программы остаётся только программа: её можно копировать, чистить и передавать, не унося с собой"
                + " списки, линии и итоги.")
        }, Session.Settings.WorkFolder.Length > 0 ? "folder" : "program", true);
        Button workChoose = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => ChooseWorkFolderAsync(), "small",
            "Рабочая папка, когда выбрано «В ПАПКЕ ПОЛЬЗОВАТЕЛЯ». Файлы не переносятся: то, что уже лежит в прежней"
            + " папке, остаётся там. Чтобы взять прежнюю работу с собой, перенесите в новую папку config\\recordings.json,"
            + " config\\cameras, output и reference, пока программа закрыта.", "folder-open");
        Button workOpen = Ui.Btn("ОТКРЫТЬ", () =>
        {
            // Paths.DataRoot may name a folder that no longer exists; in that case the click does
            // nothing and posts no notice, unlike Open.
            if (Directory.Exists(Paths.DataRoot))
            {
                Shell.Open(Paths.DataRoot);
            }
        }, "small", "Открыть рабочую папку.", "folder-open");
        // choosing "program" clears a set work folder and redraws; choosing "folder" with no
        // folder saved opens the picker, and if it is cancelled ChooseWorkFolderAsync calls
        // ShowWork, which sees WorkFolder still empty and moves the chip back to "program".
        _workPlace.Changed += mode =>
        {
            if (mode == "program")
            {
                if (Session.Settings.WorkFolder.Length > 0)
                {
                    Session.SetWorkFolder("");
                }
                ShowWork();
                return;
            }
            if (Session.Settings.WorkFolder.Length == 0)
            {
                ChooseWorkFolderAsync();
            }
        };
        Border workCard = Ui.Card("РАБОЧАЯ ПАПКА", Ui.VStack(8, _workPlace.Panel, Ui.HStack(8, workChoose, workOpen),
            _workFolder),
            "Где лежит то, что программа пишет о ваших записях: список записей, линии и ворота, итоги счёта,"
            + " ведомости ручного счёта для сверки, журнал. Сами видеозаписи остаются там, где лежат. Настройки"
            + " программы всегда хранятся в её папке.");
        // must come after _workPlace is constructed because ShowWork selects a chip on it.
        ShowWork();
        Session.Refresh += ShowWork;
        Lang.Changed += ShowWork;

        var keepsakeMode = new Ui.ChipGroup(new[]
        {
            ("beside", "РЯДОМ С ЗАПИСЯМИ", "Файл проекта cyberen.json лежит в той же папке,"
                + " что и видео. Он переезжает вместе с записями: на другой машине или после переустановки программы"
                + " линии возвращаются сами."),
            ("folder", "В ПАПКЕ ПОЛЬЗОВАТЕЛЯ", "Один файл проекта на все записи, в выбранной папке. Для"
                + " записей, которые лежат там, куда писать нельзя или не нужно: диск только для чтения, чужая"
                + " сетевая папка.")
        }, Session.Settings.KeepsakeMode, true);
        Button choose = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => ChooseKeepsakeFolderAsync(), "small",
            "Папка, в которой лежит файл проекта, когда выбрано «В ПАПКЕ ПОЛЬЗОВАТЕЛЯ».", "folder-open");
        // mode is stored first, then a missing folder is filled with Keepsake.DefaultFolder, and a
        // single Save persists both; the caption and button state are then redrawn to match.
        keepsakeMode.Changed += mode =>
        {
            Session.Settings.KeepsakeMode = mode;
            if (mode == "folder" && Session.Settings.KeepsakeFolder.Length == 0)
            {
                Session.Settings.KeepsakeFolder = Keepsake.DefaultFolder;
            }
            Session.Settings.Save();
            ShowKeepsake(choose);
        };
        Border keepsake = Ui.Card("ФАЙЛ ПРОЕКТА", Ui.VStack(8, keepsakeMode.Panel, Ui.HStack(8, choose),
            _keepsakeFolder),
            "Линии, ворота и зоны каждой записи программа держит у себя и вторым экземпляром — в файле проекта. Запись"
            + " в нём узнаётся по отпечатку файла, а не по имени, поэтому расстановка возвращается сама, когда"
            + " запись добавляют заново, из другой папки или на другой машине. Файл пишется при сохранении линий и"
            + " перед счётом записи.");
        ShowKeepsake(choose);
        // only the language change is subscribed here, not Session.Refresh, so a project-file
        // setting changed elsewhere shows up on the next language switch or page rebuild.
        Lang.Changed += () => ShowKeepsake(choose);

        // данные обучения - вырезки, листы разметки, метки и наборы движка - своя папка рядом с остальными
        var trainingMode = new Ui.ChipGroup(new[]
        {
            ("beside", "РЯДОМ С ЗАПИСЯМИ", "Папка classes рядом с видео: вырезки машин, листы, метки и наборы"
                + " обучения переезжают вместе с записями."),
            ("folder", "В ПАПКЕ ПОЛЬЗОВАТЕЛЯ", "Все данные обучения в одной выбранной папке: для записей,"
                + " которые лежат там, куда писать нельзя, или чтобы собрать вырезки разных камер в одном месте.")
        }, Session.Settings.TrainingMode, true);
        Button chooseTraining = Ui.Btn("ВЫБРАТЬ ПАПКУ…", () => ChooseTrainingFolderAsync(), "small",
            "Папка данных обучения, когда выбрано «В ПАПКЕ ПОЛЬЗОВАТЕЛЯ».", "folder-open");
        Button openTraining = Ui.Btn("ОТКРЫТЬ", OpenTrainingFolder, "small", "Открыть папку данных обучения.", "folder-open");
        // same order as the project-file handler: store the mode, fill an empty folder with
        // DefaultTrainingFolder (under the current Paths.DataRoot), save once, then redraw.
        trainingMode.Changed += mode =>
        {
            Session.Settings.TrainingMode = mode;
            if (mode == "folder" && Session.Settings.TrainingFolder.Length == 0)
            {
                Session.Settings.TrainingFolder = DefaultTrainingFolder;
            }
            Session.Settings.Save();
            ShowTraining(chooseTraining);
        };
        Border training = Ui.Card("ДАННЫЕ ОБУЧЕНИЯ", Ui.VStack(8, trainingMode.Panel,
            Ui.HStack(8, chooseTraining, openTraining), _trainingFolder),
            "Где лежат вырезки машин, листы разметки, метки и наборы, на которых учится модель классов (раздел"
            + " ОБУЧЕНИЕ). Их пишут команды движка harvest и teach. Данные обучения программа не стирает, и в"
            + " публикацию программы они не попадают: это картинки с ваших камер.");
        ShowTraining(chooseTraining);
        Lang.Changed += () => ShowTraining(chooseTraining);

        // the box allows 1 to 8 whole recordings; FormatString "0" and integer parsing keep
        // fractions out of the text.
        var atOnce = new NumericUpDown { Minimum = 1, Maximum = 8, Increment = 1, Value = Session.Settings.AtOnce,
            FormatString = "0", Width = 118, VerticalAlignment = VerticalAlignment.Center,
            ParsingNumberStyle = System.Globalization.NumberStyles.Integer
        };
        ToolTip.SetTip(atOnce, AtOnceTip);
        atOnce.ValueChanged += (_, _) =>
        {
            // a cleared box gives a null Value, which is saved as 1; otherwise the decimal is cast
            // to int, for example 3 stays 3.
            Session.Settings.AtOnce = (int)(atOnce.Value ?? 1);
            Session.Settings.Save();
            // rerun on each change because the note depends on the new AtOnce value, as well as on
            // what Session.AtOnce() reports for this machine.
            ShowSpeed(); // есть ли от этого польза, зависит от выборов процессора и видеокарты
        };
        var workers = new NumericUpDown { Minimum = 0, Maximum = 16, Increment = 1,
            Value = Session.Settings.Workers, FormatString = "0", Width = 118, VerticalAlignment = VerticalAlignment.Center,
            ParsingNumberStyle = System.Globalization.NumberStyles.Integer
        };
        ToolTip.SetTip(workers, WorkersTip);
        workers.ValueChanged += (_, _) =>
        {
            // a cleared box is saved as 0, which the tooltip describes as the automatic choice.
            Session.Settings.Workers = (int)(workers.Value ?? 0);
            Session.Settings.Save();
        };
        var priority = new Ui.ChipGroup(new[]
        {
            ("low", "ФОНОВЫЙ", "Счёт уступает процессор всему остальному: компьютером можно пользоваться. Чуть медленнее."),
            ("normal", "ОБЫЧНЫЙ", "Счёт идёт на равных с другими программами: быстрее, но машина занята.")
        }, Session.Settings.Priority, true);
        // the chip id ("low" or "normal") is stored as is in Settings.Priority.
        priority.Changed += id =>
        {
            Session.Settings.Priority = id;
            Session.Settings.Save();
        };
        Border speed = Ui.Card("СКОРОСТЬ СЧЁТА", Ui.VStack(8,
            Ui.HStack(8, Ui.Text("Записей разом:", "caption"), atOnce, _atOnceNote),
            Ui.HStack(8, Ui.Text("Потоки:", "caption"), workers, Ui.Text("0 — авто", "caption")),
            Ui.HStack(8, Ui.Text("Приоритет:", "caption"), priority.Panel)),
            "Сколько записей считать разом, сколько потоков отдать одной записи и уступать ли процессор другим"
            + " программам. На числа счёта эти настройки не влияют — только на время. Действуют на следующий счёт.");
        ShowSpeed();
        Session.Refresh += ShowSpeed;
        Lang.Changed += ShowSpeed;

        // слева - папки записей, рабочая папка и отчёты, справа - скорость счёта, файл проекта и данные обучения
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // left and right arrays set the column order; TwoColumns does not change the order of
        // cards inside a column.
        scroll.Content = TwoColumns(new Control[] { recordingsCard, workCard, reportCard }, new Control[] { speed, keepsake, training });
        Content = scroll;
    }

    /// <summary>две колонки карточек поровну; у каждой колонки свой отступ, карточки в ней идут подряд</summary>
    private static Grid TwoColumns(Control[] left, Control[] right)
    {
        // "*,*" splits the width into two equal star columns, and the right margin of 18 is wider
        // than the left one of 14.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10,
            Margin = new Thickness(14, 12, 18, 14)
        };
        // each pair puts one array into its own StackPanel and the panel into column 0 or 1, so
        // the cards in a column stack with 10 between them regardless of the height of the other
        // column.
        foreach ((Control[] items, int column) in new[] { (left, 0), (right, 1) })
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.AddRange(items);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
        }
        return grid;
    }

    private void ShowFields()
    {
        string folder = Session.Settings.RecordingsFolder;
        // three cases: an empty setting shows a hint that any folder is allowed, an existing
        // folder shows its path, and a missing one shows the path with an "unavailable" suffix
        // through Lang.F.
        _recordingsFolder.Text = folder.Length == 0
            ? Lang.T("не названа: записи добавляются из любой папки")
            : Directory.Exists(folder) ? folder : Lang.F("{0} — папка недоступна", folder);
        // an empty report folder shows a hint that the first export will ask for it; no existence
        // check is made here.
        _reportFolder.Text = Session.Settings.ReportFolder.Length > 0
            ? Session.Settings.ReportFolder : Lang.T("ещё не выбрана: её спросит первая выгрузка");
    }

    /// <summary>открывает папку файловым менеджером; если папки ещё нет - говорим об этом</summary>
    private static void Open(string folder)
    {
        // an empty string and a path that does not exist both end in the same Note notification;
        // the text is passed straight to Notify without Lang.T.
        if (folder.Length > 0 && Directory.Exists(folder))
        {
            Shell.Open(folder);
            return;
        }
        Session.Notify("Этой папки ещё нет.", Level.Note);
    }

    private async Task ChooseRecordingsFolderAsync()
    {
        Window? window = Session.Owner;
        if (window == null) return;
        string? folder = await Dialogs.PickFolder(window, Lang.T("Папка с записями"), Session.Settings.RecordingsFolder);
        // a null result and an empty string are both treated as a cancelled dialog and leave the
        // settings untouched.
        if (folder != null && folder.Length > 0)
        {
            // Session.SetRecordingsFolder returns an int, and only 0 posts the Ok notice; for any
            // other value no notice is posted from here, but the caption is redrawn either way.
            if (Session.SetRecordingsFolder(folder) == 0)
            {
                Session.Notify(Lang.F("Папка записей: {0}", folder), Level.Ok);
            }
            ShowFields();
        }
    }

    private async Task ChooseReportFolderAsync()
    {
        Window? window = Session.Owner;
        if (window == null) return;
        string? folder = await Dialogs.PickFolder(window, Lang.T("Папка для отчётов"), Session.Settings.ReportFolder);
        if (folder != null && folder.Length > 0)
        {
            // the folder is not checked for existence; it is stored, saved, and then
            // Session.Changed() is called, and this method does not redraw the caption itself.
            Session.Settings.ReportFolder = folder;
            Session.Settings.Save();
            Session.Changed();
        }
    }

    /// <summary>показывает, где рабочая папка, и ставит выбор по сохранённой настройке.</summary>
    private void ShowWork()
    {
        // the chip follows the saved setting, not the last click, which is what lets a cancelled
        // pick fall back to "program".
        _workPlace.Select(Session.Settings.WorkFolder.Length > 0 ? "folder" : "program", false);
        // Paths.WorkReachable decides the wording; the path itself is shown in both cases, with
        // the "unavailable" suffix when it is not reachable.
        _workFolder.Text = Paths.WorkReachable ? Paths.DataRoot : Lang.F("{0} — папка недоступна", Paths.DataRoot);
    }

    private async Task ChooseWorkFolderAsync()
    {
        Window? window = Session.Owner;
        if (window == null)
        {
            // without an owner window no dialog can open, so the chip is reset from the saved
            // setting instead of staying on an unconfirmed "folder".
            ShowWork(); // диалог не открыть - держим выбор на том, чем сохранено
            return;
        }
        // no start folder is passed, unlike the recordings and reports pickers, which start from
        // the saved value.
        string? folder = await Dialogs.PickFolder(window, Lang.T("Рабочая папка"), null);
        if (folder != null && folder.Length > 0)
        {
            Session.SetWorkFolder(folder);
        }
        ShowWork();
    }

    /// <summary>подсказывает, когда записей разом задано больше одной, а здесь они считаются по одной.</summary>
    private void ShowSpeed()
    {
        // the note needs all three: more than one at once requested, Session.Backends not null,
        // and Session.AtOnce() returning 1; for example AtOnce 4 with Session.AtOnce() giving 1
        // shows the note, while a null Backends keeps it empty.
        _atOnceNote.Text = Session.Settings.AtOnce > 1 && Session.Backends != null && Session.AtOnce() == 1
            ? Lang.T("здесь записи считаются по одной: несколько разом — только на видеокарте NVIDIA") : "";
    }

    private void ShowKeepsake(Button choose)
    {
        // the "choose folder" button is enabled only in "folder" mode; in "beside" mode it stays
        // visible but disabled.
        bool folder = Session.Settings.KeepsakeMode == "folder";
        choose.IsEnabled = folder;
        // in folder mode the caption is folder plus Keepsake.FileName, using
        // Keepsake.DefaultFolder when the setting is empty, so the user sees the full file path
        // rather than just the folder.
        _keepsakeFolder.Text = folder
            ? Path.Combine(Session.Settings.KeepsakeFolder.Length > 0 ? Session.Settings.KeepsakeFolder : Keepsake.DefaultFolder, Keepsake.FileName)
            : Lang.T("в папке каждой записи, рядом с видео");
    }

    /// <summary>папка данных обучения по умолчанию: их пишут команды движка harvest и teach.</summary>
    private static string DefaultTrainingFolder => Path.Combine(Paths.DataRoot, "training");

    private void ShowTraining(Button choose)
    {
        // same rule as ShowKeepsake: the button is enabled only in "folder" mode, and the caption
        // shows only the folder, with no file name added.
        bool folder = Session.Settings.TrainingMode == "folder";
        choose.IsEnabled = folder;
        _trainingFolder.Text = folder
            ? (Session.Settings.TrainingFolder.Length > 0 ? Session.Settings.TrainingFolder : DefaultTrainingFolder)
            : Lang.T("папка classes рядом с видео каждой записи");
    }

    /// <summary>находит папку данных обучения: общую или classes рядом с текущей записью. Пока нет ни одной вырезки, её нет.</summary>
    private static void OpenTrainingFolder()
    {
        string folder;
        if (Session.Settings.TrainingMode == "folder")
        {
            // the saved folder wins; an empty setting falls back to DefaultTrainingFolder under
            // the current data root.
            folder = Session.Settings.TrainingFolder.Length > 0 ? Session.Settings.TrainingFolder : DefaultTrainingFolder;
        }
        else
        {
            Recording? recording = Session.Current;
            // in "beside" mode the folder comes from the current recording: a recording at
            // cam\a.mp4 gives cam\classes; with no current recording the path stays empty and the
            // code goes to the notice.
            folder = recording == null ? "" : Path.Combine(Path.GetDirectoryName(recording.Path) ?? "", "classes");
        }
        // a folder that has not been created yet ends in the same notice as the no-recording case,
        // which says the first cut of clips will create it.
        if (folder.Length > 0 && Directory.Exists(folder))
        {
            Shell.Open(folder);
            return;
        }
        Session.Notify(Lang.T("Папки данных обучения ещё нет: её создаст первая нарезка вырезок."), Level.Note);
    }

    private async Task ChooseTrainingFolderAsync()
    {
        Window? window = Session.Owner;
        if (window == null) return;
        string? folder = await Dialogs.PickFolder(window, Lang.T("Папка для данных обучения"),
            null);
        if (folder != null && folder.Length > 0)
        {
            // only the folder is stored; the mode chip is left unchanged, so the new path takes
            // effect only while "folder" mode is selected.
            Session.Settings.TrainingFolder = folder;
            Session.Settings.Save();
            _trainingFolder.Text = folder;
        }
    }

    private async Task ChooseKeepsakeFolderAsync()
    {
        Window? window = Session.Owner;
        if (window == null) return;
        string? folder = await Dialogs.PickFolder(window, Lang.T("Папка для файла проекта"), null);
        if (folder != null && folder.Length > 0)
        {
            // as with the training folder, the mode is not switched here, and the folder is saved
            // without checking that it exists.
            Session.Settings.KeepsakeFolder = folder;
            Session.Settings.Save();
            // As with training, the label is updated in place with the file name cyberen.json
            // appended, the same way ShowKeepsake builds it.
            _keepsakeFolder.Text = Path.Combine(folder, Keepsake.FileName);
        }
    }
}
