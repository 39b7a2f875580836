/*
 * Computes the Friedman rank test on a blocks × conditions matrix and, optionally, pairwise
 * follow-up comparisons. Compute ranks each row on its own, sums the ranks per column, and derives
 * the tie-corrected chi-square statistic, its p-value and Kendall's W. It then hands the rank
 * matrix and rank sums to ComputePostHoc, which dispatches to one of three pair builders. The
 * Conover builder reuses the ranks and runs HolmAdjust over its pairs, the Nemenyi builder needs
 * only the rank sums, and the Wilcoxon builder goes back to the raw values and applies its own
 * Bonferroni factor. No state is kept between calls, and each call fills a new result object.
 */
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.FriedmanTest
{
    /// <summary>
    /// Reine, zustandslose Berechnung des einfaktoriellen verbundenen Rangvarianzanalyse-Tests nach
    /// Friedman (1937) sowie post-hoc-Paarvergleichen nach Conover (1999), Nemenyi (1963) oder
    /// Wilcoxon (1945, Bonferroni). Kein Zugriff auf UI.
    /// </summary>
    public static class FriedmanTestComputation
    {
        /// <summary>
        /// Führt den Friedman-Test auf einer n × k-Werte-Matrix aus.
        /// </summary>
        /// <param name="data">n Blöcke (Zeilen) × k Bedingungen (Spalten), keine fehlenden Werte.</param>
        /// <param name="conditionLabels">Optional k Bedingungsbezeichnungen; sonst automatisch generiert.</param>
        /// <param name="postHoc">Post-hoc-Verfahren für paarweise Vergleiche.</param>
        /// <param name="alpha">Signifikanzniveau für die Einstufung der Paarvergleiche.</param>
        public static FriedmanTestResult Compute(double[,] data, IReadOnlyList<string>? conditionLabels = null,
            FriedmanPostHocMethod postHoc = FriedmanPostHocMethod.Conover, double alpha = 0.05)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            int n = data.GetLength(0); // Blöcke
            int k = data.GetLength(1); // Bedingungen

            var labels = conditionLabels != null && conditionLabels.Count > 0
                ? conditionLabels.ToList()
                : Enumerable.Range(0, k).Select(i => $"C{i + 1}").ToList();

            var result = new FriedmanTestResult
            {
                N = n,
                K = k,
                ConditionLabels = labels,
                PostHocMethodName = postHoc.ToString()
            };

            // With fewer than two blocks or conditions the result returns early with N, K, labels
            // and a warning; Statistic, PValue and KendallW keep their NaN defaults and no pairs
            // are built.
            if (n < 2 || k < 2)
            {
                result.Warnings.Add($"Friedman erfordert n ≥ 2 Blöcke und k ≥ 2 Bedingungen — gefunden: n={n}, k={k}.");
                return result;
            }

            // ---- Blockweise Ränge + Bindungskorrektur
            // T = Σ_blocks (t³ − t) wobei t die Größe der jeweiligen Bindungsgruppe ist
            var ranks = new double[n, k];
            double tieSum = 0;
            bool hasTies = false;

            // Each block is ranked on its own, from 1 for its smallest value up to k for its
            // largest.
            for (int i = 0; i < n; i++)
            {
                // Sorting puts equal values next to each other, so each tie group is one
                // contiguous run that the scan below walks over once.
                var sorted = Enumerable.Range(0, k)
                    .Select(j => (value: data[i, j], idx: j))
                    .OrderBy(x => x.value)
                    .ToList();

                int pos = 0;
                while (pos < k)
                {
                    // After the inner loop, pos points at the last sorted position whose value
                    // equals the one at startTie.
                    int startTie = pos;
                    while (pos < k - 1 && sorted[pos + 1].value == sorted[startTie].value) pos++;
                    int tieLen = pos - startTie + 1;

                    // Positions are 0-based and ranks 1-based, so a run over positions 0 and 1
                    // gets (1+2)/2 = 1.5. Example: the row [5, 5, 7] gets ranks 1.5, 1.5, 3 and
                    // adds 2³ − 2 = 6 to tieSum.
                    double avgRank = (startTie + 1 + pos + 1) / 2.0;
                    for (int t = startTie; t <= pos; t++)
                    {
                        ranks[i, sorted[t].idx] = avgRank;
                    }

                    if (tieLen > 1)
                    {
                        hasTies = true;
                        tieSum += (double)tieLen * tieLen * tieLen - tieLen;
                    }

                    pos++;
                }
            }

            // ---- Rangsummen je Bedingung
            var rankSums = new double[k];
            // Column sums of the rank matrix give one rank sum per condition.
            for (int col = 0; col < k; col++)
            {
                for (int i = 0; i < n; i++) rankSums[col] += ranks[i, col];
            }

            // sumSquares feeds Q = 12/(n·k·(k+1))·ΣR² − 3n(k+1). Example: two blocks both valued
            // 1, 2, 3 give rank sums 2, 4, 6, ΣR² = 56, and Q = 0.5·56 − 24 = 4.
            double sumSquares = rankSums.Sum(r => r * r);

            // ---- Friedman-Statistik
            double q = (12.0 / ((double)n * k * (k + 1))) * sumSquares - 3.0 * n * (k + 1);

            // With ties, Q is divided by 1 − T/(n·(k³ − k)); k³ is built in long so large k does
            // not overflow int. If every block is fully tied, adjust is 0, the correction is
            // skipped and the factor stays 1.
            double tieCorrection = 1.0;
            if (hasTies)
            {
                double denominator = (double)n * ((long)k * k * k - k);
                if (denominator > 0)
                {
                    double adjust = 1.0 - tieSum / denominator;
                    if (adjust > 0)
                    {
                        tieCorrection = 1.0 / adjust;
                        q *= tieCorrection;
                    }
                }
            }

            int df = k - 1;
            // The p-value is the upper tail of a chi-square distribution with k − 1 degrees of
            // freedom, and a negative or NaN Q gives NaN. For Q = 4 and df = 2 this is e^(−2) ≈
            // 0.135.
            double pValue = (q >= 0 && !double.IsNaN(q))
                ? 1.0 - new ChiSquared(df).CumulativeDistribution(q)
                : double.NaN;

            // W = Q/(n·(k − 1)) uses the tie-corrected Q; the example with Q = 4, n = 2, k = 3
            // gives W = 1.
            double kendallW = (n * (k - 1.0)) > 0 ? q / (n * (k - 1.0)) : double.NaN;

            result.RankSums = rankSums;
            result.MeanRanks = rankSums.Select(r => r / n).ToArray();
            result.Statistic = q;
            result.DegreesOfFreedom = df;
            result.PValue = pValue;
            result.KendallW = kendallW;
            // The flag is true whenever any tie occurred, even when the factor stayed 1 because
            // adjust was not positive.
            result.TieCorrectionApplied = hasTies;
            result.TieCorrectionFactor = tieCorrection;

            // ---- Post-Hoc
            if (k >= 3 && postHoc != FriedmanPostHocMethod.None)
            {
                // Pairs are built only for three or more conditions and a method other than None;
                // otherwise PostHocPairs keeps its empty default.
                result.PostHocPairs = ComputePostHoc(data, ranks, rankSums, n, k, labels, postHoc, alpha);
            }

            return result;
        }

        private static List<FriedmanPostHocPair> ComputePostHoc(double[,] data, double[,] ranks,
            double[] rankSums, int n, int k, IReadOnlyList<string> labels,
            FriedmanPostHocMethod method, double alpha)
        {
            // Method values without a case here give an empty pair list.
            switch (method)
            {
                case FriedmanPostHocMethod.Conover:
                    return ConoverPairs(ranks, rankSums, n, k, labels, alpha);
                case FriedmanPostHocMethod.Nemenyi:
                    return NemenyiPairs(rankSums, n, k, labels, alpha);
                case FriedmanPostHocMethod.WilcoxonBonferroni:
                    return WilcoxonPairs(data, n, k, labels, alpha);
                default:
                    return new List<FriedmanPostHocPair>();
            }
        }

        // ============================================================
        // Conover (1999) post-hoc für Friedman — Holm-korrigiert.
        // (R_i − R_j) / sqrt( (2n/((n−1)(k−1))) · (A − ΣR_j²/n) ) ~ t_{(n−1)(k−1)}
        // wobei A = Σ_i Σ_j R_{ij}² die Summe aller quadrierten Ränge ist.
        // ============================================================
        private static List<FriedmanPostHocPair> ConoverPairs(double[,] ranks, double[] rankSums,
            int n, int k, IReadOnlyList<string> labels, double alpha)
        {
            // a is the sum of squared ranks over all cells, and s is ΣR²/n.
            double a = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < k; j++) a += ranks[i, j] * ranks[i, j];
            }
            double s = rankSums.Sum(r => r * r) / n;

            // Example: two blocks both ranked 1, 2, 3 give a = 28 and s = 56/2 = 28, so the inner
            // term and the divisor are 0. A negative or NaN inner term returns no pairs.
            double denominatorInner = 2.0 * n * (a - s) / ((n - 1.0) * (k - 1.0));
            if (double.IsNaN(denominatorInner) || denominatorInner < 0)
            {
                return new List<FriedmanPostHocPair>();
            }
            double divisor = Math.Sqrt(denominatorInner);

            int df = (n - 1) * (k - 1);
            var t = new StudentT(0, 1, df);

            var pairs = new List<FriedmanPostHocPair>();
            for (int i = 0; i < k; i++)
            {
                for (int j = i + 1; j < k; j++)
                {
                    // MeanRankDiff is the signed difference of mean ranks (first group minus
                    // second), while the t statistic below uses the raw rank-sum difference.
                    double diff = (rankSums[i] - rankSums[j]) / n;
                    // A zero divisor gives t = 0 for equal rank sums and ±infinity otherwise, and
                    // an infinite t gets raw p = 0.
                    double tStat = divisor > 0 ? (rankSums[i] - rankSums[j]) / divisor
                        : (rankSums[i] == rankSums[j] ? 0 : (rankSums[i] > rankSums[j] ? double.PositiveInfinity : double.NegativeInfinity));
                    // The two-sided p comes from Student's t with (n − 1)(k − 1) degrees of
                    // freedom.
                    double rawP = double.IsInfinity(tStat) ? 0 : 2.0 * (1.0 - t.CumulativeDistribution(Math.Abs(tStat)));

                    pairs.Add(new FriedmanPostHocPair
                    {
                        Group1 = labels[i],
                        Group2 = labels[j],
                        MeanRankDiff = diff,
                        TestStatistic = tStat,
                        RawPValue = rawP
                    });
                }
            }

            // HolmAdjust sets AdjustedPValue and Significant on these same pair objects, so the
            // list keeps its i < j order.
            HolmAdjust(pairs, alpha);
            return pairs;
        }

        // ============================================================
        // Nemenyi (1963)
        // q = |R̄_i − R̄_j| / sqrt(k(k+1) / (6n))
        // Normal-Approximation mit q als z (ohne Studentized-Range-Tabelle).
        // ============================================================
        private static List<FriedmanPostHocPair> NemenyiPairs(double[] rankSums, int n, int k,
            IReadOnlyList<string> labels, double alpha)
        {
            // The divisor is sqrt(k(k+1)/(6n)), e.g. k = 3 and n = 2 give sqrt(12/12) = 1. Writing
            // the check as !(divisor > 0) also catches NaN.
            double divisor = Math.Sqrt(k * (k + 1.0) / (6.0 * n));
            if (!(divisor > 0))
            {
                return new List<FriedmanPostHocPair>();
            }

            var normal = new Normal(0, 1);
            var pairs = new List<FriedmanPostHocPair>();
            for (int i = 0; i < k; i++)
            {
                for (int j = i + 1; j < k; j++)
                {
                    double diff = (rankSums[i] - rankSums[j]) / n;
                    double qStat = Math.Abs(diff) / divisor;
                    // The divisor is the standard error of the mean-rank difference, so q is
                    // already an approximate standard normal. Example: q = 2.0 gives z = 2.0.
                    double z = qStat;
                    // The p is two-sided standard normal, and the adjusted p equals the raw p, so
                    // significance compares the raw p with alpha. Mean ranks 1 and 3 with divisor
                    // 1 give q = 2 and p ≈ 0.0455.
                    double rawP = 2.0 * (1.0 - normal.CumulativeDistribution(z));

                    pairs.Add(new FriedmanPostHocPair
                    {
                        Group1 = labels[i],
                        Group2 = labels[j],
                        MeanRankDiff = diff,
                        TestStatistic = qStat,
                        RawPValue = rawP,
                        AdjustedPValue = rawP,
                        Significant = rawP <= alpha
                    });
                }
            }
            return pairs;
        }

        // ============================================================
        // Wilcoxon (1945) + Bonferroni — je Paar ein Signed-Rank-Test der
        // (x_i − x_j) Differenzen, Normal-Approximation.
        // ============================================================
        private static List<FriedmanPostHocPair> WilcoxonPairs(double[,] data, int n, int k,
            IReadOnlyList<string> labels, double alpha)
        {
            // The Bonferroni factor is the number of pairs, e.g. k = 4 gives 6.
            int mTests = k * (k - 1) / 2;
            var pairs = new List<FriedmanPostHocPair>();
            for (int i = 0; i < k; i++)
            {
                for (int j = i + 1; j < k; j++)
                {
                    // Zero differences are dropped. With fewer than two left, the pair gets NaN
                    // p-values and stays not significant.
                    var diffs = new List<double>(n);
                    for (int x = 0; x < n; x++)
                    {
                        double d = data[x, i] - data[x, j];
                        if (d != 0) diffs.Add(d);
                    }
                    if (diffs.Count < 2)
                    {
                        pairs.Add(new FriedmanPostHocPair
                        {
                            Group1 = labels[i],
                            Group2 = labels[j],
                            MeanRankDiff = 0,
                            TestStatistic = 0,
                            RawPValue = double.NaN,
                            AdjustedPValue = double.NaN
                        });
                        continue;
                    }

                    // Ränge der |Differenzen|, Durchschnittsränge bei Bindungen
                    var orderedAbs = diffs.Select(d => (abs: Math.Abs(d), sign: Math.Sign(d))).OrderBy(x => x.abs).ToList();
                    int m = orderedAbs.Count;
                    var rs = new double[m];
                    int pos = 0;
                    while (pos < m)
                    {
                        int start = pos;
                        while (pos < m - 1 && orderedAbs[pos + 1].abs == orderedAbs[start].abs) pos++;
                        double avgRank = (start + 1 + pos + 1) / 2.0;
                        for (int t = start; t <= pos; t++) rs[t] = avgRank;
                        pos++;
                    }

                    // w is the signed rank sum. Example: differences 1, −2, 3 give w = 1 − 2 + 3 =
                    // 2, varW = 3·4·7/6 = 14, and z = 2/√14 ≈ 0.53.
                    double w = 0;
                    for (int x = 0; x < m; x++) w += orderedAbs[x].sign * rs[x];

                    double meanW = 0;
                    double varW = m * (m + 1.0) * (2.0 * m + 1.0) / 6.0;
                    if (!(varW > 0))
                    {
                        pairs.Add(new FriedmanPostHocPair
                        {
                            Group1 = labels[i],
                            Group2 = labels[j],
                            MeanRankDiff = diffs.Average(),
                            TestStatistic = w,
                            RawPValue = double.NaN,
                            AdjustedPValue = double.NaN
                        });
                        continue;
                    }

                    double z = (w - meanW) / Math.Sqrt(varW);
                    var normal = new Normal(0, 1);
                    double rawP = 2.0 * (1.0 - normal.CumulativeDistribution(Math.Abs(z)));
                    // The raw p is multiplied by the pair count and capped at 1, e.g. raw 0.01
                    // with 6 tests gives 0.06.
                    double adjP = Math.Min(1.0, rawP * mTests);

                    // For this method MeanRankDiff holds the mean of the nonzero raw differences,
                    // not a rank difference.
                    pairs.Add(new FriedmanPostHocPair
                    {
                        Group1 = labels[i],
                        Group2 = labels[j],
                        MeanRankDiff = diffs.Average(),
                        TestStatistic = z,
                        RawPValue = rawP,
                        AdjustedPValue = adjP,
                        Significant = adjP <= alpha
                    });
                }
            }
            return pairs;
        }

        /// <summary>Bonferroni-Holm-Korrektur (Holm 1979): aufsteigend nach rohem p sortieren, p_adj = p·(m−k+1), monoton.</summary>
        private static void HolmAdjust(List<FriedmanPostHocPair> pairs, double alpha)
        {
            int m = pairs.Count;
            if (m == 0) return;

            // The i-th smallest raw p (0-based idx) is multiplied by m − idx and capped at 1, and
            // a running maximum keeps the adjusted values non-decreasing. Example: raw 0.01, 0.02,
            // 0.03 give 0.03, 0.04, 0.04. A NaN raw p stays NaN, is never significant and leaves
            // the running maximum unchanged.
            var ordered = pairs.OrderBy(p => p.RawPValue).ToList();
            double running = 0;
            for (int idx = 0; idx < ordered.Count; idx++)
            {
                double rawP = ordered[idx].RawPValue;
                double adj = double.IsNaN(rawP) ? double.NaN : Math.Min(rawP * (m - idx), 1.0);
                if (!double.IsNaN(adj)) adj = Math.Max(adj, running);
                ordered[idx].AdjustedPValue = adj;
                ordered[idx].Significant = !double.IsNaN(adj) && adj <= alpha;
                if (!double.IsNaN(adj)) running = adj;
            }
        }
    }
}
