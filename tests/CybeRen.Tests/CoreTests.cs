/*
 * Checks the core model and file helpers, with the file tests writing into fresh scratch folders
 * under TestRoot.Data. Placement cases are read from a JSON table and replayed through
 * Camera.Load, Broken and Problem. The keepsake test saves lines, remembers them, deletes the
 * lines file and recalls it, then repeats the remembering in folder mode. Relocate is checked
 * before and after a fingerprint is known. Tests that change shared state (Session.Settings, the
 * probe script, the working folder) put it back in finally blocks.
 */
using System.Text.Json.Nodes;
using CybeRen.Core;
using Xunit;

namespace CybeRen.Tests;

public class CoreTests
{
    static string Scratch(string name)
    {
        // The first 8 hex characters of a new Guid make each call's folder unique, so no case sees
        // another case's files.
        var folder = Path.Combine(TestRoot.Data, "core-" + name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Each entry of tests/placement_cases.json becomes one theory row: its name, its camera object
    /// turned back into JSON text, and its problem, which is null when the entry gives none and the
    /// camera is expected to pass.
    /// </summary>
    public static IEnumerable<object?[]> PlacementCases()
        => JsonNode.Parse(File.ReadAllText(Path.Combine(TestRoot.Repo, "tests", "placement_cases.json")))!["cases"]!.AsArray()
            .Select(c => new object?[] { (string)c!["name"]!, c["camera"]!.ToJsonString(), (string?)c["problem"] });

    [Theory]
    [MemberData(nameof(PlacementCases))]
    public void Placement_rules_name_the_tables_problem(string name, string camera, string? problem)
    {
        var file = Path.Combine(Scratch("case"), "case.json");
        File.WriteAllText(file, camera);
        // Broken() gives the failing rule or null; its Name must equal the expected problem, and
        // the failure message names the case and what was found.
        var broken = Camera.Load(file).Broken();
        Assert.True(problem == broken?.Name, $"{name}: {broken?.Name ?? "nothing"}");
        // Problem() on a fresh load is only checked to be null exactly when no problem is
        // expected, not for its text.
        Assert.Equal(problem is null, Camera.Load(file).Problem() is null);
    }

    [Fact]
    public void Keepsake_remembers_the_lines_and_brings_back_a_lost_lines_file()
    {
        var folder = Scratch("keep");
        var video = Path.Combine(folder, "a.avi");
        File.WriteAllText(video, "a stand-in for the recording");
        var recording = new Recording { Path = video, Id = Path.GetFileName(folder), Width = 640, Height = 480 };
        var camera = new Camera { File = recording.LinesFile, Width = 640, Height = 480, Zones = { new Zone { Id = "frame", X2 = 640, Y2 = 480 } } };
        camera.Lines.Add(new CountLine { Id = "N1", Pos = "N1", Zone = "frame", X1 = 400, Y1 = 300, X2 = 420, Y2 = 330 });
        camera.Save();

        // In the default beside mode Remember returns true, stores the same fingerprint
        // Keepsake.Fingerprint computes from the video, and writes cyberen.json beside the video
        // keyed by it.
        Assert.True(Keepsake.Remember(recording));
        Assert.Equal(Keepsake.Fingerprint(video), recording.Fingerprint);
        var kept = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "cyberen.json")))!["recordings"]!.AsObject();
        Assert.True(kept.ContainsKey(recording.Fingerprint));

        File.Delete(recording.LinesFile);
        // With the lines file deleted, Recall writes it back from the keepsake (X2 is still 420);
        // a second Recall, with the file back in place, returns false.
        Assert.True(Keepsake.Recall(recording));
        Assert.Equal(420, Camera.Load(recording.LinesFile).Lines[0].X2);
        Assert.False(Keepsake.Recall(recording));

        // In "folder" mode the same lines go to the chosen folder.
        var chosen = Scratch("chosen");
        Session.Settings.KeepsakeMode = "folder";
        Session.Settings.KeepsakeFolder = chosen;
        // In folder mode Remember returns false yet still writes cyberen.json into the chosen
        // folder; the finally restores beside mode and an empty folder because Session.Settings is
        // shared with later tests.
        try { Assert.False(Keepsake.Remember(recording)); }
        finally { Session.Settings.KeepsakeMode = "beside"; Session.Settings.KeepsakeFolder = ""; }
        Assert.True(JsonNode.Parse(File.ReadAllText(Path.Combine(chosen, "cyberen.json")))!["recordings"]!.AsObject().ContainsKey(recording.Fingerprint));
    }

    [Fact]
    public void Relocate_tells_same_named_files_apart_only_by_fingerprint()
    {
        var videos = Scratch("videos");
        foreach (var (day, text) in new[] { ("day 1", "one"), ("day 2", "another") })
        {
            Directory.CreateDirectory(Path.Combine(videos, day));
            File.WriteAllText(Path.Combine(videos, day, "twin.avi"), text);
        }
        var known = Path.Combine(videos, "day 2", "twin.avi");
        var library = new Library();
        library.Items.Add(new Recording { Path = Path.Combine(videos, "gone", "twin.avi"), Id = "twin" });
        // Two files named twin.avi lie under the videos folder and the recording has no
        // fingerprint, so the name alone moves nothing and Relocate returns 0.
        Assert.Equal(0, library.Relocate(videos));

        // The two twins have different contents, so only the day 2 file matches this fingerprint:
        // Relocate returns 1 and the path becomes that file.
        library.Items[0].Fingerprint = Keepsake.Fingerprint(known);
        Assert.Equal(1, library.Relocate(videos));
        Assert.Equal(known, library.Items[0].Path);
    }

    [Fact]
    public async Task The_machine_probe_answers_though_it_writes_much_to_standard_error()
    {
        // The installed probe script is rewritten in place with a line put before it and restored
        // from probe in the finally.
        var script = Paths.Install("Check-Machine.ps1");
        var probe = File.ReadAllText(script);
        // 256 KB of warnings before the answer, more than a pipe holds.
        File.WriteAllText(script, "head -c 262144 /dev/zero | tr '\\0' w >&2\n" + probe);
        var folder = Environment.CurrentDirectory;
        // The probe's PowerShell is found from the root, the working folder Start.exe gives.
        Environment.CurrentDirectory = TestRoot.Root;
        // WaitAsync bounds the wait at 60 seconds and honours the test's cancellation, so a probe
        // blocked on a full error pipe fails the test instead of hanging it.
        try { Assert.NotNull(await MachineInfo.ReadAsync().WaitAsync(TimeSpan.FromSeconds(60), TestContext.Current.CancellationToken)); }
        finally { Environment.CurrentDirectory = folder; File.WriteAllText(script, probe); }
    }

    [Fact]
    public void A_broken_summary_loads_as_null()
    {
        var file = Path.Combine(Scratch("summary"), "summary.json");
        // The JSON stops after "N1": so parsing fails; Load must give null rather than throw.
        File.WriteAllText(file, "{\"when\": \"2026-12-14T01:30:00\", \"counts\": {\"N1\": ");
        Assert.Null(RunSummary.Load(file));
    }
}
