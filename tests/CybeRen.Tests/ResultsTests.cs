/*
 * Lays out a finished run by hand in the recording's runs folder (camera lines, events, crops,
 * summary) plus a manual reference count, then opens ResultsView and checks its totals and the
 * report it writes. Settings switch car sheets off and truck sheets on, so exactly one sheet image
 * is expected.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using CybeRen.Core;
using CybeRen.Views;
using SkiaSharp;
using Xunit;

namespace CybeRen.Tests;

public class ResultsTests
{
    /// <summary>A run folder as the engine leaves it: the page shows its ИТОГО without the check
    /// line and the manual comparison, and the report leaves a .docx, an .xlsx and the sheets of
    /// the kinds switched on only.</summary>
    [AvaloniaFact]
    public async Task RunCountsComparisonAndReport()
    {
        var video = TestRoot.Sample(Path.Combine(TestRoot.Data, "videos"), "results.mp4");
        var recording = new Recording { Path = video, Id = "results-test", Width = 640, Height = 480, Fps = 25, Seconds = 6 };
        Session.Library.Items.Add(recording);
        var run = Path.Combine(recording.RunsFolder, "20260101-120000_yolo26s");
        Directory.CreateDirectory(Path.Combine(run, "crops"));
        // K1 carries Check, so its crossing is kept out of the total.
        File.WriteAllText(Path.Combine(run, "camera.json"), """
            {"Width":640,"Height":480,"Zones":[{"Id":"frame","X2":640,"Y2":480}],
             "Lines":[{"Id":"N1","X1":320,"Y1":400,"X2":320,"Y2":100,"Pos":"N1","Zone":"frame"},
                      {"Id":"K1","X1":400,"Y1":400,"X2":400,"Y2":100,"Pos":"K1","Zone":"frame","Check":true}]}
            """);
        // Event 3 gives verified as an empty quoted field, which must be read like the bare empty
        // ones above.
        File.WriteAllText(Path.Combine(run, "events.csv"),
            "event,time,frame,track,line,zone,maneuver,detector,verified,class,disputed,w,h,crop\r\n" +
            "1,1.50,37,1,N1,frame,N1,truck,,truck,0,80,50,crops/000001.png\r\n" +
            "2,2.00,50,2,N1,frame,N1,car,,car,0,80,50,crops/000002.png\r\n" +
            "3,2.10,52,1,K1,frame,K1,truck,\"\",truck,0,80,50,crops/000003.png\r\n");
        // One blank 80×50 PNG is written as each of the three crops the events name.
        using (var crop = new SKBitmap(80, 50))
        using (var png = crop.Encode(SKEncodedImageFormat.Png, 100))
            for (var i = 1; i <= 3; i++) File.WriteAllBytes(Path.Combine(run, "crops", $"00000{i}.png"), png.ToArray());
        // The total of 2 counts only N1; K1 is listed under check.
        File.WriteAllText(Path.Combine(run, "summary.json"), """
            {"when":"2026-01-01T12:00:00","model":"yolo26s.pt","counts":{"N1":2,"K1":1},
             "by_class":{"N1":{"truck":1,"car":1},"K1":{"truck":1}},"classes":{"truck":1,"car":1},"total":2,"check":["K1"]}
            """);
        Directory.CreateDirectory(Path.GetDirectoryName(recording.ReferenceFile)!);
        // The manual reference gives 3 for N1, the figure the comparison row is set against.
        File.WriteAllText(recording.ReferenceFile, """{"counts":{"N1":3}}""");
        Session.Settings.SheetsCars = false;
        Session.Settings.SheetsTrucks = true;
        Session.Select(recording);

        var view = new ResultsView();
        new Window { Content = view }.Show();
        var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The label is looked up through Lang.T so the test holds in either language; the text
        // after the first ИТОГО is the run's total.
        var total = texts.IndexOf(Lang.T("ИТОГО"));
        Assert.Equal("2", texts[total + 1]);                     // K1's one is not in it
        var manual = texts.IndexOf(Lang.T("ИТОГО"), total + 1);
        // The second ИТОГО row reads manual 3, counted 2, and their difference 2 − 3 = −1.
        Assert.Equal(new[] { "3", "2", "-1" }, texts.Skip(manual + 1).Take(3));

        var folder = Path.Combine(TestRoot.Data, "report-run");
        Assert.True(await view.WriteReportAsync(folder, false));
        // Order sorts the extensions, so .docx comes before .xlsx.
        Assert.Equal(new[] { ".docx", ".xlsx" }, Directory.GetFiles(folder).Select(Path.GetExtension).Order());
        var sheet = Assert.Single(Directory.GetFiles(folder, "*.jpg", SearchOption.AllDirectories));
        // Only the truck sheet is written, its path carrying the translated name of the kind.
        Assert.Contains(Lang.T("грузовые"), sheet);
    }
}
