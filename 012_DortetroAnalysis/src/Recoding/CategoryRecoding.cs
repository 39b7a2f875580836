using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dortetro.Analysis.Recoding
{
    /// <summary>
    /// Many-to-one category recoding for a single grouping column.
    /// Carries a mapping from "Original Category" to a freeform "New Category" string.
    /// Empty targets are treated as "unassigned" and the original value is preserved at apply time.
    /// </summary>
    public sealed class CategoryRecoding
    {
        /// <summary>Optional source column name as resolved in the sheet (used only for display/diagnostics).</summary>
        public string? SourceColumnName { get; set; }

        /// <summary>Original category -> new category freeform string. Ordinal-compared keys.</summary>
        public Dictionary<string, string> Mapping { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Whether the recoding carries no actionable rules (true when every target is empty / identity).</summary>
        public bool IsEmpty
        {
            get
            {
                if (Mapping == null || Mapping.Count == 0) return true;

                foreach (var kvp in Mapping)
                {
                    // A mapping counts as actionable only when a non-empty target differs from its
                    // key; identity and blank entries alone leave it empty.
                    if (!string.IsNullOrEmpty(kvp.Value) && !string.Equals(kvp.Key, kvp.Value, StringComparison.Ordinal))
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns the recoded value for an original category.
        /// Falls back to the original when no rule exists or the target is empty.
        /// </summary>
        public string Apply(string? original)
        {
            // A null input comes back as an empty string, so the result is never null.
            if (string.IsNullOrEmpty(original)) return original ?? string.Empty;
            if (Mapping == null) return original;

            // An empty target means unassigned and keeps the original value.
            return Mapping.TryGetValue(original, out var recoded) && !string.IsNullOrEmpty(recoded)
                ? recoded
                : original;
        }

        /// <summary>Applies recoding to a list of original categories (for ordered display lists).</summary>
        public List<string> ApplyAll(IEnumerable<string>? categories)
        {
            if (categories == null) return new List<string>();
            return categories.Select(Apply).ToList();
        }

        /// <summary>
        /// Distinct new category labels in first-seen order, ignoring empty targets.
        /// Identity entries (target equals original) still count as new categories so the user sees them in the post-recoding view.
        /// </summary>
        public IReadOnlyList<string> DistinctTargets()
        {
            if (Mapping == null || Mapping.Count == 0) return Array.Empty<string>();

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var ordered = new List<string>();

            foreach (var kvp in Mapping)
            {
                if (string.IsNullOrEmpty(kvp.Value)) continue;
                // Several originals mapping to one target produce that label once, at its first
                // position in the dictionary's enumeration order.
                if (seen.Add(kvp.Value)) ordered.Add(kvp.Value);
            }

            return ordered;
        }

        /// <summary>
        /// Serializes the mapping into a compact JSON string.
        /// Returns string.Empty when the mapping is empty.
        /// </summary>
        public string ToCompactString()
        {
            if (Mapping == null || Mapping.Count == 0) return string.Empty;

            return JsonSerializer.Serialize(Mapping);
        }

        /// <summary>
        /// Parses a compact JSON string back into a recoding.
        /// Returns an empty recoding when the input is null / empty / invalid JSON.
        /// </summary>
        public static CategoryRecoding ParseSummary(string? compact, string? sourceColumnName = null)
        {
            var recoding = new CategoryRecoding { SourceColumnName = sourceColumnName };
            if (string.IsNullOrWhiteSpace(compact)) return recoding;

            try
            {
                var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(compact!);
                if (raw == null) return recoding;

                foreach (var kvp in raw)
                {
                    // Empty keys are dropped because Apply never looks up an empty original; null
                    // values become empty and so count as unassigned.
                    if (string.IsNullOrEmpty(kvp.Key)) continue;
                    recoding.Mapping[kvp.Key] = kvp.Value ?? string.Empty;
                }
            }
            catch (JsonException)
            {
                // Best-effort: stray non-JSON summary values are treated as an empty recoding.
            }

            return recoding;
        }
    }
}
