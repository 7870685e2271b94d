using Avalonia.Controls;
using Avalonia.Threading;
using System.Globalization;
using System.Text.Json;
using CybeRen.Core;

namespace CybeRen;

/// <summary>
/// Одна сессия приложения — из неё читают и в неё записывают все окна сразу:
/// настройки, библиотека записей, долгая работа и ход счёта.
///
/// Счёт не здесь: его делает внешний движок, а сессия запускает его по записям
/// и передаёт окнам то, что движок сообщает.
///
/// Работает своя очередь записей: по действию «Считать» попадает всё, что
/// отмечено в «записях», — в том порядке, в котором лежит список.
/// </summary>
public static class Session
{
    /// <summary>Сколько движок может молчать, прежде чем счёт записи остановят.</summary>
    private static readonly TimeSpan EngineSilence = TimeSpan.FromMinutes(10);

    /// <summary>Рабочие настройки.</summary>
    public static Settings Settings { get; } = Settings.Load();

    /// <summary>Библиотека записей и линий.</summary>
    public static Library Library { get; } = Library.Load();

    /// <summary>
    /// Окно-владелец: все диалоги — выбор папки, зума, списка камер — открываются
    /// над ним. Задаётся главным окном при запуске; до этого null.
    /// </summary>
    public static Window? Owner { get; set; }

    /// <summary>Обновить внешний вид открытых окон.</summary>
    public static event Action? Refresh;

    /// <summary>Напомнить всем открытым окнам, что данные изменились.</summary>
    public static void Changed() => UI(() => Refresh?.Invoke());

    /// <summary>Выполнить действие в потоке пользовательского интерфейса.</summary>
    public static void UI(Action action)
    {
        // Runs the action at once when already on the UI thread, so callers there see its effects
        // before this call returns; from other threads it is queued and runs later.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
        }
        else
        {
            Dispatcher.UIThread.Post(action);
        }
    }

    /// <summary>
    /// Запись, выбранная на странице «счёт»: что считать кнопкой, что показано
    /// полосой хода и журналом при обычном разбиении. Сам счёт идёт своей
    /// очередью и к этому выбору никакого отношения не имеет.
    /// </summary>
    public static Recording? Current { get; private set; }

    /// <summary>Сменилась запись или её результат.</summary>
    public static event Action? CurrentChanged;

    /// <summary>Выбрать запись.</summary>
    public static void Select(Recording? recording)
    {
        // Selecting the same recording again does not raise CurrentChanged.
        if (Current != recording)
        {
            Current = recording;
            UI(() => CurrentChanged?.Invoke());
        }
    }

    /// <summary>Переход на другую страницу — задаётся главным окном.</summary>
    public static Action<string>? Go { get; set; }

    /// <summary>
    /// Новая папка записей из раздела «настройки»: запоминается, и список записей
    /// подбирает их с новых мест. Возвращает, сколько записей подобрано.
    /// </summary>
    public static int SetRecordingsFolder(string folder)
    {
        Settings.RecordingsFolder = folder;
        Settings.Save();
        return FindRecordings();
    }

    /// <summary>
    /// Подобрать записи в папке записей по именам — после переезда папки записей
    /// их список сам не знает про новые места. Пока идёт долгая работа, ничего не
    /// делает. Возвращает, сколько записей подобрано.
    /// </summary>
    public static int FindRecordings()
    {
        // Verify may be running from the Overview, and Relocate writes the library and would corrupt it.
        if (Settings.RecordingsFolder.Length == 0 || Busy)
        {
            return 0;
        }
        int found = Library.Relocate(Settings.RecordingsFolder);
        if (found > 0)
        {
            Library.Save();
            Changed();
            Notify(Lang.F("Записей найдено на новом месте: {0}.", found), Level.Ok);
        }
        return found;
    }

    /// <summary>
    /// Переключает рабочую папку: библиотека и выбор от прежней сменяются на
    /// сохранённые в новой, и записи в ней подбираются заново в папке записей.
    /// Папка запоминается. Возвращает false, когда занято или не удалось сохранить
    /// правки линий записи, с которой уходим: молчать о потере сделанной работы нельзя.
    /// </summary>
    public static bool SetWorkFolder(string folder)
    {
        if (Busy)
        {
            Notify(Lang.F("Занято: {0}", BusyText), Level.Warn);
            return false;
        }

        // Уходим от записи, правки линий которой не сохранились: без них правка пропала бы без единого предупреждения.
        if (SaveEdits?.Invoke(null) is { } lost)
        {
            Notify(Lang.F("Линии записи «{0}» не сохранить: {1}", lost.Recording.Name, Lang.T(lost.Problem)), Level.Warn);
            return false;
        }

        Library.Save();
        Settings.WorkFolder = folder;
        Settings.Save();
        Paths.SetWork(folder);

        // The list is refilled in place rather than replaced, because Library is a get-only
        // property that open windows share.
        Library.Items.Clear();
        Library.Items.AddRange(CybeRen.Core.Library.Load().Items);
        // Записи и правки остались, а пути могут вести не туда: подбираем их в папке записей.
        if (Settings.RecordingsFolder.Length > 0 && Library.Relocate(Settings.RecordingsFolder) > 0)
        {
            Library.Save();
        }
        Select(Library.Items.FirstOrDefault());
        Changed();

        // The switch still counts as done when the folder cannot be reached; only the message
        // changes.
        if (!Paths.WorkReachable)
        {
            Notify(Lang.F("Рабочая папка недоступна: {0}", Paths.DataRoot), Level.Bad);
        }
        else
        {
            Notify(Lang.F("Рабочая папка: {0}. Записей в списке: {1}.", Paths.DataRoot, Library.Items.Count), Level.Ok);
        }
        return true;
    }

    /// <summary>Идёт долгая работа над библиотекой.</summary>
    public static bool Busy { get; private set; }

    /// <summary>Про что идёт работа.</summary>
    public static string BusyText { get; private set; } = "";

    /// <summary>Флажок долгой работы сменился.</summary>
    public static event Action? BusyChanged;

    /// <summary>Часть дела: доля общего хода. -1, когда она неизвестна.</summary>
    public static double Progress { get; private set; }

    /// <summary>Ход внутри общего дела сдвинулся.</summary>
    public static event Action? ProgressChanged;

    private static CancellationTokenSource? _cancel;
    private static Task? _engineAsked;

    /// <summary>Прервать то, что сейчас идёт.</summary>
    public static void CancelOperation() => _cancel?.Cancel();

    /// <summary>
    /// Запускает долгую операцию: пока она идёт, повторный запуск невозможен.
    /// Вернёт false, если уже что-то выполняется, если работу прервали или она
    /// упала, и true, когда работа доведена до конца. Работа сама говорит, что и
    /// сколько сделала: итоги уходят через журнал и панель вестей.
    /// </summary>
    public static async Task<bool> RunAsync(string title,
        Func<Action<string, double>, CancellationToken, Task> work)
    {
        if (Busy)
        {
            Notify(Lang.F("Занято: {0}", BusyText), Level.Warn);
            return false;
        }

        Busy = true;
        BusyText = title;
        Progress = -1;
        // The source is created before the UI is told that work is busy, so a cancel pressed right
        // after the button appears has something to cancel.
        _cancel = new CancellationTokenSource();
        UI(() => { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); });

        try
        {
            await work((text, share) =>
            {
                Progress = share;
                BusyText = text;
                UI(() => { ProgressChanged?.Invoke(); BusyChanged?.Invoke(); });
            }, _cancel.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            Notify(Lang.F("Остановлено: {0}", title), Level.Warn);
            return false;
        }
        catch (Exception ex)
        {
            Notify(Lang.F("{0}: {1}", title, ex.Message), Level.Bad);
            return false;
        }
        finally
        {
            Busy = false;
            BusyText = "";
            Progress = 0;
            // The field is cleared after disposal, so a later CancelOperation does nothing instead
            // of touching a disposed source.
            _cancel.Dispose();
            _cancel = null;
            UI(() => { BusyChanged?.Invoke(); ProgressChanged?.Invoke(); Changed(); });
        }
    }

    /// <summary>Весть для показа в открытых окнах.</summary>
    public static event Action<string, Level>? Notice;

    /// <summary>
    /// Записать строку в протокол приложения и показать её открытым окнам.
    /// </summary>
    public static void Notify(string text, Level level = Level.Note)
    {
        text = Lang.T(text);
        switch (level)
        {
            case Level.Ok: Log.Ok(text); break;
            case Level.Warn: Log.Warn(text); break;
            case Level.Bad: Log.Error(text); break;
            default: Log.Info(text); break;
        }
        UI(() => Notice?.Invoke(text, level));
    }

    /// <summary>Серверные части, которые движок нашёл на машине.</summary>
    public static IReadOnlyList<string>? Backends { get; private set; }

    /// <summary>Серверная часть, которую движок выберет сам.</summary>
    public static string AutoBackend { get; private set; } = "";

    /// <summary>Запоминает, что движок отвечает об окружении.</summary>
    public static void TakeDoctor(JsonElement doctor)
    {
        Backends = doctor.TryGetProperty("backends", out var array) && array.ValueKind == JsonValueKind.Array
            ? [.. array.EnumerateArray().Select(b => b.GetString() ?? "").Where(b => b.Length > 0)]
            : null;
        AutoBackend = doctor.TryGetProperty("backend", out var auto) && auto.ValueKind == JsonValueKind.String
            ? auto.GetString() ?? ""
            : "";
        Changed();
    }

    /// <summary>Что известно о машине: имена, памяти, диски. Спрашивается один раз.</summary>
    public static MachineInfo? Machine { get; private set; }

    /// <summary>Запоминает справку о машине.</summary>
    public static void TakeMachine(MachineInfo? machine)
    {
        if (machine == null)
        {
            return;
        }
        Machine = machine;
        Changed();
    }

    /// <summary>Спрашивает о машине отдельным вызовом.</summary>
    public static async Task AskMachineAsync()
    {
        try
        {
            var machine = await MachineInfo.ReadAsync();
            UI(() => TakeMachine(machine));
        }
        catch (Exception ex)
        {
            Log.Warn("Check-Machine: " + ex.Message);
        }
    }

    /// <summary>Спросить движок об окружении один раз за сессию: нужен выбор устройства.</summary>
    public static Task AskEngineAsync() => _engineAsked ??= AskEngineOnceAsync();

    /// <summary>
    /// Memoised by AskEngineAsync through ??=, so the doctor run happens at most once per session;
    /// a failure is only logged and is not retried, because the stored task is already complete.
    /// </summary>
    private static async Task AskEngineOnceAsync()
    {
        if (!Engine.Installed)
        {
            return;
        }
        try
        {
            JsonElement? doctor = null;
            await Engine.RunAsync(["doctor"],
                e => { if (e.GetProperty("event").GetString() == "doctor") doctor = e; }, CancellationToken.None);
            if (doctor is { } answer)
            {
                UI(() => TakeDoctor(answer));
            }
        }
        catch (Exception ex)
        {
            Log.Warn("doctor: " + ex.Message);
        }
    }

    /// <summary>Пришёл ход счёта одной из считающихся записей.</summary>
    public static event Action<CountProgress>? Counting;

    /// <summary>
    /// Сохранить правки линий записи (при null — той, что сейчас открыта). Вернёт,
    /// что сохранить не удалось, или null. Задаётся окном правки линий.
    /// </summary>
    public static Func<Recording, UnsavedLines?>? SaveEdits { get; set; }

    /// <summary>Последний полученный состав. Показывать только того, кто сейчас считается.</summary>
    public static CountProgress? LastCount { get; private set; }

    private static readonly List<Recording> _counting = [];
    private static readonly Dictionary<Recording, CountProgress> _counts = [];

    /// <summary>Записи, которые считаются прямо сейчас.</summary>
    public static IReadOnlyList<Recording> CountingAll => _counting;

    /// <summary>Первая из записей, которые считаются сейчас.</summary>
    public static Recording? CountingNow => _counting.Count > 0 ? _counting[0] : null;
    /// <summary>Состав каждой считающейся записи по ходу своего счёта.</summary>
    public static IReadOnlyDictionary<Recording, CountProgress> Counts => _counts;

    /// <summary>
    /// Сколько записей может считаться одновременно: на процессоре одна, на
    /// видеокарте — сколько задано в настройках, от одной до восьми.
    /// </summary>
    public static int AtOnce()
    {
        // With "auto" and no doctor answer yet, AutoBackend is empty, so only one recording is
        // counted at a time.
        string device = Settings.Device == "auto" ? AutoBackend : Settings.Device;
        bool gpu = device is "cuda" or "tensorrt";
        if (!gpu)
        {
            return 1;
        }
        // The setting is clamped to 1–8 here, so any value outside that range in the settings file
        // is still used safely.
        return Math.Clamp(Settings.AtOnce, 1, 8);
    }

    /// <summary>Считает очередь: отмеченные записи.</summary>
    public static Task CountQueueAsync() => CountAsync(null);

    /// <summary>
    /// Count the given recordings, up to AtOnce() at a time: one run per recording, cameras inside. With
    /// <paramref name="onlyFirstSeconds"/> the run is a trial — a few seconds of footage, no index,
    /// written to the state root and left there (this is a check of the lines, not work to save).
    /// </summary>
    public static async Task CountAsync(IReadOnlyList<Recording>? recordings, double? onlyFirstSeconds = null)
    {
        var wanted = recordings ?? Queue();
        if (wanted.Count == 0)
        {
            Notify("В очереди нет записей: отметьте их в разделе ЗАПИСИ.", Level.Warn);
            return;
        }

        int done = 0, skipped = 0, failed = 0;
        // В очередь попадают и записи, дописанные прямо во время счёта: они ждут, пока доедут те, что впереди.
        var visited = new HashSet<Recording>();
        bool trial = onlyFirstSeconds != null;
        bool ok = await RunAsync(Lang.T("Счёт"), async (progress, cancel) =>
        {
            UI(Awake.Hold);
            if (!trial && Settings.Device == "auto" && AutoBackend.Length == 0)
            {
                await AskEngineAsync();
            }

            int limit = trial ? 1 : AtOnce();
            var running = new List<Task<bool>>();
            var shares = new Dictionary<Recording, double>();

            // Waits for whichever count ends first and books it as done or failed. CountOneAsync
            // reports its own failures and returns false instead of throwing, so awaiting the
            // finished task here does not rethrow for a failed count.
            async Task finishOne()
            {
                var first = await Task.WhenAny(running);
                running.Remove(first);
                if (await first) done++;
                else failed++;
            }

            try
            {
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();
                    // The queue is read again on every pass so that recordings marked during the
                    // run are picked up; visited keeps each recording to a single attempt, even if
                    // it is unmarked and marked again.
                    var source = recordings ?? Queue();
                    var r = source.FirstOrDefault(r => !visited.Contains(r));
                    if (r == null)
                    {
                        while (running.Count > 0)
                        {
                            await finishOne();
                        }
                        break;
                    }
                    else
                    {
                        visited.Add(r);
                        // Numbering counts both the recordings already taken and the ones still
                        // waiting, so it grows as the queue grows; with 2 taken and 3 waiting, the
                        // third becomes "3/5".
                        int total = visited.Count + source.Count(r => !visited.Contains(r));
                        // Line edits must be saved on the UI thread before the engine reads the
                        // lines file; a failed save counts as a failure rather than a skip, since
                        // counting stale lines would give wrong totals.
                        var unsaved = await Dispatcher.UIThread.InvokeAsync(() => SaveEdits?.Invoke(r));

                        if (unsaved != null)
                        {
                            Notify(Lang.F("{0}: правки линий не сохранены ({1}) — запись не посчитана.", r.Name, Lang.T(unsaved.Problem)), Level.Bad);
                            failed++;
                        }
                        else if (!r.Placed)
                        {
                            Notify(Lang.F("{0}: линии не расставлены — пропущено.", r.Name), Level.Warn);
                            skipped++;
                        }
                        else if (!r.Exists)
                        {
                            Notify(Lang.F("{0}: файл не найден — пропущено.", r.Name), Level.Warn);
                            skipped++;
                        }
                        else
                        {
                            string head = total > 1 ? $"{visited.Count}/{total} " : "";
                            void tell(double share)
                            {
                                // The share of this recording is clamped at zero because the
                                // engine reports -1 when the frame count is unknown; a negative
                                // value would otherwise pull down the combined progress.
                                shares[r] = Math.Max(0, share);
                                if (limit == 1)
                                {
                                    progress(Lang.F("Счёт {0}{1}: {2}", head, r.Name, Math.Max(0, share).ToString("P0")), share);
                                    return;
                                }
                                var current = recordings ?? Queue();
                                int all = visited.Count + current.Count(other => !visited.Contains(other));
                                int finished = done + skipped + failed;
                                // Combined progress is finished recordings plus the fractions of
                                // those still counting, divided by the current queue size. With 2
                                // finished, shares 0.5 and 0.25 running and 6 in all, it is (2 +
                                // 0.75) / 6 ≈ 46%.
                                double overall = all > 0
                                    ? Math.Min(1, (finished + shares.Where(s => _counting.Contains(s.Key)).Sum(s => s.Value)) / all)
                                    : -1;
                                progress(Lang.F("Счёт, записей разом {0}: готово {1} из {2} — {3}",
                                    _counting.Count, finished, all, Math.Max(0, overall).ToString("P0")), overall);
                            }
                            running.Add(CountOneAsync(r, onlyFirstSeconds, tell, cancel));

                            // Once the limit is reached, nothing new starts until one count ends,
                            // so no more than the limit run at once.
                            if (running.Count >= limit)
                            {
                                await finishOne();
                            }
                        }
                    }
                }
            }
            finally
            {
                try
                {
                    // Cancellation or an exception can leave counts still running; they are
                    // awaited here, with errors ignored, so the shared lists are not cleared while
                    // engines still write into them.
                    await Task.WhenAll(running);
                }
                catch
                {
                }
                // Only the finally of this loop clears these lists, so after an abrupt stop no
                // recording stays shown as counting.
                _counting.Clear();
                _counts.Clear();
                UI(Awake.Release);
            }
        });

        LastCount = null;
        Changed();
        // A summary is only worth showing for more than one recording; a single recording has
        // already reported its own result.
        if (ok && visited.Count > 1)
        {
            Notify(Lang.F("Очередь пройдена: посчитано {0}, пропущено {1}, с ошибкой {2}.", done, skipped, failed),
                (skipped + failed) > 0 ? Level.Warn : Level.Ok);
        }
    }

    private static async Task<bool> CountOneAsync(Recording recording, double? onlyFirstSeconds, Action<double> tell, CancellationToken cancel)
    {
        string output = onlyFirstSeconds == null
            ? recording.NewRunFolder(Settings.Model)
            : Path.Combine(Paths.State, "trial", recording.Stem);
        bool full = onlyFirstSeconds == null;
        var args = new List<string>
        {
            "count", "--video", recording.Path, "--camera", recording.LinesFile, "--out", output,
            "--model", Settings.Model, "--device", Settings.Device, "--workers", $"{Settings.Workers}", "--priority", Settings.Priority,
        };
        if (!full)
        {
            args.AddRange(["--end", onlyFirstSeconds!.Value.ToString(CultureInfo.InvariantCulture), "--snapshot-every", "10"]);
        }
        string? classesModel = Paths.ClassesModel(Settings.ClassesModel);
        if (classesModel != null)
        {
            args.AddRange(["--classes", classesModel]);
        }

        string backend = "";
        int workers = 0;
        bool doneSeen = false;
        string? refusal = null;
        // Движок дочитал запись не до конца: сколько кадров прочитано и сколько ожидалось.
        (long Read, long Expected)? shortRead = null;
        var started = DateTime.Now;
        // Only a full run is remembered; a trial run leaves the library untouched.
        if (full && Keepsake.Remember(recording))
        {
            Library.Save();
        }
        bool counted = false;
        _counting.Add(recording);
        // The first recording to start in a batch drops the previous result, so stale progress
        // from an earlier run is not shown under the new one.
        if (_counting.Count == 1)
        {
            LastCount = null;
        }
        Changed();

        var heard = DateTime.Now;
        bool silent = false;
        // Linked to the caller's token so a user stop also stops the engine; the monitor cancels
        // only this source, which lets a silent engine be told apart from a user stop in the catch
        // below.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var monitor = Task.Run(async () =>
        {
            while (!stall.IsCancellationRequested)
            {
                try
                {
                    // The check runs at most every 30 seconds, or four times within the silence
                    // window if that window is shorter, so a stall is caught within about a
                    // quarter of the window past the limit.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, EngineSilence.TotalSeconds / 4)), stall.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (DateTime.Now - heard > EngineSilence)
                {
                    silent = true;
                    stall.Cancel();
                    break;
                }
            }
        });
        try
        {
            int code = await Engine.RunAsync(args, e =>
            {
                // Every event, of any kind, counts as a sign of life for the silence monitor.
                heard = DateTime.Now;
                switch (e.GetProperty("event").GetString())
                {
                    case "start":
                        backend = e.GetProperty("backend").GetString() ?? "";
                        workers = e.TryGetProperty("workers", out var w) ? w.GetInt32() : 0;
                        break;
                    case "done":
                        doneSeen = true;
                        if (e.TryGetProperty("short", out var sr) && sr.ValueKind == JsonValueKind.Object)
                        {
                            shortRead = (sr.GetProperty("read").GetInt64(),
                                sr.TryGetProperty("expected", out var expected) && expected.ValueKind == JsonValueKind.Number ? expected.GetInt64() : 0);
                        }
                        break;
                    case "error":
                        refusal = e.TryGetProperty("code", out var codeProperty) && codeProperty.GetString() == "short_read"
                            ? Lang.F("запись читается только до кадра {0} из {1}: файл повреждён или обрезан", e.GetProperty("read").GetInt64(), e.GetProperty("expected").GetInt64())
                            : e.TryGetProperty("text", out var text) ? text.GetString() : null;
                        break;
                    case "progress":
                        long frame = e.GetProperty("frame").GetInt64();
                        long frames = e.GetProperty("frames").GetInt64();
                        var counts = e.GetProperty("counts").EnumerateObject()
                            .ToDictionary(c => c.Name, c => c.Value.GetInt32());
                        int? total = e.TryGetProperty("total", out var totalProperty) && totalProperty.ValueKind == JsonValueKind.Number
                            ? totalProperty.GetInt32() : null;
                        var last = new CountProgress(recording, frame, frames, e.GetProperty("rate").GetDouble(), counts, backend, workers, total);
                        UI(() =>
                        {
                            // A late progress event can arrive after the recording has been
                            // removed in finally; without this check it would add the recording
                            // back into Counts.
                            if (_counting.Contains(recording))
                            {
                                _counts[recording] = last;
                                LastCount = last;
                                tell(frames > 0 ? (double)frame / frames : -1);
                                Counting?.Invoke(last);
                            }
                        });
                        break;
                }
            }, stall.Token);

            if (code != 0)
            {
                throw new InvalidOperationException(refusal ?? Lang.F("движок завершился с кодом {0}, подробности в журнале", code));
            }
            // A zero exit code alone is not trusted: without a done event and a summary file the
            // run is treated as failed and its folder is removed below.
            if (!doneSeen || !File.Exists(Path.Combine(output, "summary.json")))
            {
                throw new InvalidOperationException(Lang.T("движок завершился, не сообщив итога"));
            }
            counted = true;
        }
        catch (OperationCanceledException) when (silent && !cancel.IsCancellationRequested)
        {
            Notify(Lang.F("{0}: движок молчал {1} — остановлен, запись не посчитана.", recording.Name, Ffmpeg.Clock(EngineSilence.TotalSeconds)), Level.Bad);
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Notify(Lang.F("{0}: счёт не удался — {1}", recording.Name, ex.Message), Level.Bad);
            return false;
        }
        finally
        {
            // The monitor is stopped and awaited before cleanup, so it cannot cancel the engine
            // after the result has already been decided.
            stall.Cancel();
            await monitor;
            // Trial output is deliberately kept so its annotated frames can be looked at; only an
            // unfinished full run is removed.
            if (!counted && onlyFirstSeconds == null)
            {
                DropUnfinished(output);
            }
            UI(() => { _counting.Remove(recording); _counts.Remove(recording); });
            Changed();
        }

        if (shortRead is { } cut)
        {
            // Итог посчитан, но только до read из count кадров — рамки и длина в нём по тому, что прочиталось.
            // Молчать об этом значило бы сдать запись за «всю», когда честнее было бы открыть её на замену.
            Notify(Lang.F("{0}: запись прочитана не до конца — {1} кадров из {2}; итог посчитан по прочитанному.", recording.Name, cut.Read, cut.Expected), Level.Warn);
        }
        Notify(onlyFirstSeconds == null
            ? Lang.F("{0}: посчитано за {1}", recording.Name, Ffmpeg.Clock((DateTime.Now - started).TotalSeconds))
            : Lang.F("{0}: пробный прогон готов, кадры с рамками в {1}", recording.Name, output), Level.Ok);
        return true;
    }

    /// <summary>
    /// Убирает папку недосчитанного прогона: без сводки движка она только путает.
    /// </summary>
    private static void DropUnfinished(string folder)
    {
        try
        {
            // A folder that has a summary is never deleted, even when the run threw after writing
            // it.
            if (Directory.Exists(folder) && !File.Exists(Path.Combine(folder, "summary.json")))
            {
                Directory.Delete(folder, true);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("output: " + ex.Message);
        }
    }

    /// <summary>Записи, отмеченные в очередь, в том порядке, в котором они лежат в списке.</summary>
    public static List<Recording> Queue() => [.. Library.Items.Where(r => r.Queued)];
}
