using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Expands a user-specified model-term list against the categorical factors a design actually carries.
    /// </summary>
    /// <remarks>
    /// A higher-order term product such as <c>height·gender</c> is expanded so that each
    /// level-indicator column of a categorical factor contributes its own product column.
    /// Only column names are consulted; the expansion performs no numeric work.
    /// </remarks>
    public static class LinRegTermExpansion
    {
        /// <summary>
        /// Expands <paramref name="customTerms"/> against the design's expanded design-column names.
        /// </summary>
        /// <param name="customTerms">The user's model-term spec — each entry a main effect
        /// (<c>height</c>) or a higher-order term product (<c>height·gender</c>). Null yields an empty list.</param>
        /// <param name="expandedXNames">The design's expanded design-column names (for example
        /// <c>gender[1]</c>, <c>gender[2]</c>). Null is treated as empty.</param>
        /// <returns>
        /// The expanded term list. A product term containing at least one categorical factor is
        /// emitted once per combination of one column per factor; all other terms pass through unchanged.
        /// </returns>
        public static List<string> ExpandForDesign(
            IReadOnlyList<string> customTerms,
            IReadOnlyList<string> expandedXNames)
        {
            // The list is created before the null check, so a null customTerms returns an empty
            // list rather than null.
            var expandedTermList = new List<string>(customTerms?.Count ?? 0);
            if (customTerms is null)
            {
                return expandedTermList;
            }

            // Lookups are ordinal, so a term like "Gender" does not match columns named
            // "gender[1]".
            var names = expandedXNames ?? Array.Empty<string>();
            var namesSet = new HashSet<string>(names, StringComparer.Ordinal);

            foreach (string? rawTerm in customTerms)
            {
                // A null or empty entry is copied through as it is, so the output keeps one slot
                // for each such input entry.
                if (string.IsNullOrEmpty(rawTerm) || rawTerm.IndexOf(ModelHierarchy.Separator) < 0)
                {
                    // Main effects and existing expanded columns pass through.
                    expandedTermList.Add(rawTerm);
                    continue;
                }

                string[] factors = rawTerm.Split(ModelHierarchy.Separator);
                var groups = new List<IReadOnlyList<string>>(factors.Length);
                bool anyCategorical = false;
                for (int i = 0; i < factors.Length; i++)
                {
                    // Factors are trimmed only for matching; an unexpanded term is re-emitted with
                    // its original spacing.
                    string f = factors[i].Trim();
                    // An exact name match takes priority over the level-column prefix test, so a
                    // column already in expanded form such as "gender[1]" is never expanded again.
                    if (namesSet.Contains(f))
                    {
                        // Column present in the design under exactly this name: passes through unexpanded.
                        groups.Add(new[] { f });
                        continue;
                    }

                    // Level columns keep their order in the design, so the output order follows
                    // the encoded column order. Example: "gender" matches "gender[1]" and
                    // "gender[2]".
                    var levelCols = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.Where(names, c => c.StartsWith(f + "[", StringComparison.Ordinal)));    
                    if (levelCols.Count > 0)
                    {
                        // A categorical factor with at least one level-indicator column in the encoded design — cycle them.
                        anyCategorical = true;
                        groups.Add(levelCols);
                    }
                    else
                    {
                        // No bracketed columns — the single scalar column is the numeric predictor itself.
                        groups.Add(new[] { f });
                    }
                }

                // A purely numeric product is emitted as the raw string, not rebuilt from the
                // trimmed factors.
                if (!anyCategorical)
                {
                    // No categorical factor: no expansion.
                    expandedTermList.Add(rawTerm);
                    continue;
                }

                // Cross the groups.
                var combos = new List<string[]> { Array.Empty<string>() };
                foreach (IReadOnlyList<string> group in groups)
                {
                    var nextCombos = new List<string[]>(combos.Count * group.Count);
                    foreach (var prefix in combos)
                    {
                        foreach (string member in group)
                        {
                            var combo = new string[prefix.Length + 1];
                            Array.Copy(prefix, combo, prefix.Length);
                            combo[prefix.Length] = member;
                            nextCombos.Add(combo);
                        }
                    }

                    combos = nextCombos;
                }

                foreach (var combo in combos)
                {
                    // Factor order within each term is preserved, which matters because
                    // ModelHierarchy compares terms as ordinal strings.
                    expandedTermList.Add(string.Join(ModelHierarchy.Separator, combo));
                }
            }

            return expandedTermList;
        }
    }
}
