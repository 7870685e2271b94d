using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CybeRen.Core;
using CybeRen.Views;

namespace CybeRen;

/// <summary>Saves bitmaps of the window and runs scripted checks of it, for a developer's eyes.</summary>
public static class DevShots
{
    /// <summary>What to add to the scenario report once the window has closed.</summary>
    private static Func<string>? AfterClose;

    /// <summary>Where the bitmaps go.</summary>
    public static string Dir { get; set; }

    /// <summary>Runs the scenarios named in BRITEREL_SHOT_SCENARIO, or else saves a bitmap of every page, once per language and theme, plus one with the journal shown. What the tooltips at the current size are is left in tips.txt beside it.</summary>
    public static async Task RunAsync(MainWindow window)
    {
        Directory.CreateDirectory(Dir);
        string? size = Environment.GetEnvironmentVariable("BRITEREL_SHOT_SIZE");
        // "1280x800" gives width 1280 and height 800. Anything other than two parts that both
        // parse leaves the window size as it is.
        if (size != null && size.Split('x') is [var w, var h])
            if (double.TryParse(w, out var width) && double.TryParse(h, out var height))
            {
                window.Width = width;
                window.Height = height;
            }
        string? onlyList = Environment.GetEnvironmentVariable("BRITEREL_SHOT_ONLY"), scenario = Environment.GetEnvironmentVariable("BRITEREL_SHOT_SCENARIO");
        // This is a comma-separated list of page ids. An empty variable is treated as unset.
        string[]? only = onlyList is { Length: > 0 } ? onlyList.Split(',') : null;
        await Task.Delay(1500);
        // A scenario replaces the screenshot pass entirely. Only the size setting applies to both.
        if (scenario is { Length: > 0 })
        {
            // A scenario drives the window itself, writes down what it read, and closes the window.
            var report = new StringBuilder();
            try
            {
                // Scenarios run in the order given and share the window and session state. "guard"
                // depends on the list that "walk" leaves, so "walk" must come first. A name that
                // matches no case is skipped without a word, and a repeated name runs twice.
                foreach (var spec in scenario.Split(','))
                {
                    switch (spec.Trim())
                    {
                        case "camera": await CameraScenario(window, report); break;
                        case "count": await CountScenario(window, report); break;
                        case "player": await PlayerScenario(window, report); break;
                        case "walk": await WalkScenario(window, report); break;
                        case "queue": await QueueScenario(window, report); break;
                        case "browse": await BrowseScenario(window, report); break;
                        case "guard": await GuardScenario(window, report); break;
                        case "setup": await SetupScenario(window, report); break;
                        case "offer": await OfferScenario(window, report); break;
                        case "training": await TrainingScenario(window, report); break;
                        case "report": await ReportScenario(window, report); break;
                        case "work": await WorkScenario(window, report); break;
                    }
                }
            }
            catch (Exception x) { report.AppendLine("FAILED: " + x); }
            File.WriteAllText(Path.Combine(Dir, "scenario.txt"), report.ToString());
            window.Close();
            // This is appended after Close so that the check set by the guard scenario reads what
            // the close left on disk, not what the editor still holds.
            if (AfterClose != null) File.AppendAllText(Path.Combine(Dir, "scenario.txt"), AfterClose());
            return;
        }
        var tips = new StringBuilder();
        // Only "en" and "light" are recognised; anything else falls back to ru and dark. These two
        // are used only with BRITEREL_SHOT_ONLY.
        string lang = Environment.GetEnvironmentVariable("BRITEREL_SHOT_LANG") == "en" ? "en" : "ru";
        string theme = Environment.GetEnvironmentVariable("BRITEREL_SHOT_THEME") == "light" ? "light" : "dark";
        // Without ONLY there are five passes: the four language and theme pairs, then ru dark with
        // the journal shown.
        var combos = only != null
            ? new[] { (lang, theme, false) }
            : new[] { ("ru", "dark", false), ("en", "dark", false), ("ru", "light", false), ("en", "light", false), ("ru", "dark", true) };
        // The settings are remembered before the passes. They are put back only when ONLY was set.
        string langBefore = Session.Settings.Language, themeBefore = Session.Settings.Theme;
        foreach (var (l, t, journal) in combos)
        {
            window.ApplyLanguage(l);
            window.ApplyTheme(t);
            window.ShowJournal(journal);
            await Task.Delay(500);
            foreach (var id in window.PageIds)
            {
                // Ids in ONLY that are not in PageIds are never shot.
                if (only != null && !only.Contains(id)) continue;
                window.Go(id);
                // A page that loads on entry is left to finish, not shot half done.
                await Task.Delay(id is "camera" or "setup" or "results" ? 3500 : 900);
                // A tooltip is opened only for the control named in BRITEREL_SHOT_TIP, so it does not cover the other shots.
                Control? tipped = null;
                string? tipName = Environment.GetEnvironmentVariable("BRITEREL_SHOT_TIP");
                if (tipName != null)
                {
                    // The first visible control whose automation name equals BRITEREL_SHOT_TIP is
                    // used. If none matches, the page is shot without a tooltip.
                    tipped = window.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.IsEffectivelyVisible && AutomationProperties.GetName(c) == tipName);
                    if (tipped != null)
                    {
                        ToolTip.SetIsOpen(tipped, true);
                        await Task.Delay(600);
                    }
                }
                // The name looks like "camera-en-light.png" or "camera-ru-dark-journal.png". A
                // file from an earlier run with the same name is overwritten.
                Save(window, Path.Combine(Dir, $"{id}-{l}-{t}{(journal ? "-journal" : "")}.png"));
                if (tipped != null) ToolTip.SetIsOpen(tipped, false);
                // This counts every control in the visual tree that has a tip, visible or not. For
                // delays of 400, 400 and 1000 the line reads "3 tooltips, delay ms: 400, 1000".
                var delays = window.GetVisualDescendants().OfType<Control>().Where(c => ToolTip.GetTip(c) != null).Select(ToolTip.GetShowDelay).ToList();
                tips.AppendLine($"{id}-{l}-{t}{(journal ? "-journal" : "")}: {delays.Count} tooltips, delay ms: {string.Join(", ", delays.Distinct().OrderBy(d => d))}");
            }
        }
        File.WriteAllText(Path.Combine(Dir, "tips.txt"), tips.ToString());
        if (only != null) { window.ApplyLanguage(langBefore); window.ApplyTheme(themeBefore); }
        window.Close();
    }

    /// <summary>Moving the work folder: a folder takes its lines and results with it, and the settings name where the folder is. Runs in a scratch folder and puts the real choice back where it found it.</summary>
    private static async Task WorkScenario(MainWindow window, StringBuilder report)
    {
        string settings = Paths.SettingsFile;
        string before = Session.Settings.WorkFolder, recordingsBefore = Session.Settings.RecordingsFolder;
        string home = Paths.DataRoot;
        // This reads WorkFolder from the settings file on disk, not from Session.Settings, so it
        // shows what was actually saved. A missing file or missing key gives "".
        string savedWorkFolder() => File.Exists(settings) ? JsonNode.Parse(File.ReadAllText(settings))?["WorkFolder"]?.GetValue<string>() ?? "" : "";
        string start = ListState();
        report.AppendLine($"work: at the start {home} (apart from the program: {Paths.WorkApart}), {start}");

        // An empty folder is chosen first; the settings stay with the program.
        string scratch = Path.Combine(Paths.Home, "._runtime", "work-check"), empty = Path.Combine(scratch, "empty"), own = Path.Combine(scratch, "with a list");
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        try
        {
            window.Go("settings");
            await Task.Delay(600);
            bool done = Session.SetWorkFolder(empty);
            await Task.Delay(600);
            report.AppendLine($"work: to an empty folder -> done {done}, {ListState()}; settings name it: {string.Equals(savedWorkFolder(), empty, StringComparison.OrdinalIgnoreCase)}");
            // All five paths must begin with the new folder. The test is a case-insensitive prefix
            // match.
            report.AppendLine($"work: lines, results, manual counts, journal under it: {new[] { Paths.Cameras, Paths.Output, Paths.Reference, Paths.Logs, Paths.State }.All(p => p.StartsWith(empty, StringComparison.OrdinalIgnoreCase))}");
            report.AppendLine($"work: the settings stay with the program: {string.Equals(Path.GetDirectoryName(settings), Path.Combine(Paths.Home, "config"), StringComparison.OrdinalIgnoreCase)}");
            Save(window, Path.Combine(Dir, "scenario-work-empty.png"));

            // A folder that holds a list is taken as it is, with its lines and results under it.
            Directory.CreateDirectory(Path.Combine(own, "config", "cameras"));
            // In the C# literal, "X:\\\\nowhere" becomes the JSON "X:\\nowhere", which reads as
            // X:\nowhere. That path does not exist, so the recording starts out lost.
            File.WriteAllText(Path.Combine(own, "config", "recordings.json"), "{\"Items\":[{\"Path\":\"X:\\\\nowhere\\\\brought.avi\",\"Id\":\"brought\",\"Width\":640,\"Height\":480,\"Fps\":25,\"Seconds\":60}]}");
            // An empty object is used as the lines file, named by the recording's Id "brought".
            File.WriteAllText(Path.Combine(own, "config", "cameras", "brought.json"), "{}");
            done = Session.SetWorkFolder(own);
            await Task.Delay(600);
            // FirstOrDefault expects the list to hold only the one recording written above. It is
            // null if the switch failed, and the report then shows blanks.
            Recording? brought = Session.Library.Items.FirstOrDefault();
            report.AppendLine($"work: to a folder with a list -> done {done}, {ListState()}; its lines file is under it: {brought?.LinesFile.StartsWith(own, StringComparison.OrdinalIgnoreCase)}, its results would go under it: {brought?.RunsFolder.StartsWith(own, StringComparison.OrdinalIgnoreCase)}");

            // A recording the list remembers but that is no longer there is found again in the recordings folder; a name borne by two files is found nowhere.
            string videos = Path.Combine(scratch, "videos");
            // The file is two folders deep, so the search must go into subfolders to find it.
            Directory.CreateDirectory(Path.Combine(videos, "day 1", "site 2"));
            File.WriteAllText(Path.Combine(videos, "day 1", "site 2", "brought.avi"), "a stand-in for the recording");
            // This is taken before SetRecordingsFolder, so it shows the state before the search.
            bool lost = brought != null && !brought.Exists;
            int found = Session.SetRecordingsFolder(videos);
            await Task.Delay(400);
            report.AppendLine($"work: the recording was lost {lost}; the folder of the recordings named -> found {found} (must be 1), it is under that folder now: {brought?.Path.StartsWith(videos, StringComparison.OrdinalIgnoreCase)}, the file is there: {brought?.Exists}, its lines are still its own: {brought?.Placed}");
            Directory.CreateDirectory(Path.Combine(videos, "day 2"));
            // Two files with the same name and different content, in different subfolders. The
            // added recording has no fingerprint to tell them apart, so nothing may be found.
            File.WriteAllText(Path.Combine(videos, "day 2", "twin.avi"), "one");
            File.WriteAllText(Path.Combine(videos, "day 1", "twin.avi"), "another");
            Session.Library.Items.Add(new Recording { Path = "X:\\nowhere\\twin.avi", Id = "twin", Width = 640, Height = 480 });
            report.AppendLine($"work: a name borne by two files, no fingerprint -> found {Session.Library.Relocate(videos)} (must be 0)");
            // The twin is taken back out so it does not count in the later ListState.
            Session.Library.Items.RemoveAll(r => r.Id == "twin");

            window.Go("recordings");
            await Task.Delay(600);
            Save(window, Path.Combine(Dir, "scenario-work-brought.png"));
            // Spaces and line breaks are stripped, so an indented "Items": [] matches too.
            report.AppendLine($"work: the folder left behind kept its own list: {File.ReadAllText(Path.Combine(empty, "config", "recordings.json")).Replace(" ", "").Replace("\r", "").Replace("\n", "").Contains("\"Items\":[]")}");
        }
        finally
        {
            // This runs in finally, so the real recordings and work folder come back even when a
            // step threw.
            Session.Settings.RecordingsFolder = recordingsBefore;
            Session.Settings.Save();
            bool done = Session.SetWorkFolder(before);
            await Task.Delay(600);
            string end = ListState();
            // end == start compares the counts and the current name given by ListState, not the
            // recordings themselves.
            report.AppendLine($"work: back -> done {done}, {Paths.DataRoot}, {end}; the same as at the start: {end == start && string.Equals(Paths.DataRoot, home, StringComparison.OrdinalIgnoreCase)}; settings name it: {string.Equals(savedWorkFolder(), before, StringComparison.OrdinalIgnoreCase)}");
            window.Go("settings");
            await Task.Delay(600);
            Save(window, Path.Combine(Dir, "scenario-work-settings.png"));
            window.Go("about");
            await Task.Delay(600);
            Save(window, Path.Combine(Dir, "scenario-work-about.png"));
            // A failure to remove the folder is reported rather than thrown, so the scenario still
            // ends normally.
            try { Directory.Delete(scratch, true); }
            catch (Exception x) { report.AppendLine("work: the check folder was not removed: " + x.Message); }
        }
    }

    /// <summary>The recordings, the placed ones, the counted ones and the current one.</summary>
    private static string ListState() => $"recordings {Session.Library.Items.Count}, placed {Session.Library.Items.Count(r => r.Placed)}, counted {Session.Library.Items.Count(r => r.Counted)}, current {Session.Current?.Name ?? "none"}";

    /// <summary>Camera page: draws a line, a gate and a zone, stretches and moves the line, discards the edits and hovers over a line - reporting what the window shows at each step.</summary>
    private static async Task CameraScenario(MainWindow window, StringBuilder report)
    {
        window.Go("camera");
        await Task.Delay(3500);
        var view = window.View<CameraView>("camera");
        var canvas = view.Canvas;

        // Points are given in frame coordinates and mapped to the control, so the gesture lands
        // the same at any window size. The midpoint makes a track rather than a jump.
        void Drag(string tool, (double X, double Y) from, (double X, double Y) to)
        {
            view.PickTool(tool);
            canvas.Press(canvas.FrameToControl(from.X, from.Y));
            canvas.Drag(canvas.FrameToControl((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            canvas.Drag(canvas.FrameToControl(to.X, to.Y));
            canvas.Release();
        }

        var camera = view.Camera;
        if (camera == null) { report.AppendLine("camera: no camera loaded"); return; }
        // The counts before drawing are kept so the report can show how many the drawing added.
        int linesBefore = camera.Lines.Count, zonesBefore = camera.Zones.Count;
        report.AppendLine($"camera: loaded {camera.Id}, lines {linesBefore}, zones {zonesBefore}, dirty {view.Dirty}");

        // A line, a gate, a zone, drawn by a cursor track.
        Drag("line", (60, 420), (300, 400));
        Drag("gate", (360, 430), (600, 455));
        Drag("zone", (20, 20), (245, 150));
        await Task.Delay(400);
        // This relies on line and gate both being appended to Lines in drawing order, and the zone
        // to Zones.
        var line = camera.Lines[^2];
        var gate = camera.Lines[^1];
        var zone = camera.Zones[^1];
        report.AppendLine($"camera: after drawing lines {camera.Lines.Count} (+{camera.Lines.Count - linesBefore}), zones {camera.Zones.Count} (+{camera.Zones.Count - zonesBefore}), dirty {view.Dirty}");
        report.AppendLine($"camera: line {line.Id} ({line.X1:0},{line.Y1:0})-({line.X2:0},{line.Y2:0}) pos={line.Pos} neg={line.Neg} zone={line.Zone} gate={line.Gate}");
        report.AppendLine($"camera: gate {gate.Id} branch={gate.Branch} gate={gate.Gate} ({gate.X1:0},{gate.Y1:0})-({gate.X2:0},{gate.Y2:0})");
        // A zone stored as 20,20-245,150 with Scale 2 reports as enlarged 450x260.
        report.AppendLine($"camera: zone {zone.Id} {zone.X1},{zone.Y1}-{zone.X2},{zone.Y2} x{zone.Scale} (enlarged {(zone.X2 - zone.X1) * zone.Scale}x{(zone.Y2 - zone.Y1) * zone.Scale})");
        Save(window, Path.Combine(Dir, "scenario-camera-drawn.png"));

        // Stretch the line's end with Select, then move the whole of it by its middle.
        Drag("select", (300, 400), (320, 340));
        report.AppendLine($"camera: end stretched to ({line.X2:0},{line.Y2:0})");
        // The ends are read after the stretch, so the press lands on the line's current middle.
        // The move is +40, +20.
        Drag("select", ((line.X1 + line.X2) / 2, (line.Y1 + line.Y2) / 2),
                       ((line.X1 + line.X2) / 2 + 40, (line.Y1 + line.Y2) / 2 + 20));
        report.AppendLine($"camera: line moved to ({line.X1:0},{line.Y1:0})-({line.X2:0},{line.Y2:0})");
        await Task.Delay(400);
        Save(window, Path.Combine(Dir, "scenario-camera-stretched.png"));

        // Discard puts the document back as it was on disk.
        view.DiscardEdits();
        await Task.Delay(300);
        // The counts come from view.Camera again, not from the camera captured above.
        report.AppendLine($"camera: after discard lines {view.Camera?.Lines.Count}, zones {view.Camera?.Zones.Count}, dirty {view.Dirty}");

        // Hover: the pointer over a line shows its two ends.
        if (view.Camera is { Lines.Count: > 0 } shown)
        {
            var target = shown.Lines[0];
            canvas.Hover(canvas.FrameToControl((target.X1 + target.X2) / 2, (target.Y1 + target.Y2) / 2));
            await Task.Delay(300);
            Save(window, Path.Combine(Dir, "scenario-camera-hover.png"));
            // Hover(null) clears the pointer, so the hover does not show in later shots.
            canvas.Hover(null);
            report.AppendLine($"camera: the pointer over {target.Id}: its ends shown (scenario-camera-hover.png)");
        }
    }

    /// <summary>Count page: counts the current recording through Session.CountAsync, shooting the page once the count passes frame 150 and again at the end.</summary>
    private static async Task CountScenario(MainWindow window, StringBuilder report)
    {
        window.Go("count");
        var recording = Session.Current;
        if (recording == null) { report.AppendLine("count: no recording"); return; }
        CountProgress? last = null;
        Action<CountProgress> watch = p => last = p;
        Session.Counting += watch;
        var run = Session.CountAsync(new[] { recording }, 20);
        // The poll runs at most 240 × 500 ms = 2 minutes. The await below waits for the rest
        // without a limit.
        for (int i = 0; i < 240 && !run.IsCompleted; i++)
        {
            await Task.Delay(500);
            // The running shot is taken once, at the first poll past frame 150. A file of that
            // name already in Dir suppresses it.
            if (last != null && last.Frame > 150 && !File.Exists(Path.Combine(Dir, "scenario-count-running.png")))
                Save(window, Path.Combine(Dir, "scenario-count-running.png"));
        }
        await run;
        Session.Counting -= watch;
        report.AppendLine(last != null
            ? $"count: last progress frame {last.Frame}/{last.Frames}, rate {last.Rate}, backend {last.Backend}, workers {last.Workers}, counts {string.Join(" ", last.Counts.Select(c => c.Key + "=" + c.Value))}"
            : "count: no progress came");
        // What is left in the trial folder of the recording is listed.
        var trialFolder = Path.Combine(Paths.State, "trial", recording.Stem);
        report.AppendLine($"count: trial folder has {(Directory.Exists(trialFolder) ? string.Join(", ", Directory.GetFiles(trialFolder).Select(Path.GetFileName)) : "nothing")}");
        await Task.Delay(500);
        Save(window, Path.Combine(Dir, "scenario-count-done.png"));
    }

    /// <summary>The camera page walked through the recording list: two lines drawn on the first recording, NEXT, AS THE PREVIOUS ONE with a nudge, and so on up to the last one, reporting the lines and their files at each step.</summary>
    private static async Task WalkScenario(MainWindow window, StringBuilder report)
    {
        var items = Session.Library.Items;
        // Three recordings are the minimum: the first is drawn on, the second copied, and the rest
        // walked.
        if (items.Count < 3) { report.AppendLine("walk: needs at least three recordings"); return; }
        Session.Select(items[0]);
        window.Go("camera");
        await Task.Delay(3500);
        var view = window.View<CameraView>("camera");
        var canvas = view.Canvas;
        // "+" marks a placed recording and "-" one without lines, for example "a.avi+, b.avi-".
        string Marks() => string.Join(", ", items.Select(r => r.Name + (r.Placed ? "+" : "-")));
        string Files() => view.Camera == null
            ? "no placement"
            : $"lines {view.Camera.Lines.Count} [{string.Join(" ", view.Camera.Lines.Select(l => $"{l.Id}:{l.Pos}/{l.Neg}"))}], file {Path.GetFileName(view.Camera.File)} {(File.Exists(view.Camera.File) ? "written" : "not written")}, dirty {view.Dirty}";

        void Drag(string tool, (double X, double Y) from, (double X, double Y) to)
        {
            view.PickTool(tool);
            canvas.Press(canvas.FrameToControl(from.X, from.Y));
            canvas.Drag(canvas.FrameToControl((from.X + to.X) / 2, (from.Y + to.Y) / 2));
            canvas.Drag(canvas.FrameToControl(to.X, to.Y));
            canvas.Release();
        }

        report.AppendLine($"walk: list {Marks()}");
        report.AppendLine($"walk: open {view.Recording?.Name}: {Files()}");
        Drag("line", (100, 300), (400, 300));
        Drag("line", (500, 400), (500, 150));
        await Task.Delay(400);
        report.AppendLine($"walk: drawn on {view.Recording?.Name}: {Files()}");
        Save(window, Path.Combine(Dir, "scenario-walk-1-drawn.png"));

        view.Walk(1);
        await Task.Delay(2500);
        report.AppendLine($"walk: after NEXT: list {Marks()}");
        report.AppendLine($"walk: open {view.Recording?.Name}: {Files()}");
        Save(window, Path.Combine(Dir, "scenario-walk-2-empty.png"));

        view.TakeFromPrevious();
        // Pressing at (400,300) grabs the end of the first line drawn above and moves it to
        // (420,330). The guard scenario later expects this recording's first line to end at
        // X2=420.
        Drag("select", (400, 300), (420, 330));
        await Task.Delay(400);
        report.AppendLine($"walk: AS THE PREVIOUS ONE and a nudge on {view.Recording?.Name}: {Files()}");
        Save(window, Path.Combine(Dir, "scenario-walk-3-copied.png"));

        // This starts at index 2, since the second recording was handled above. It stops before a
        // recording named "last.avi", which is never walked to.
        for (int i = 2; i < items.Count && items[i].Name != "last.avi"; i++)
        {
            view.Walk(1);
            await Task.Delay(2500);
            view.TakeFromPrevious();
            await Task.Delay(300);
            report.AppendLine($"walk: NEXT and AS THE PREVIOUS ONE on {view.Recording?.Name}: {Files()}");
        }
        report.AppendLine($"walk: list at the end, the open one not saved yet: {Marks()}");
        foreach (var r in items.Take(2))
        {
            // The first two files are read from disk, so they show what was saved, not what the
            // editor holds.
            var first = Camera.Load(r.LinesFile).Lines[0];
            report.AppendLine($"walk: in the file of {r.Name} the first line ends at {first.X2:0},{first.Y2:0}");
        }
        Save(window, Path.Combine(Dir, "scenario-walk-4-last.png"));
    }

    /// <summary>Guards on unsaved lines: a count or a switch asked for while the lines cannot be saved, the placement cases of tests/placement_cases.json against the window's rules, the keepsake copy beside the recordings and in a chosen folder, a removed lines file brought back, and lines saved while a queue counts. Needs the list the walk scenario leaves.</summary>
    private static async Task GuardScenario(MainWindow window, StringBuilder report)
    {
        var items = Session.Library.Items;
        // At least four recordings are needed, because c is items[3].
        if (items.Count < 4) { report.AppendLine("guard: needs the list the walk scenario leaves"); return; }
        var a = items[0];
        var b = items[1];
        var c = items[3];
        Session.Settings.AtOnce = 1;
        window.Go("camera");
        var panel = window.View<CameraView>("camera");
        var notices = new List<string>();
        Action<string, Level> note = (text, level) => notices.Add($"{level}: {text}");
        Session.Notice += note;
        // What the walk left open is saved first, so selecting a does not start with a pending
        // edit.
        panel.SaveNow();
        Session.Select(a);
        await Task.Delay(2500);

        // A line left without directions cannot be saved: a count must not start from it.
        var line = panel.Camera!.Lines[0];
        // The original X1 and directions are kept so they can be restored at the save below. x0 is
        // also the value the run's copy must keep in guard 02.
        double x0 = line.X1;
        string p0 = line.Pos, n0 = line.Neg;
        line.X1 = 333; line.Pos = ""; line.Neg = "";
        panel.Touched();
        await Session.CountAsync(new[] { a });
        report.AppendLine($"guard 01 {Verdict(a.Runs().Count == 0 && panel.Dirty)}: a count asked for with lines that cannot be saved: runs of {a.Name} {a.Runs().Count} (must be 0), the file still holds X1={LineX(a.LinesFile):0}, the editor is dirty {panel.Dirty}");

        // Another recording chosen with such lines, "save" answered: the open recording stays.
        Dialogs.Answer = _ => true;
        Session.Select(b);
        await Task.Delay(1500);
        Dialogs.Answer = null;
        bool heldWithLinesUnsaved = ReferenceEquals(panel.Recording, a) && ReferenceEquals(Session.Current, a) && panel.Dirty && panel.Camera != null && panel.Camera.Lines[0].X1 == 333;
        report.AppendLine($"guard 05 {Verdict(heldWithLinesUnsaved)}: another recording chosen with lines that cannot be saved, \"save\" answered: the open recording is {panel.Recording?.Name} (must be {a.Name}), the list is on {Session.Current?.Name}, the editor is dirty {panel.Dirty}, its first line is at X1={(panel.Camera != null ? panel.Camera.Lines[0].X1 : -1):0} (must be 333)");
        // If the switch to b went through, a is selected again and the line re-read, because the
        // editor then holds a reloaded document.
        if (!heldWithLinesUnsaved) { Session.Select(a); await Task.Delay(2500); line = panel.Camera!.Lines[0]; }
        // The line is restored before SaveNow, so the lines become savable again.
        line.X1 = x0; line.Pos = p0; line.Neg = n0; panel.Touched();

        panel.SaveNow();
        // Each lines file of the placement cases is read through the window's rules and must be named as the table names it.
        try
        {
            // Each entry of "cases" has "name", "camera" (a lines document) and "problem". A
            // missing "problem" reads as null, which stands for no problem and must match a null
            // Item1 from Broken().
            var placementCases = JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.Root, "tests", "placement_cases.json")))!["cases"]!.AsArray();
            var placementWrong = new List<string>();
            string caseFile = Path.Combine(Paths.State, "placement-case.json");
            foreach (var placementCase in placementCases)
            {
                // Every case goes through the same scratch file under State, which is removed
                // after the loop.
                File.WriteAllText(caseFile, placementCase!["camera"]!.ToJsonString());
                string? expected = (string?)placementCase["problem"];
                string? met;
                try { met = Camera.Load(caseFile).Broken()?.Item1; }
                catch (Exception x) { met = "cannot be read: " + x.Message; }
                if (met != expected)
                    placementWrong.Add($"\"{(string)placementCase["name"]!}\": the window says {met ?? "nothing"}, the table {expected ?? "nothing"}");
            }
            File.Delete(caseFile);
            // This passes only if the table has cases and every one matched.
            report.AppendLine($"guard rules {Verdict(placementWrong.Count == 0 && placementCases.Count > 0)}: {placementCases.Count} lines files of tests\\placement_cases.json through the window's rules, {placementCases.Count - placementWrong.Count} named as the engine's table names them{(placementWrong.Count > 0 ? ": " + string.Join("; ", placementWrong) : "")}");
        }
        catch (Exception x) { report.AppendLine("guard rules FAIL: " + x.Message); }

        // The keepsake copy beside the recordings holds every recording with lines.
        string keepsakeFile = Path.Combine(Path.GetDirectoryName(a.Path)!, Keepsake.FileName);
        var keepsake = File.Exists(keepsakeFile) ? JsonNode.Parse(File.ReadAllText(keepsakeFile))?["recordings"]?.AsObject() : null;
        int placedCount = items.Count(r => r.Placed);
        report.AppendLine($"guard keepsake {Verdict(keepsake?.ContainsKey(a.Fingerprint) == true && keepsake.Count == placedCount)}: {Path.GetFileName(keepsakeFile)} beside the recordings {(keepsake == null ? "is MISSING" : $"holds {keepsake.Count} recordings")} (recordings with lines: {placedCount}); {a.Name} is there by its fingerprint: {keepsake?.ContainsKey(a.Fingerprint) ?? false}");

        // With a folder of the user chosen, a save writes the keepsake copy there.
        string folder = Path.Combine(Paths.State, "keepsake-folder");
        Session.Settings.KeepsakeMode = "folder";
        Session.Settings.KeepsakeFolder = folder;
        // Touched marks the editor dirty, so SaveNow has something to write to the chosen folder.
        panel.Touched();
        panel.SaveNow();
        string chosenKeepsakeFile = Path.Combine(folder, Keepsake.FileName);
        bool atChosenFolder = File.Exists(chosenKeepsakeFile) && JsonNode.Parse(File.ReadAllText(chosenKeepsakeFile))?["recordings"]?.AsObject().ContainsKey(a.Fingerprint) == true;
        report.AppendLine($"guard folder {Verdict(atChosenFolder)}: with the folder of the user chosen, a save wrote the lines of {a.Name} into {chosenKeepsakeFile}: {atChosenFolder}");
        Session.Settings.KeepsakeMode = "beside";
        Session.Settings.KeepsakeFolder = "";

        // A lines file removed outside the program is brought back when its recording is opened.
        string savedLines = File.ReadAllText(b.LinesFile);
        File.Delete(b.LinesFile);
        Session.Select(b);
        await Task.Delay(2500);
        // 420 is the end that the walk scenario's nudge gave the second recording. A file brought
        // back with its own lines must therefore end there.
        bool recalled = File.Exists(b.LinesFile) && Camera.Load(b.LinesFile).Lines[0].X2 == 420;
        report.AppendLine($"guard recall {Verdict(recalled)}: the lines file of {b.Name} was removed and the recording opened: its own lines are back {recalled}, the first line ends at X2={(File.Exists(b.LinesFile) ? Camera.Load(b.LinesFile).Lines[0].X2 : 0):0} (must be 420)");
        // If the file was not brought back, its earlier text is written back so the later steps
        // still have it.
        if (!recalled) File.WriteAllText(b.LinesFile, savedLines);

        // While the first recording is counted, the second is taken off the queue and the lines are saved anew: the run keeps the lines it was counted by.
        Session.Select(a);
        await Task.Delay(2500);
        var work = Session.CountQueueAsync();
        bool countStarted = false;
        // The poll waits at most 4800 × 100 ms = 8 minutes, and the await below then waits for the
        // rest.
        for (int i = 0; i < 4800 && !work.IsCompleted; i++)
        {
            await Task.Delay(100);
            // This acts once, at the first poll where a is being counted and a progress report has
            // arrived. If the queue ends before that, guard 02 reports FAIL instead.
            if (!countStarted && ReferenceEquals(Session.CountingNow, a) && Session.LastCount != null)
            {
                countStarted = true;
                // b is unmarked while a runs. guard 04 then expects no run for b and exactly one
                // for c (items[3]).
                b.Queued = false;
                Session.Library.Save();
                Session.Changed();
                panel.Camera!.Lines[0].X1 = 222;
                panel.Touched();
                report.AppendLine($"guard 02: lines saved while {a.Name} is counted: {panel.SaveNow()}");
            }
        }
        await work;
        await Task.Delay(500);
        var runA = a.Runs().FirstOrDefault();
        report.AppendLine(runA != null
            ? countStarted
                ? $"guard 02 {Verdict(LineX(Path.Combine(runA.Folder, "camera.json")) == x0 && LineX(a.LinesFile) == 222)}: the run folder holds X1={LineX(Path.Combine(runA.Folder, "camera.json")):0} (must be {x0:0}, the lines it was counted by), the lines file holds X1={LineX(a.LinesFile):0} (must be 222)"
                : "guard 02 FAIL: the count ended before the edit could be made"
            : "guard 02 FAIL: NO run of the first recording");
        report.AppendLine($"guard 04 {Verdict(b.Runs().Count == 0 && c.Runs().Count == 1)}: the mark of {b.Name} was taken off while {a.Name} was counted: runs of {b.Name} {b.Runs().Count} (must be 0), of {c.Name} {c.Runs().Count} (must be 1)");
        Session.Notice -= note;
        foreach (string text in notices) report.AppendLine("guard notice: " + text);

        // An edit left unsaved at the close must still reach the lines file; it is read after the window has closed.
        panel.Camera!.Lines[0].X1 = 444;
        panel.Touched();
        AfterClose = () => $"guard 03 {Verdict(LineX(a.LinesFile) == 444)}: after the window closed the lines file holds X1={LineX(a.LinesFile):0} (must be 444)\n";
    }

    /// <summary>OK or FAIL, as a check line reads.</summary>
    private static string Verdict(bool ok) => ok ? "OK" : "FAIL";

    /// <summary>What X1 the first line of a lines file holds.</summary>
    private static double LineX(string file) => Camera.Load(file).Lines[0].X1;

    /// <summary>The queue: counts what is marked, shoots the count page while it runs and after, and reports the notices, the runs of each recording and whether sleep was held off while counting and after.</summary>
    private static async Task QueueScenario(MainWindow window, StringBuilder report)
    {
        window.Go("count");
        var notices = new List<string>();
        Action<string, Level> note = (text, level) => notices.Add($"{level}: {text}");
        Session.Notice += note;
        bool heldWhileCounting = false;
        // |= keeps the flag true once any progress report saw sleep held off.
        Action<CountProgress> watch = _ => heldWhileCounting |= Awake.Held;
        Session.Counting += watch;

        // Which recordings of the queue are placed before the start and after it.
        var queue = Session.Queue();
        report.AppendLine($"queue: {queue.Count} recordings, placed before the start: {string.Join(", ", queue.Select(r => r.Name + (r.Placed ? "+" : "-")))}");
        var work = Session.CountQueueAsync();
        bool shot = false;
        // The poll waits at most 2400 × 500 ms = 20 minutes.
        for (int i = 0; i < 2400 && !work.IsCompleted; i++)
        {
            await Task.Delay(500);
            if (!shot && Session.LastCount != null) { shot = true; Save(window, Path.Combine(Dir, "scenario-queue-running.png")); }
        }
        await work;
        await Task.Delay(500);
        Session.Notice -= note;
        Session.Counting -= watch;
        report.AppendLine($"queue: placed after the start: {string.Join(", ", queue.Select(r => r.Name + (r.Placed ? "+" : "-")))}");
        foreach (string text in notices) report.AppendLine("queue: " + text);
        foreach (var r in queue) report.AppendLine($"queue: {r.Name}: runs {r.Runs().Count}");
        report.AppendLine($"queue: sleep held off while counting {heldWhileCounting}, after the queue {Awake.Held}");
        Save(window, Path.Combine(Dir, "scenario-queue-done.png"));
        window.Go("recordings");
        await Task.Delay(700);
        Save(window, Path.Combine(Dir, "scenario-queue-recordings.png"));
    }

    /// <summary>The setup section: what it says first, then the install button pressed with the question answered yes, the installation watched to its end (an hour at most), and what the section says after that.</summary>
    private static async Task SetupScenario(MainWindow window, StringBuilder report)
    {
        window.Go("setup");
        var view = window.View<SetupView>("setup");
        // The section checks the machine first, so it must be done before it is read.
        async Task WaitReady() { await Task.Delay(1000); for (int i = 0; i < 240 && view.Checking; i++) await Task.Delay(500); await Task.Delay(500); }
        string Reading() => $"{view.SummaryText} | {view.PlanText} | {string.Join(", ", view.PartStates())}";
        await WaitReady();
        report.AppendLine($"setup: before: {Reading()}");
        Save(window, Path.Combine(Dir, "scenario-setup-1-before.png"));
        // With nothing to install, the scenario ends after the first shot.
        if (!view.CanInstallNeeded) { report.AppendLine("setup: INSTALL WHAT IS NEEDED is not enabled: this machine lacks nothing"); return; }
        // The notices an installation reports are written down after it.
        var notices = new List<string>();
        Action<string, Level> note = (text, level) => notices.Add($"{level}: {text}");
        Session.Notice += note;
        var started = DateTime.Now;
        // The question before the download is answered yes, and what it asked is written down.
        Dialogs.Answer = text => { report.AppendLine("setup: asked before the download: " + text.Replace("\n\n", " | ")); return true; };
        view.PressInstallNeeded();
        // This waits up to 40 × 250 ms = 10 s for the installation to start.
        for (int i = 0; i < 40 && !Session.Busy; i++) await Task.Delay(250);
        Dialogs.Answer = null;
        report.AppendLine($"setup: the button pressed, the installation runs: {Session.Busy}");
        // Twenty seconds in, the screen is shot while the installation runs.
        bool shot = false;
        // The installation is watched for at most 60 minutes by the wall clock.
        while (Session.Busy && DateTime.Now - started < TimeSpan.FromMinutes(60))
        {
            await Task.Delay(1000);
            // The running shot is taken once, on the first tick after 20 seconds.
            if (!shot && DateTime.Now - started > TimeSpan.FromSeconds(20)) { shot = true; Save(window, Path.Combine(Dir, "scenario-setup-2-running.png")); }
        }
        report.AppendLine($"setup: the installation ended: {!Session.Busy}, minutes {(DateTime.Now - started).TotalMinutes:0.0}");
        await WaitReady();
        Session.Notice -= note;
        foreach (string text in notices) report.AppendLine("setup: " + text);
        report.AppendLine($"setup: after: {Reading()}");
        report.AppendLine($"setup: the engine is installed {Engine.Installed}, ffmpeg found {Ffmpeg.Ready}, install\\download left behind {Directory.Exists(Paths.Install("download"))}");
        Save(window, Path.Combine(Dir, "scenario-setup-3-after.png"));
    }

    /// <summary>The offer, without downloading: the install button pressed with the question answered no, and what was asked written down.</summary>
    private static async Task OfferScenario(MainWindow window, StringBuilder report)
    {
        window.Go("setup");
        var view = window.View<SetupView>("setup");
        await Task.Delay(1000);
        for (int i = 0; i < 240 && view.Checking; i++) await Task.Delay(500);
        await Task.Delay(500);
        report.AppendLine($"offer: the section says: {view.SummaryText} | {string.Join(", ", view.PartStates())}");
        if (!view.CanInstallNeeded) { report.AppendLine("offer: INSTALL WHAT IS NEEDED is not enabled: this machine lacks nothing, there is no question to ask"); return; }
        string? asked = null;
        // Answering false declines the download, so Session.Busy must stay false.
        Dialogs.Answer = text => { asked = text; return false; };
        view.PressInstallNeeded();
        await Task.Delay(1500);
        Dialogs.Answer = null;
        report.AppendLine("offer: asked before the download: " + (asked ?? "NOTHING WAS ASKED").Replace("\n\n", " | "));
        report.AppendLine($"offer: answered no - an installation runs: {Session.Busy} (must be False), the engine is installed: {Engine.Installed}");
        Save(window, Path.Combine(Dir, "scenario-offer.png"));
        // The question itself is shown on its own and shot; its answer does nothing.
        if (asked != null)
        {
            var dialog = Dialogs.Question(asked, "СКАЧАТЬ И УСТАНОВИТЬ", false, _ => { });
            dialog.Show(window);
            await Task.Delay(700);
            // The dialog is itself a window, so Save renders it on its own.
            Save(dialog, Path.Combine(Dir, "scenario-offer-question.png"));
            dialog.Close();
        }
    }

    /// <summary>Browsing the list with NEXT and PREVIOUS: a step to another recording must change the picture, no picture may be empty, and a recording met twice must show the same picture both times.</summary>
    private static async Task BrowseScenario(MainWindow window, StringBuilder report)
    {
        window.Go("camera");
        await Task.Delay(3500);
        var view = window.View<CameraView>("camera");
        var marks = new List<(string Name, string Frame)>();
        // The first step stays on the current recording, the next five go forward and the last two
        // go back. A recording seen on both the forward and backward legs is compared with itself.
        foreach (var (step, wait) in new (int Step, int Wait)[] { (0, 0), (1, 2500), (1, 2500), (1, 400), (1, 400), (1, 2500), (-1, 2500), (-1, 2500) })
        {
            if (step != 0) view.Walk(step);
            await Task.Delay(wait);
            // A short wait is topped up, so the picture of the new recording is read before it is marked.
            if (wait < 1000) await Task.Delay(2500);
            marks.Add((view.Recording?.Name ?? "?", view.FrameMark()));
            report.AppendLine($"browse: {marks[^1].Name}: picture {marks[^1].Frame}");
        }
        Save(window, Path.Combine(Dir, "scenario-browse.png"));
        // A frozen step is one between neighbours whose names differ but whose pictures are the
        // same.
        int frozenSteps = Enumerable.Range(1, marks.Count - 1).Count(i => marks[i].Name != marks[i - 1].Name && marks[i].Frame == marks[i - 1].Frame);
        int emptyFrames = marks.Count(m => m.Frame is "empty" or "no picture");
        // Every name met more than once must have a single distinct picture.
        int doubled = marks.GroupBy(m => m.Name).Count(g => g.Select(m => m.Frame).Distinct().Count() > 1);
        report.AppendLine($"browse {(frozenSteps == 0 && emptyFrames == 0 && doubled == 0 ? "OK" : "FAIL")}: steps where the recording changed and the picture did not: {frozenSteps}; empty pictures: {emptyFrames}; recordings that showed different pictures on a second visit: {doubled}");
    }

    /// <summary>Training page: marks the first event of the shown run a truck, reports the classes before and after, then takes the mark back by classifying the run anew.</summary>
    private static async Task TrainingScenario(MainWindow window, StringBuilder report)
    {
        window.Go("training");
        await Task.Delay(2500);
        var view = window.View<TrainingView>("training");
        var run = view.ShownRun;
        if (run == null) { report.AppendLine("training: no run of the current recording"); return; }
        report.AppendLine($"training: run {run.Id}, vehicles {view.Vehicles}, disputed {view.Disputed}, tiles {view.Tiles}");
        Save(window, Path.Combine(Dir, "scenario-training.png"));
        string summary = Path.Combine(run.Folder, "summary.json");
        string Classes() => JsonDocument.Parse(File.ReadAllText(summary)).RootElement.GetProperty("classes").ToString();
        report.AppendLine("training: classes before " + Classes());
        int? marked = await view.MarkFirstAsync("truck");
        await Task.Delay(500);
        string review = Path.Combine(run.Folder, "review.csv");
        report.AppendLine($"training: marked event {marked} a truck; review.csv {(File.Exists(review) ? File.ReadAllText(review).Replace("\n", " | ") : "missing")}");
        report.AppendLine("training: classes after " + Classes());
        Save(window, Path.Combine(Dir, "scenario-training-marked.png"));
        // review.csv is removed and classify run again, so the classes are worked out without the
        // mark. The exit code is only reported.
        File.Delete(review);
        int exit = await Engine.RunAsync(new[] { "classify", "--run", run.Folder }, _ => { }, CancellationToken.None);
        report.AppendLine($"training: mark taken back (classify exit {exit}); classes " + Classes());
    }

    /// <summary>Results page: writes the report of all runs and of the shown run into folders beside the bitmaps and lists what was written.</summary>
    private static async Task ReportScenario(MainWindow window, StringBuilder report)
    {
        window.Go("results");
        await Task.Delay(3500);
        var view = window.View<ResultsView>("results");
        string reportFolderBefore = Session.Settings.ReportFolder;
        foreach (bool all in new[] { true, false })
        {
            string folder = Path.Combine(Dir, all ? "report-all" : "report-run");
            // The folder is wiped first, so the list shows only this write.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            bool written = await view.WriteReportAsync(folder, all);
            IEnumerable<string> files = Directory.Exists(folder)
                ? Directory.GetFiles(folder).Select(f => $"{Path.GetExtension(f)} {new FileInfo(f).Length}").OrderBy(f => f)
                : Enumerable.Empty<string>();
            // "ok" needs the write to succeed and exactly two files at the top of the folder.
            // Sheets are counted in every subfolder, and at most six are named.
            report.AppendLine($"report {(all ? "all" : "run")} {(written && files.Count() == 2 ? "ok" : "FAILED")}: {string.Join(", ", files)}");
            string[] sheets = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jpg", SearchOption.AllDirectories) : Array.Empty<string>();
            report.AppendLine($"report {(all ? "all" : "run")} sheets: {sheets.Length} ({string.Join(", ", sheets.Select(Path.GetFileName).Take(6))})");
        }
        await Task.Delay(400);
        Save(window, Path.Combine(Dir, "scenario-report.png"));
        Session.Settings.ReportFolder = reportFolderBefore;
        Session.Settings.Save();
    }

    /// <summary>Camera page: plays the recording in ffplay with the lines laid over it, reports whether it runs and the overlay picture, and stops it.</summary>
    private static async Task PlayerScenario(MainWindow window, StringBuilder report)
    {
        window.Go("camera");
        await Task.Delay(3500);
        var view = window.View<CameraView>("camera");
        var player = view.PlayInFfplay();
        await Task.Delay(4000);
        report.AppendLine(player == null ? "player: ffplay did not start" : player.HasExited ? $"player: ffplay ended at once with code {player.ExitCode}" : "player: ffplay is running");
        string overlay = Path.Combine(Paths.State, "ffplay", "lines.png");
        report.AppendLine($"player: overlay picture {(File.Exists(overlay) ? new FileInfo(overlay).Length + " bytes" : "missing")}");
        try
        {
            // Errors from Kill are ignored, since ffplay can exit between the check and the call.
            if (player != null && !player.HasExited) player.Kill();
        }
        catch { }
    }

    /// <summary>Renders a window at its own scaling and saves it as a PNG.</summary>
    private static void Save(Window window, string path)
    {
        double scale = window.RenderScaling;
        // The size is the bounds in device-independent units times the scaling: 1280×800 at 1.5
        // gives 1920×1200 at 144 dpi. Each side is at least 1 px, so a window with no size still
        // gives a bitmap.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize(Math.Max(1, (int)(window.Bounds.Width * scale)), Math.Max(1, (int)(window.Bounds.Height * scale))),
            new Vector(96 * scale, 96 * scale));
        bitmap.Render(window);
        using var file = File.Create(path);
        bitmap.Save(file);
    }
}
