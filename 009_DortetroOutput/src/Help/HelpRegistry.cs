using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Dortetro.Output.Help;

/// <summary>
/// Lazy-loaded in-memory cache of all help entries. The corpus ships as embedded JSON files under
/// Resources/HelpEntries.{lang}.json (one array per language). The cache is loaded once at first access —
/// <see cref="Reload"/> may be called explicitly to pick up JSON edits.
///
/// Fallback chain: when a translated entry is missing for the requested language, the registry falls back to
/// <see cref="DefaultLanguage"/> (German) and finally to <see cref="FallbackLanguage"/> (English) so the user
/// always sees something.
///
/// Loose JSON overrides: if a file of the form <c>HelpEntries.{lang}.json</c> exists in
/// <see cref="OverrideDirectory"/> on disk (default
/// <c>%AppData%\Dortetro\help-overrides\</c>), its entries are merged on top of the embedded ones.
/// Same id → override wins; entries that exist only in the override are added. Validated on load via
/// <see cref="HelpEntryValidator"/>; invalid entries are silently dropped so a malformed override never breaks
/// the embedded fallback.
/// </summary>
public static class HelpRegistry
{
    public const string DefaultLanguage = "de";
    public const string FallbackLanguage = "en";

    /// <summary>
    /// Directory to scan for user-dropped <c>HelpEntries.{lang}.json</c> override files. Default is
    /// <c>%AppData%\Dortetro\help-overrides\</c>; can be overridden via the <see cref="OverrideDirectory"/>
    /// property for tests.
    /// </summary>
    public static string OverrideDirectory { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dortetro", "help-overrides");

    /// <summary>
    /// Fires after <see cref="Reload"/> rebuilds the cache, so observers of the help content can pick up
    /// freshly-dropped override files or JSON edits without restarting the app.
    /// </summary>
    public static event EventHandler? CorpusReloaded;

    /// <summary>
    /// Replaced wholesale by Reload rather than cleared, so a caller that already read Value keeps
    /// its old snapshot and the next access builds a fresh corpus through LoadAll.
    /// </summary>
    private static Lazy<Dictionary<string, Dictionary<string, HelpEntry>>> _byLang = new(LoadAll);

    /// <summary>
    /// Comments and trailing commas are accepted so hand-edited override files still parse;
    /// camel-case maps JSON keys such as "see" onto the record's Pascal-case properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling  = JsonCommentHandling.Skip,
        AllowTrailingCommas  = true
    };

    /// <summary>
    /// Looks up an entry by canonical id using the fallback chain
    /// (requested language → German → English). Returns null if not found anywhere.
    /// </summary>
    public static HelpEntry? TryGet(string id, string? lang = null)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        Dictionary<string, Dictionary<string, HelpEntry>> corpus = _byLang.Value;
        // Only the requested tag is lowercased; ids stay case-sensitive because every per-language
        // map uses ordinal comparison.
        string requested = string.IsNullOrEmpty(lang) ? DefaultLanguage : lang.ToLowerInvariant();

        if (corpus.TryGetValue(requested, out Dictionary<string, HelpEntry>? perLang)
            && perLang.TryGetValue(id, out HelpEntry? entry))
        {
            return entry;
        }

        // A requested language of "de" repeats the same lookup here and misses again, which is
        // harmless before the English step.
        if (corpus.TryGetValue(DefaultLanguage, out Dictionary<string, HelpEntry>? german)
            && german.TryGetValue(id, out entry))
        {
            return entry;
        }

        if (corpus.TryGetValue(FallbackLanguage, out Dictionary<string, HelpEntry>? english)
            && english.TryGetValue(id, out entry))
        {
            return entry;
        }

        return null;
    }

    /// <summary>
    /// Exposes per-category aggregation. The result key is the category label as stored in the entries.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<HelpEntry>> ByCategory(string? lang = null)
    {
        Dictionary<string, Dictionary<string, HelpEntry>> corpus = _byLang.Value;
        string requested = string.IsNullOrEmpty(lang) ? DefaultLanguage : lang.ToLowerInvariant();

        if (!corpus.TryGetValue(requested, out Dictionary<string, HelpEntry>? source))
        {
            // Falls back per language, not per entry: once a language map exists it is used even
            // when it lacks categories that German has.
            source = corpus.TryGetValue(DefaultLanguage, out Dictionary<string, HelpEntry>? de) ? de
                   : corpus.TryGetValue(FallbackLanguage, out Dictionary<string, HelpEntry>? en) ? en
                   : new Dictionary<string, HelpEntry>();
        }

        // Grouping is ordinal, so category labels differing only in case form separate keys.
        return source.Values
            .GroupBy(e => e.Category, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<HelpEntry>)g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>Returns a snapshot of all entries for the requested language (no fallback fallthrough).</summary>
    public static IReadOnlyCollection<HelpEntry> AllEntries(string? lang = null)
    {
        Dictionary<string, Dictionary<string, HelpEntry>> corpus = _byLang.Value;
        string requested = string.IsNullOrEmpty(lang) ? DefaultLanguage : lang.ToLowerInvariant();
        // Returns a copy, so callers can enumerate it while Reload swaps the cache underneath.
        return corpus.TryGetValue(requested, out Dictionary<string, HelpEntry>? entries)
            ? entries.Values.ToList()
            : Array.Empty<HelpEntry>();
    }

    /// <summary>Lists supported language tags (lowercased).</summary>
    public static IReadOnlyCollection<string> KnownLanguages()
        => _byLang.Value.Keys.OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Forces a reload of the corpus on the next access. Also sweeps the on-disk override directory so any
    /// new / changed file in <see cref="OverrideDirectory"/> takes effect without an app restart.
    /// </summary>
    public static void Reload()
    {
        // The event fires before anything is loaded; the new corpus is built lazily on the first
        // access after it, which is when override files are read.
        _byLang = new Lazy<Dictionary<string, Dictionary<string, HelpEntry>>>(LoadAll);
        CorpusReloaded?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Returns the embedded-only entries (no override merging). Returns an empty list for unsupported
    /// languages.
    /// </summary>
    public static IReadOnlyCollection<HelpEntry> LoadEmbeddedOnly(string lang)
    {
        string requested = (lang ?? string.Empty).ToLowerInvariant();
        // Builds a fresh corpus from the assembly on every call, bypassing the cache and any
        // overrides.
        Dictionary<string, Dictionary<string, HelpEntry>> embedded = LoadEmbedded();
        return embedded.TryGetValue(requested, out Dictionary<string, HelpEntry>? entries)
            ? entries.Values.ToList()
            : Array.Empty<HelpEntry>();
    }

    /// <summary>
    /// Diagnostic / test hook: temporarily replaces the cached corpus for a given language with a custom set.
    /// Production code does not call this.
    /// </summary>
    internal static void OverrideForTesting(string lang, IEnumerable<HelpEntry> entries)
    {
        Dictionary<string, Dictionary<string, HelpEntry>> corpus = _byLang.Value;
        // Mutates the live cached dictionary, so the replacement lasts only until the next Reload;
        // ToDictionary throws on duplicate ids.
        corpus[lang.ToLowerInvariant()] = entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
    }

    // ---- loading ------------------------------------------------------------

    private static Dictionary<string, Dictionary<string, HelpEntry>> LoadAll()
    {
        Dictionary<string, Dictionary<string, HelpEntry>> corpus = LoadEmbedded();
        ApplyOverrides(corpus);
        return corpus;
    }

    /// <summary>
    /// Side-by-side merge of the embedded baseline with any user-dropped override files in
    /// <see cref="OverrideDirectory"/>. Runs every time the cache is built — including after
    /// <see cref="Reload"/>, so freshly added files become live without a restart.
    /// </summary>
    private static void ApplyOverrides(Dictionary<string, Dictionary<string, HelpEntry>> corpus)
    {
        if (!Directory.Exists(OverrideDirectory))
        {
            return;
        }

        IEnumerable<string> files;
        try
        {
            // Enumeration is lazy, so this try only covers opening the directory; an I/O error
            // during the foreach below is not caught here.
            files = Directory.EnumerateFiles(OverrideDirectory, "HelpEntries.*.json");
        }
        catch
        {
            return;  // ACL or transient I/O error — safest is to skip overrides entirely
        }

        foreach (string path in files)
        {
            string fileName = Path.GetFileName(path);
            // Rechecked because the wildcard pattern alone is looser than an exact prefix and
            // suffix test on the name.
            if (!fileName.StartsWith("HelpEntries.", StringComparison.Ordinal) ||
                !fileName.EndsWith(".json", StringComparison.Ordinal))
            {
                continue;
            }

            // Strips prefix and suffix: "HelpEntries.FR.json" yields "fr". "HelpEntries..json"
            // yields an empty tag and is skipped below.
            string lang = fileName["HelpEntries.".Length..^".json".Length].ToLowerInvariant();
            if (string.IsNullOrEmpty(lang))
            {
                continue;
            }

            List<HelpEntry>? entries;
            try
            {
                string json = File.ReadAllText(path);
                entries = JsonSerializer.Deserialize<List<HelpEntry>>(json, JsonOpts);
                if (entries is not null)
                {
                    // Normalized before validation so a missing See field is never what makes an
                    // entry fail.
                    entries = entries.Select(NormalizeEntry).ToList();
                }
            }
            catch
            {
                continue;  // malformed override — skip the whole file; embedded entries remain.
            }

            if (entries is null)
            {
                continue;
            }

            // An override file for a language with no embedded resource creates that language
            // outright, and it then shows up in KnownLanguages.
            if (!corpus.TryGetValue(lang, out Dictionary<string, HelpEntry>? target))
            {
                target = new Dictionary<string, HelpEntry>(StringComparer.Ordinal);
                corpus[lang] = target;
            }

            foreach (HelpEntry e in entries)
            {
                if (e is null)        continue;
                // Only this entry is dropped; other entries from the same file still merge.
                if (!HelpEntryValidator.Validate(e).IsValid) continue;   // drop invalid → embedded remains
                // Within one file a later entry with the same id wins over an earlier one.
                target[e.Id] = e;
            }
        }
    }

    /// <summary>
    /// Replaces a <c>null</c> <see cref="HelpEntry.See"/> value with the empty array, so a missing field
    /// means "no cross-references".
    /// </summary>
    private static HelpEntry NormalizeEntry(HelpEntry e)
        => e.See is null ? e with { See = Array.Empty<string>() } : e;

    private static Dictionary<string, Dictionary<string, HelpEntry>> LoadEmbedded()
    {
        Assembly asm = typeof(HelpRegistry).Assembly;
        const string prefix = "Dortetro.Output.Help.Resources.HelpEntries.";
        const string suffix = ".json";

        Dictionary<string, Dictionary<string, HelpEntry>> corpus = new(StringComparer.Ordinal);
        foreach (string resourceName in asm.GetManifestResourceNames())
        {
            if (!resourceName.StartsWith(prefix, StringComparison.Ordinal) ||
                !resourceName.EndsWith(suffix, StringComparison.Ordinal))
            {
                continue;
            }

            // Same stripping as for overrides: "…HelpEntries.en.json" yields "en"; the tag is
            // lowercased only when stored.
            string lang = resourceName[prefix.Length..^suffix.Length];
            try
            {
                using Stream? stream = asm.GetManifestResourceStream(resourceName);
                if (stream is null)
                {
                    continue;
                }

                using StreamReader reader = new(stream);
                string json = reader.ReadToEnd();
                List<HelpEntry>? entries = JsonSerializer.Deserialize<List<HelpEntry>>(json, JsonOpts)
                    ?.Select(NormalizeEntry)
                    .ToList();
                if (entries is not null)
                {
                    // Duplicate ids within one resource make ToDictionary throw, which the catch
                    // turns into skipping that whole language.
                    corpus[lang.ToLowerInvariant()] = entries.ToDictionary(e => e.Id, StringComparer.Ordinal);
                }
            }
            catch
            {
                // Defensive: a malformed JSON resource should not break startup; skip the file.
            }
        }
        return corpus;
    }
}
