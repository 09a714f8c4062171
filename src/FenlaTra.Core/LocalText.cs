/*
 * Serves resource strings in French, the default, or English, and translates French runtime text
 * into English for display. A lazily built French-to-English map from the resources feeds three
 * derived tables: regex templates for strings with numbered placeholders, plain fragments for
 * substring replacement, and patterns that detect French left in English text. Display maps status
 * codes, then in English mode caches the output of Render. Render tries an exact match, then
 * templates whose captures are translated recursively, then fragment replacement with paths and
 * URLs masked. Configure switches language and culture and empties the cache.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;

namespace FenlaTra.Core;

public static class LocalText
{
    /// <summary>
    /// Match is the anchored template regex, Anchor is its longest literal piece used as a cheap
    /// prefilter, and English is the target format string.
    /// </summary>
    private sealed record Pattern(Regex Match, string Anchor, string English);

    private static readonly ResourceManager Resources = new("FenlaTra.Core.Resources.Messages", typeof(LocalText).Assembly);
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr");
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    /// <summary>
    /// Matches composite-format placeholders such as {0} or {1:N0} and captures the index.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)(?:[^}]*)\}", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));
    private static readonly Regex PathOnly = new(@"^(?:[A-Za-z]:[\\/]|\\\\|https?://)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));
    /// <summary>
    /// A drive or UNC path runs to the end of the line or to one of &lt; &gt; " |, so it may
    /// contain spaces, while a URL stops at whitespace.
    /// </summary>
    private static readonly Regex ProtectedPath = new(@"(?:[A-Za-z]:\\|\\\\)[^\r\n<>""|]*|https?://[^\s<>""|]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));
    /// <summary>
    /// Ordinal, exact-case values that are shown through the matching Status_ resource.
    /// </summary>
    private static readonly HashSet<string> StatusCodes = new(StringComparer.Ordinal)
    {
        "Deleted", "Skipped", "Failed", "Canceled", "Refused", "Complete", "Available", "Partial", "Unavailable", "NotStarted", "Pending",
        "PREPARED", "RESULT", "COMPLETED", "Succeeded", "Stale", "Unknown"
    };
    /// <summary>
    /// Matches a French byte unit after a digit and whitespace; with Unit, "12 Mio" becomes "12
    /// MiB" and "5 o" becomes "5 B".
    /// </summary>
    private static readonly Regex FrenchUnits = new(@"(?<=\d)(\s+)(Kio|Mio|Gio|Tio|o)\b", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(20));
    /// <summary>
    /// Keys are French texts and values are English; a missing English string maps the text to
    /// itself, and TryAdd keeps the first entry when two resources share the same French text.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Pairs = new(() =>
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (DictionaryEntry item in Resources.GetResourceSet(French, true, true))
            if (item.Key is string key && item.Value is string fr)
                result.TryAdd(fr, Resources.GetString(key, English) ?? fr);
        return result;
    });
    /// <summary>
    /// Templates are sorted longest French first, so a more specific template is tried before a
    /// shorter one; each placeholder becomes a lazy named group p plus its index.
    /// </summary>
    private static readonly Lazy<Pattern[]> Templates = new(() => Pairs.Value.Where(p => p.Key != p.Value && Placeholder.IsMatch(p.Key))
        .OrderByDescending(p => p.Key.Length).Select(p =>
        {
            // Split keeps the captured index at odd positions, so even positions are literals:
            // "Fichier {0} supprimé" gives "Fichier " and " supprimé", and the 9-character "
            // supprimé" is the anchor; anchors under 3 characters drop the template.
            var longestAnchor = Placeholder.Split(p.Key).Where((_, i) => i % 2 == 0).OrderByDescending(x => x.Length).First();
            return new Pattern(new Regex("^" + Placeholder.Replace(Regex.Escape(p.Key).Replace("\\{", "{").Replace("\\}", "}"),
                match => $"(?<p{match.Groups[1].Value}>.*?)") + "$", RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(5)),
                longestAnchor, p.Value);
        }).Where(p => p.Anchor.Length >= 3).ToArray());
    /// <summary>
    /// Sorting longest first replaces a longer phrase before a shorter fragment it contains.
    /// </summary>
    private static readonly Lazy<KeyValuePair<string,string>[]> Fragments = new(() => Pairs.Value
        .Where(p => p.Key != p.Value && !Placeholder.IsMatch(p.Key) && p.Key.Length >= 5)
        .OrderByDescending(p => p.Key.Length).ToArray());
    private static readonly Lazy<(string French, Regex Visible)[]> VisibleFrench = new(() =>
    {
        var result = new Dictionary<string, Regex>(StringComparer.Ordinal);
        // Takes four-character keys starting with D whose last three characters parse as an
        // integer no greater than 180.
        foreach (var key in Keys().Where(k => k.Length == 4 && k[0] == 'D' && int.TryParse(k[1..], out var n) && n <= 180))
        {
            var fr = (Resources.GetString(key, French) ?? "").Trim(); var en = (Resources.GetString(key, English) ?? "").Trim();
            if (fr.Length >= 5 && !fr.Equals(en, StringComparison.OrdinalIgnoreCase) && fr.Any(char.IsLetter))
            {
                // The letter lookarounds stop a match inside a longer word.
                var pattern = "(?<![\\p{L}])" + Regex.Escape(fr) + "(?![\\p{L}])";
                result.TryAdd(fr, new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(5)));
            }
        }
        return result.Select(x => (x.Key, x.Value)).ToArray();
    });
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    private static string Unit(string unit) => unit switch
    {
        "Kio" => "KiB",
        "Mio" => "MiB",
        "Gio" => "GiB",
        "Tio" => "TiB",
        _ => "B"
    };
    /// <summary>
    /// Volatile access makes a language change visible across threads, and any value other than
    /// "en" means French.
    /// </summary>
    private static string configuredLanguage = "fr"; public static bool IsEnglish => Volatile.Read(ref configuredLanguage) == "en"; public static string Language => IsEnglish ? "en" : "fr";
    /// <summary>
    /// Sets the culture for new threads and the current one, and clears Cache so no rendering made
    /// under the previous language is returned.
    /// </summary>
    public static void Configure(string language) { Volatile.Write(ref configuredLanguage, language == "en" ? "en" : "fr"); var culture = CultureInfo.GetCultureInfo(language == "en" ? "en-US" : "fr-FR"); CultureInfo.DefaultThreadCurrentCulture = culture; CultureInfo.DefaultThreadCurrentUICulture = culture; CultureInfo.CurrentCulture = culture; CultureInfo.CurrentUICulture = culture; Cache.Clear(); }
    /// <summary>
    /// Falls back from the selected language to French, then to the key itself.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key, IsEnglish ? English : French) ?? Resources.GetString(key, French) ?? key;
    public static IReadOnlyDictionary<string, string> Catalog => Pairs.Value;
    public static IEnumerable<string> Keys() => Resources.GetResourceSet(French, true, true).Cast<DictionaryEntry>().Select(x => (string)x.Key);
    public static string Display(string? text, bool formatted = false)
    {
        if (text is null) return "";
        // Status codes are checked before the language test, so they are mapped in French mode
        // too.
        if (StatusCodes.Contains(text)) return Get("Status_" + text);
        if (!IsEnglish || text.Length == 0 || text.Length > 131072) return text;
        // The prefix keeps formatted and plain requests apart, because Render treats path-only
        // text differently for each.
        var requestKey = (formatted ? "F|" : "P|") + text;
        if (Cache.TryGetValue(requestKey, out var cached)) return cached;
        var display = Render(text, 0, formatted);
        // At 2048 entries the whole cache is dropped rather than evicted entry by entry.
        if (Cache.Count >= 2048) Cache.Clear();
        Cache.TryAdd(requestKey, display);
        return display;
    }

    /// <summary>Traduit un texte complet ou, à défaut, les composants reconnus sans toucher aux chemins utilisateur.</summary>
    private static string Render(string text, int depth, bool formatted = false)
    {
        if (Pairs.Value.TryGetValue(text, out var exact)) return exact;
        // Depth ends the recursion, and unformatted single-line text that starts like a path or
        // URL is returned unchanged.
        if (depth > 3 || !formatted && PathOnly.IsMatch(text) && !text.Contains('\n')) return text;
        foreach (var p in Templates.Value)
        {
            if (!text.Contains(p.Anchor, StringComparison.Ordinal)) continue;
            try
            {
                var match = p.Match.Match(text);
                if (!match.Success) continue;
                // Each English placeholder takes the French capture with the same index, rendered
                // one level deeper; at depth 3 the capture is copied as is.
                return Placeholder.Replace(p.English, m => { var value = match.Groups["p" + m.Groups[1].Value].Value; return depth >= 3 ? value : Render(value, depth + 1); });
            }
            catch (RegexMatchTimeoutException) { continue; }
        }
        var paths = new List<string>();
        // Paths become private-use markers carrying their index, so fragment replacement cannot
        // alter them; the loop at the end restores them.
        var rendered = ProtectedPath.Replace(text, m => { paths.Add(m.Value); return "\uE000" + (paths.Count - 1) + "\uE001"; });
        // Fragments apply in sequence, so a later fragment can also match text produced by an
        // earlier one.
        foreach (var pair in Fragments.Value) rendered = rendered.Replace(pair.Key, pair.Value, StringComparison.Ordinal);
        rendered = FrenchUnits.Replace(rendered, static m => m.Groups[1].Value + Unit(m.Groups[2].Value));
        for (var i = 0; i < paths.Count; i++) rendered = rendered.Replace("\uE000" + i + "\uE001", paths[i], StringComparison.Ordinal);
        return rendered;
    }

    /// <summary>Retourne les fragments français encore visibles dans un texte anglais.</summary>
    public static IReadOnlyList<string> UntranslatedFragments(string text)
        => !IsEnglish || string.IsNullOrWhiteSpace(text) || PathOnly.IsMatch(text) ? [] : VisibleFrench.Value
            .Where(x => x.Visible.IsMatch(ProtectedPath.Replace(text, "")))
            .Select(x => x.French)
            .ToArray();
}
