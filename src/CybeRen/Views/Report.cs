/*
 * Turns a run's summary, its events CSV and an optional manual count into the tables of the
 * results page and into report files. ManualCount reads the reference JSON and totals it by the
 * same exclusions as the run's own total. CountRows and ManualRows build string rows with a header
 * first and ИТОГО last, and the Word tables and Excel sheets are written from these same rows, so
 * the page and the files agree. Records and Csv parse events.csv into column-named records; Events
 * trims them to known columns and Excel lists them all. Sheets draws contact sheets of vehicle
 * crops with SkiaSharp and saves them as JPEG.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CybeRen.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace CybeRen.Views;

/// <summary>
/// The manual count of a recording (reference/&lt;lines stem&gt;/&lt;recording stem&gt;.json):
/// counts by maneuver, and by maneuver and class where the file has them.
/// </summary>
sealed class ManualCount
{
    /// <summary>
    /// Maneuver name to count; the keys are matched directly against the run summary's maneuver
    /// keys in Total and ManualRows.
    /// </summary>
    [JsonPropertyName("counts")] public Dictionary<string, int> Counts { get; set; } = new();
    /// <summary>
    /// Maneuver to class to count; a maneuver missing here gets no class rows in ManualRows.
    /// </summary>
    [JsonPropertyName("by_class")] public Dictionary<string, Dictionary<string, int>> ByClass { get; set; } = new();

    /// <summary>Null when there is no file or it cannot be read.</summary>
    public static ManualCount? Load(string file)
    {
        // A missing file gives null without a log entry; a file that fails to read or parse is
        // logged and also gives null, so callers only test for null.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<ManualCount>(File.ReadAllText(file)) : null; }
        catch (Exception ex) { Log.Warn("reference: " + ex.Message); return null; }
    }

    /// <summary>
    /// The manual ИТОГО by the rule the engine's total follows: check lines left out, and at
    /// gates only the entries, so a vehicle is counted once.
    /// </summary>
    public int Total(RunSummary run) => Counts
        .Where(kv => !run.Check.Contains(kv.Key) && !kv.Key.EndsWith(":out") && !kv.Key.Contains(" → "))
        .Sum(kv => kv.Value);
}

/// <summary>
/// The tables the results page shows, and the report written from them: a Word file, an Excel
/// file and the audit sheets (crops of the counted vehicles) as JPEG.
/// </summary>
static class Report
{
    /// <summary>One run of the report with the picture of its lines (PNG, null when none).</summary>
    public sealed record Part(Run Run, byte[]? Picture);

    /// <summary>
    /// The four known kinds in a fixed order; ClassOrder puts them first, and Sheets draws only
    /// these, in this order.
    /// </summary>
    static readonly string[] Kinds = { "car", "truck", "bus", "motorcycle" };

    /// <summary>
    /// A class outside the four kinds is shown by its raw key.
    /// </summary>
    public static string ClassName(string cls) => cls switch
    {
        "car" => Lang.T("легковые"),
        "truck" => Lang.T("грузовые"),
        "bus" => Lang.T("автобусы"),
        "motorcycle" => Lang.T("мотоциклы"),
        _ => cls,
    };

    /// <summary>Known kinds first in their fixed order, the others after them by name.</summary>
    static List<string> ClassOrder(IEnumerable<string> classes)
    {
        // The set drops repeats, so a class seen in several maneuvers gets one column. Example:
        // bus, van, car, bike gives car, bus, bike, van: known kinds in Kinds order, then the rest
        // sorted ordinally.
        var set = classes.ToHashSet();
        return Kinds.Where(set.Contains).Concat(set.Except(Kinds).OrderBy(c => c, StringComparer.Ordinal)).ToList();
    }

    /// <summary>
    /// 5 gives "+5", -3 gives "-3", 0 gives "0". The leading plus also keeps Excel's Cell from
    /// storing a difference as a number.
    /// </summary>
    public static string Signed(int n) => n > 0 ? "+" + N(n) : N(n);

    static string N(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Counted 110 against manual 100 gives "+10.0%", 90 gives "-10.0%", and equal counts give "0%"
    /// through the third format section. Manual 0 gives an empty string, so there is no division by
    /// zero.
    /// </summary>
    static string Share(int counted, int manual)
        => manual > 0 ? ((double)(counted - manual) / manual).ToString("+0.0%;-0.0%;0%", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Counts by maneuver and class: a header row, a row per maneuver in the usual order, check
    /// lines marked, and the ИТОГО row without them (the run's total and its classes).
    /// </summary>
    public static List<string[]> CountRows(RunSummary s)
    {
        // Columns come from every maneuver's classes and from the run's class totals, so a class
        // seen only in the totals still gets a column.
        var classes = ClassOrder(s.ByClass.Values.SelectMany(d => d.Keys).Concat(s.Classes.Keys));
        // The mark column exists only when the run has check lines; otherwise every row is one
        // cell shorter.
        var check = s.Check.Count > 0;
        var rows = new List<string[]>();
        // Every row goes through here, so all rows have the same width: name, total, one cell per
        // class, and the mark cell when check is set.
        string[] Row(string name, string total, IEnumerable<string> byClass, string mark)
            => [name, total, .. byClass, .. check ? new[] { mark } : []];
        rows.Add(Row(Lang.T("МАНЁВР"), Lang.T("ВСЕГО"), classes.Select(c => ClassName(c).ToUpperInvariant()), ""));
        foreach (var key in RunSummary.Ordered(s.Counts.Keys))
        {
            s.ByClass.TryGetValue(key, out var by);
            // A maneuver without class counts gets blank class cells rather than zeros.
            rows.Add(Row(key, N(s.Counts[key]), classes.Select(c => by == null ? "" : N(by.GetValueOrDefault(c))),
                s.Check.Contains(key) ? Lang.T("контрольная") : ""));
        }
        // The total row takes the run's own Total and class totals instead of summing the rows
        // above, so check lines stay out of it.
        rows.Add(Row(Lang.T("ИТОГО"), N(s.Total), classes.Select(c => N(s.Classes.GetValueOrDefault(c))), ""));
        return rows;
    }

    /// <summary>
    /// Manual against counted by maneuver (and by class where the manual file has classes), with
    /// the difference, and the ИТОГО row without check lines.
    /// </summary>
    public static List<string[]> ManualRows(ManualCount m, RunSummary s)
    {
        var rows = new List<string[]> { new[] { Lang.T("МАНЁВР"), Lang.T("ВРУЧНУЮ"), Lang.T("ПОСЧИТАНО"), Lang.T("РАЗНИЦА"), "%" } };
        // A null manual means the manual file lacks the maneuver: "—" is shown, and the difference
        // and share stay blank. Example: manual 20, counted 23 gives "20", "23", "+3", "+15.0%".
        string[] Row(string name, int? manual, int counted)
            => [name, manual is int v ? N(v) : "—", N(counted), manual is int w ? Signed(counted - w) : "", manual is int x ? Share(counted, x) : ""];
        // Maneuvers from both sides are listed, so one that only the run counted, or only the
        // manual file has, still gets a row; a maneuver missing from the run counts 0.
        foreach (var key in RunSummary.Ordered(m.Counts.Keys.Union(s.Counts.Keys)))
        {
            rows.Add(Row(key, m.Counts.TryGetValue(key, out var v) ? v : null, s.Counts.GetValueOrDefault(key)));
            // Class rows follow only for maneuvers that the manual file splits by class.
            if (!m.ByClass.TryGetValue(key, out var manual)) continue;
            s.ByClass.TryGetValue(key, out var counted);
            // Classes from both sides are merged. A class the manual side lacks reads as 0 there,
            // not "—", and the counted side reads 0 when the run has no split for the maneuver.
            foreach (var cls in ClassOrder(manual.Keys.Concat(counted?.Keys ?? Enumerable.Empty<string>())))
                rows.Add(Row("   " + key + " · " + ClassName(cls), manual.GetValueOrDefault(cls), counted?.GetValueOrDefault(cls) ?? 0));
        }
        // Total takes the run because which lines are check lines comes from the run, so both
        // totals leave the same lines out.
        rows.Add(Row(Lang.T("ИТОГО"), m.Total(s), s.Total));
        return rows;
    }

    /// <summary>A CSV file of the run (events.csv, review.csv) as records by column name; empty when the file is missing.</summary>
    public static List<Dictionary<string, string>> Records(string file)
    {
        if (!File.Exists(file)) return new();
        var rows = Csv(File.ReadAllText(file, Encoding.UTF8));
        if (rows.Count == 0) return new();
        // The header's names become the record keys; a header that repeats a name makes
        // ToDictionary throw.
        var head = rows[0];
        // Csv turns a blank line into one empty field, and this filter drops it. Short rows are
        // padded with empty strings and fields past the header are ignored, so every record has
        // exactly the header's keys.
        return rows.Skip(1).Where(r => r.Length > 1 || r[0].Length > 0)
            .Select(r => head.Select((h, i) => (h, v: i < r.Length ? r[i] : "")).ToDictionary(p => p.h, p => p.v))
            .ToList();
    }

    /// <summary>
    /// CSV column and the title shown for it; the order here is the order of the table's columns.
    /// </summary>
    static readonly (string Column, string Title)[] EventColumns =
    {
        ("event", "№"), ("time", "ВРЕМЯ, С"), ("line", "ЛИНИЯ"), ("zone", "ЗОНА"), ("maneuver", "МАНЁВР"),
        ("class", "КЛАСС"), ("detector", "ДЕТЕКТОР"), ("verified", "МОДЕЛЬ КЛАССОВ"), ("disputed", "СПОР"),
    };

    /// <summary>The events table: header, the first <paramref name="limit"/> rows, and how many there are.</summary>
    public static (string[] Head, List<string[]> Rows, int All) Events(string file, int limit)
    {
        var records = Records(file);
        // Columns are kept only if the first record has them; with no records every column stays,
        // so the header still shows all titles.
        var columns = EventColumns.Where(c => records.Count == 0 || records[0].ContainsKey(c.Column)).ToList();
        // A missing value reads as an empty string; the third item is the full record count, used
        // in the shown-first-N note.
        return (columns.Select(c => Lang.T(c.Title)).ToArray(),
            records.Take(limit).Select(r => columns.Select(c => r.GetValueOrDefault(c.Column) ?? "").ToArray()).ToList(),
            records.Count);
    }

    /// <summary>CSV as the csv module writes it: commas, fields in quotes with doubled quotes inside.</summary>
    public static List<string[]> Csv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        // True between an opening and a closing quote; inside, commas and line breaks are kept as
        // text.
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                // Two quotes in a row inside a quoted field stand for one quote, so a""b gives
                // a"b; a single quote ends the quoted part.
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (ch is '\n' or '\r')
            {
                // \r\n counts as one line break, so Windows line ends give no empty rows; a lone
                // \r or \n also ends a row.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row.ToArray()); row.Clear();
            }
            else field.Append(ch);
        }
        // Text without a final line break still keeps its last row; when the text ends in a break,
        // nothing is pending and no empty row is added.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row.ToArray()); }
        return rows;
    }

    static string Heading(Run run)
        => Lang.F("Прогон {0}: {1}, модель {2}", run.Id, run.Summary.When.ToString("dd.MM.yyyy HH:mm:ss"), Path.GetFileNameWithoutExtension(run.Summary.Model));

    // ---------------------------------------------------------------- Word

    public static void Word(string file, Recording recording, IReadOnlyList<Part> parts, ManualCount? manual)
    {
        // The package is disposed when the method returns, which is when OpenXML writes it to the
        // file.
        using var doc = WordprocessingDocument.Create(file, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new W.Body();
        main.Document = new W.Document(body);
        // WordprocessingML font sizes are in half-points, so 32 here is 16 pt and 26 for run
        // headings is 13 pt.
        body.Append(Para(Lang.F("Итоги счёта: {0}", recording.Name), true, 32));
        body.Append(Para(recording.Path));
        // Picture ids start at 1 and rise with each picture, giving every drawing its own id.
        uint pictureId = 0;
        foreach (var part in parts)
        {
            var s = part.Run.Summary;
            body.Append(Para(Heading(part.Run), true, 26));
            if (part.Picture != null) body.Append(Picture(main, part.Picture, ++pictureId));
            body.Append(Para(Lang.T("Итоги по манёврам и классам. Контрольные линии в строку ИТОГО не входят."), true));
            body.Append(Table(CountRows(s)));
            body.Append(Para(Lang.T("Сверка с ручным подсчётом"), true));
            if (manual != null) body.Append(Table(ManualRows(manual, s)));
            else body.Append(Para(Lang.T("Ручного подсчёта для этой записи нет.")));
        }
        main.Document.Save();
    }

    /// <summary>
    /// Space=Preserve keeps leading spaces, which the indented class rows from ManualRows depend
    /// on.
    /// </summary>
    static W.Paragraph Para(string text, bool bold = false, int halfPoints = 0)
    {
        var props = new W.RunProperties();
        if (bold) props.Append(new W.Bold());
        if (halfPoints > 0) props.Append(new W.FontSize { Val = halfPoints.ToString(CultureInfo.InvariantCulture) });
        return new W.Paragraph(new W.Run(props, new W.Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    static W.Table Table(IReadOnlyList<string[]> rows)
    {
        // Border sizes are in eighths of a point, so 4 draws half-point lines on every edge and
        // between all cells.
        var table = new W.Table(new W.TableProperties(new W.TableBorders(
            new W.TopBorder { Val = W.BorderValues.Single, Size = 4U }, new W.LeftBorder { Val = W.BorderValues.Single, Size = 4U },
            new W.BottomBorder { Val = W.BorderValues.Single, Size = 4U }, new W.RightBorder { Val = W.BorderValues.Single, Size = 4U },
            new W.InsideHorizontalBorder { Val = W.BorderValues.Single, Size = 4U }, new W.InsideVerticalBorder { Val = W.BorderValues.Single, Size = 4U })),
            new W.TableGrid(Enumerable.Range(0, rows.Max(r => r.Length)).Select(_ => new W.GridColumn())));
        // The first and last rows are bold; for CountRows and ManualRows the last row is ИТОГО.
        for (var r = 0; r < rows.Count; r++)
        {
            var row = new W.TableRow();
            foreach (var text in rows[r]) row.Append(new W.TableCell(Para(text, r == 0 || r == rows.Count - 1)));
            table.Append(row);
        }
        return table;
    }

    /// <summary>A PNG as an inline picture 16 cm wide.</summary>
    static W.Paragraph Picture(MainDocumentPart main, byte[] png, uint id)
    {
        // The image part holds the PNG bytes; SkiaSharp decodes them again only to learn the
        // picture's size.
        var image = main.AddImagePart(ImagePartType.Png);
        using (var stream = new MemoryStream(png)) image.FeedData(stream);
        using var bitmap = SKBitmap.Decode(png);
        // Sizes are in EMU, 360000 per centimetre, so the width is 5760000. The height keeps the
        // aspect: 1920×1080 gives 3240000, or 9 cm. A PNG that can't be decoded gets a 3:4 height
        // of 12 cm.
        long cx = 16 * 360000L, cy = bitmap != null && bitmap.Width > 0 ? cx * bitmap.Height / bitmap.Width : cx * 3 / 4;
        var graphic = new A.Graphic(new A.GraphicData(new PIC.Picture(
            new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "lines.png" }, new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(new A.Blip { Embed = main.GetIdOfPart(image) }, new A.Stretch(new A.FillRectangle())),
            new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });
        // The extent repeats the transform's cx and cy; the picture sits in the text flow with no
        // gap around it.
        var inline = new DW.Inline(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
            new DW.DocProperties { Id = id, Name = "lines " + id },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            graphic)
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U };
        return new W.Paragraph(new W.Run(new W.Drawing(inline)));
    }

    // ---------------------------------------------------------------- Excel

    /// <summary>One sheet per run: counts, the manual check and every event.</summary>
    public static void Excel(string file, Recording recording, IReadOnlyList<Part> parts, ManualCount? manual)
    {
        using var doc = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook);
        var book = doc.AddWorkbookPart();
        book.Workbook = new X.Workbook();
        var sheets = book.Workbook.AppendChild(new X.Sheets());
        var names = new HashSet<string>();
        uint sheetId = 0;
        foreach (var part in parts)
        {
            var s = part.Run.Summary;
            // Title, run heading and a blank row; a blank row becomes an empty Row element.
            var rows = new List<string[]> { new[] { Lang.F("Итоги счёта: {0}", recording.Name) }, new[] { Heading(part.Run) }, Array.Empty<string>() };
            rows.AddRange(CountRows(s));
            rows.Add(Array.Empty<string>());
            rows.Add(new[] { Lang.T("Сверка с ручным подсчётом") });
            if (manual != null) rows.AddRange(ManualRows(manual, s));
            else rows.Add(new[] { Lang.T("Ручного подсчёта для этой записи нет.") });
            rows.Add(Array.Empty<string>());
            rows.Add(new[] { Lang.T("События") });
            // int.MaxValue takes every event, and the record count is not needed here.
            var (head, events, _) = Events(part.Run.EventsFile, int.MaxValue);
            rows.Add(head);
            rows.AddRange(events);

            var data = new X.SheetData();
            for (var r = 0; r < rows.Count; r++)
            {
                // Rows are numbered from 1 and cells are named by Column, so c = 1 in r = 2 gives
                // B3.
                var row = new X.Row { RowIndex = (uint)(r + 1) };
                for (var c = 0; c < rows[r].Length; c++) row.Append(Cell(Column(c) + (r + 1), rows[r][c]));
                data.Append(row);
            }
            var sheet = book.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new X.Worksheet(data);
            // Sheet names: at most 31 characters, none of []:*?/\ and no two alike.
            var name = new string(part.Run.Id.Where(ch => !"[]:*?/\\".Contains(ch)).Take(28).ToArray());
            while (!names.Add(name)) name = name[..Math.Min(name.Length, 26)] + " " + names.Count;
            // SheetId counts 1, 2, 3 in the order of the parts; Id ties the sheet entry to its
            // worksheet part.
            sheets.Append(new X.Sheet { Id = book.GetIdOfPart(sheet), SheetId = ++sheetId, Name = name });
        }
        book.Workbook.Save();
    }

    /// <summary>
    /// Text that parses as an invariant number is stored as a number, such as counts, times and
    /// "-3". Text starting with "+" stays text, so "+3" from Signed keeps its sign. "—", names and
    /// empty strings are also text.
    /// </summary>
    static X.Cell Cell(string reference, string text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !text.StartsWith('+')
            ? new X.Cell { CellReference = reference, DataType = X.CellValues.Number, CellValue = new X.CellValue(number) }
            : new X.Cell { CellReference = reference, DataType = X.CellValues.InlineString, InlineString = new X.InlineString(new X.Text(text)) };

    /// <summary>
    /// A zero-based index becomes letters in base 26 with no zero digit: 0 gives A and 25 gives Z.
    /// For 26, the index becomes 27, (27-1)%26 = 0 gives A, then (27-1)/26 = 1 gives another A, so
    /// the result is AA.
    /// </summary>
    static string Column(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
        return name;
    }

    // ---------------------------------------------------------------- audit sheets

    const int SheetColumns = 6, SheetRows = 5, TileW = 220, TileH = 196, ImageH = 160, Margin = 16, HeadH = 40;

    /// <summary>
    /// Contact sheets of the crops of the run's counted vehicles of the given kinds, a sheet of up
    /// to 30 per kind and page, as JPEG in <paramref name="folder"/>. Earlier sheets of the run go first.
    /// </summary>
    public static void Sheets(string folder, Recording recording, Run run, ISet<string> kinds)
    {
        // Earlier sheets of this run are deleted first. Their names start with the run id and a
        // space, as the names written below do, so a run with fewer pages than before leaves none
        // behind.
        if (Directory.Exists(folder))
            foreach (var old in Directory.EnumerateFiles(folder, run.Id + " *.jpg")) File.Delete(old);
        // Events are kept when their class is chosen and their crop file exists. A missing crop
        // value points at the run folder itself, and File.Exists is false for a folder.
        var records = Records(run.EventsFile)
            .Where(r => kinds.Contains(r.GetValueOrDefault("class") ?? "") && File.Exists(Path.Combine(run.Folder, r.GetValueOrDefault("crop") ?? "")))
            .ToList();
        // With nothing to draw no folder is made, but the run's old sheets are already gone.
        if (records.Count == 0) return;
        Directory.CreateDirectory(folder);
        // This is the typeface the font manager finds for a Cyrillic letter, so the captions draw;
        // the default is used when none is found.
        using var typeface = SKFontManager.Default.MatchCharacter('Ж') ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 15);
        using var small = new SKFont(typeface, 12);
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var frame = new SKPaint { Color = SKColors.Gray, IsStroke = true, StrokeWidth = 1 };
        using var picture = new SKPaint { FilterQuality = SKFilterQuality.Medium };
        foreach (var kind in Kinds.Where(kinds.Contains))
        {
            var ofKind = records.Where(r => r["class"] == kind).ToList();
            // Ceiling division by 30 tiles per page: 31 crops give 2 pages.
            var pages = (ofKind.Count + SheetColumns * SheetRows - 1) / (SheetColumns * SheetRows);
            for (var page = 0; page < pages; page++)
            {
                var tiles = ofKind.Skip(page * SheetColumns * SheetRows).Take(SheetColumns * SheetRows).ToList();
                // Only rows in use get height. The second page of 31 crops has 1 tile and 1 row,
                // so it is 1352×268: 2·16+6·220 wide and 2·16+40+196 high.
                var rowsUsed = (tiles.Count + SheetColumns - 1) / SheetColumns;
                var info = new SKImageInfo(Margin * 2 + SheetColumns * TileW, Margin * 2 + HeadH + rowsUsed * TileH);
                using var surface = SKSurface.Create(info);
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.White);
                canvas.DrawText(Lang.F("{0} · прогон {1} · {2} · лист {3} из {4}", recording.Stem, run.Id, ClassName(kind), page + 1, pages),
                    Margin, Margin + 20, font, ink);
                for (var i = 0; i < tiles.Count; i++)
                {
                    // Tiles fill rows of 6 from the left: i = 6 starts the second row at x = 16, y
                    // = 16+40+196 = 252.
                    var x = Margin + i % SheetColumns * TileW;
                    var y = Margin + HeadH + i / SheetColumns * TileH;
                    // The box is the tile minus 4 px at the sides and top, 212×160, leaving room
                    // below for the caption.
                    var box = new SKRect(x + 4, y + 4, x + TileW - 4, y + 4 + ImageH);
                    canvas.DrawRect(box, frame);
                    // A crop that fails to decode leaves its frame empty but still gets its
                    // caption.
                    using (var crop = SKBitmap.Decode(Path.Combine(run.Folder, tiles[i]["crop"])))
                        if (crop != null && crop.Width > 0 && crop.Height > 0)
                        {
                            // Fitted into the box, aspect kept, centred.
                            var scale = Math.Min(box.Width / crop.Width, box.Height / crop.Height);
                            // Example: a 424×160 crop gets scale min(0.5, 1) = 0.5 and is drawn
                            // 212×80, centred in the box.
                            float w = crop.Width * scale, h = crop.Height * scale;
                            canvas.DrawBitmap(crop, SKRect.Create(box.MidX - w / 2, box.MidY - h / 2, w, h), picture);
                        }
                    var t = tiles[i];
                    canvas.DrawText($"#{t.GetValueOrDefault("event")}  {t.GetValueOrDefault("maneuver")}  {t.GetValueOrDefault("time")}", x + 4, y + ImageH + 22, small, ink);
                }
                using var image = surface.Snapshot();
                // JPEG quality 85 out of 100.
                using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 85);
                // The run id, the class's display name and a page number from 1; the deletion
                // pattern above relies on the leading run id.
                File.WriteAllBytes(Path.Combine(folder, $"{run.Id} {ClassName(kind)} {page + 1}.jpg"), jpeg.ToArray());
            }
        }
    }
}
