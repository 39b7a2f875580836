using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Hierarchical model concepts: a multi-factor higher-order term (interaction
    /// or product) A·B·… has required lower-order parents — its proper factor
    /// subsets. A model containing the product but lacking any of those parents
    /// violates hierarchy.
    ///
    /// Pure ordinal arithmetic — no localization and no UI.
    /// </summary>
    public static class ModelHierarchy
    {
        /// <summary>Canonical internal product separator (ordinal, culture-invariant).</summary>
        public const char Separator = '·';

        /// <summary>
        /// The required lower-order parents of <paramref name="term" />.
        /// </summary>
        /// <param name="term">
        /// A model-term string split on <see cref="Separator" />.
        /// </param>
        /// <returns>
        /// Every proper non-empty, deduplicated factor subset of the term; empty
        /// when the term has fewer than two factors.
        /// </returns>
        public static IReadOnlyList<string> RequiredParents(string term)
        {
            if (string.IsNullOrEmpty(term))
            {
                return Array.Empty<string>();
            }

            // Factors are not trimmed, so "a · b" yields parents "a " and " b", and these do not
            // match "a" and "b".
            string[] factors = term.Split(Separator);
            int tokens = factors.Length;
            // A term with a single factor has no parents, so it counts as a main effect.
            if (tokens <= 1)
            {
                return Array.Empty<string>();
            }

            // The output is ordered by subset size, then by index combination. Example: for a·b·c
            // the parents are a, b, c, a·b, a·c, b·c.
            var parents = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Every proper (size ascending) non-empty subset, in index order.
            for (int size = 1; size < tokens; size++)
            {
                var indices = new int[size];
                for (int i = 0; i < size; i++)
                {
                    indices[i] = i;
                }

                while (true)
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i < size; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(Separator);
                        }

                        sb.Append(factors[indices[i]]);
                    }

                    string parent = sb.ToString();
                    // Repeated factors, as in a·a·b, would otherwise list a and a·b twice; the set
                    // keeps only the first occurrence.
                    if (seen.Add(parent))
                    {
                        parents.Add(parent);
                    }

                    // Next combination in lexicographic order.
                    int k = size - 1;
                    // Finds the rightmost index that can still move up; index k can reach at most
                    // tokens−size+k. When no index can move, every subset of this size has been
                    // produced.
                    while (k >= 0 && indices[k] == tokens - size + k)
                    {
                        k--;
                    }

                    if (k < 0)
                    {
                        break;
                    }

                    indices[k]++;
                    for (int i = k + 1; i < size; i++)
                    {
                        indices[i] = indices[i - 1] + 1;
                    }
                }
            }

            return parents;
        }

        /// <summary>True when the term is a multi-factor higher-order term (interaction or product).</summary>
        public static bool IsComposite(string term) => RequiredParents(term).Count > 0;

        /// <summary>
        /// Every (term, missing-parent) pair in <paramref name="selected" />.
        /// Empty when <paramref name="selected" /> is hierarchic.
        /// </summary>
        public static IReadOnlyList<(string Term, string MissingParent)> Violations(
            IEnumerable<string> selected)
        {
            // Duplicates in the input are collapsed first, so each violation is reported once; the
            // order follows the set's enumeration order.
            var current = new HashSet<string>(selected, StringComparer.Ordinal);
            var violations = new List<(string, string)>();
            // Each term is checked against all of its parents, so a·b·c missing both a and a·b
            // produces two pairs.
            foreach (string term in current)
            {
                foreach (string parent in RequiredParents(term))
                {
                    if (!current.Contains(parent))
                    {
                        violations.Add((term, parent));
                    }
                }
            }

            return violations;
        }

        /// <summary>
        /// A hierarchic selection closed under the rule: every term of
        /// <paramref name="selected" />, plus every required parent of each.
        /// </summary>
        public static IReadOnlyList<string> Enforce(IEnumerable<string> selected)
        {
            // Keeps the caller's order with duplicates removed, and parents are appended after all
            // the selected terms.
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string term in selected)
            {
                if (seen.Add(term))
                {
                    result.Add(term);
                }
            }

            // Closure over every selected composite term's required parents.
            foreach (string term in result.ToList())
            {
                foreach (string parent in RequiredParents(term))
                {
                    if (seen.Add(parent))
                    {
                        result.Add(parent);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The composite terms that would break hierarchy if the main effect
        /// <paramref name="removedMainEffect" /> were removed from
        /// <paramref name="selected" />: every selected term (other than the
        /// main effect itself) that requires it as a parent.
        /// </summary>
        public static IReadOnlyList<string> DependentsOf(string removedMainEffect, IEnumerable<string> selected)
        {
            var dependents = new List<string>();
            foreach (string term in selected)
            {
                // Matches exact strings only, so a·b depends on a but a·c·b is not treated as
                // equal to a·b·c.
                if (!string.Equals(term, removedMainEffect, StringComparison.Ordinal)
                    && RequiredParents(term).Contains(removedMainEffect, StringComparer.Ordinal))
                {
                    dependents.Add(term);
                }
            }

            return dependents;
        }
    }

    /// <summary>
    /// Result of the F-test comparing nonlinear fits across groups.
    /// </summary>
    public class NonlinearGroupComparisonResults
    {
        public NonlinearGroupComparisonResults() { }

        public string NullHypothesis { get; set; }

        public double PValue { get; set; }

        public double F { get; set; }

        public int DFn { get; set; }

        public int DFd { get; set; }
    }

    /// <summary>
    /// Comparison of a simple nonlinear model against a more complex one by F-test or by AICc;
    /// UsedAicc records which criterion chose PreferredModelName.
    /// </summary>
    public class NonlinearModelComparisonResult
    {
        public NonlinearModelComparisonResult() { }

        public string GroupName { get; set; } = "";

        public string NullHypothesis { get; set; }

        public string AlternativeHypothesis { get; set; }

        public string ModelName1 { get; set; }

        public int parameterCount1 { get; set; }

        public string ModelName2 { get; set; }

        public int parameterCount2 { get; set; }

        public double PValue { get; set; }

        public double F { get; set; }

        public int DFn { get; set; }

        public int DFd { get; set; }

        // Residual SS of the simple model.
        public double SimpleSS { get; set; } = double.NaN;

        /// <summary>
        /// Set to NaN until computed, so an unfitted model is not mistaken for a perfect score.
        /// </summary>
        public double SimpleAICc { get; set; } = double.NaN;

        public double SimpleR2 { get; set; } = double.NaN;

        public string SimpleModelName { get; set; }

        public int SimpleParamCount { get; set; }

        public int SimpleDf { get; set; }

        public double ComplexSS { get; set; } = double.NaN;

        public double ComplexAICc { get; set; } = double.NaN;

        public double ComplexR2 { get; set; } = double.NaN;

        public string ComplexModelName { get; set; }

        public int ComplexParamCount { get; set; }

        public int ComplexDf { get; set; }

        public string PreferredModelName { get; set; }

        public bool PrefersComplexModel { get; set; }

        public bool UsedAicc { get; set; } = false;

        /// <summary>
        /// Significance level that the F-test p-value is compared against when picking the
        /// preferred model.
        /// </summary>
        public double Alpha { get; set; } = 0.05;

        public bool IsValid { get; set; }
    }
}
