using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace CybeRen.Core;

// Runtime RU→EN for a UI built against Russian source strings.
//
// The interface is written in Russian. When English is selected, the source
// is left alone and the text that ends up on screen is translated instead.
//
// config/i18n.json, next to the binaries, is a JSON object that maps each
// Russian string to its English text. Keys that contain {0}-style
// placeholders become templates, which also match strings composed at
// runtime. Anything missing from the dictionary stays Russian.
//
// Walk rewrites the text properties of a freshly built visual tree. Follow
// keeps a TextBlock translated whenever its Text is assigned again.
public static class Lang
{
    static bool _loaded;

    public static string Code { get; private set; } = "ru";
    public static event Action? Changed;

    public static void Set(string code)
    {
        // Any code other than "en" selects Russian. Changed is raised even when the code stays the
        // same.
        Code = code == "en" ? "en" : "ru";
        Changed?.Invoke();
    }

    static readonly Dictionary<string, string> Exact = new();
    static readonly List<Template> Templates = new();

    // Every Russian string the UI tried to show and did not know, one per
    // line. Off unless BRITEREL_I18N_MISSES points at a file.
    static readonly string? Misses = Environment.GetEnvironmentVariable("BRITEREL_I18N_MISSES");

    // A dictionary key with placeholders, compiled to a pattern, and its English format.
    sealed record Template(Regex Pattern, string En);

    static void Load()
    {
        // Marked as loaded before reading, so a missing or broken dictionary is not read again on
        // later calls.
        if (_loaded) return;
        _loaded = true;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "config", "i18n.json");
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path),
                new() { CommentHandling = JsonCommentHandling.Skip });
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // A value that is not a string leaves the key as it is.
                var en = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? prop.Name : prop.Name;
                if (Regex.IsMatch(prop.Name, @"\{\d+\}"))
                {
                    // Each placeholder becomes a capture group: the first greedy,
                    // the later ones lazy.
                    var parts = Regex.Split(prop.Name, @"\{\d+\}").Select(Regex.Escape).ToArray();
                    var sb = new StringBuilder("^" + parts[0]);
                    // Groups are numbered by position, not by the digit in the key, so {n} in the
                    // English text is the n-th placeholder as it appears in the key. "{0} прогонов
                    // -> {1}" compiles to ^(.+)\ прогонов\ ->\ (.+?)$.
                    for (var i = 1; i < parts.Length; i++) sb.Append(i == 1 ? "(.+)" : "(.+?)").Append(parts[i]);
                    sb.Append('$');
                    // Singleline lets a placeholder span several lines.
                    Templates.Add(new Template(new Regex(sb.ToString(), RegexOptions.Singleline), en));
                }
                else Exact[prop.Name] = en;
            }
            // Longest pattern first, so a shorter template cannot shadow a
            // longer one.
            Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
        }
        catch { }
    }

    public static string T(string text) => T(text, 0);

    static string T(string text, int depth)
    {
        // Russian needs no dictionary, so nothing is loaded until English is first used. Null
        // comes back as "".
        if (string.IsNullOrEmpty(text) || Code == "ru") return text ?? "";
        Load();
        // Exact translation first.
        if (Exact.TryGetValue(text, out var exact)) return exact;
        // Then the templates, for strings composed at runtime.
        if (depth < 4)
        {
            foreach (var tpl in Templates)
            {
                var m = tpl.Pattern.Match(text);
                if (!m.Success) continue;
                // Groups translate through the same entry point, so a group that
                // matches another entry gets that treatment too.
                var args = m.Groups.Cast<Group>().Skip(1).Select(g => (object)T(g.Value, depth + 1)).ToArray();
                // English text that asks for more placeholders than the key has throws here, and
                // the Russian text is shown instead.
                try { return string.Format(tpl.En, args); } catch { return text; }
            }
            // Then line by line, so the fixed lines of a multi-line message
            // still translate.
            if (text.Contains('\n'))
                return string.Join("\n", text.Split('\n').Select(line => T(line, depth + 1)));
        }
        // Only whole strings are recorded, not the pieces tried during recursion. Newlines become
        // ⏎ so each miss stays on one line.
        if (Misses is not null && depth == 0 && text.Any(IsCyrillic))
            try { File.AppendAllText(Misses, text.Replace("\n", "⏎") + Environment.NewLine); } catch { }
        return text;
    }

    // Translates the format string, then fills in the arguments as given.
    // "{0} прогонов -> {1}" becomes "{0} runs -> {1}".
    public static string F(string format, params object[] args) => string.Format(T(format), args);

    /// <summary>
    /// The keys are weak, so the table does not keep a control alive, and its entries go with it.
    /// </summary>
    static readonly ConditionalWeakTable<AvaloniaObject, Dictionary<string, (string Source, string Shown)>> Seen = new();

    static string? Translate(AvaloniaObject owner, string property, string current)
    {
        var table = Seen.GetOrCreateValue(owner);
        // Translate against the Russian source. Once the English result has been
        // written back, the property reports it, and feeding that straight back
        // in would retranslate our own output.
        var source = table.TryGetValue(property, out var earlier) && earlier.Shown == current ? earlier.Source : current;
        // A property not seen before and holding no Cyrillic is left alone.
        if (!table.ContainsKey(property) && !source.Any(IsCyrillic)) return null;
        var translated = T(source);
        table[property] = (source, translated);
        return translated;
    }

    /// <summary>
    /// А..я is the contiguous block of basic capitals and lowercase. Ё and ё lie outside it.
    /// </summary>
    public static bool IsCyrillic(char ch) => ch is >= 'А' and <= 'я' or 'Ё' or 'ё';

    // Text assigned in code after Walk has run is not seen by it. Re-translate
    // it whenever the TextBlock's Text is assigned.
    public static void Follow(TextBlock block) => block.PropertyChanged += (_, e) =>
    {
        if (e.Property != TextBlock.TextProperty || block.Text is not { } text) return;
        // Writing Text raises this handler again. That pass finds the stored Shown, gets the same
        // result and stops at w != text.
        if (Translate(block, nameof(TextBlock.Text), text) is { } w && w != text) block.Text = w;
    };

    // Translate every text property of a freshly built visual tree:
    // TextBlock.Text, string ContentControl.Content, TextBox.PlaceholderText
    // and string tool tips.
    public static void Walk(ILogical root)
    {
        // After Set, walking the same tree again retranslates from the stored Russian source, or
        // restores that source when Russian is selected.
        foreach (var node in root.GetSelfAndLogicalDescendants())
        {
            if (node is not Control c) continue;
            if (c is TextBlock tb && tb.Text is { } tt && Translate(tb, nameof(TextBlock.Text), tt) is { } tw && tw != tt)
                tb.Text = tw;
            else if (c is ContentControl cc && cc.Content is string cs && Translate(cc, nameof(ContentControl.Content), cs) is { } cw && cw != cs)
                cc.Content = cw;
            // "Placeholder" is only the key in Seen, and it must stay the same between walks.
            if (c is TextBox tx && tx.PlaceholderText is { } tp && Translate(tx, "Placeholder", tp) is { } twm) tx.PlaceholderText = twm;
            if (ToolTip.GetTip(c) is string tip && Translate(c, "Tip", tip) is { } twp) ToolTip.SetTip(c, twp);
        }
    }
}
