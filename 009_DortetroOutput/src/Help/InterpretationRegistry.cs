/*
 * Builds and caches the interpretation rules, indexed by language and then by the (HelpId, Field)
 * pair. On first access, the embedded JSON resources are read, and any files in OverrideDirectory
 * are laid over them one pair at a time. TryGet falls back from the requested language to "de" and
 * then to "en". Reload throws away the cached set and raises CorpusReloaded, so the next call
 * loads everything again. OverrideDirectory is read only while loading, so a new value takes
 * effect only on the first load or after Reload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.Output.Help
{
    // Yorum kuralı kayıt defteri — `Output/Help/Resources/HelpInterpretations.{lang}.json`'u
    // embedded olarak yükler + `%APPDATA%\Dortetro\help-overrides\HelpInterpretations.{lang}.json`
    // ile override eder (Faz E.7). Tek `help`e birden fazla `(alan, kural)` — gövde 1, kurallar N.
    //
    // Faz E.7 (yerelleştirme): `TryGet(lang)` ilgili dilin kuralına iner, eksikse "de" + "en"
    // fallback zinciri.
    public static class InterpretationRegistry
    {
        // Default dil — fallback'te önce "de" denenir, sonra "en".
        public const string DefaultLanguage = "de";
        public const string FallbackLanguage = "en";

        /// <summary>
        /// Reload raises this with a null sender after the cache has been replaced, so a handler
        /// that calls TryGet triggers a fresh load.
        /// </summary>
        public static event EventHandler CorpusReloaded;

        // Dil → (HelpId, Field) → kural; ilk erişimde tembel yüklenir (thread-safe Lazy).
        private static Lazy<Dictionary<string, Dictionary<(string HelpId, string Field), InterpretationRule>>> _byLang =
            new Lazy<Dictionary<string, Dictionary<(string, string), InterpretationRule>>>(LoadAll, isThreadSafe: true);

        // Override klasörü: %APPDATA%\Dortetro\help-overrides\
        // Test/runtime kontrolü için internal set.
        public static string OverrideDirectory { get; internal set; } = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Dortetro", "help-overrides");

        // ----------------------------------------------------------------- public API --

        // helpId + field + lang → kural; yoksa fallback zinciri: aranan lang → DE → EN → null.
        // Render katmanı bundan sonrasına dokunmuyor; bilinmeyen (help,field) → null (etiket 100%
        // opsiyonel — kuralı bulunmayan hücre gizlenmez, sayı doğal render'lanır).
        public static InterpretationRule TryGet(string helpId, string field, string lang = null)
        {
            // A missing key returns null before the corpus is forced to load.
            if (string.IsNullOrEmpty(helpId) || string.IsNullOrEmpty(field))
            {
                return null;
            }
            var byLang = _byLang.Value;
            var key = (helpId, field);
            // The language is lowercased with the invariant culture, and null or empty means "de".
            // For example, TryGet("h", "f", "TR") looks in "tr", then "de", then "en".
            var primary = string.IsNullOrEmpty(lang) ? DefaultLanguage : lang.ToLowerInvariant();
            if (byLang.TryGetValue(primary, out var d1) && d1.TryGetValue(key, out var r1))
            {
                return r1;
            }
            // When the primary language is already "de", this lookup repeats the first one and
            // finds nothing new.
            if (byLang.TryGetValue(DefaultLanguage, out var d2) && d2.TryGetValue(key, out var r2))
            {
                return r2;
            }
            if (byLang.TryGetValue(FallbackLanguage, out var d3) && d3.TryGetValue(key, out var r3))
            {
                return r3;
            }
            return null;
        }

        public static IReadOnlyCollection<InterpretationRule> AllRules(string lang = null)
        {
            var byLang = _byLang.Value;
            // Unlike TryGet, this has no fallback: an unknown language gives an empty collection.
            // The result is a copied list, not a live view.
            var key = string.IsNullOrEmpty(lang) ? DefaultLanguage : lang.ToLowerInvariant();
            return byLang.TryGetValue(key, out var dict) ? dict.Values.ToList() : Array.Empty<InterpretationRule>();
        }

        // Yüklenen diller — testler / UI seçici için.
        public static IReadOnlyCollection<string> KnownLanguages()
        {
            // The ordinal sort keeps the order stable across cultures.
            return _byLang.Value.Keys.OrderBy(s => s, StringComparer.Ordinal).ToList();
        }

        // Test/önyüz reload'u — corpus'u yeniden okur, mevcut cache'i atar.
        public static void Reload()
        {
            // Only the reference is swapped. Dictionaries that callers already hold stay as they
            // were, and the next access runs LoadAll again, which re-reads the resources and
            // OverrideDirectory.
            _byLang = new Lazy<Dictionary<string, Dictionary<(string, string), InterpretationRule>>>(LoadAll, isThreadSafe: true);
            CorpusReloaded?.Invoke(null, EventArgs.Empty);
        }

        // Test: embedded corpus dosyasını *override olmadan* oku (assertion'da beklenen veri).
        public static IReadOnlyCollection<InterpretationRule> LoadEmbeddedOnly(string lang)
        {
            // A null language becomes "", which matches no resource key, so the result is empty.
            var low = (lang ?? string.Empty).ToLowerInvariant();
            // Resources are parsed again on every call; nothing is cached and no overrides are
            // applied.
            var embedded = LoadEmbedded();
            return embedded.TryGetValue(low, out var dict) ? dict.Values.ToList() : Array.Empty<InterpretationRule>();
        }

        // ----------------------------------------------------------------- internals --

        // Test için: bir dilin yüklü kurallarını verilen kurallarla değiştirir.
        internal static void OverrideForTesting(string lang, IEnumerable<InterpretationRule> rules)
        {
            // This forces a load and then replaces the whole language map in place. ToDictionary
            // throws if two rules share a (HelpId, Field) pair, and a later Reload discards the
            // replacement.
            _byLang.Value[lang.ToLowerInvariant()] = rules.ToDictionary(r => (r.HelpId, r.Field), r => r);
        }

        private static Dictionary<string, Dictionary<(string HelpId, string Field), InterpretationRule>> LoadAll()
        {
            var embedded = LoadEmbedded();
            // Overrides must come after the embedded load, so that they replace pairs instead of
            // being replaced.
            ApplyOverrides(embedded);
            return embedded;
        }
        private static Dictionary<string, Dictionary<(string HelpId, string Field), InterpretationRule>> LoadEmbedded()
        {
            var asm = typeof(InterpretationRegistry).Assembly;
            // Language keys use ordinal comparison, and every key is lowercased before it is
            // stored.
            var result = new Dictionary<string, Dictionary<(string, string), InterpretationRule>>(StringComparer.Ordinal);

            // Embedded resource isimleri: her dil için
            // `Dortetro.Output.Help.Resources.HelpInterpretations.{lang}.json`
            // — hepsini tara, isimden dil çıkar.
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.StartsWith("Dortetro.Output.Help.Resources.HelpInterpretations.", StringComparison.Ordinal) ||
                    !name.EndsWith(".json", StringComparison.Ordinal))
                {
                    continue;
                }
                // The prefix and ".json" are cut off. For example,
                // "Dortetro.Output.Help.Resources.HelpInterpretations.de.json" gives "de".
                var lang = name.Substring("Dortetro.Output.Help.Resources.HelpInterpretations.".Length,
                                          name.Length - "Dortetro.Output.Help.Resources.HelpInterpretations.".Length - ".json".Length).ToLowerInvariant();
                try
                {
                    using var s = asm.GetManifestResourceStream(name);
                    using var r = new StreamReader(s);
                    var raw = r.ReadToEnd();
                    var list = JsonSerializer.Deserialize<List<InterpretationRule>>(raw, JsonOpts);
                    if (list == null)
                    {
                        continue;
                    }
                    // Embedded rules are not filtered the way overrides are. A duplicate (HelpId,
                    // Field) pair makes ToDictionary throw, the catch below swallows it, and that
                    // whole language is dropped.
                    var dict = list.ToDictionary(x => (x.HelpId, x.Field), x => x);
                    // If two resource names differ only by case, the later one overwrites the
                    // earlier.
                    result[lang] = dict;
                }
                catch
                {
                    // Corpus kısmen yüklenemedi → varsa diğer diller sürer.
                }
            }
            return result;
        }

        // Override: %APPDATA%\Dortetro\help-overrides\HelpInterpretations.{lang}.json — varsa
        // embedded'i kısmi override eder (yalnız parse edilen (HelpId, Field) çiftleri).
        private static void ApplyOverrides(Dictionary<string, Dictionary<(string HelpId, string Field), InterpretationRule>> corpus)
        {
            // With no override folder, the embedded corpus is used unchanged.
            if (!Directory.Exists(OverrideDirectory))
            {
                return;
            }
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(OverrideDirectory, "HelpInterpretations.*.json");
            }
            catch
            {
                return;
            }
            foreach (var f in files)
            {
                var fileName = Path.GetFileName(f);
                if (!fileName.StartsWith("HelpInterpretations.", StringComparison.Ordinal) ||
                    !fileName.EndsWith(".json", StringComparison.Ordinal))
                {
                    continue;
                }
                var lang = fileName.Substring("HelpInterpretations.".Length,
                                              fileName.Length - "HelpInterpretations.".Length - ".json".Length).ToLowerInvariant();
                // A name such as "HelpInterpretations..json" yields an empty language and is
                // skipped.
                if (string.IsNullOrEmpty(lang))
                {
                    continue;
                }
                List<InterpretationRule> rules;
                try
                {
                    // A read or parse failure skips only this file; other languages still get
                    // their overrides.
                    rules = JsonSerializer.Deserialize<List<InterpretationRule>>(File.ReadAllText(f), JsonOpts);
                }
                catch
                {
                    continue;
                }
                if (rules == null)
                {
                    continue;
                }
                // An override file can add a language that has no embedded resource.
                if (!corpus.TryGetValue(lang, out var dict))
                {
                    dict = new Dictionary<(string, string), InterpretationRule>();
                    corpus[lang] = dict;
                }
                foreach (var rule in rules)
                {
                    // Rules with no key or no ranges are ignored, so they never replace a usable
                    // embedded rule.
                    if (rule == null || string.IsNullOrEmpty(rule.HelpId) || string.IsNullOrEmpty(rule.Field) ||
                        rule.Ranges == null || rule.Ranges.Count == 0)
                    {
                        continue;
                    }
                    // Indexer assignment replaces only this pair and does not throw on duplicates:
                    // the last matching rule in the file wins.
                    dict[(rule.HelpId, rule.Field)] = rule;
                }
            }
        }

        /// <summary>
        /// JSON property names are read in camelCase, comments and trailing commas are accepted,
        /// and enum-typed properties are read from their names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };
    }
}
