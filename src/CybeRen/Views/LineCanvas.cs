/*
 * Lets the user edit a camera's count lines and zones in frame coordinates, drawn over a
 * letterboxed frame, and create, pick, drag and delete them with the pointer. Each pointer gesture
 * runs Press, then Drag, then Release. Press sets _grab and _selected, Drag applies pointer
 * movement to the grabbed part, and Release snaps or discards what was drawn and raises the
 * events. Hover runs only between drags and drives the highlight and cursor. Render calls Draw
 * with handles, and outside callers can pass Draw their own scale and origin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CybeRen.Core;

namespace CybeRen.Views;

//
// Редактор линий счёта и зон в кадре камеры.
// Всё в координатах кадра; рисуется поверх кадра с его масштабом.
//
public sealed class LineCanvas: Control
{
    Camera? _camera;
    /// <summary>
    /// Plain strings rather than an enum. Press, Hover and Release compare against these exact
    /// spellings, so any other value behaves like none of the drawing tools.
    /// </summary>
    private string _tool = "select";    //"select" | "line" | "gate" | "zone"
    /// <summary>
    /// Holds a CountLine or a Zone, or null. Drag and Hit use pattern matching on it, so a grab
    /// only acts when the selected object matches the grab kind.
    /// </summary>
    object? _selected;                  //CountLine | Zone
    CountLine? _hover;

    /// <summary>
    /// Records which part Press picked up, so that later Drag calls know what to move. None means
    /// no gesture is in progress.
    /// </summary>
    enum Grab { None, LineStart, LineEnd, LineBody, ZoneCorner, ZoneEdge, NewZone }
    Grab _grab;
    /// <summary>
    /// Index of the grabbed zone corner, in the order built in Hit: 0 top-left, 1 top-right, 2
    /// bottom-right, 3 bottom-left.
    /// </summary>
    int _corner;
    Point _last;        //последняя точка, frame-px
    Point _anchor;      //якорь новой зоны, frame-px

    /// <summary>
    /// Pick radii are in screen pixels, not frame pixels, because they are compared against
    /// ToScreen results. They stay the same size on screen at any zoom.
    /// </summary>
    const double HandleReach = 10;
    const double BodyReach = 7;

    public LineCanvas()
    {
        Focusable = true;                   //клавиатура (Delete) идёт сюда
        ClipToBounds = true;                //подпись линии, ушедшая за кадр, не рисуется поверх справки
    }

    public Camera? Camera
    {
        get => _camera;
        // Clears the selection and hover without raising SelectionChanged, so listeners must
        // refresh themselves after switching cameras.
        set { _camera = value; _selected = null; _hover = null; InvalidateVisual(); }
    }

    public string Tool
    {
        get => _tool;
        set { _tool = value; Cursor = new Cursor(value == "select" ? StandardCursorType.Arrow : StandardCursorType.Cross); }
    }

    /// <summary>
    /// Unlike Select, this setter does not raise SelectionChanged. It is for the owner to set the
    /// selection without getting an echo back.
    /// </summary>
    public object? Selected { get => _selected; set { if (_selected != value) { _selected = value; InvalidateVisual(); } } }

    public event Action? Edited;            //что-то изменилось — нужно перерисовать кадр
    public event Action? SelectionChanged;
    public event Action? Created;           //нарисована новая линия/зона — пора в параметры

    //
    //Геометрия: кадр целиком влезает в контрол.
    //
    double Scale => _camera is { } c && Bounds.Width > 0
        ? Math.Min(Bounds.Width / c.Width, Bounds.Height / c.Height) : 1;
    /// <summary>
    /// Centres the scaled frame. For example, an 800×600 control showing a 1920×1080 frame gets
    /// scale min(0.417, 0.556) = 0.417 and origin (0, 75), which leaves 75 px bands above and
    /// below.
    /// </summary>
    Point Origin => _camera is { } c
        ? new Point((Bounds.Width - c.Width * Scale) / 2, (Bounds.Height - c.Height * Scale) / 2) : default;

    Point ToScreen(double x, double y) => new(Origin.X + x * Scale, Origin.Y + y * Scale);
    Point ToFrame(Point screen)
    {
        var p = new Point((screen.X - Origin.X) / Scale, (screen.Y - Origin.Y) / Scale);
        // Clamping keeps every created or dragged point inside the frame, even when a captured
        // pointer leaves the control.
        return _camera is { } c ? new Point(Math.Clamp(p.X, 0, c.Width), Math.Clamp(p.Y, 0, c.Height)) : p;
    }

    //
    //Кисть — из ресурсов темы; нет такой — белая.
    //
    IBrush Ink(string key) =>
        Application.Current is { } app && app.TryGetResource(key, ActualThemeVariant, out var v) && v is IBrush b
            ? b : Brushes.White;

    Typeface Face =>
        new(Application.Current?.TryGetResource("FontUi", ActualThemeVariant, out var font) == true && font is FontFamily family
            ? family : FontFamily.Default,
            weight: FontWeight.SemiBold);

    public override void Render(DrawingContext context)
    {
        // The transparent fill makes the whole control hit-testable in Avalonia, so clicks on
        // empty areas still reach OnPointerPressed.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        if (_camera == null) return;

        Draw(context, Scale, Origin, handles: true);
    }

    //
    //Рисунок — общий для окна и для картинки в отчёт: сначала зоны, потом линии
    //со стрелками направления и подписями по обе стороны. Ручки — только с handles.
    //
    public void Draw(DrawingContext context, double scale, Point origin, bool handles)
    {
        Point At(double x, double y) => new(origin.X + x * scale, origin.Y + y * scale);
        if (_camera == null) return;

        // Without handles, label size grows with the frame. A 1080-high frame gives 1080/42 ≈ 25.7
        // instead of the on-screen 11.
        double labelSize = handles ? 11 : Math.Max(11, _camera.Height / 42.0);
        foreach (var z in _camera.Zones)
        {
            // A zone that covers the whole frame is not drawn unless it is selected, because its
            // outline would only trace the frame border.
            if (z.X1 <= 0 && z.Y1 <= 0 && z.X2 >= _camera.Width && z.Y2 >= _camera.Height
                && z != _selected) continue;
            var selected = z == _selected;
            var pen = new Pen(Ink(selected ? "Tangerine" : "ZoneInk"), selected ? 2 : 1.5, new DashStyle([5, 4], 0));
            var rect = new Rect(At(z.X1, z.Y1), At(z.X2, z.Y2));
            context.DrawRectangle(null, pen, rect);
            Label(context, $"{z.Id} ×{z.Scale}", rect.TopLeft + new Vector(4, 3),
                Ink(selected ? "Tangerine" : "ZoneInk"), labelSize, false);
            if (handles && selected)
                foreach (var corner in new[] { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft })
                    context.DrawRectangle(Ink("Tangerine"), null, new Rect(corner.X - 4, corner.Y - 4, 8, 8));
        }

        foreach (var l in _camera.Lines)
        {
            var selected = l == _selected;
            var ink = Ink(selected ? "Tangerine" : l.Gate ? "GateInk" : "SectionInk");
            var a = At(l.X1, l.Y1);
            var b = At(l.X2, l.Y2);
            //Чёрная подложка широким пером, цвет линии поверх.
            context.DrawLine(new Pen(Brushes.Black, selected ? 5.5 : 4.5) { LineCap = PenLineCap.Round }, a, b);
            context.DrawLine(new Pen(ink, selected ? 3.5 : 2.5) { LineCap = PenLineCap.Round }, a, b);

            //Стрелки — по нормали к линии, от её середины.
            var len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            if (len > 1)
            {
                // (-dy, dx)/len is the left-hand unit normal of a→b. Pos labels go on that side
                // and Neg labels on the opposite side.
                var normal = new Vector(-(b.Y - a.Y) / len, (b.X - a.X) / len);   //единичная нормаль
                var middle = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                double reach = handles ? 12 : Math.Max(12, _camera.Height / 40.0);
                // offset keeps the arrow base off the line's stroke. reach is the arrow length,
                // and the base half-width is 0.72·reach.
                double offset = handles ? 3.5 : Math.Max(3.5, reach * 0.3);

                Point Head(Vector way)
                {
                    var baseCentre = middle + way * offset;
                    var apex = baseCentre + way * reach;
                    var across = new Vector(-way.Y, way.X) * (reach * 0.72);
                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        ctx.BeginFigure(apex, true);
                        ctx.LineTo(baseCentre + across, true);
                        ctx.LineTo(baseCentre - across, true);
                        ctx.EndFigure(true);
                    }
                    context.DrawGeometry(ink, new Pen(Brushes.Black, 1.2) { LineJoin = PenLineJoin.Round }, geometry);
                    // Returns the apex so the label can be placed just beyond the arrow tip.
                    return apex;
                }

                var tip = Head(normal);
                // A gate shows its branch and the direction on the normal side, and the opposite
                // direction as a muted label at the middle on the other side.
                var primary = l.Gate ? $"{l.Branch} ▸ {(l.PosIsEntry ? "въезд" : "выезд")}" : l.Pos;
                var secondary = l.Gate ? (l.PosIsEntry ? "выезд" : "въезд") : l.Neg;

                Label(context, primary, tip, ink, labelSize, true, normal);
                // A plain line gets a second arrow only when Neg is set. Its label is skipped when
                // it repeats Pos. With Neg empty, secondary is also empty, so the else branch
                // draws only for gates.
                if (!l.Gate && l.Neg.Length > 0)
                {
                    var tip2 = Head(-normal);
                    if (l.Neg != l.Pos)
                        Label(context, l.Neg, tip2, ink, labelSize, true, -normal);
                }
                else if (secondary.Length > 0) Label(context, secondary, middle, Ink("TextMuted"), labelSize - 1, true, -normal);
            }
            if (handles && (selected || l == _hover))
                foreach (var p in new[] { a, b })
                {
                    context.DrawEllipse(Brushes.Black, null, p, 6.5, 6.5);
                    context.DrawEllipse(ink, null, p, 5, 5);
                }
        }
    }

    //
    //Подпись — на тёмной плашке, чтобы читалась поверх кадра.
    //
    void Label(DrawingContext context, string text, Point at, IBrush ink,
               double size, bool centred, Vector? away = null)
    {
        if (text.Length == 0) return;
        var f = new FormattedText(Lang.T(text), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, ink);
        if (away is { } w)
            at += w * (6 + Math.Abs(w.X) * (f.Width / 2 + 3) + Math.Abs(w.Y) * (f.Height / 2 + 1));
        var origin = centred ? new Point(at.X - f.Width / 2, at.Y - f.Height / 2) : at;
        context.FillRectangle(new SolidColorBrush(Colors.Black, 0.62),
            new Rect(origin.X - 3, origin.Y - 1, f.Width + 6, f.Height + 2), 3);
        context.DrawText(f, origin);
    }

    static double Distance(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        // Projects p onto segment ab and clamps t to [0,1]. Passing the same point twice gives a
        // zero-length segment, t = 0, and so a plain point-to-point distance; the endpoint tests
        // rely on this.
        var t = dx * dx + dy * dy <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy), 0, 1);
        var cx = a.X + t * dx;
        var cy = a.Y + t * dy;
        return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    //
    //Ввод. Протаскивание на пустом месте заводит нужное: выбрана «линия» —
    //чертишь линию, выбран выбор — хватаешь готовую.
    //
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a gesture. Focus lets Delete reach this control afterwards.
        if (_camera == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Focus();
        // Capture happens only when Press grabbed something. A miss in select mode leaves the
        // pointer free.
        if (!Press(e.GetPosition(this))) return;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Hover is frozen while dragging, so the highlighted line does not jump to another line
        // the pointer passes over.
        if (_grab == Grab.None) Hover(e.GetPosition(this));
        Drag(e.GetPosition(this));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Hover(null);
    }

    //
    //Под курсором — линия, которую можно схватить: она подсвечивается и (в
    //режиме «выбор») курсор становится «рука».
    //
    public void Hover(Point? screen)
    {
        CountLine? next = null;
        if (_camera != null && screen is { } p && _tool == "select")
            next = _camera.Lines.AsEnumerable().Reverse().FirstOrDefault(line =>
                Distance(p, ToScreen(line.X1, line.Y1), ToScreen(line.X1, line.Y1)) <= HandleReach
                || Distance(p, ToScreen(line.X2, line.Y2), ToScreen(line.X2, line.Y2)) <= HandleReach
                || Distance(p, ToScreen(line.X1, line.Y1), ToScreen(line.X2, line.Y2)) <= BodyReach);
        if (_tool == "select") Cursor = new Cursor(next != null ? StandardCursorType.Hand : StandardCursorType.Arrow);
        // Repaints only when the hovered line actually changes, not on every pointer move.
        if (next == _hover) return;
        _hover = next;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_grab == Grab.None) return;
        // Releasing capture here pairs with the Capture in OnPointerPressed.
        e.Pointer.Capture(null);
        Release();
    }

    public Point FrameToControl(double x, double y) => ToScreen(x, y);

    public bool Press(Point screen)
    {
        if (_camera == null) return false;
        var p = ToFrame(screen);
        _last = p;

        // The drawing tools create the object at the press point and grab its far end or anchor,
        // so the same drag that follows draws it out.
        if (_tool == "line" || _tool == "gate")
        {
            var line = NewLine(_tool == "gate", p);
            _camera.Lines.Add(line);
            Select(line);
            _grab = Grab.LineEnd;
        }
        else if (_tool == "zone")
        {
            // Zone ids are tried in the order "far", "far2", "far3", …. The first id that no zone
            // already uses is taken.
            var number = Enumerable.Range(1, 99).First(n => _camera.Zones.All(z => z.Id != "far" + (n == 1 ? "" : n.ToString())));
            var zone = new Zone { Id = "far" + (number == 1 ? "" : number.ToString()), X1 = (int)p.X, Y1 = (int)p.Y, X2 = (int)p.X, Y2 = (int)p.Y, Scale = 2 };
            _camera.Zones.Add(zone);
            Select(zone);
            _anchor = p;
            _grab = Grab.NewZone;
        }
        else if (!Hit(screen))
        {
            Select(null);
            return false;
        }
        InvalidateVisual();
        return true;
    }

    //
    //Новая линия: одиночная — следующая свободная #N, пара — следующая свободная буква.
    //Линия попадает в наименьшую зону, содержащую точку; вне любой — в первую.
    //
    CountLine NewLine(bool gate, Point at)
    {
        // Zones that contain the point sort by area, and all others get long.MaxValue. The sort is
        // stable, so when no zone contains the point, the first zone in the list is used. This
        // needs at least one zone, and DeleteSelected refuses to remove the last one.
        var zone = _camera!.Zones.OrderBy(z =>
            at.X >= z.X1 && at.X <= z.X2 && at.Y >= z.Y1 && at.Y <= z.Y2 ? (long)(z.X2 - z.X1) * (z.Y2 - z.Y1) : long.MaxValue).First();

        var line = new CountLine { Zone = zone.Id, X1 = at.X, Y1 = at.Y, X2 = at.X, Y2 = at.Y, Gate = gate };
        if (gate)
        {
            // A gate takes the first letter A–Z that no line uses as its Branch, and its id
            // becomes gate-<letter>.
            var branch = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => c.ToString())
                .First(c => _camera.Lines.All(l => l.Branch != c));
            line.Branch = branch;
            line.Id = $"gate-{branch}";
        }
        else
        {
            // A plain line takes the lowest N1…N999 not already used as a line Id. That name is
            // also set as its Pos label.
            var next = Enumerable.Range(1, 999).First(n => _camera.Lines.All(l => l.Id != "N" + n));
            line.Id = line.Pos = "N" + next;
        }
        return line;
    }

    bool Hit(Point screen)
    {
        // Pick priority is line endpoints first, then corners of the selected zone, then line
        // bodies, then zone edges. An endpoint therefore beats the body of a line drawn over it.
        foreach (var line in _camera!.Lines.AsEnumerable().Reverse())
        {
            if (Distance(screen, ToScreen(line.X1, line.Y1), ToScreen(line.X1, line.Y1)) <= HandleReach)
                { Select(line); _grab = Grab.LineStart; return true; }
            if (Distance(screen, ToScreen(line.X2, line.Y2), ToScreen(line.X2, line.Y2)) <= HandleReach)
                { Select(line); _grab = Grab.LineEnd; return true; }
        }
        // Corners are only grabbable on the zone already selected, so a first click on an edge
        // selects the zone and a second click can resize it.
        if (_selected is Zone selected)
        {
            var corners = new[] { ToScreen(selected.X1, selected.Y1), ToScreen(selected.X2, selected.Y1), ToScreen(selected.X2, selected.Y2), ToScreen(selected.X1, selected.Y2) };
            for (int i = 0; i < 4; i++)
                if (Distance(screen, corners[i], corners[i]) <= HandleReach) { _corner = i; _grab = Grab.ZoneCorner; return true; }
        }
        foreach (var line in _camera.Lines.AsEnumerable().Reverse())
            if (Distance(screen, ToScreen(line.X1, line.Y1), ToScreen(line.X2, line.Y2)) <= BodyReach)
                { Select(line); _grab = Grab.LineBody; return true; }
        foreach (var z in _camera.Zones.AsEnumerable().Reverse())
        {
            var a = ToScreen(z.X1, z.Y1);
            var b = ToScreen(z.X2, z.Y1);
            var c = ToScreen(z.X2, z.Y2);
            var d = ToScreen(z.X1, z.Y2);
            if (new[] { (a, b), (b, c), (c, d), (d, a) }.Any(edge => Distance(screen, edge.Item1, edge.Item2) <= BodyReach))
                { Select(z); _grab = Grab.ZoneEdge; return true; }
        }
        return false;
    }

    void Select(object? item)
    {
        if (_selected == item) return;
        _selected = item;
        InvalidateVisual();
        SelectionChanged?.Invoke();
    }

    public void Drag(Point screen)
    {
        if (_camera == null || _grab == Grab.None) return;
        var p = ToFrame(screen);
        // The delta is taken from the previous clamped frame point, not from the press point. Body
        // and edge moves are applied step by step.
        double dx = p.X - _last.X, dy = p.Y - _last.Y;

        switch (_grab)
        {
            case Grab.LineStart when _selected is CountLine l: l.X1 = p.X; l.Y1 = p.Y; break;
            case Grab.LineEnd when _selected is CountLine l: l.X2 = p.X; l.Y2 = p.Y; break;
            case Grab.LineBody when _selected is CountLine l:
                // Limits the shift so both endpoints stay in [0, Width]. With X1 = 10, X2 = 100
                // and dx = −30, dx is clamped to −10.
                dx = Math.Clamp(dx, -Math.Min(l.X1, l.X2), _camera.Width - Math.Max(l.X1, l.X2));
                dy = Math.Clamp(dy, -Math.Min(l.Y1, l.Y2), _camera.Height - Math.Max(l.Y1, l.Y2));
                l.X1 += dx; l.X2 += dx; l.Y1 += dy; l.Y2 += dy;
                break;
            case Grab.NewZone when _selected is Zone z:
                // Rebuilds the rectangle from the anchor and the pointer, so dragging past the
                // anchor in any direction still gives X1 ≤ X2 and Y1 ≤ Y2.
                z.X1 = (int)Math.Min(_anchor.X, p.X); z.X2 = (int)Math.Max(_anchor.X, p.X);
                z.Y1 = (int)Math.Min(_anchor.Y, p.Y); z.Y2 = (int)Math.Max(_anchor.Y, p.Y);
                break;
            case Grab.ZoneCorner when _selected is Zone z:
                // Keeps the zone at least 16 frame px wide and high while a corner is dragged past
                // the opposite side.
                if (_corner is 0 or 3) z.X1 = (int)Math.Min(p.X, z.X2 - 16); else z.X2 = (int)Math.Max(p.X, z.X1 + 16);
                if (_corner is 0 or 1) z.Y1 = (int)Math.Min(p.Y, z.Y2 - 16); else z.Y2 = (int)Math.Max(p.Y, z.Y1 + 16);
                break;
            case Grab.ZoneEdge when _selected is Zone z:
                dx = (int)Math.Clamp(Math.Round(dx), -z.X1, _camera.Width - z.X2);
                dy = (int)Math.Clamp(Math.Round(dy), -z.Y1, _camera.Height - z.Y2);
                z.X1 += (int)dx; z.X2 += (int)dx; z.Y1 += (int)dy; z.Y2 += (int)dy;
                // _last advances only by the shift actually applied. The rounded-off fraction and
                // any clamped excess stay pending for the next move instead of being lost.
                p = new Point(_last.X + dx, _last.Y + dy);
                break;
        }
        _last = p;
        InvalidateVisual();
        Edited?.Invoke();
    }

    public void Release()
    {
        if (_grab == Grab.None) return;
        // With a drawing tool active, every grab came from Press creating a new object, so this
        // release finishes a creation.
        bool created = _tool != "select";
        if (created && _camera is { } c)
        {
            // A line with Manhattan length under 6 frame px counts as a bare click and is removed.
            if (_selected is CountLine l && Math.Abs(l.X2 - l.X1) + Math.Abs(l.Y2 - l.Y1) < 6)
            { c.Lines.Remove(l); _selected = null; }     //щелчок без протяжки — не линия

            if (_selected is Zone zone)
            {
                // A new zone under 16 px in either dimension is discarded, and any other is
                // snapped. In select mode, only a corner resize snaps; edge moves keep the size.
                if (zone.X2 - zone.X1 < 16 || zone.Y2 - zone.Y1 < 16) { c.Zones.Remove(zone); _selected = null; }
                else Snap(zone);
            }
        }
        else if (_selected is Zone dragged && _grab == Grab.ZoneCorner) Snap(dragged);
        _grab = Grab.None;
        InvalidateVisual();
        // On creation SelectionChanged is raised before Created, so listeners already see the new
        // selection when Created arrives.
        if (created) { SelectionChanged?.Invoke(); Created?.Invoke(); }
        Edited?.Invoke();
    }

    //
    //Размер зоны кратен шагу (16 при ×2, иначе 32), и зона не вылезает за кадр.
    //
    void Snap(Zone zone)
    {
        if (_camera == null) return;
        // Snapping rounds to the nearest step with Math.Round's default round-half-to-even, at
        // least one step. With step 16, a width of 40 gives 2.5 → 2 → 32, and 50 gives 3.125 → 3 →
        // 48.
        int step = zone.Scale == 2 ? 16 : 32;
        int width = Math.Max(step, (int)Math.Round((zone.X2 - zone.X1) / (double)step) * step);
        int height = Math.Max(step, (int)Math.Round((zone.Y2 - zone.Y1) / (double)step) * step);
        // Only X2 and Y2 move. A zone at the frame edge is cut to the frame and may then not be a
        // multiple of the step.
        zone.X2 = Math.Min(_camera.Width, zone.X1 + width);
        zone.Y2 = Math.Min(_camera.Height, zone.Y1 + height);
    }

    public bool DeleteSelected()
    {
        if (_camera == null) return false;
        //зону удаляем только пустую и не последнюю.
        if (_selected is CountLine l) _camera.Lines.Remove(l);
        else if (_selected is Zone z && _camera.Zones.Count > 1 && _camera.Lines.All(line => line.Zone != z.Id)) _camera.Zones.Remove(z);
        else return false;
        _selected = null;
        InvalidateVisual();
        SelectionChanged?.Invoke();
        Edited?.Invoke();
        return true;
    }
}
