using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>
/// The small builders every code-built view uses, so cards, buttons, chips and texts look alike.
/// Texts put on controls here stay Russian source; Lang.Walk translates the finished tree.
/// A label is "TEXT", "icon:NAME" (icon only) or "icon:NAME|TEXT" (icon, then text).
/// </summary>
public static class Ui
{
    public static TextBlock Text(string text, string cls)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.Classes.Add(cls);
        return block;
    }

    /// <summary>A muted explanation that wraps.</summary>
    public static TextBlock Note(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.Classes.Add("note");
        return block;
    }

    /// <summary>A card: its title (carrying the tip) over the content.</summary>
    public static Border Card(string title, Control content, string? tip = null)
    {
        var head = Text(title, "cardtitle");
        if (tip != null) ToolTip.SetTip(head, tip);
        var card = new Border { Child = new StackPanel { Spacing = 8, Children = { head, content } } };
        card.Classes.Add("card");
        return card;
    }

    public static StackPanel VStack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Spacing = spacing };
        stack.Children.AddRange(children);
        return stack;
    }

    /// <summary>A row; its children are centred vertically.</summary>
    public static StackPanel HStack(double spacing, params Control[] children)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) child.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.AddRange(children);
        return stack;
    }

    /// <summary>A row that wraps; the children bring their own margins.</summary>
    public static WrapPanel Wrap(params Control[] children)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        wrap.Children.AddRange(children);
        return wrap;
    }

    /// <summary>A horizontal separator line.</summary>
    public static Control Rule()
    {
        var rule = new Border();
        rule.Classes.Add("rule");
        return rule;
    }

    /// <summary>A button; <paramref name="kind"/> is a space-separated list of classes, <paramref name="icon"/> a leading icon.</summary>
    public static Button Btn(string text, Action click, string? kind = null, string? tip = null, string? icon = null)
    {
        var button = new Button { Content = BuildContent(text, icon, 13) };
        AddClasses(button, kind);
        if (tip != null) ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A button with only an icon; <paramref name="tabStop"/> false leaves it out of the Tab order.</summary>
    public static Button IconBtn(string icon, Action click, string? kind = null, string? tip = null, bool tabStop = true, double size = 13)
    {
        var button = new Button { Content = Icon(icon, size), IsTabStop = tabStop };
        AddClasses(button, kind);
        if (tip != null) ToolTip.SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A toggle chip. An accent chip carries a dot that App tints with "Tangerine" (the ellipse
    /// in a presenter named PART_ToggleIconPresenter); the styles show it only when checked.
    /// </summary>
    public static ToggleButton Chip(string label, string? tip = null, bool accent = false)
    {
        var content = BuildContent(label, null, 13);
        var chip = new ToggleButton { Content = content };
        chip.Classes.Add("chip");
        if (accent)
        {
            chip.Classes.Add("accent");
            var dot = new ContentControl { Name = "PART_ToggleIconPresenter", Content = new Ellipse { Width = 6, Height = 6 },
                VerticalAlignment = VerticalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { dot } };
            row.Children.Add(content as Control ?? new TextBlock { Text = (string)content, VerticalAlignment = VerticalAlignment.Center });
            chip.Content = row;
        }
        if (tip != null) ToolTip.SetTip(chip, tip);
        return chip;
    }

    /// <summary>A row of exclusive toggle chips.</summary>
    public sealed class ChipGroup
    {
        readonly List<ToggleButton> _chips = new();

        public WrapPanel Panel { get; } = new() { Orientation = Orientation.Horizontal, ItemSpacing = 4, LineSpacing = 4 };

        /// <summary>Raised with the id of the chip picked by a click or by Select(id, fire: true).</summary>
        public event Action<string>? Changed;

        public ChipGroup(IEnumerable<(string Id, string Label, string Tip)> items, string selected, bool accent)
        {
            foreach (var (id, label, tip) in items)
            {
                var chip = Chip(label, tip, accent);
                chip.Tag = id;
                chip.IsChecked = id == selected;
                // The toggle has flipped by the time Click comes: a chip that is now unchecked was
                // the one already picked, so it is checked again and nothing changes.
                chip.Click += (_, _) => Select(id, fire: chip.IsChecked == true);
                _chips.Add(chip);
                Panel.Children.Add(chip);
            }
        }

        public void Select(string id, bool fire)
        {
            foreach (var chip in _chips) chip.IsChecked = (string)chip.Tag! == id;
            if (fire) Changed?.Invoke(id);
        }

        public void SetEnabled(string id, bool enabled)
        {
            foreach (var chip in _chips.Where(c => (string)c.Tag! == id)) chip.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// The content of a button or chip for a label (see the class comment), with an optional
    /// leading <paramref name="icon"/>: the plain string when there is no icon at all, else the
    /// icons and the text in a row.
    /// </summary>
    public static object BuildContent(string text, string? icon, double iconSize)
    {
        var icons = new List<string>();
        if (icon != null) icons.Add(icon);
        if (text.StartsWith("icon:", StringComparison.Ordinal))
        {
            int bar = text.IndexOf('|');
            icons.Add(bar < 0 ? text[5..] : text[5..bar]);
            text = bar < 0 ? "" : text[(bar + 1)..];
        }
        if (icons.Count == 0) return text;
        if (text.Length == 0 && icons.Count == 1) return Icon(icons[0], iconSize);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var name in icons) row.Children.Add(Icon(name, iconSize));
        if (text.Length > 0) row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>A Lucide glyph (24×24, stroke 2, round ends) scaled to <paramref name="size"/>, stroked with the foreground.</summary>
    public static Control Icon(string name, double size)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        };
        // An unknown name draws nothing rather than failing the view.
        if (Icons.TryGetValue(name, out var data)) path.Data = Geometry.Parse(data);
        path.Bind(Shape.StrokeProperty, path.GetObservable(TextElement.ForegroundProperty));
        var icon = new Viewbox
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas { Width = 24, Height = 24, Children = { path } },
        };
        icon.Classes.Add("icon");
        return icon;
    }

    /// <summary>The name on a help-section button.</summary>
    public static Control Label(string text)
        => new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Greyscale edges for a word drawn on coloured or changing backgrounds (section and start
    /// buttons): subpixel colour fringes would blur it off the pixel grid.
    /// </summary>
    public static void PixelWord(TextBlock block)
        => RenderOptions.SetTextRenderingMode(block, TextRenderingMode.Antialias);

    public static TextBox Field()
    {
        var box = new TextBox();
        box.Classes.Add("field");
        return box;
    }

    /// <summary>A round mark filled with the theme brush <paramref name="brushKey"/>.</summary>
    public static Ellipse Dot(string brushKey, double size)
    {
        var dot = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        Paint(dot, Shape.FillProperty, brushKey);
        return dot;
    }

    /// <summary>Text colour from the theme brush <paramref name="brushKey"/>; it follows theme changes and replaces any earlier ink.</summary>
    public static void Ink(this TextBlock block, string brushKey) => Paint(block, TextBlock.ForegroundProperty, brushKey);

    /// <summary>Binds any brush property to a theme resource, so it follows theme changes.</summary>
    public static void Paint(AvaloniaObject target, AvaloniaProperty property, string brushKey)
        => target.Bind(property, new DynamicResourceExtension(brushKey));

    public static void SetClass(StyledElement element, string cls, bool on) => element.Classes.Set(cls, on);

    /// <summary>The brush key of a notice level.</summary>
    public static string LevelInk(Level level) => level switch
    {
        Level.Ok => "Run",
        Level.Warn => "AmberInk",
        Level.Bad => "BurnInk",
        _ => "TextMuted",
    };

    /// <summary>How long ago, in the interface language.</summary>
    public static string Ago(DateTime when)
    {
        var span = DateTime.Now - when;
        if (span.TotalMinutes < 1) return Lang.T("только что");
        if (span.TotalHours < 1) return Lang.F("{0} мин назад", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return Lang.F("{0} ч назад", (int)span.TotalHours);
        if (span.TotalDays < 7) return Lang.F("{0} дн назад", (int)span.TotalDays);
        return when.ToString("dd.MM.yyyy");
    }

    static void AddClasses(StyledElement element, string? kind)
    {
        if (kind != null) element.Classes.AddRange(kind.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Lucide icons (ISC licence), path data of their SVG elements in the 24×24 box.</summary>
    static readonly Dictionary<string, string> Icons = new()
    {
        ["film"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2z M7 3v18 M3 7.5h4 M3 12h18 M3 16.5h4 M17 3v18 M17 7.5h4 M17 16.5h4",
        ["cctv"] = "M16.75 12h3.632a1 1 0 0 1 .894 1.447l-2.034 4.069a1 1 0 0 1-1.708.134l-2.124-2.97 M17.106 9.053a1 1 0 0 1 .447 1.341l-3.106 6.211a1 1 0 0 1-1.342.447L3.61 12.3a2.92 2.92 0 0 1-1.3-3.91L3.69 5.6a2.92 2.92 0 0 1 3.92-1.3z M2 19h3.76a2 2 0 0 0 1.8-1.1L9 15 M2 21v-4 M7 9h.01",
        ["sigma"] = "M18 7V5a1 1 0 0 0-1-1H6.5a.5.5 0 0 0-.4.8l4.5 6a2 2 0 0 1 0 2.4l-4.5 6a.5.5 0 0 0 .4.8H17a1 1 0 0 0 1-1v-2",
        ["chart-column"] = "M3 3v16a2 2 0 0 0 2 2h16 M18 17V9 M13 17V5 M8 17v-3",
        ["graduation-cap"] = "M21.42 10.922a1 1 0 0 0-.019-1.838L12.83 5.18a2 2 0 0 0-1.66 0L2.6 9.08a1 1 0 0 0 0 1.832l8.57 3.908a2 2 0 0 0 1.66 0z M22 10v6 M6 12.5V16a6 3 0 0 0 12 0v-3.5",
        ["wrench"] = "M14.7 6.3a1 1 0 0 0 0 1.4l1.6 1.6a1 1 0 0 0 1.4 0l3.106-3.105c.32-.322.863-.22.983.218a6 6 0 0 1-8.259 7.057l-7.91 7.91a1 1 0 0 1-2.999-3l7.91-7.91a6 6 0 0 1 7.057-8.259c.438.12.54.662.219.984z",
        ["sliders-horizontal"] = "M10 5H3 M12 19H3 M14 3v4 M16 17v4 M21 12h-9 M21 19h-5 M21 5h-7 M8 10v4 M8 12H3",
        ["info"] = "M2 12a10 10 0 1 0 20 0a10 10 0 1 0 -20 0z M12 16v-4 M12 8h.01",
        ["play"] = "M5 5a2 2 0 0 1 3.008-1.728l11.997 6.998a2 2 0 0 1 .003 3.458l-12 7A2 2 0 0 1 5 19z",
        ["square"] = "M5 3h14a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-14a2 2 0 0 1 2 -2z",
        ["pause"] = "M15 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z M6 3h3a1 1 0 0 1 1 1v16a1 1 0 0 1 -1 1h-3a1 1 0 0 1 -1 -1v-16a1 1 0 0 1 1 -1z",
        ["scroll-text"] = "M15 12h-5 M15 8h-5 M19 17V5a2 2 0 0 0-2-2H4 M8 21h12a2 2 0 0 0 2-2v-1a1 1 0 0 0-1-1H11a1 1 0 0 0-1 1v1a2 2 0 1 1-4 0V5a2 2 0 1 0-4 0v2a1 1 0 0 0 1 1h3",
        ["moon"] = "M20.985 12.486a9 9 0 1 1-9.473-9.472c.405-.022.617.46.402.803a6 6 0 0 0 8.268 8.268c.344-.215.825-.004.803.401",
        ["sun"] = "M8 12a4 4 0 1 0 8 0a4 4 0 1 0 -8 0z M12 2v2 M12 20v2 M4.93 4.93 l1.41 1.41 M17.66 17.66 l1.41 1.41 M2 12h2 M20 12h2 M6.34 17.66 l-1.41 1.41 M19.07 4.93 l-1.41 1.41",
        ["step-back"] = "M13.971 4.285A2 2 0 0 1 17 6v12a2 2 0 0 1-3.029 1.715l-9.997-5.998a2 2 0 0 1-.003-3.432z M21 20V4",
        ["step-forward"] = "M10.029 4.285A2 2 0 0 0 7 6v12a2 2 0 0 0 3.029 1.715l9.997-5.998a2 2 0 0 0 .003-3.432z M3 4v16",
        ["skip-back"] = "M17.971 4.285A2 2 0 0 1 21 6v12a2 2 0 0 1-3.029 1.715l-9.997-5.998a2 2 0 0 1-.003-3.432z M3 20V4",
        ["skip-forward"] = "M21 4v16 M6.029 4.285A2 2 0 0 0 3 6v12a2 2 0 0 0 3.029 1.715l9.997-5.998a2 2 0 0 0 .003-3.432z",
        ["copy"] = "M10 8h10a2 2 0 0 1 2 2v10a2 2 0 0 1 -2 2h-10a2 2 0 0 1 -2 -2v-10a2 2 0 0 1 2 -2z M4 16c-1.1 0-2-.9-2-2V4c0-1.1.9-2 2-2h10c1.1 0 2 .9 2 2",
        ["mouse-pointer-2"] = "M13.97 15.76a3 3 0 0 1 1.8-1.8l5.71-2.08a1 1 0 0 0-.1-1.8l-17-7a1 1 0 0 0-1.3 1.3l7 17a1 1 0 0 0 1.86-.04z",
        ["slash"] = "M22 2 2 22",
        ["arrow-left-right"] = "M8 3 4 7l4 4 M4 7h16 M16 21 l4-4-4-4 M20 17H4",
        ["square-dashed"] = "M5 3a2 2 0 0 0-2 2 M19 3a2 2 0 0 1 2 2 M21 19a2 2 0 0 1-2 2 M5 21a2 2 0 0 1-2-2 M9 3h1 M9 21h1 M14 3h1 M14 21h1 M3 9v1 M21 9v1 M3 14v1 M21 14v1",
        ["arrow-right"] = "M5 12h14 M12 5 l7 7-7 7",
        ["arrow-up-right"] = "M7 7h10v10 M7 17 17 7",
        ["arrow-up"] = "M5 12 l7-7 7 7 M12 19V5",
        ["arrow-up-left"] = "M7 17V7h10 M17 17 7 7",
        ["arrow-left"] = "M12 19 l-7-7 7-7 M19 12H5",
        ["arrow-down-left"] = "M17 7 7 17 M17 17H7V7",
        ["arrow-down"] = "M12 5v14 M19 12 l-7 7-7-7",
        ["arrow-down-right"] = "M7 7 l10 10 M17 7v10H7",
        ["x"] = "M18 6 6 18 M6 6 l12 12",
        ["folder-open"] = "M6 14 l1.5-2.9A2 2 0 0 1 9.24 10H20a2 2 0 0 1 1.94 2.5l-1.54 6a2 2 0 0 1-1.95 1.5H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h3.9a2 2 0 0 1 1.69.9l.81 1.2a2 2 0 0 0 1.67.9H18a2 2 0 0 1 2 2v2",
        ["download"] = "M12 15V3 M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10 l5 5 5-5",
    };
}
