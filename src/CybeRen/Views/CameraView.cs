/*
 * Shows the selected recording of the session list as a video frame with its counting lines, gates
 * and zones drawn over it, and edits, saves, reverts or copies that layout. OpenAsync closes the
 * old VideoFeed, loads or builds a Camera for the Recording, fills the side lists and starts a new
 * feed. The feed's reader thread hands frames to the UI thread through one pending slot. Edits
 * call Touch to set _dirty, and Save writes only a layout whose Problem check passes. Stepping to
 * a neighbour recording saves first, and opening another recording with unsaved edits asks before
 * discarding them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CybeRen.Core;

namespace CybeRen.Views;

// Настройка камеры: видео со слайдером, линии и зоны поверх кадра, инструменты правки.
public sealed class CameraView : UserControl
{
    // Кадр — в WriteableBitmap; линии и зоны — слоем LineCanvas поверх него
    private readonly Image _image;
    private readonly LineCanvas _canvas;
    private readonly TextBlock _noVideo;
    private readonly Slider _slider;
    private readonly TextBlock _clock;
    private readonly Button _play;
    private readonly Control _playIcon, _pauseIcon;
    private readonly Ui.ChipGroup _tools;
    private readonly TextBlock _title, _place;
    private readonly Button _previous, _next;
    private readonly TextBox _name;
    private readonly TextBlock _state;
    private readonly Button _save;
    private readonly StackPanel _lines, _zones;
    private readonly TextBlock _toolHint;
    /// <summary>
    /// Debounces slider drags: each user move restarts this 140 ms timer, and only its single tick
    /// seeks the feed, so a drag produces one seek once the value stops changing.
    /// </summary>
    private readonly DispatcherTimer _seekTimer;

    /// <summary>
    /// _camera is the editable layout of _recording; it stays null when no recording is selected or
    /// the recording's frame size is unknown and no lines file could be read.
    /// </summary>
    private Recording? _recording;
    private Camera? _camera;
    private VideoFeed? _feed;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Set by Touch and CopyFromPrevious, cleared by Save, Revert, GoBy and OpenAsync; it decides
    /// whether leaving the recording must save or ask first.
    /// </summary>
    private bool _dirty;
    private bool _settingSlider;   // обновление слайдера само перемоткой не считается
    private bool _filling;         // поля заполняются из данных, не из ввода
    private bool _staying;         // неудачное сохранение возвращает выбранную запись назад

    // Кадры идут из потока чтения. Держим ТОЛЬКО последний кадр:
    // в очереди Dispatcher стоит не больше одной заливки.
    private readonly object _frameGate = new();
    /// <summary>
    /// Written by the reader thread under _frameGate, each new frame overwriting the previous one;
    /// _framePosted is true while a UI callback is queued that will take whatever frame is newest
    /// when it runs.
    /// </summary>
    private byte[]? _pendingFrame;
    private double _pendingSecond;
    private VideoFeed? _pendingFeed;
    private bool _framePosted;

    // FFplay с линиями; второй запуск закрывает первый
    private Process? _player;
    /// <summary>
    /// Reason of the last failed Save, handed back through UnsavedLines by the Session.SaveEdits
    /// hook.
    /// </summary>
    private string _lastProblem = "";
    /// <summary>
    /// SyncArrow callbacks of the currently listed line rows; ShowLists clears and refills it and
    /// ShowGeometry runs it after on-frame edits.
    /// </summary>
    private readonly List<Action> _arrows = new();

    /// <summary>
    /// Indexed by ArrowOf's 0 to 7 directions, counterclockwise from right in 45° steps, so entry d
    /// and entry d + 4 are opposite arrows, which SyncArrow relies on.
    /// </summary>
    private static readonly string[] ArrowIcons = { "arrow-right", "arrow-up-right", "arrow-up", "arrow-up-left", "arrow-left", "arrow-down-left", "arrow-down", "arrow-down-right" };

    /// <summary>
    /// Builds the whole layout in code: a video card with header, frame, transport row and tool
    /// bar, and a fixed 430-pixel side column holding the setup card and the scrollable line and
    /// zone lists; it then wires canvas, session, language, theme, visibility and key events.
    /// </summary>
    public CameraView()
    {
        _image = new Image { Stretch = Stretch.Uniform };
        _canvas = new LineCanvas();
        _noVideo = Ui.Note("");
        _slider = new Slider { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        _clock = Ui.Text("00:00 / 00:00", "caption");
        _playIcon = Ui.Icon("play", 13);
        _pauseIcon = Ui.Icon("pause", 13);
        _title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _place = Ui.Text("", "caption");
        _name = Ui.Field();
        _state = Ui.Note("");
        _lines = new StackPanel { Spacing = 0 };
        _zones = new StackPanel { Spacing = 0 };
        _toolHint = Ui.Note("");
        _seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // The image, the line canvas and the no-video note share one Grid cell, so the canvas is
        // drawn over the frame and the note over both.
        Border movie = new() { Background = Brushes.Black, ClipToBounds = true, MinHeight = 240, CornerRadius = new CornerRadius(6) };
        _noVideo.HorizontalAlignment = HorizontalAlignment.Center;
        _noVideo.VerticalAlignment = VerticalAlignment.Center;
        _noVideo.TextAlignment = TextAlignment.Center;
        movie.Child = new Grid { Children = { _image, _canvas, _noVideo } };

        _play = new Button { Content = new Grid { Children = { _playIcon, _pauseIcon } } };
        _play.Classes.Add("small");
        // Both icons sit in one cell of the play button; ShowPlaying keeps exactly one of them
        // visible.
        _pauseIcon.IsVisible = false;
        // на кнопке только иконка: имя для экранного диктора задаётся вручную
        AutomationProperties.SetName(_play, "PLAY");
        ToolTip.SetTip(_play, "Пустить или остановить видео. Линии можно править и на идущем видео. Пробел.");
        _play.Click += (_, _) => TogglePlay();
        Button stepBack = Ui.Btn("icon:step-back", () => StepBy(-1), "small", "Кадр назад. Стрелка влево.");
        Button stepForward = Ui.Btn("icon:step-forward", () => StepBy(+1), "small", "Кадр вперёд. Стрелка вправо.");

        // Соседние записи списка — по краям видеоряда
        _previous = Ui.Btn("icon:skip-back", () => GoBy(-1), "small", "Предыдущая запись списка. Правки линий этой записи сохраняются сами. Page Up.");
        _next = Ui.Btn("icon:skip-forward", () => GoBy(+1), "small", "Следующая запись списка. Правки линий этой записи сохраняются сами. Page Down.");
        AutomationProperties.SetName(_previous, "PREVIOUS");
        AutomationProperties.SetName(_next, "NEXT");
        Button ffplay = Ui.Btn("ВИДЕО В FFPLAY", OpenPlayer, "small",
            "Открывает запись с этого места в отдельном окне FFplay, в крупном размере, с нарисованными линиями и зонами. Пробел в том окне — пауза, стрелки — перемотка, Esc — закрыть.");
        foreach (Button b in new[] { _previous, stepBack, _play, stepForward, _next, ffplay }) b.Margin = new Thickness(0, 0, 5, 0);
        // Programmatic slider moves set _settingSlider first, so only user changes restart the
        // debounce timer.
        _slider.ValueChanged += (_, _) => { if (!_settingSlider) { _seekTimer.Stop(); _seekTimer.Start(); } };
        // The tick stops the timer so it fires once, then seeks to the slider value, which is in
        // seconds because Maximum is set from recording.Seconds.
        _seekTimer.Tick += (_, _) => { _seekTimer.Stop(); _feed?.Seek(_slider.Value); };

        // Eight columns, one per control in controlCells; only the slider column is star-sized and
        // stretches.
        Grid controls = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto,Auto"), ColumnSpacing = 4, Margin = new Thickness(0, 8, 0, 0) };
        Control[] controlCells = { _previous, stepBack, _play, stepForward, _next, _slider, _clock, ffplay };
        for (int i = 0; i < controlCells.Length; i++) { controlCells[i].VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(controlCells[i], i); controls.Children.Add(controlCells[i]); }
        _clock.Margin = new Thickness(6, 0, 8, 0);

        // Имя записи и её номер в списке — над видео
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 8) };
        _place.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_title, 0); Grid.SetColumn(_place, 1);
        header.Children.Add(_title); header.Children.Add(_place);

        // Инструменты линий
        _tools = new Ui.ChipGroup(new[]
        {
            ("select", "icon:mouse-pointer-2|УКАЗАТЕЛЬ", "Выбрать линию или зону и править её: конец линии тянется, сама линия переносится за середину, зона — за угол или край."),
            ("line", "icon:slash|ЛИНИЯ", "Провести линию счёта: нажать на кадре, протянуть поперёк дороги, отпустить. Машина считается один раз, когда пересекает линию по стрелке. Стрелка встаёт от движения мыши: провели снизу вверх — считаются едущие вправо, сверху вниз — влево, справа налево — от камеры, слева направо — на камеру. Развернуть её можно и потом, переключателем в строке линии."),
            ("gate", "icon:arrow-left-right|ВОРОТА", "Провести ворота на ветке перекрёстка или кольца — через въездные и выездные полосы сразу. В одну сторону это въезд, в другую — выезд; по парам ворот программа собирает манёвры «откуда → куда»."),
            ("zone", "icon:square-dashed|ЗОНА", "Обвести зону, которая считается отдельно и с увеличением: дальние съезды, где машины по несколько пикселей."),
        }, "select", false);
        // Switching tools changes what a drag on the canvas draws and updates the hint text beside
        // the chips.
        _tools.Changed += id => { _canvas.Tool = id; ShowToolHint(); };

        Grid bottomBar = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10, Margin = new Thickness(0, 8, 0, 0) };
        _toolHint.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_tools.Panel, 0); Grid.SetColumn(_toolHint, 1);
        bottomBar.Children.Add(_tools.Panel); bottomBar.Children.Add(_toolHint);
        Grid movieColumn = new() { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        Grid.SetRow(header, 0); Grid.SetRow(movie, 1); Grid.SetRow(controls, 2); Grid.SetRow(bottomBar, 3);
        movieColumn.Children.Add(header); movieColumn.Children.Add(movie); movieColumn.Children.Add(controls); movieColumn.Children.Add(bottomBar);
        Border videoCard = new() { Child = movieColumn };
        videoCard.Classes.Add("card");

        _save = Ui.Btn("СОХРАНИТЬ", () => Save(), "small run", "Записывает линии, ворота и зоны этой записи в файл (config\\cameras). Счёт берёт их из файла. Переход к соседней записи кнопками под видео сохраняет сам.");
        Button revert = Ui.Btn("ОТМЕНИТЬ ПРАВКУ", Revert, "small", "Вернуть линии к тому, что записано в файле.");
        Button copyPrevious = Ui.Btn("КАК У ПРЕДЫДУЩЕЙ", CopyFromPrevious, "small", "Копирует линии, ворота и зоны ближайшей записи выше по списку, у которой они есть. Для записей одной съёмки с одной точки: скопировать и, если кадр сдвинулся, подвинуть концы. Копия своя: правка здесь не меняет ту запись.", "copy");
        foreach (Button b in new[] { _save, revert, copyPrevious }) b.Margin = new Thickness(0, 0, 5, 5);

        _name.PlaceholderText = "Название: место и направление съёмки";
        // Changes made while ShowState fills the box (_filling) and text equal to the current name
        // are ignored, so only real typing renames the camera and marks it dirty.
        _name.TextChanged += (_, _) => { if (!_filling && _camera is not null && _camera.Name != _name.Text) { _camera.Name = _name.Text ?? ""; Touch(); } };

        Border setup = Ui.Card("РАССТАНОВКА", Ui.VStack(8, _name, Ui.Wrap(_save, revert, copyPrevious), _state),
            "Линии, ворота и зоны этой записи. У каждой записи расстановка своя: правка на одной записи не трогает другие.");

        TextBlock linesTitle = Ui.Text("ЛИНИИ И ВОРОТА", "cardtitle");
        ToolTip.SetTip(linesTitle, "Линия считает машины, которые пересекают её по стрелке. Стрелку разворачивает переключатель в строке линии. Встречных линия не считает, пока им не дано своё имя манёвра. Ворота — для перекрёстка и кольца: по ним программа собирает манёвры «откуда → куда».");
        TextBlock zonesTitle = Ui.Text("ЗОНЫ", "cardtitle");
        ToolTip.SetTip(zonesTitle, "Зона вырезается из кадра, увеличивается и считается отдельно. Увеличение ×2 или ×3 нужно дальним съездам; ближней части кадра хватает ×1.");
        ScrollViewer listScroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 0, 12, 0),
                Children = { linesTitle, _lines, Ui.Rule(), zonesTitle, _zones },
            },
        };
        Border listCard = new() { Child = listScroll };
        listCard.Classes.Add("card");

        Grid side = new() { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 10 };
        Grid.SetRow(setup, 0); Grid.SetRow(listCard, 1);
        side.Children.Add(setup); side.Children.Add(listCard);

        Grid root = new() { ColumnDefinitions = new ColumnDefinitions("*,430"), ColumnSpacing = 10, Margin = new Thickness(14, 12, 18, 14) };
        Grid.SetColumn(videoCard, 0); Grid.SetColumn(side, 1);
        root.Children.Add(videoCard); root.Children.Add(side);
        Content = root;

        // On-frame drags refresh zone coordinates and arrow buttons in place through ShowGeometry
        // instead of rebuilding all rows with ShowLists.
        _canvas.Edited += () => { Touch(); ShowGeometry(); };
        _canvas.SelectionChanged += ShowLists;
        // After a new line, gate or zone is drawn, the tool returns to the pointer so the next
        // drag edits the new shape, and the lists are rebuilt to include it.
        _canvas.Created += () => { _tools.Select("select", true); ShowLists(); };
        // Ignored while hidden, because the visibility handler reopens later, and while _staying,
        // when OpenAsync itself puts the old recording back after a failed save.
        Session.CurrentChanged += () => { if (IsVisible && !_staying) _ = OpenAsync(Session.Current); };
        Session.Refresh += ShowPlace;
        // Returns null when there is nothing to save, when the filter names a different recording,
        // or when saving succeeds; otherwise returns the recording with the reason of the failure.
        Session.SaveEdits = only =>
        {
            if (!Unsaved || _recording is null || only is not null && only != _recording) return null;
            return Save() ? null : new UnsavedLines(_recording, _lastProblem);
        };
        // Reruns every method that produces visible text so all of it appears in the new language.
        Lang.Changed += () =>
        {
            ShowPlace();
            ShowLists();
            ShowToolHint();
            ShowState();
            _canvas.InvalidateVisual();
        };
        ActualThemeVariantChanged += (_, _) => _canvas.InvalidateVisual();
        // Hiding the view pauses playback; showing it again reopens under the condition below.
        PropertyChanged += (_, e) =>
        {
            if (e.Property != IsVisibleProperty) return;
            if (IsVisible)
            {
                // Reopens only when the selection changed or no feed is running and no edits are
                // pending, so showing the view again keeps the current frame and unsaved lines.
                if (_recording != Session.Current || _feed is null && !_dirty) _ = OpenAsync(Session.Current);
            }
            else Pause();
        };
        KeyDown += OnKey;

        ShowToolHint();
        ShowPlace();
        ShowLists();
        ShowState();
    }

    /// <summary>
    /// Public members wrap the private actions so other code can inspect and drive the view the
    /// same way the buttons and keys do.
    /// </summary>
    public LineCanvas Canvas => _canvas;

    public void PickTool(string id) => _tools.Select(id, true);

    public Camera? Camera => _camera;

    public bool Dirty => _dirty;

    public void DiscardEdits() => Revert();

    /// <summary>
    /// When OpenPlayer returns early, because no recording file exists or ffplay is missing, this
    /// returns whatever _player held before, possibly an earlier process or null.
    /// </summary>
    public Process? PlayInFfplay()
    {
        OpenPlayer();
        return _player;
    }

    public Recording? Recording => _recording;

    public void Walk(int step) => GoBy(step);

    /// <summary>
    /// For callers that changed _camera directly: marks it dirty, redraws the overlay and rebuilds
    /// the lists.
    /// </summary>
    public void Touched()
    {
        Touch();
        _canvas.InvalidateVisual();
        ShowLists();
    }

    public bool SaveNow() => Save();

    public void TakeFromPrevious() => CopyFromPrevious();

    // Отпечаток показанного кадра: пустой кадр или начало хеша пикселей
    public string FrameMark()
    {
        if (_bitmap is null) return "no picture";
        using ILockedFramebuffer frame = _bitmap.Lock();
        byte[] data = new byte[frame.RowBytes * frame.Size.Height];
        Marshal.Copy(frame.Address, data, 0, data.Length);
        return data.All(b => b == 0) ? "empty" : Convert.ToHexString(SHA256.HashData(data)).Substring(0, 12);
    }

    // ------------------------------------------------------------------
    // Открытие записи
    // ------------------------------------------------------------------

    private async Task OpenAsync(Recording? recording)
    {
        // Leaving a recording with edits asks first. If the user agrees and Save fails, the old
        // recording is reselected and nothing is reopened, so the edits stay; declining, or having
        // no owner window, drops them.
        if (recording != _recording && _dirty && _camera is not null)
        {
            Window? owner = Session.Owner;
            if (owner is not null
                && await Dialogs.Confirm(owner, Lang.F("Правки линий записи «{0}» не сохранены.\n\nСохранить?", _recording?.Name ?? _camera.Id), "СОХРАНИТЬ", false)
                && !Save())
            {
                // _staying makes the CurrentChanged handler skip the reopen this reselection
                // raises; finally resets it even if Select throws.
                _staying = true;
                try { Session.Select(_recording); }
                finally { _staying = false; }
                return;
            }
        }

        // The old feed is disposed before state is reset; any frame it still delivers is dropped
        // because OnFrame compares its feed with _feed.
        CloseFeed();
        _recording = recording;
        _dirty = false;
        _camera = null;
        // A recording not yet Placed gets one chance through Keepsake.Recall; on success the
        // library is saved and the user told, and Placed is tested again below.
        if (recording is not null && !recording.Placed && Keepsake.Recall(recording))
        {
            Session.Library.Save();
            Session.Notify(Lang.F("Линии записи «{0}» взяты из файла проекта рядом с ней.", recording.Name), Level.Note);
        }
        if (recording is not null && recording.Placed)
        {
            // A file that fails to load is reported and leaves _camera null, so the fallback below
            // builds a fresh layout when the frame size is known.
            try { _camera = Camera.Load(recording.LinesFile); }
            catch (Exception e)
            {
                Session.Notify(Lang.F("Линии записи «{0}» не читаются: {1}", recording.Name, e.Message), Level.Bad);
            }
        }
        // Without a positive width and height no fresh layout is made, and the lists show that
        // nothing is selected.
        if (_camera is null && recording is not null && recording.Width > 0 && recording.Height > 0)
            _camera = Fresh(recording);
        _canvas.Camera = _camera;
        ShowPlace();
        ShowLists();
        ShowState();

        // The image stops using the old bitmap before it is disposed; every early return below
        // leaves no bitmap, so FrameMark then reports no picture.
        _image.Source = null;
        _bitmap?.Dispose();
        _bitmap = null;
        if (recording is null)
        {
            _noVideo.Text = Lang.T("Запись не выбрана. Выберите её в разделе ЗАПИСИ.");
            _noVideo.IsVisible = true;
            return;
        }
        if (!recording.Exists)
        {
            _noVideo.Text = Lang.F("Файл не найден:\n{0}", recording.Path);
            _noVideo.IsVisible = true;
            return;
        }
        // Without ffmpeg the layout can still be edited on the canvas, only the frame stays black.
        if (Ffmpeg.Find("ffmpeg") is null)
        {
            _noVideo.Text = Lang.T("FFmpeg не найден: видео показать нечем. Откройте раздел УСТАНОВКА.");
            _noVideo.IsVisible = true;
            return;
        }
        _noVideo.IsVisible = false;

        VideoFeed feed = new(recording.Path, recording.Info, 1280);
        _feed = feed;
        // The bitmap takes the feed's own size and Bgra8888 format, matching the bytes OnFrame
        // copies into it.
        _bitmap = new WriteableBitmap(new PixelSize(feed.Width, feed.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
        _image.Source = _bitmap;
        // The handler captures this feed, so OnFrame can tell its frames from those of a feed that
        // has since been replaced.
        feed.Frame += (data, second) => OnFrame(feed, data, second);
        // Ended is posted to the UI thread before it touches the play and pause icons.
        feed.Ended += () => Dispatcher.UIThread.Post(ShowPlaying);

        // Slider setup is guarded so it triggers no seek. Maximum is at least 1 so a zero-length
        // recording still has a valid range, and SmallChange is one frame, for example 1 / 25 =
        // 0.04 s at 25 fps.
        _settingSlider = true;
        _slider.Maximum = Math.Max(1, recording.Seconds);
        _slider.Value = 0;
        _slider.SmallChange = 1 / recording.Info.Fps;
        _slider.LargeChange = 10;
        _settingSlider = false;
        // The first frame shown is from the middle of the recording, for example 60 s into a 120 s
        // file.
        feed.Seek(recording.Seconds / 2);
        ShowPlaying();
    }

    /// <summary>
    /// Latest-frame-wins handoff from the reader thread. Frames of a replaced feed are dropped,
    /// each frame overwrites the pending one, and only the first frame since the last drain posts a
    /// UI callback. If three frames arrive before the UI runs, one callback copies only the third.
    /// </summary>
    private void OnFrame(VideoFeed feed, byte[] data, double second)
    {
        lock (_frameGate)
        {
            if (feed != _feed) return;
            _pendingFrame = data;
            _pendingSecond = second;
            _pendingFeed = feed;
            if (_framePosted) return;
            _framePosted = true;
        }
        // _framePosted is cleared under the same lock that reads the frame, so a frame arriving
        // during the copy posts a fresh callback instead of being lost.
        Dispatcher.UIThread.Post(() =>
        {
            byte[]? frame;
            double at;
            VideoFeed? from;
            lock (_frameGate)
            {
                frame = _pendingFrame;
                at = _pendingSecond;
                from = _pendingFeed;
                _framePosted = false;
            }
            // Rechecked on the UI thread because the feed or bitmap may have changed between
            // posting and running.
            if (frame is null || from != _feed || _bitmap is null) return;
            using (ILockedFramebuffer target = _bitmap.Lock())
                Marshal.Copy(frame, 0, target.Address, Math.Min(frame.Length, target.RowBytes * target.Size.Height));
            _image.InvalidateVisual();
            // Guarded so showing the playback position does not restart the seek timer and seek
            // again.
            _settingSlider = true;
            _slider.Value = at;
            _settingSlider = false;
            _clock.Text = Ffmpeg.Clock(at) + " / " + Ffmpeg.Clock(_recording?.Seconds ?? 0);
        }, DispatcherPriority.Render);
    }

    private void CloseFeed()
    {
        _feed?.Dispose();
        _feed = null;
    }

    /// <summary>
    /// Does nothing without a feed; the icons follow the feed's Playing state afterwards.
    /// </summary>
    private void TogglePlay()
    {
        if (_feed is null) return;
        if (_feed.Playing) _feed.Pause();
        else _feed.Play();
        ShowPlaying();
    }

    private void Pause()
    {
        _feed?.Pause();
        ShowPlaying();
    }

    private void ShowPlaying()
    {
        bool playing = _feed?.Playing ?? false;
        _playIcon.IsVisible = !playing;
        _pauseIcon.IsVisible = playing;
    }

    /// <summary>
    /// Only the sign of frames is used. Forward uses the feed's own Step; backward seeks one frame
    /// period before Position, for example from 10.00 s to 9.96 s at 25 fps.
    /// </summary>
    private void StepBy(int frames)
    {
        if (_feed is null || _recording is null) return;
        _feed.Pause();
        ShowPlaying();
        if (frames > 0) { _feed.Step(); return; }
        _feed.Seek(_feed.Position - 1 / _recording.Info.Fps);
    }

    /// <summary>
    /// Keys typed into any TextBox are left alone. Delete and Escape mark the event handled only
    /// when they changed something, so otherwise it keeps routing.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Source is TextBox) return;
        switch (e.Key)
        {
            case Key.Space:
                TogglePlay();
                e.Handled = true;
                break;
            case Key.Left:
                StepBy(-1);
                e.Handled = true;
                break;
            case Key.Right:
                StepBy(+1);
                e.Handled = true;
                break;
            case Key.PageUp:
                GoBy(-1);
                e.Handled = true;
                break;
            case Key.PageDown:
                GoBy(+1);
                e.Handled = true;
                break;
            case Key.Delete:
                if (_canvas.DeleteSelected())
                {
                    ShowLists();
                    e.Handled = true;
                }
                break;
            case Key.Escape:
                if (_canvas.Tool != "select")
                {
                    _tools.Select("select", true);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Pauses the embedded feed and replaces any still-running player; an error from Kill, such as
    /// the process exiting in between, is ignored.
    /// </summary>
    private void OpenPlayer()
    {
        if (_recording is null || !_recording.Exists) return;
        if (Ffmpeg.Find("ffplay") is null)
        {
            Session.Notify("FFplay не найден. Откройте раздел УСТАНОВКА.", Level.Bad);
            return;
        }
        Pause();
        try
        {
            if (_player is { HasExited: false }) _player.Kill();
        }
        catch
        {
        }

        // Линии и зоны — прозрачной картинкой поверх видео
        string? overlay = null;
        // An overlay image is made only when there is at least one line or more than one zone.
        if (_camera is not null && (_camera.Lines.Count > 0 || _camera.Zones.Count > 1))
        {
            try
            {
                string folder = System.IO.Path.Combine(Paths.State, "ffplay");
                Directory.CreateDirectory(folder);
                // The same file is overwritten on each launch; the picture has the recording's
                // pixel size, so it lines up with the video FFplay shows.
                overlay = System.IO.Path.Combine(folder, "lines.png");
                using RenderTargetBitmap picture = new(new PixelSize(_recording.Width, _recording.Height), new Vector(96, 96));
                using (DrawingContext context = picture.CreateDrawingContext())
                    _canvas.Draw(context, 1, default, false);
                picture.Save(overlay);
            }
            catch (Exception e)
            {
                // A failed overlay is logged and the video still plays, just without lines.
                Log.Warn("overlay: " + e.Message);
                overlay = null;
            }
        }
        // Recordings narrower than 900 pixels open at double width, for example 640 becomes 1280,
        // while 1280 stays 1280.
        int width = _recording.Width < 900 ? _recording.Width * 2 : _recording.Width;
        // Playback starts where the slider is, in seconds.
        _player = Ffmpeg.Play(_recording.Path, _slider.Value, _recording.Name + " — FFplay", overlay, width);
    }

    /// <summary>
    /// A new layout has no lines and one zone named frame, spanning to the recording's full width
    /// and height; it is not written until Save.
    /// </summary>
    private static Camera Fresh(Recording recording) => new()
    {
        File = recording.LinesFile,
        Width = recording.Width,
        Height = recording.Height,
        Zones = { new Zone { Id = "frame", X2 = recording.Width, Y2 = recording.Height } },
    };

    /// <summary>
    /// Index is -1 when no recording is selected or it is not in the list, which blanks the
    /// position text and disables both neighbour buttons. At index 0 of 5 the text shows 1 of 5,
    /// previous is disabled and next enabled.
    /// </summary>
    private void ShowPlace()
    {
        List<Recording> items = Session.Library.Items;
        int index = _recording is null ? -1 : items.IndexOf(_recording);
        _title.Text = _recording?.Name ?? "";
        _place.Text = index < 0 ? "" : Lang.F("запись {0} из {1}", index + 1, items.Count);
        _previous.IsEnabled = index > 0;
        _next.IsEnabled = index >= 0 && index < items.Count - 1;
    }

    /// <summary>
    /// The bounds check comes before saving, so a step past either end saves nothing. A failed save
    /// stops the step; otherwise _dirty is cleared so OpenAsync does not ask again.
    /// </summary>
    private void GoBy(int step)
    {
        List<Recording> items = Session.Library.Items;
        if (_recording is null) return;
        int index = items.IndexOf(_recording) + step;
        if (index < 0 || index >= items.Count) return;
        if (Unsaved && !Save()) return;
        _dirty = false;
        Session.Select(items[index]);
    }

    /// <summary>
    /// Edits count as unsaved only when the layout has lines or a lines file already exists; dirty
    /// edits of a never-saved layout with no lines are dropped without asking.
    /// </summary>
    private bool Unsaved => _dirty && _camera is not null && (_camera.Lines.Count != 0 || File.Exists(_camera.File));

    /// <summary>
    /// Walks up from the row above this recording and stops at the first lines file that exists, is
    /// not this camera's own file (compared case-insensitively) and loads; unreadable files are
    /// skipped. A source with a different frame size is refused.
    /// </summary>
    private void CopyFromPrevious()
    {
        if (_recording is null || _camera is null)
        {
            Session.Notify("Сначала выберите запись в разделе ЗАПИСИ.", Level.Warn);
            return;
        }
        List<Recording> items = Session.Library.Items;
        Camera? source = null;
        Recording? from = null;
        for (int i = items.IndexOf(_recording) - 1; i >= 0 && source is null; i--)
        {
            string file = items[i].LinesFile;
            if (!File.Exists(file) || string.Equals(file, _camera.File, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                source = Camera.Load(file);
                from = items[i];
            }
            catch
            {
            }
        }
        if (source is null || from is null)
        {
            Session.Notify("Выше по списку нет записи с линиями.", Level.Warn);
            return;
        }
        if (source.Width != _camera.Width || source.Height != _camera.Height)
        {
            Session.Notify(Lang.F("У записи «{0}» кадр {1}, а у этой {2}: её линии сюда не лягут.",
                from.Name, $"{source.Width}×{source.Height}", $"{_camera.Width}×{_camera.Height}"), Level.Warn);
            return;
        }
        _camera.Zones.Clear();
        _camera.Zones.AddRange(source.Zones);
        _camera.Lines.Clear();
        _camera.Lines.AddRange(source.Lines);
        // The own name is kept unless it is empty.
        if (_camera.Name.Length == 0) _camera.Name = source.Name;
        // Selection is cleared because the selected shape is no longer in the replaced lists.
        _canvas.Selected = null;
        _dirty = true;
        _canvas.InvalidateVisual();
        ShowLists();
        ShowState();
        Session.Notify(Lang.F("Линии взяты у записи «{0}»: проверьте их по кадру.", from.Name), Level.Note);
    }

    /// <summary>
    /// Returns false when there is no camera, when Problem reports a message or when writing
    /// throws, so GoBy, OpenAsync and the SaveEdits hook can stop.
    /// </summary>
    private bool Save()
    {
        if (_camera is null) return false;
        // A layout that fails validation is never written; its message is kept for
        // Session.SaveEdits callers.
        string? problem = _camera.Problem();
        if (problem is not null)
        {
            _lastProblem = problem;
            Session.Notify(problem, Level.Warn);
            return false;
        }
        try
        {
            _camera.Save();
            _dirty = false;
            if (_recording is not null)
            {
                // On success the recording is linked to this camera's Id, Keepsake.Remember is
                // called, the library is saved and Session.Changed is raised.
                _recording.Camera = _camera.Id;
                Keepsake.Remember(_recording);
                Session.Library.Save();
            }
            ShowState();
            Session.Changed();
            Session.Notify(Lang.F("Линии записи «{0}» сохранены.", _recording?.Name ?? _camera.Id), Level.Ok);
            return true;
        }
        catch (Exception e)
        {
            _lastProblem = e.Message;
            Session.Notify(Lang.F("Линии не сохранены: {0}", e.Message), Level.Bad);
            return false;
        }
    }

    /// <summary>
    /// Reloads the saved file when one exists; otherwise falls back to a fresh layout, or to none
    /// when the frame size is unknown. Either way the canvas and lists are rebound to the new
    /// object.
    /// </summary>
    private void Revert()
    {
        if (_camera is null) return;
        if (File.Exists(_camera.File))
        {
            // If the file cannot be read, the current layout stays, still marked unsaved, and the
            // reason is told.
            try { _camera = Camera.Load(_camera.File); }
            catch (Exception e)
            {
                Session.Notify(Lang.F("Линии записи «{0}» не читаются: {1}", _recording?.Name ?? _camera.Id, e.Message), Level.Bad);
                return;
            }
        }
        else
        {
            _camera = _recording is { Width: > 0, Height: > 0 } ? Fresh(_recording) : null;
        }
        _dirty = false;
        _canvas.Camera = _camera;
        ShowLists();
        ShowState();
    }

    /// <summary>
    /// Only the first edit after a save needs to refresh the state line; later calls return at
    /// once.
    /// </summary>
    private void Touch()
    {
        if (_dirty) return;
        _dirty = true;
        ShowState();
    }

    /// <summary>
    /// Fills the name box under _filling so its TextChanged handler does not rename or mark
    /// anything. The Save button is enabled only with a camera and pending edits.
    /// </summary>
    private void ShowState()
    {
        _filling = true;
        _name.Text = _camera?.Name ?? "";
        _filling = false;
        _name.IsEnabled = _camera is not null;
        _save.IsEnabled = _camera is not null && _dirty;

        string text, ink;
        // Messages are checked in order and the first match wins: no camera, frame size mismatch,
        // no lines, Problem, unsaved, saved. For example a dirty layout with no lines shows the
        // no-lines message.
        if (_camera is null)
        {
            text = "Запись не выбрана.";
            ink = "TextMuted";
        }
        else if (_recording is not null && (_camera.Width != _recording.Width || _camera.Height != _recording.Height))
        {
            text = Lang.F("Линии проведены для кадра {0}×{1}, а у записи {2}×{3}: счёт такую пару не примет.",
                _camera.Width, _camera.Height, _recording.Width, _recording.Height);
            ink = "BurnInk";
        }
        else if (_camera.Lines.Count == 0)
        {
            text = "Линий нет: проведите их по кадру или нажмите КАК У ПРЕДЫДУЩЕЙ.";
            ink = "AmberInk";
        }
        else if (_camera.Problem() is string problem)
        {
            text = problem;
            ink = "AmberInk";
        }
        else if (_dirty)
        {
            text = "Есть несохранённые правки.";
            ink = "AmberInk";
        }
        else
        {
            text = "Сохранено.";
            ink = "TextMuted";
        }
        _state.Text = Lang.T(text);
        Ui.Ink(_state, ink);
    }

    private void ShowToolHint()
    {
        _toolHint.Text = Lang.T(_canvas.Tool switch
        {
            "line" => "Нажмите на кадре и протяните линию поперёк дороги. Считаются едущие по стрелке.",
            "gate" => "Нажмите и протяните ворота поперёк ветки, через все её полосы.",
            "zone" => "Нажмите и обведите прямоугольник дальней зоны.",
            _ => "Тяните линию за конец или за середину. Delete — убрать.",
        });
    }

    // Правка на кадре: границы зон письмом и стрелки линий — без перестройки списков
    private void ShowGeometry()
    {
        foreach (Border border in _zones.Children.OfType<Border>())
        {
            // The detector's name stays beside the coordinates, as the zone's row shows it.
            if (border.Tag is (Zone zone, TextBlock geometry))
                geometry.Text = Geometry(zone);
        }
        foreach (Action sync in _arrows) sync();
    }

    // Направление стрелки линии: 0 — вправо, 2 — вверх, 4 — влево, 6 — вниз
    private static int ArrowOf(CountLine line)
    {
        double angle = Math.Atan2(-(line.X2 - line.X1), -(line.Y2 - line.Y1));
        return ((int)Math.Round(angle / (Math.PI / 4)) % 8 + 8) % 8;
    }

    /// <summary>
    /// Rows are rebuilt from scratch, and _arrows is cleared with them so callbacks of discarded
    /// rows are not run by ShowGeometry.
    /// </summary>
    private void ShowLists()
    {
        _lines.Children.Clear();
        _zones.Children.Clear();
        _arrows.Clear();
        if (_camera is null)
        {
            _lines.Children.Add(Ui.Note("Запись не выбрана."));
            _zones.Children.Add(Ui.Note("Запись не выбрана."));
            Lang.Walk(_lines);
            Lang.Walk(_zones);
            return;
        }
        if (_camera.Lines.Count == 0)
            _lines.Children.Add(Ui.Note("Линий нет. Возьмите инструмент ЛИНИЯ или ВОРОТА под видео и проведите по кадру."));
        foreach (CountLine line in _camera.Lines) _lines.Children.Add(LineRow(line));
        foreach (Zone zone in _camera.Zones) _zones.Children.Add(ZoneRow(zone));
        Lang.Walk(_lines);
        Lang.Walk(_zones);
        ShowState();
    }

    /// <summary>
    /// The initial text is set before the handler is attached, and known tracks the last applied
    /// text, so only real changes call changed, mark the layout dirty, redraw and refresh the state
    /// line.
    /// </summary>
    private TextBox Field(string text, double width, string tip, Action<string> changed)
    {
        TextBox box = Ui.Field();
        box.Text = text;
        box.Width = width;
        box.MinWidth = 0;        // минимум из стиля не даёт полю ужаться до ширины
        ToolTip.SetTip(box, tip);
        string known = text;
        box.TextChanged += (_, _) =>
        {
            string now = box.Text ?? "";
            if (now == known) return;
            known = now;
            changed(now);
            Touch();
            _canvas.InvalidateVisual();
            ShowState();
        };
        return box;
    }

    // Строка линии: точка цвета вида, имя, вид, удаление; ниже — манёвры или ветка ворот
    private Border LineRow(CountLine line)
    {
        Ellipse dot = Ui.Dot(line.Gate ? "GateInk" : "SectionInk", 10);
        TextBox name = Field(line.Id, 96, "Имя линии: по нему она видна в таблице событий.",
            v => line.Id = v.Trim());
        Ui.ChipGroup kind = new(new[]
        {
            ("line", "ЛИНИЯ", "Линия счёта в одну сторону: машины, пересекающие её по стрелке. Встречные не считаются."),
            ("both", "ДВУСТОРОННЯЯ", "Линия счёта в обе стороны: по стрелке — один манёвр, против неё — другой, у каждого своё имя. Для дороги без разделителя, когда камера стоит между встречными потоками: машина пересекает линию в любом ряду, а направление само решает, куда её записать."),
            ("gate", "ВОРОТА", "Ворота ветки перекрёстка или кольца: въезд в одну сторону, выезд в другую."),
        }, line.Gate ? "gate" : line.Neg.Length > 0 ? "both" : "line", false);
        // Choosing gate on a line without a branch gives it the first letter from A to Z not used
        // by any line. Leaving gate resets Pos and Neg to the Id when Pos ends in :in or :out.
        // Then line clears Neg and both fills an empty Neg from Pos.
        kind.Changed += value =>
        {
            line.Gate = value == "gate";
            if (line.Gate && line.Branch.Length == 0)
                line.Branch = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString()).First(c => _camera!.Lines.All(l => l.Branch != c));
            // имена манёвров ворот вида «ветка:in» линии не подходят
            if (!line.Gate && (line.Pos.EndsWith(":in", StringComparison.Ordinal) || line.Pos.EndsWith(":out", StringComparison.Ordinal)))
                line.Pos = line.Neg = line.Id;
            if (value == "line") line.Neg = "";
            if (value == "both" && line.Neg.Length == 0) line.Neg = line.Pos + "-" + Lang.T("встр");
            Touch();
            _canvas.InvalidateVisual();
            ShowLists();    // состав строки зависит от вида
        };

        // Removes the line, clears the canvas selection if it pointed to it, and rebuilds the
        // lists.
        Button delete = Ui.IconBtn("x", () =>
        {
            _camera!.Lines.Remove(line);
            if (_canvas.Selected == line) _canvas.Selected = null;
            Touch();
            _canvas.InvalidateVisual();
            ShowLists();
        }, "del", "Убрать линию.");
        Grid head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        Control[] headCells = { dot, name, kind.Panel, delete };
        kind.Panel.VerticalAlignment = VerticalAlignment.Center;
        for (int i = 0; i < headCells.Length; i++) { headCells[i].VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(headCells[i], i); head.Children.Add(headCells[i]); }

        StackPanel props = new() { Spacing = 5, Margin = new Thickness(18, 5, 0, 0) };
        if (line.Gate)
        {
            TextBox branch = Field(line.Branch, 96, "Имя ветки, как в ваших таблицах: «С», «Ю», название улицы.",
                v => line.Branch = v.Trim());
            Ui.ChipGroup role = new(new[]
            {
                ("in", "ПО СТРЕЛКЕ — ВЪЕЗД", "Машина, проехавшая по стрелке на кадре, въезжает на перекрёсток или кольцо."),
                ("out", "ПО СТРЕЛКЕ — ВЫЕЗД", "Машина, проехавшая по стрелке на кадре, выезжает с перекрёстка или кольца."),
            }, line.PosIsEntry ? "in" : "out", false);
            // The role chip only flips which crossing direction counts as entry; the line's
            // endpoints are left as they are.
            role.Changed += value => { line.PosIsEntry = value == "in"; Touch(); _canvas.InvalidateVisual(); };
            props.Children.Add(Ui.HStack(8, Ui.Text("Ветка:", "caption"), branch));
            props.Children.Add(role.Panel);
        }
        else
        {
            TextBox pos = Field(line.Pos, 96, "Имя манёвра: машины, которые пересекают линию по стрелке.",
                v => line.Pos = v.Trim());
            TextBox neg = Field(line.Neg, 96, "Имя манёвра машин, пересекающих линию против стрелки. То же имя, что у манёвра по стрелке, — считать всех вместе. Стереть имя — то же, что выбрать ЛИНИЯ: встречные не считаются.",
                v => line.Neg = v.Trim());
            neg.PlaceholderText = "не считать";

            // Две кнопки направления: стрелка линии и обратная ей; нажатая — та, что на кадре
            string arrowTip = "В какую сторону кадра едут машины, которых считает линия. Нажатая кнопка — та же стрелка, что стоит в середине линии на кадре. Её задаёт и движение мыши, когда линию проводят.";
            ToggleButton one = Ui.Chip("icon:arrow-up", arrowTip, false);
            ToggleButton other = Ui.Chip("icon:arrow-down", arrowTip, false);
            foreach (ToggleButton button in new[] { one, other }) button.MinWidth = 38;
            int shownArrow = -1;   // глиф уже нарисованных кнопок

            // The buttons show direction % 4 and the opposite arrow. For direction 6 (down), first
            // is 2, so they show up and down with the second checked. Glyphs are rebuilt only when
            // this pair changes.
            void SyncArrow()
            {
                int direction = ArrowOf(line);
                int first = direction % 4;
                if (first != shownArrow)
                {
                    shownArrow = first;
                    one.Content = Ui.BuildContent("icon:" + ArrowIcons[first], null, 13);
                    other.Content = Ui.BuildContent("icon:" + ArrowIcons[first + 4], null, 13);
                }
                one.IsChecked = direction == first;
                other.IsChecked = direction != first;
            }

            // Swapping the endpoints turns the arrow by 180 degrees, direction plus 4 modulo 8,
            // without moving the line; nothing changes when the arrow is already in the asked
            // half.
            void TurnArrow(bool toFirst)
            {
                if (ArrowOf(line) < 4 != toFirst)
                {
                    (line.X1, line.X2) = (line.X2, line.X1);
                    (line.Y1, line.Y2) = (line.Y2, line.Y1);
                    Touch();
                    _canvas.InvalidateVisual();
                }
                SyncArrow();
            }

            one.Click += (_, _) => TurnArrow(true);
            other.Click += (_, _) => TurnArrow(false);
            SyncArrow();
            _arrows.Add(SyncArrow);   // правка на кадре перерисовывает и кнопки
            StackPanel arrows = new() { Orientation = Orientation.Horizontal, Children = { one, other } };
            props.Children.Add(Ui.HStack(8, Ui.Text("Манёвр:", "caption"), pos, Ui.Text("считать:", "caption"), arrows));

            ToggleButton check = Ui.Chip("КОНТРОЛЬНАЯ", "Контрольная линия считает поток, который дальше считают и другие линии, — например, весь поток до развилки. Её числа видны в итогах, но в строку ИТОГО не входят: иначе одни и те же машины посчитались бы дважды.", false);
            check.IsChecked = line.Check;
            // Toggling the flag marks the layout dirty but does not rebuild the row.
            check.Click += (_, _) => { line.Check = check.IsChecked == true; Touch(); ShowState(); };
            // The reverse-name field is shown only when Neg is not empty; the control chip is
            // shown either way.
            if (line.Neg.Length > 0)
                props.Children.Add(Ui.HStack(8, Ui.Text("Против стрелки:", "caption"), neg, check));
            else
                props.Children.Add(Ui.HStack(8, check));
        }

        // одна зона — выбирать не из чего
        if (_camera!.Zones.Count > 1)
        {
            Ui.ChipGroup choice = new(
                _camera.Zones.Select(z => (z.Id, z.Id, "Зона, в которой считается эта линия.")), line.Zone, false);
            choice.Changed += value => { line.Zone = value; Touch(); ShowState(); };
            props.Children.Add(Ui.HStack(8, Ui.Text("Зона:", "caption"), choice.Panel));
        }

        Border row = new() { Child = new StackPanel { Children = { head, props } } };
        row.Classes.Add("row");
        Ui.SetClass(row, "picked", _canvas.Selected == line);
        // A click on the row body selects the line on the canvas and updates highlights through
        // ShowPicked without rebuilding rows.
        row.PointerPressed += (_, e) =>
        {
            // клики по своим полям и кнопкам строку не выбирают
            if (e.Source is not (TextBox or Button)) { _canvas.Selected = line; ShowPicked(); }
        };
        // ShowPicked finds the row's line through this Tag.
        row.Tag = line;
        return row;
    }

    // Границы зоны, а у зоны со своим детектором — и его имя
    private static string Geometry(Zone zone)
    {
        string coords = $"{zone.X1},{zone.Y1} – {zone.X2},{zone.Y2}";
        return zone.Model.Length > 0 ? Lang.F("{0} · детектор {1}", coords, System.IO.Path.GetFileNameWithoutExtension(zone.Model)) : coords;
    }

    /// <summary>
    /// Builds one zone row; renaming moves the zone's lines along with it, scale changes only
    /// redraw, and deletion is refused in the cases checked in its handler.
    /// </summary>
    private Border ZoneRow(Zone zone)
    {
        Ellipse dot = Ui.Dot("ZoneInk", 10);
        // линии зоны уходят за её новым именем
        void RenameZone(string value)
        {
            // Runs on every keystroke, so lines follow each intermediate name and stay attached to
            // the zone throughout the edit.
            string old = zone.Id, name = value.Trim();
            foreach (CountLine line in _camera!.Lines.Where(l => l.Zone == old)) line.Zone = name;
            zone.Id = name;
        }
        TextBox name = Field(zone.Id, 96, "Имя зоны.", RenameZone);
        Ui.ChipGroup scale = new(new[]
        {
            ("1", "×1", "Без увеличения: ближняя часть кадра."),
            ("2", "×2", "Вдвое: дальние съезды на записи 640×480."),
            ("3", "×3", "Втрое: совсем мелкие машины; считается заметно дольше."),
        }, zone.Scale.ToString(), false);
        // The chip ids are the scale digits, so the chosen id parses straight to the zone's Scale.
        scale.Changed += value => { zone.Scale = int.Parse(value); Touch(); _canvas.InvalidateVisual(); };
        scale.Panel.VerticalAlignment = VerticalAlignment.Center;

        TextBlock geometry = Ui.Text(Geometry(zone), "caption");

        Button delete = Ui.IconBtn("x", () =>
        {
            // At least one zone must remain, and a zone that lines still refer to cannot be
            // removed.
            if (_camera!.Zones.Count <= 1) { Session.Notify("Одна зона должна остаться.", Level.Warn); return; }
            if (_camera.Lines.Any(l => l.Zone == zone.Id))
            {
                Session.Notify(Lang.F("В зоне «{0}» есть линии: сначала перенесите или уберите их.", zone.Id), Level.Warn);
                return;
            }
            _camera.Zones.Remove(zone);
            if (_canvas.Selected == zone) _canvas.Selected = null;
            Touch();
            _canvas.InvalidateVisual();
            ShowLists();
        }, "del", "Убрать зону.");
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"), ColumnSpacing = 8 };
        Control[] kit = { dot, name, scale.Panel, geometry, delete };
        for (int i = 0; i < kit.Length; i++) { kit[i].VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(kit[i], i); row.Children.Add(kit[i]); }

        // The tuple Tag lets ShowGeometry update this row's coordinate caption and ShowPicked find
        // its zone.
        Border card = new() { Child = row, Tag = (zone, geometry) };
        card.Classes.Add("row");
        Ui.SetClass(card, "picked", _canvas.Selected == zone);
        card.PointerPressed += (_, e) =>
        {
            if (e.Source is not (TextBox or Button)) { _canvas.Selected = zone; ShowPicked(); }
        };
        return card;
    }

    /// <summary>
    /// Marks the row whose line or zone is selected on the canvas and unmarks the rest, without
    /// rebuilding any rows.
    /// </summary>
    private void ShowPicked()
    {
        foreach (Border border in _lines.Children.OfType<Border>())
            Ui.SetClass(border, "picked", border.Tag == _canvas.Selected);
        foreach (Border border in _zones.Children.OfType<Border>())
            Ui.SetClass(border, "picked", border.Tag is (Zone zone, TextBlock) && _canvas.Selected == zone);
    }
}
