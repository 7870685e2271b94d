using System.Text.Json;
using System.Text.Json.Serialization;

namespace CybeRen.Core;

/// <summary>The engine's summary.json of one run, written last, so a run folder without it is not a run.</summary>
public sealed class RunSummary
{
    /// <summary>Local start time.</summary>
    [JsonPropertyName("when")] public DateTime When { get; set; }
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("classes_model")] public string ClassesModel { get; set; } = "";
    [JsonPropertyName("backend")] public string Backend { get; set; } = "";
    [JsonPropertyName("video")] public string Video { get; set; } = "";
    [JsonPropertyName("frames")] public long Frames { get; set; }
    [JsonPropertyName("fps")] public double Fps { get; set; }

    /// <summary>Every maneuver counted, check ones included.</summary>
    [JsonPropertyName("counts")] public Dictionary<string, int> Counts { get; set; } = new();
    [JsonPropertyName("by_class")] public Dictionary<string, Dictionary<string, int>> ByClass { get; set; } = new();
    [JsonPropertyName("classes")] public Dictionary<string, int> Classes { get; set; } = new();

    /// <summary>The vehicles counted, check maneuvers left out.</summary>
    [JsonPropertyName("total")] public int Total { get; set; }

    /// <summary>The maneuvers of check lines.</summary>
    [JsonPropertyName("check")] public List<string> Check { get; set; } = new();

    /// <summary>Null for a file that is missing or cannot be read as a summary.</summary>
    public static RunSummary? Load(string file)
    {
        try { return JsonSerializer.Deserialize<RunSummary>(File.ReadAllText(file)); }
        catch { return null; }
    }

    /// <summary>
    /// The display order of maneuver names: plain names in natural order (N2 before N10), then the
    /// gates' "X:in"/"X:out", then "A → B". Only the keys given, always in the same order.
    /// </summary>
    public static IEnumerable<string> Ordered(IEnumerable<string> keys)
        => keys.OrderBy(Kind).ThenBy(k => k, Natural.Instance).ThenBy(k => k, StringComparer.Ordinal);

    static int Kind(string key)
        => key.Contains(" → ") ? 2 : Camera.IsGateName(key) ? 1 : 0;

    /// <summary>Runs of digits compare as numbers, the rest ordinally.</summary>
    sealed class Natural : IComparer<string>
    {
        public static readonly Natural Instance = new();

        public int Compare(string? a, string? b)
        {
            a ??= ""; b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                    while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                    string x = a[si..i].TrimStart('0'), y = b[sj..j].TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    if (a[i] != b[j]) return a[i].CompareTo(b[j]);
                    i++; j++;
                }
            }
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
