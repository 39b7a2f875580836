/*
 * Turns raw category columns, numeric data columns or label-plus-count pairs into per-category
 * shares of a total, each with count, total, fraction, percentage and an optional confidence
 * interval. PerformFractionOfTotal checks for modes in a set order: first a grouping column of
 * matching length, then a counts column of matching length, and otherwise it tallies the headline
 * category column and every data column. Grouped mode splits rows by group label and hands each
 * group's slice to the raw or pre-aggregated builder, so every fraction is relative to its own
 * group. Interval bounds come from ComputeProportionCI, whose Clopper-Pearson and Jeffreys paths
 * rest on the BetaInv, RegularizedBeta and LogGamma helpers at the end. Warnings about skipped
 * rows are appended to the shared result object as each builder runs.
 */
using Dortetro.Analysis.Recoding;
using System.Globalization;
using System.Linq;

namespace Dortetro.Analysis.FractionOfTotal
{
    /// <summary>
    /// Core computation for Fraction of Total results.
    ///
    /// Per column, emits one <see cref="FractionOfTotalResultEntry"/> per distinct
    /// category/value with the row-count, total, fraction, percentage and (optionally)
    /// confidence interval for the selected proportion method. An optional grouping
    /// column lets the caller break the results down per group.
    /// </summary>
    public class FractionOfTotalManager
    {
        // ------------------------------------------------------------------
        //  Confidence interval methods
        // ------------------------------------------------------------------

        /// <summary>Wilson-Brown score interval - recommended default.</summary>
        public static (double lower, double upper) WilsonBrownCI(int x, int n, double confidenceLevel = 95.0)
        {
            // n of zero or less yields a NaN pair; the tally paths only call with a non-empty
            // column or a positive summed total, so they never pass n = 0.
            if (n <= 0)
                return (double.NaN, double.NaN);

            double alpha = 1.0 - confidenceLevel / 100.0;
            // Two-sided critical value: at 95, alpha = 0.05 and the quantile of 0.975 is about
            // 1.96.
            double z = NormalQuantile(1.0 - alpha / 2.0);
            double p = (double)x / n;

            double denominator = 2.0 * (n + z * z);
            double numerator = 2.0 * n * p + z * z;
            double discriminant = z * Math.Sqrt(z * z + 4.0 * n * p * (1.0 - p));

            // Worked example for x = 5, n = 20 at 95%: p = 0.25, denominator ≈ 47.68, numerator ≈
            // 13.84, discriminant ≈ 8.51, giving roughly (0.112, 0.469).
            double lower = (numerator - discriminant) / denominator;
            double upper = (numerator + discriminant) / denominator;

            // For x of 0 or 1 the lower bound is replaced by the one-sided form −ln(1−α)/n; x =
            // 0 pins it to exactly 0.
            if (x <= 1)
            {
                lower = -Math.Log(1.0 - alpha) / n;
                if (x == 0)
                    lower = 0.0;
            }
            // The same replacement mirrored at the top: x of n−1 or n uses 1 − (−ln(1−α)/n),
            // and x = n pins it to exactly 1.
            if (x >= n - 1)
            {
                upper = 1.0 - (-Math.Log(1.0 - alpha) / n);
                if (x == n)
                    upper = 1.0;
            }

            // Clamping keeps both bounds in [0, 1]. With n = 1 both replacement branches fire, so
            // at 95% x = 0 gives (0, about 0.949) and x = 1 gives (about 0.051, 1).
            lower = Math.Max(0.0, Math.Min(1.0, lower));
            upper = Math.Max(0.0, Math.Min(1.0, upper));

            return (lower, upper);
        }

        /// <summary>Simple Wald (normal approximation) interval.</summary>
        public static (double lower, double upper) WaldCI(int x, int n, double confidenceLevel = 95.0)
        {
            if (n <= 0)
                return (double.NaN, double.NaN);

            double alpha = 1.0 - confidenceLevel / 100.0;
            double z = NormalQuantile(1.0 - alpha / 2.0);
            double p = (double)x / n;
            // x of 0 or n makes the standard error 0, so the interval collapses to the point
            // estimate. Example x = 5, n = 20 at 95%: se ≈ 0.0968, z·se ≈ 0.190, giving about
            // (0.060, 0.440).
            double se = Math.Sqrt(p * (1.0 - p) / n);
            // Only the bounds are clamped to [0, 1]; p itself always lies in that range for 0 ≤ x
            // ≤ n.
            double lower = Math.Max(0.0, p - z * se);
            double upper = Math.Min(1.0, p + z * se);

            return (lower, upper);
        }

        /// <summary>Clopper-Pearson (exact binomial) interval; conservative.</summary>
        public static (double lower, double upper) ClopperPearsonCI(int x, int n, double confidenceLevel = 95.0)
        {
            if (n <= 0)
                return (double.NaN, double.NaN);

            double alpha = 1.0 - confidenceLevel / 100.0;
            // The lower bound is the alpha/2 quantile of Beta(x, n−x+1) and the upper the
            // 1−alpha/2 quantile of Beta(x+1, n−x). x = 0 and x = n are pinned to 0 and 1 because
            // those shapes would have a zero parameter, which BetaInv's logarithms cannot take.
            double lower = x == 0 ? 0.0 : BetaInv(alpha / 2.0, x, n - x + 1);
            double upper = x == n ? 1.0 : BetaInv(1.0 - alpha / 2.0, x + 1, n - x);

            return (lower, upper);
        }

        /// <summary>Jeffreys (Bayesian, Beta(0.5, 0.5) prior) interval.</summary>
        public static (double lower, double upper) JeffreysCI(int x, int n, double confidenceLevel = 95.0)
        {
            if (n <= 0)
                return (double.NaN, double.NaN);

            double alpha = 1.0 - confidenceLevel / 100.0;
            // Posterior shapes after a Beta(0.5, 0.5) prior and x successes in n trials; the
            // equal-tailed alpha/2 and 1−alpha/2 posterior quantiles form the interval.
            double posteriorAlpha = x + 0.5;
            double posteriorBeta = n - x + 0.5;
            // As with Clopper-Pearson, the bound at an extreme count is fixed at 0 or 1 rather
            // than taken from the quantile.
            double lower = x == 0 ? 0.0 : BetaInv(alpha / 2.0, posteriorAlpha, posteriorBeta);
            double upper = x == n ? 1.0 : BetaInv(1.0 - alpha / 2.0, posteriorAlpha, posteriorBeta);

            return (lower, upper);
        }

        /// <summary>Computes the confidence interval with the selected method.</summary>
        public static (double lower, double upper) ComputeProportionCI(
            int x, int n, ProportionCIMethod method, double confidenceLevel = 95.0)
        {
            // Any ProportionCIMethod value not listed falls back to Wilson-Brown.
            return method switch
            {
                ProportionCIMethod.WilsonBrown => WilsonBrownCI(x, n, confidenceLevel),
                ProportionCIMethod.Wald => WaldCI(x, n, confidenceLevel),
                ProportionCIMethod.ClopperPearson => ClopperPearsonCI(x, n, confidenceLevel),
                ProportionCIMethod.Jeffreys => JeffreysCI(x, n, confidenceLevel),
                _ => WilsonBrownCI(x, n, confidenceLevel)
            };
        }

        /// <summary>
        /// Computes fraction-of-total results.
        /// - If a grouping column is set (GroupColumn non-empty), counts are
        ///   computed within each group and returned in
        ///   <see cref="FractionOfTotalResult.GroupResults"/>.
        /// - Otherwise the headline category column and each data column are
        ///   each fractionated against all of their own rows.
        ///
        /// Pre-aggregated mode: when <c>CountsColumn</c> is set, each
        /// <c>CategoryColumn[i]</c> is a stratum label (e.g. gender) and
        /// <c>CountsColumn[i]</c> the row count for that cell. The emitted
        /// fraction is the stratum's share of the total selection.
        /// </summary>
        public FractionOfTotalResult PerformFractionOfTotal(FractionOfTotalParameter parameter)
        {
            // Exactly one mode below fills this object; the grouped and pre-aggregated branches
            // return early, so DataColumns are only tallied in the ungrouped path.
            var result = new FractionOfTotalResult();

            // --- Grouped mode: run the breakdown per group ---
            if (parameter.GroupColumn is { Count: > 0 }
                && parameter.CategoryColumn is { Count: > 0 }
                && parameter.GroupColumn.Count == parameter.CategoryColumn.Count)
            {
                result.GroupColumnName = parameter.GroupColumnName;
                BuildGroupedResult(parameter, result);
                return result;
            }

            // --- Pre-aggregated mode: Category[i] is a stratum label, Counts[i]
            //     the row count for that stratum ---
            if (parameter.CategoryColumn is { Count: > 0 }
                && parameter.CountsColumn is { Count: > 0 }
                && parameter.CountsColumn.Count == parameter.CategoryColumn.Count)
            {
                // Warnings about invalid counts are written into result even when no entries
                // survive.
                var entries = BuildPreAggregatedEntries(parameter, result);
                // When every count is invalid or the counts sum to zero, the builder returns no
                // entries, so no key is added and ColumnResults stays empty.
                if (entries.Count > 0)
                {
                    // The key falls back to "Category" when no column name is set.
                    string key = string.IsNullOrEmpty(parameter.CategoryColumnName)
                        ? "Category"
                        : parameter.CategoryColumnName;
                    result.ColumnResults[key] = entries;
                }

                return result;
            }

            // --- Ungrouped: the headline Category column ---

            if (parameter.CategoryColumn is { Count: > 0 })
            {
                var headline = parameter.CategoryColumn;
                // Blank or whitespace labels are pooled under "(leer)". OrderByDescending is a
                // stable sort, so equal counts keep first-appearance order. Example:
                // ["DE","FR","DE",""] gives DE at 2/4 = 0.5, then FR and (leer) at 0.25 each.
                var headlineGroups = headline
                    .GroupBy(c => string.IsNullOrWhiteSpace(c) ? "(leer)" : c)
                    .OrderByDescending(g => g.Count())
                    .ToList();

                // The denominator is every row, blanks included, so the fractions of one column
                // sum to 1.
                int total = headline.Count;

                var categoryEntries = new List<FractionOfTotalResultEntry>();
                foreach (var g in headlineGroups)
                {
                    int count = g.Count();
                    double fraction = (double)count / total;

                    var entry = new FractionOfTotalResultEntry
                    {
                        Category = g.Key,
                        Count = count,
                        Total = total,
                        Fraction = fraction,
                        Percentage = fraction * 100.0,
                    };

                    if (parameter.ComputeCI)
                    {
                        // The interval is computed from the raw count and total. Fraction and
                        // Percentage are both filled whatever ReportAs says.
                        var (lo, hi) = ComputeProportionCI(count, total, parameter.CIMethod, parameter.ConfidenceLevel);
                        // With Percentages the bounds are scaled by 100 to sit beside Percentage;
                        // otherwise they stay on the 0..1 scale of Fraction.
                        if (parameter.ReportAs == FractionReportAs.Percentages)
                        {
                            entry.CILower = lo * 100.0;
                            entry.CIUpper = hi * 100.0;
                        }
                        else
                        {
                            entry.CILower = lo;
                            entry.CIUpper = hi;
                        }
                    }

                    categoryEntries.Add(entry);
                }

                // In this branch the key is the literal "Category", whatever CategoryColumnName
                // holds.
                string catColumnName = "Category";
                result.ColumnResults[catColumnName] = categoryEntries;
            }

            // --- Each DataColumn separately ---
            if (parameter.DataColumns is not null)
            {
                for (int ci = 0; ci < parameter.DataColumns.Count; ci++)
                {
                    // Names are matched by position; a data column past the end of DataColumnNames
                    // is labelled "Column N", with N counting from 1.
                    string name = ci < parameter.DataColumnNames.Count
                        ? parameter.DataColumnNames[ci]
                        : $"Column {ci + 1}";

                    var column = parameter.DataColumns[ci];

                    // Group by formatted value (numeric mode).
                    var groups = column
                        .GroupBy(v => v.ToString("G", CultureInfo.InvariantCulture))
                        .OrderByDescending(g => g.Count())
                        .ToList();

                    // An empty data column has no groups, so the loop adds nothing and an empty
                    // list is still stored under its name.
                    int total = column.Count;

                    var entries = new List<FractionOfTotalResultEntry>();
                    foreach (var g in groups)
                    {
                        int count = g.Count();
                        double fraction = (double)count / total;

                        var entry = new FractionOfTotalResultEntry
                        {
                            Category = g.Key,
                            Count = count,
                            Total = total,
                            Fraction = fraction,
                            Percentage = fraction * 100.0,
                        };

                        if (parameter.ComputeCI)
                        {
                            var (lo, hi) = ComputeProportionCI(count, total, parameter.CIMethod, parameter.ConfidenceLevel);
                            if (parameter.ReportAs == FractionReportAs.Percentages)
                            {
                                entry.CILower = lo * 100.0;
                                entry.CIUpper = hi * 100.0;
                            }
                            else
                            {
                                entry.CILower = lo;
                                entry.CIUpper = hi;
                            }
                        }

                        entries.Add(entry);
                    }

                    // Assignment through the indexer means a later column with the same name
                    // replaces the earlier list.
                    result.ColumnResults[name] = entries;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the per-group results: for each distinct group value, runs the
        /// category breakdown using only that group's rows (fraction relative to
        /// the group total).
        /// </summary>
        private static void BuildGroupedResult(FractionOfTotalParameter parameter,
                                              FractionOfTotalResult result)
        {
            // --- Group the rows, preserving first-appearance order, then apply an
            //     explicit GroupOrder when provided. Empty / whitespace labels fall
            //     into a shared "(leer)" bucket, matching the per-column grouping logic.

            var orderedGroups = new List<string>();
            // Labels are compared ordinally, so "a" and "A" form separate groups.
            var groupRowIndices = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            for (int i = 0; i < parameter.GroupColumn.Count; i++)
            {
                string gk = string.IsNullOrWhiteSpace(parameter.GroupColumn[i])
                    ? "(leer)"
                    : parameter.GroupColumn[i];

                // The first row with a label creates its index list and fixes its place in
                // orderedGroups; later rows only append their index, so each row belongs to
                // exactly one group.
                if (!groupRowIndices.TryGetValue(gk, out var rows))
                {
                    rows = new List<int>();
                    groupRowIndices[gk] = rows;
                    orderedGroups.Add(gk);
                }

                rows.Add(i);
            }

            if (parameter.GroupOrder is { Count: > 0 })
            {
                // Listed groups move to the front in the given order, and the rest follow in
                // first-appearance order.
                orderedGroups = ReorderByCategoryOrder(orderedGroups, parameter.GroupOrder);
            }

            // Pre-aggregated treatment applies to every group when the counts column matches the
            // category column in length. CategoryColumn was already checked non-empty by the
            // caller.
            bool isPreAggregatedGrouped = parameter.CountsColumn is { Count: > 0 }
                && parameter.CountsColumn.Count == parameter.CategoryColumn!.Count;

            foreach (string groupKey in orderedGroups)
            {
                var rows = groupRowIndices[groupKey];

                // Row indices pick this group's category values in their original row order.
                var groupCategory = rows.Select(idx => parameter.CategoryColumn![idx]).ToList();

                // The sub-parameter carries only the category slice plus the CI and reporting
                // settings. GroupColumn and DataColumns are left unset, so each group is tallied
                // on its own and never re-enters grouping.
                var subParam = new FractionOfTotalParameter
                {
                    CategoryColumnName = parameter.CategoryColumnName,
                    CategoryColumn = groupCategory,
                    ComputeCI = parameter.ComputeCI,
                    CIMethod = parameter.CIMethod,
                    ConfidenceLevel = parameter.ConfidenceLevel,
                    ReportAs = parameter.ReportAs
                };

                List<FractionOfTotalResultEntry> entries;
                if (isPreAggregatedGrouped)
                {
                    // The counts slice uses the same row indices, so it stays aligned element for
                    // element with groupCategory.
                    subParam.CountsColumn = rows.Select(idx => parameter.CountsColumn![idx]).ToList();
                    // Passing the shared result means each group with invalid counts adds its own
                    // warning line.
                    entries = BuildPreAggregatedEntries(subParam, result);
                }
                else
                {
                    entries = BuildRawTallyEntries(subParam);
                }

                // Every group has at least one row, so an empty list only arises in pre-aggregated
                // mode when a group's valid counts sum to zero; such groups are left out of
                // GroupResults.
                if (entries.Count > 0)
                    result.GroupResults[groupKey] = entries;
            }
        }

        /// <summary>
        /// Reorders the group keys so that any key appearing in <paramref name="order"/>
        /// comes first, in the order given by <paramref name="order"/> (keys not in the
        /// list keep their data-first-appearance order at the end).
        /// </summary>
        private static List<string> ReorderByCategoryOrder(List<string> present, IReadOnlyList<string> order)
        {
            // Example: present [B, A, C] with order [C, X, B, C] gives [C, B, A]. X is skipped as
            // absent, the repeated C is dropped by seen, and A follows at its first-appearance
            // place.
            var presentSet = new HashSet<string>(present, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>(present.Count);

            foreach (string key in order)
            {
                if (presentSet.Contains(key) && seen.Add(key))
                    result.Add(key);
            }

            foreach (string key in present)
            {
                // The second pass appends every present key the order list did not name, keeping
                // its original position relative to the others.
                if (seen.Add(key))
                    result.Add(key);
            }

            return result;
        }

        /// <summary>
        /// Category-breakdown of a single category column: one entry per distinct
        /// category with its fraction of the column. Shares no state between groups.
        /// </summary>
        private static List<FractionOfTotalResultEntry> BuildRawTallyEntries(FractionOfTotalParameter parameter)
        {
            var entries = new List<FractionOfTotalResultEntry>();

            var column = parameter.CategoryColumn;
            // A null or empty column yields an empty list, which BuildGroupedResult then omits.
            if (column is null || column.Count == 0)
                return entries;

            // Same "(leer)" pooling and stable largest-first ordering as the headline tally, with
            // the group's row count as denominator.
            var groups = column
                .GroupBy(c => string.IsNullOrWhiteSpace(c) ? "(leer)" : c)
                .OrderByDescending(g => g.Count())
                .ToList();

            int total = column.Count;
            foreach (var g in groups)
            {
                int count = g.Count();
                double fraction = (double)count / total;

                var entry = new FractionOfTotalResultEntry
                {
                    Category = g.Key,
                    Count = count,
                    Total = total,
                    Fraction = fraction,
                    Percentage = fraction * 100.0,
                };

                if (parameter.ComputeCI)
                {
                    var (lo, hi) = ComputeProportionCI(count, total, parameter.CIMethod, parameter.ConfidenceLevel);
                    if (parameter.ReportAs == FractionReportAs.Percentages)
                    {
                        entry.CILower = lo * 100.0;
                        entry.CIUpper = hi * 100.0;
                    }
                    else
                    {
                        entry.CILower = lo;
                        entry.CIUpper = hi;
                    }
                }

                entries.Add(entry);
            }

            return entries;
        }

        /// <summary>
        /// Pre-aggregated: one entry per distinct category with COUNT already
        /// known (<c>CountsColumn[i]</c>). The denominator is the sum of counts;
        /// fractions answer "what share of the total selection is in this category?".
        /// </summary>
        private static List<FractionOfTotalResultEntry> BuildPreAggregatedEntries(
            FractionOfTotalParameter parameter,
            FractionOfTotalResult result)
        {
            // Labels are summed per key after the blank-to-"(leer)" mapping, so repeated labels
            // merge into one entry.
            var sums = new Dictionary<string, int>(StringComparer.Ordinal);
            int invalidCount = 0;

            for (int i = 0; i < parameter.CategoryColumn!.Count; i++)
            {
                string key = string.IsNullOrWhiteSpace(parameter.CategoryColumn[i])
                    ? "(leer)"
                    : parameter.CategoryColumn[i];

                double raw = parameter.CountsColumn![i];
                // NaN, infinite or negative counts are skipped and counted toward a single
                // warning; zero counts are kept.
                if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0)
                {
                    invalidCount++;
                    continue;
                }

                // Counts are rounded half away from zero: 5.5 becomes 6, and 0.4 becomes 0, which
                // keeps the label as a zero-count entry. Example: labels [M, F, M] with counts
                // [10, 5.5, NaN] give M = 10, F = 6, one skipped row, total 16 and M at 0.625.
                int c = (int)System.Math.Round(raw, MidpointRounding.AwayFromZero);
                if (sums.TryGetValue(key, out int existing))
                    sums[key] = existing + c;
                else
                    sums[key] = c;
            }

            if (invalidCount > 0)
            {
                result.ValidationWarnings.Add(
                    $"{invalidCount} Zeile(n) mit ungültiger Anzahl (negativ / NaN) übersprungen.");
            }

            int total = sums.Values.Sum();

            var groups = sums
                .OrderByDescending(kv => kv.Value)
                .ToList();

            var entries = new List<FractionOfTotalResultEntry>();
            // A zero total returns no entries, which avoids dividing by zero; any warning has
            // already been recorded above.
            if (total <= 0)
                return entries;

            foreach (var g in groups)
            {
                int count = g.Value;
                double fraction = (double)count / total;

                var entry = new FractionOfTotalResultEntry
                {
                    Category = g.Key,
                    Count = count,
                    Total = total,
                    Fraction = fraction,
                    Percentage = fraction * 100.0,
                };

                if (parameter.ComputeCI)
                {
                    var (lo, hi) = ComputeProportionCI(count, total, parameter.CIMethod, parameter.ConfidenceLevel);
                    if (parameter.ReportAs == FractionReportAs.Percentages)
                    {
                        entry.CILower = lo * 100.0;
                        entry.CIUpper = hi * 100.0;
                    }
                    else
                    {
                        entry.CILower = lo;
                        entry.CIUpper = hi;
                    }
                }

                entries.Add(entry);
            }

            return entries;
        }

        // ------------------------------------------------------------------
        //  Numeric helpers
        // ------------------------------------------------------------------

        internal static double NormalQuantile(double p)
        {
            // Abramowitz-Stegun rational approximation of the inverse normal CDF.
            if (p < 0.5)
                return -NormalQuantile(1.0 - p);

            // Arguments below 0.5 were mirrored above through the symmetry z(p) = −z(1−p). At p =
            // 0.975, t ≈ 2.716 and the rational correction ≈ 0.756, giving z ≈ 1.960.
            double t = Math.Sqrt(-2.0 * Math.Log(1.0 - p));
            const double c0 = 2.515517;
            const double c1 = 0.802853;
            const double c2 = 0.010328;
            const double d1 = 1.432788;
            const double d2 = 0.189269;
            const double d3 = 0.001308;

            return t - ((c0 + c1 * t + c2 * t * t) /
                         (1.0 + d1 * t + d2 * t * t + d3 * t * t * t));
        }

        internal static double BetaInv(double p, double a, double b)
        {
            // Probabilities at or beyond the ends return the support boundaries without iterating.
            if (p <= 0.0) return 0.0;
            if (p >= 1.0) return 1.0;

            // For the starting guess, tA and tB approximate the integrated density near 0 and near
            // 1. p is then inverted through whichever tail its share tA/tSum places it in.
            double logA = Math.Log(a / (a + b));
            double logB = Math.Log(b / (a + b));
            double tA = Math.Exp(a * logA) / a;
            double tB = Math.Exp(b * logB) / b;
            double tSum = tA + tB;

            double x;
            if (p < tA / tSum)
                x = Math.Pow(a * tSum * p, 1.0 / a);
            else
                x = 1.0 - Math.Pow(b * tSum * (1.0 - p), 1.0 / b);

            // The guess is kept strictly inside (0, 1), where the logarithms in the density below
            // stay finite.
            x = Math.Max(1e-12, Math.Min(0.999999999999, x));

            // Newton's method: err is the CDF error and deriv the Beta(a, b) density at x, so each
            // step moves x by err/deriv. It runs at most 60 steps and stops once |err| < 1e-14 or
            // the density underflows to zero.
            for (int iter = 0; iter < 60; iter++)
            {
                double err = RegularizedBeta(x, a, b) - p;
                if (Math.Abs(err) < 1e-14)
                    break;

                double deriv = Math.Exp((a - 1) * Math.Log(x) + (b - 1) * Math.Log(1.0 - x) - LogBeta(a, b));
                if (deriv <= 0)
                    break;

                double step = err / deriv;
                x -= step;
                // Re-clamping after each step keeps an overshooting Newton step inside the open
                // interval.
                x = Math.Max(1e-12, Math.Min(0.999999999999, x));
            }

            return x;
        }

        internal static double RegularizedBeta(double x, double a, double b)
        {
            if (x <= 0.0) return 0.0;
            if (x >= 1.0) return 1.0;

            // Beyond (a+1)/(a+b+2), the symmetry I_x(a,b) = 1 − I_{1−x}(b,a) is used, because the
            // continued fraction converges quickly only below that point.
            if (x > (a + 1) / (a + b + 2))
                return 1.0 - RegularizedBeta(1.0 - x, b, a);

            // Log of the prefactor x^a (1−x)^b / (a·B(a,b)) applied to the continued fraction;
            // working in logs avoids underflow for large shapes.
            double lnBetaFactor = a * Math.Log(x) + b * Math.Log(1.0 - x) - LogBeta(a, b) - Math.Log(a);

            const int maxIter = 200;
            const double epsilon = 1e-14;
            double result = 1.0;
            double c = 1.0;
            double d = 0.0;

            for (int m = 0; m <= maxIter; m++)
            {
                double aPrime;
                if (m == 0)
                {
                    aPrime = 1.0;
                }
                else if (m % 2 == 1)
                {
                    // Odd terms use pair index k = (m−1)/2; for m = 1 this gives −a(a+b)x/(a(a+1))
                    // = −(a+b)x/(a+1).
                    int k = (m - 1) / 2;
                    aPrime = -(a + k) * (a + b + k) * x / ((a + 2 * k) * (a + 2 * k + 1));
                }
                else
                {
                    // Even terms use k = m/2; for m = 2 this gives (b−1)x/(a(a+1)).
                    int k = m / 2;
                    aPrime = k * (b - k) * x / ((a + 2 * k - 1) * (a + 2 * k));
                }

                // The m = 0 term only seeds result; c starts at 1 and d at 0 as Lentz requires,
                // so result converges to the reciprocal of the continued fraction.
                if (m == 0)
                {
                    result = 1.0;
                    continue;
                }

                d = 1.0 + aPrime * d;
                // A d or c near zero would make the next reciprocal or quotient blow up, so it is
                // replaced by 1e-30.
                if (Math.Abs(d) < 1e-30) d = 1e-30;
                d = 1.0 / d;

                c = 1.0 + aPrime / c;
                if (Math.Abs(c) < 1e-30) c = 1e-30;

                double cd = c * d;
                result *= cd;

                // Converged once a step factor is within 1e-14 of 1; otherwise the loop stops
                // after 200 terms with the current value.
                if (Math.Abs(cd - 1.0) < epsilon)
                    break;
            }

            return Math.Exp(lnBetaFactor) / result;
        }

        internal static double LogBeta(double a, double b)
        {
            // Summing log-gammas avoids the overflow that Γ itself would hit for large shapes.
            return LogGamma(a) + LogGamma(b) - LogGamma(a + b);
        }

        /// <summary>Lanczos approximation of the natural logarithm of the gamma function.</summary>
        internal static double LogGamma(double x)
        {
            const int g = 7;
            double[] c = { 0.99999999999980993, 676.5203681218851, -1259.1392167224028,
                           771.32342877765313, -176.61502916214059, 12.507343278686905,
                           -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7 };

            // Below 0.5 the reflection formula Γ(x)Γ(1−x) = π/sin(πx) is used, so the series only
            // ever sees arguments of at least 0.5.
            if (x < 0.5)
                return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1.0 - x);

            // After the shift the Lanczos series with g = 7 and its nine coefficients evaluates ln
            // Γ of the original argument.
            x -= 1.0;
            double a = c[0];
            double t = x + g + 0.5;
            for (int i = 1; i < g + 2; i++)
                a += c[i] / (x + i);

            return 0.5 * Math.Log(2.0 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
        }
    }
}
