/*
 * Computes a set of association tests and effect measures for a two-way table of integer counts
 * and stores every figure in one result object. PerformContingencyAnalysis works out the margins
 * and expected counts once and hands them to private helpers. Which steps run depends on the
 * table's shape (2×2, square, more than two rows or columns) and on flags in the parameter. Each
 * helper writes straight into the shared result, and several later steps read values stored by
 * earlier ones (chi-squared, Cramér's V, sensitivity, specificity, adjusted residuals), so the
 * call order matters. Most optional steps catch and log their own exceptions, so one failure does
 * not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.ContingencyAnalysis;

/// <summary>
/// Has no instance fields, and each call builds a new result object, so one instance can analyse
/// any number of tables in turn.
/// </summary>
public class ContingencyAnalysisManager
{
    /// <summary>
    /// Static logger shared by every instance. Its only use here is recording a warning when a
    /// statistical step throws.
    /// </summary>
    private static readonly ILogger<ContingencyAnalysisManager> _logger = Dortetro.Analysis.Logging.LogHost.For<ContingencyAnalysisManager>();

    public ContingencyAnalysisManager() { }

    /// <summary>
    /// Returns the newly built result with no field set when the counts are null or the table has
    /// fewer than two rows or columns. When every count is zero it fills in only labels, counts and
    /// totals. Otherwise it fills statistics in a fixed order, because later steps read earlier
    /// outputs.
    /// </summary>
    public ContingencyAnalysisResult PerformContingencyAnalysis(ContingencyAnalysisParameter parameter)
    {
        var result = new ContingencyAnalysisResult();

        var observed = parameter.ObservedCounts;
        // A missing table is not an error; the caller just receives the untouched result.
        if (observed == null) return result;

        int nRows = observed.GetLength(0);
        int nCols = observed.GetLength(1);

        // Every statistic below needs at least two categories on each side, which also keeps every
        // degrees-of-freedom value at 1 or more.
        if (nRows < 2 || nCols < 2) return result;

        // The label lists are copied, and a null label collection would throw at this point. Later
        // steps index these lists by row and column position when building pairwise results and
        // text.
        result.RowLabels = new List<string>(parameter.RowLabels);
        result.ColumnLabels = new List<string>(parameter.ColumnLabels);
        // This stores a reference to the caller's array, not a copy. GenerateAssumptionSummary and
        // GenerateReproductionCode read the counts back through this field.
        result.ObservedCounts = observed;

        // Totals
        var rowTotals = new int[nRows];
        var colTotals = new int[nCols];
        int grandTotal = 0;
        // One pass over the table fills both sets of margins and the grand total N.
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
            {
                rowTotals[r] += observed[r, c];
                colTotals[c] += observed[r, c];
                grandTotal += observed[r, c];
            }
        result.RowTotals = rowTotals;
        result.ColumnTotals = colTotals;
        result.GrandTotal = grandTotal;

        // Stopping here keeps every later division by N safe, while the margins are still
        // returned.
        if (grandTotal == 0) return result;

        // Expected counts
        var expected = new double[nRows, nCols];
        // Expected count under independence is row total × column total / N; for example, row 30,
        // column 40 and N 100 give 12. The cast to double comes before the multiplication, so the
        // product neither truncates nor overflows int.
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
                expected[r, c] = (double)rowTotals[r] * colTotals[c] / grandTotal;
        result.ExpectedCounts = expected;

        // 1) Chi-squared test (P1)
        ComputeChiSquared(observed, expected, nRows, nCols, grandTotal, result);

        // 2) Fisher's exact test (P2) — for 2×2 tables
        if (nRows == 2 && nCols == 2)
        {
            // The helpers in this block read the table as a = [0,0], b = [0,1], c = [1,0], d =
            // [1,1], and they run only for 2×2 tables.
            result.FisherApplicable = true;

            // Yates-corrected chi-squared
            ComputeChiSquaredYates(observed, expected, result);

            // Fisher's exact test
            ComputeFisherExact(observed, result);

            // Odds ratio (P3.3)
            ComputeOddsRatio(observed, result);

            // Relative risk (P3.4)
            ComputeRelativeRisk(observed, result);

            // Sensitivity & Specificity (P3.1, P3.2)
            ComputeSensitivitySpecificity(observed, result);
        }

        // 3) Standardized & Adjusted residuals (P6)
        result.StandardizedResiduals = new double[nRows, nCols];
        // Cells whose expected count is 0 keep the array's default of 0 in both residual grids.
        result.AdjustedResiduals = new double[nRows, nCols];
        for (int r = 0; r < nRows; r++)
        {
            for (int c = 0; c < nCols; c++)
            {
                double e = expected[r, c];
                if (e > 0)
                {
                    // Pearson residual (O − E)/√E. For example, O = 18 and E = 12 give 6/3.46 ≈
                    // 1.73.
                    result.StandardizedResiduals[r, c] = (observed[r, c] - e) / Math.Sqrt(e);

                    // Adjusted: z_ij = (O_ij - E_ij) / sqrt(E_ij * (1 - row_i/N) * (1 - col_j/N))
                    double rowProp = (double)rowTotals[r] / grandTotal;
                    // Row and column shares of N feed the adjusted-residual variance, which
                    // shrinks when a margin holds a large part of the sample.
                    double colProp = (double)colTotals[c] / grandTotal;
                    // Continuing the example with row share 0.3 and column share 0.4: √(12 × 0.7 ×
                    // 0.6) ≈ 2.245, so the adjusted residual is 6/2.245 ≈ 2.67.
                    double denom = Math.Sqrt(e * (1.0 - rowProp) * (1.0 - colProp));
                    // The denominator is zero only when one row or one column holds all of N. That
                    // cell then gets 0 instead of a division by zero.
                    result.AdjustedResiduals[r, c] = denom > 0 ? (observed[r, c] - e) / denom : 0.0;
                }
            }
        }

        // 4) Pairwise comparisons (P5)
        if (nRows > 2)
        {
            // Pairwise row comparisons are built only for more than two rows; with two rows the
            // omnibus test is already the single pair.
            result.PairwiseResults = new List<PairwiseChi2Result>();
            // Number of pairs used as the Bonferroni multiplier; for example, 4 rows give 6 pairs.
            int numPairs = nRows * (nRows - 1) / 2; // Bonferroni family size
            for (int i = 0; i < nRows; i++)
            {
                for (int j = i + 1; j < nRows; j++)
                {
                    // Build 2×ncols sub-table
                    var pairObs = new int[2, nCols];
                    // Each pair becomes a 2 × nCols table made from rows i and j only. Its
                    // expected counts come from this sub-table's own margins, not from the full
                    // table.
                    for (int c = 0; c < nCols; c++)
                    {
                        pairObs[0, c] = observed[i, c];
                        pairObs[1, c] = observed[j, c];
                    }

                    // Compute chi² for this pair
                    var pairRowTotals = new int[2];
                    var pairColTotals = new int[nCols];
                    int pairTotal = 0;
                    for (int r = 0; r < 2; r++)
                        for (int c = 0; c < nCols; c++)
                        {
                            pairRowTotals[r] += pairObs[r, c];
                            pairColTotals[c] += pairObs[r, c];
                            pairTotal += pairObs[r, c];
                        }

                    // If both rows are entirely zero, the pair's statistic stays 0.
                    double pairChi2 = 0;
                    if (pairTotal > 0)
                    {
                        for (int r = 0; r < 2; r++)
                            for (int c = 0; c < nCols; c++)
                            {
                                double exp = (double)pairRowTotals[r] * pairColTotals[c] / pairTotal;
                                // A column that is empty in both rows has expected count 0 and is
                                // left out of the sum instead of dividing by zero.
                                if (exp > 0)
                                {
                                    double diff = pairObs[r, c] - exp;
                                    pairChi2 += diff * diff / exp;
                                }
                            }
                    }

                    // Degrees of freedom for a 2 × nCols table are nCols − 1, so this is at least
                    // 1 here.
                    int pairDf = nCols - 1;
                    double pairP = double.NaN;
                    if (pairDf > 0)
                    {
                        try
                        {
                            var cs = new ChiSquared(pairDf);
                            // Upper-tail probability of the chi-squared distribution gives the
                            // p-value.
                            pairP = 1.0 - cs.CumulativeDistribution(pairChi2);
                        }
                        catch (Exception ex)
                        {
                            // A failed p-value is logged and left as NaN, and the pair is still
                            // added.
                            _logger.LogWarning(ex, "Failed to compute pairwise chi-squared p-value");
                        }
                    }

                    // AdjustedP is the Bonferroni value, p × number of pairs capped at 1; for
                    // example, 0.02 with 6 pairs gives 0.12. Holm values are added later by
                    // ApplyHolmCorrection on these same objects.
                    result.PairwiseResults.Add(new PairwiseChi2Result
                    {
                        RowA = result.RowLabels[i],
                        RowB = result.RowLabels[j],
                        Chi2 = pairChi2,
                        Df = pairDf,
                        PValue = pairP,
                        AdjustedP = Math.Min(1.0, pairP * numPairs)
                    });
                }
            }
        }

        // 5) Cramér's V (P9)
        if (!double.IsNaN(result.ChiSquared) && grandTotal > 0)
        {
            // With at least two rows and two columns, minDim is at least 1. V = √(χ²/(N·minDim));
            // for example, χ² = 9, N = 100 and minDim 1 give 0.3.
            int minDim = Math.Min(nRows - 1, nCols - 1);
            if (minDim > 0)
                result.CramersV = Math.Sqrt(result.ChiSquared / (grandTotal * minDim));
            // For 2×2 tables phi uses the same formula with minDim 1, so it equals Cramér's V.
            if (nRows == 2 && nCols == 2)
                result.PhiCoefficient = Math.Sqrt(result.ChiSquared / grandTotal);
        }

        // 6) Likelihood Ratio Test / G² (P10)
        if (!double.IsNaN(result.ChiSquared) && result.Df > 0)
        {
            // G² = 2 Σ O ln(O/E). Cells with O = 0 are skipped, which matches the limit O ln O →
            // 0.
            double g2 = 0.0;
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++)
                {
                    double o = observed[r, c];
                    double e = expected[r, c];
                    if (o > 0 && e > 0)
                        g2 += 2.0 * o * Math.Log(o / e);
                }
            result.LikelihoodRatioG2 = g2;
            try
            {
                // Uses the same degrees of freedom as the Pearson test stored by
                // ComputeChiSquared.
                var cs = new ChiSquared(result.Df);
                result.LikelihoodRatioPValue = 1.0 - cs.CumulativeDistribution(g2);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to compute likelihood ratio p-value");
            }
        }

        // 7) McNemar's Test (P12) — for 2×2 only
        if (nRows == 2 && nCols == 2)
        {
            // The asymptotic McNemar statistic uses only the two off-diagonal cells. For example,
            // b = 2 and c = 8 give (2 − 8)²/10 = 3.6 on 1 df.
            result.McNemarApplicable = true;
            double b = observed[0, 1];
            double cVal = observed[1, 0];
            // With no discordant pairs the statistic is undefined, so these fields are not
            // assigned.
            if (b + cVal > 0)
            {
                result.McNemarChi2 = (b - cVal) * (b - cVal) / (b + cVal);
                try
                {
                    var cs = new ChiSquared(1);
                    result.McNemarPValue = 1.0 - cs.CumulativeDistribution(result.McNemarChi2);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to compute McNemar p-value");
                }
            }
        }

        // 8) Cohen's Kappa (P15)
        if (parameter.ShowCohensKappa && nRows == nCols)
        {
            // Kappa compares the two diagonals of agreement, so it is computed only for square
            // tables and only when the flag asks for it.
            try { ComputeCohensKappa(observed, expected, nRows, nCols, grandTotal, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Cohen's Kappa"); }
        }

        // 9) CMH — placeholder (multi-stratum not in this overload)
        if (parameter.PerformCMH && !string.IsNullOrEmpty(parameter.CMHStratColumn))
        {
            result.CMHChiSquared = double.NaN;
            result.CMHPValue     = double.NaN;
        }

        // 10) Stuart-Maxwell (P13)
        if (parameter.PerformStuartMaxwell && nRows == nCols && nRows > 2)
        {
            // Stuart-Maxwell needs a square table with more than two categories; for K = 2 it
            // reduces to McNemar, which is already computed above.
            try { ComputeStuartMaxwell(observed, nRows, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Stuart-Maxwell test"); }
        }

        // 11) Cochran's Q (P14)
        if (parameter.PerformCochranQ && nCols > 2)
        {
            // Cochran's Q treats rows as subjects and columns as conditions. It needs at least
            // three columns and 0/1 cells, which ComputeCochranQ checks itself.
            try { ComputeCochranQ(observed, nRows, nCols, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Cochran's Q test"); }
        }

        // 12) Correspondence Analysis (P16)
        if (parameter.PerformCorrespondenceAnalysis && nRows >= 2 && nCols >= 2)
        {
            // The shape condition always holds at this point, since smaller tables returned early.
            try { ComputeCorrespondenceAnalysis(observed, expected, nRows, nCols, grandTotal, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute correspondence analysis"); }
        }

        // 13) Goodman-Kruskal Measures (P17)
        if (parameter.ShowGoodmanKruskal)
        {
            // Receives the margins computed above instead of recomputing them.
            try { ComputeGoodmanKruskal(observed, nRows, nCols, grandTotal, rowTotals, colTotals, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Goodman-Kruskal measures"); }
        }

        // 14) Bootstrap CI for CramersV (P4)
        if (parameter.ComputeBootstrapCramersV && !double.IsNaN(result.CramersV))
        {
            // The bootstrap runs only when a point estimate of V exists to bracket.
            try { ComputeBootstrapCramersV(observed, nRows, nCols, grandTotal, parameter.BootstrapCount, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute bootstrap CI for Cramer's V"); }
        }

        // 15) Freeman-Halton exact test for larger tables (P7)
        if (parameter.PerformFreemanHalton && (nRows > 2 || nCols > 2))
        {
            // The Monte Carlo exact test is for tables larger than 2×2; 2×2 tables already have
            // Fisher's exact test.
            try { ComputeFreemanHalton(observed, nRows, nCols, rowTotals, colTotals, grandTotal, parameter.FreemanHaltonSimulations, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Freeman-Halton exact test"); }
        }

        // Apply Holm correction to pairwise
        if (result.PairwiseResults != null && result.PairwiseResults.Count > 0)
            ApplyHolmCorrection(result.PairwiseResults, parameter.Alpha);

        // McNemar exact test
        if (nRows == 2 && nCols == 2)
        {
            // Runs after the asymptotic McNemar step and stores its exact and Edwards-corrected
            // versions in separate fields.
            try { ComputeMcNemarExact(observed, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute McNemar exact test"); }
        }

        // Diagnostic measures (2×2)
        if (nRows == 2 && nCols == 2)
        {
            // Must stay after ComputeSensitivitySpecificity, because Youden's J reads the
            // sensitivity and specificity stored there.
            try { ComputeDiagnosticMeasures(observed, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute diagnostic measures"); }
        }

        // Assumption summary
        if (parameter.ShowAssumptionSummary)
        {
            // Flags expected-count, sample-size and zero-cell problems as PASS/WARN/FAIL rows.
            try { GenerateAssumptionSummary(expected, nRows, nCols, grandTotal, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to generate assumption summary"); }
        }

        // APA format text
        if (parameter.ShowAPAFormat)
        {
            // Builds its sentence from statistics already stored, so it has to come after them.
            try { GenerateAPAText(parameter, nRows, nCols, grandTotal, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to generate APA format text"); }
        }

        // Interpretation text
        try { GenerateInterpretation(nRows, nCols, grandTotal, result); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to generate interpretation"); }

        // Observed proportions (SPSS mosaic plot idea)
        if (parameter.ShowMosaicData)
        {
            // Each cell's share of the grand total, so all entries sum to 1. N is positive here,
            // so the fallback of 0 is not reached.
            result.CellProportions = new double[nRows, nCols];
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++)
                    result.CellProportions[r, c] = grandTotal > 0 ? (double)observed[r, c] / grandTotal : 0.0;
        }

        // Omnibus summary
        if (parameter.ShowOmnibusSummary)
        {
            // Collects only the tests that produced a statistic, so it must run after every test
            // step.
            try { GenerateOmnibusSummary(result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to generate omnibus summary"); }
        }

        // Reproduction code
        if (parameter.ShowReproductionCode)
        {
            // The scripts rebuild the table from the stored counts and labels.
            try { GenerateReproductionCode(parameter, result); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to generate reproduction code"); }
        }

        // Steps that failed leave their fields as they were, and a warning is logged.
        return result;
    }

    // ------------------------------------------------------------------
    // P1: Chi-squared test
    // ------------------------------------------------------------------
    private void ComputeChiSquared(int[,] observed, double[,] expected, int nRows, int nCols, int grandTotal, ContingencyAnalysisResult result)
    {
        // Pearson χ² = Σ (O − E)²/E. Cells with E = 0 are skipped, although after the N > 0 check
        // that only happens when a whole row or column is empty.
        double chi2 = 0.0;
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
            {
                if (expected[r, c] > 0)
                {
                    double diff = observed[r, c] - expected[r, c];
                    chi2 += diff * diff / expected[r, c];
                }
            }

        // For example, a 3×4 table gives (3 − 1)(4 − 1) = 6 degrees of freedom.
        int df = (nRows - 1) * (nCols - 1);
        var csDist = new ChiSquared(df);
        // Upper-tail probability; a statistic of 0 gives p = 1.
        double pValue = 1.0 - csDist.CumulativeDistribution(chi2);

        result.ChiSquared = chi2;
        result.Df = df;
        result.ChiSquaredPValue = pValue;
    }

    // ------------------------------------------------------------------
    // P2: Yates-corrected chi-squared (2×2 only)
    // ------------------------------------------------------------------
    private void ComputeChiSquaredYates(int[,] observed, double[,] expected, ContingencyAnalysisResult result)
    {
        // Yates-corrected χ² for 2×2 tables, evaluated against 1 degree of freedom.
        double chi2 = 0.0;
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 2; c++)
            {
                if (expected[r, c] > 0)
                {
                    double diff = Math.Abs(observed[r, c] - expected[r, c]);
                    // Yates correction: subtract 0.5 from |O - E|
                    double corrected = Math.Max(0.0, diff - 0.5);
                    chi2 += corrected * corrected / expected[r, c];
                }
            }

        // A 2×2 table always has 1 degree of freedom.
        var csDist = new ChiSquared(1);
        double pValue = 1.0 - csDist.CumulativeDistribution(chi2);

        result.ChiSquaredYates = chi2;
        result.ChiSquaredYatesPValue = pValue;
    }

    // ------------------------------------------------------------------
    // Fisher's exact test (2×2 only, P2)
    // Two-sided p-value via hypergeometric distribution.
    // ------------------------------------------------------------------
    private void ComputeFisherExact(int[,] observed, ContingencyAnalysisResult result)
    {
        // A failure inside is logged here, so the caller's remaining 2×2 steps still run.
        try
        {
            int a = observed[0, 0], b = observed[0, 1];
            int c = observed[1, 0], d = observed[1, 1];
            // Margins stay fixed while the loop below enumerates every table that shares them.
            int r1 = a + b, r2 = c + d, c1 = a + c, c2 = b + d, N = r1 + r2;

            // Log-space probability of the observed table; the probabilities of other tables are
            // compared against this value.
            double logPObs = HypergeomLogP(a, b, c, d, N);
            double pObs = Math.Exp(logPObs);

            // Sum probabilities <= observed probability for all possible (a' ,b', c', d')
            int minA = Math.Max(0, r1 - c2);
            // Range of the top-left cell given the margins. For example, a = 3, b = 7, c = 5, d =
            // 5 give r1 = 10, c1 = 8, c2 = 12, so a runs from max(0, −2) = 0 to min(10, 8) = 8.
            int maxA = Math.Min(r1, c1);
            double pValue = 0.0;
            for (int ia = minA; ia <= maxA; ia++)
            {
                // Once the top-left cell is chosen, the margins determine the other three cells.
                int ib = r1 - ia;
                int ic = c1 - ia;
                int id = r2 - ic;
                double lp = HypergeomLogP(ia, ib, ic, id, N);
                double p = Math.Exp(lp);
                // The relative tolerance of 1e-7 lets tables whose probability equals the observed
                // one up to rounding count as at least as extreme.
                if (p <= pObs * (1 + 1e-7)) pValue += p;
            }
            // Summed rounding can push the total slightly above 1, so it is capped.
            result.FisherPValue = Math.Min(1.0, pValue);
        }
        catch (Exception ex)
        {
            // On failure FisherPValue is not assigned here.
            _logger.LogWarning(ex, "Fisher exact test failed; leaving p-value NaN");
        }
    }

    // Hypergeometric log-probability
    private double HypergeomLogP(int ia, int ib, int ic, int id, int n) =>
        SpecialFunctions.GammaLn(ia + ib + 1) + SpecialFunctions.GammaLn(ic + id + 1)
        + SpecialFunctions.GammaLn(ia + ic + 1) + SpecialFunctions.GammaLn(ib + id + 1)
        - SpecialFunctions.GammaLn(n + 1)
        - SpecialFunctions.GammaLn(ia + 1) - SpecialFunctions.GammaLn(ib + 1)
        - SpecialFunctions.GammaLn(ic + 1) - SpecialFunctions.GammaLn(id + 1);

    // ------------------------------------------------------------------
    // Odds Ratio (P3.3)
    // ------------------------------------------------------------------
    private void ComputeOddsRatio(int[,] observed, ContingencyAnalysisResult result)
    {
        // Counts are converted to doubles so the 0.5 correction and the divisions stay fractional.
        double a = observed[0, 0], b = observed[0, 1];
        double c = observed[1, 0], d = observed[1, 1];

        // Haldane-Anscombe correction if zero cells
        if (a == 0 || b == 0 || c == 0 || d == 0)
        {
            // Adding 0.5 to every cell when any cell is zero keeps the ratio and its log finite.
            // For example, 0, 5, 4, 6 become 0.5, 5.5, 4.5, 6.5, giving OR = 3.25/24.75 ≈ 0.131.
            a += 0.5; b += 0.5; c += 0.5; d += 0.5;
        }

        if (b * c == 0) return;

        double or = (a * d) / (b * c);
        double logOR = Math.Log(or);
        // Standard error of ln(OR) as the square root of the sum of reciprocal cell counts.
        double se = Math.Sqrt(1.0 / a + 1.0 / b + 1.0 / c + 1.0 / d);

        result.OddsRatio = or;
        // The interval is built on the log scale and then exponentiated, so it is asymmetric
        // around OR. 1.96 is the two-sided 95% normal quantile.
        result.OddsRatioLower = Math.Exp(logOR - 1.96 * se);
        result.OddsRatioUpper = Math.Exp(logOR + 1.96 * se);
    }

    // ------------------------------------------------------------------
    // Relative Risk (P3.4)
    // ------------------------------------------------------------------
    private void ComputeRelativeRisk(int[,] observed, ContingencyAnalysisResult result)
    {
        double a = observed[0, 0], b = observed[0, 1];
        double c = observed[1, 0], d = observed[1, 1];

        // The correction is applied only when a numerator cell (a or c) is zero; b and d alone
        // being zero leaves the counts unchanged.
        if (a == 0 || c == 0)
        {
            a += 0.5; b += 0.5; c += 0.5; d += 0.5;
        }

        double r1 = a + b;
        double r2 = c + d;
        if (r1 == 0 || r2 == 0 || c == 0) return;

        // Risk in row 0 divided by risk in row 1. For example, a = 10, b = 10, c = 5, d = 15 give
        // 0.5/0.25 = 2.
        double rr = (a / r1) / (c / r2);
        double logRR = Math.Log(rr);
        // Standard error of ln(RR). The interval below is exponentiated from it in the same way as
        // the odds ratio.
        double se = Math.Sqrt(1.0 / a + 1.0 / c - 1.0 / r1 - 1.0 / r2);

        result.RelativeRisk = rr;
        result.RelativeRiskLower = Math.Exp(logRR - 1.96 * se);
        result.RelativeRiskUpper = Math.Exp(logRR + 1.96 * se);
    }

    // ------------------------------------------------------------------
    // Sensitivity & Specificity (P3.1, P3.2)
    // ------------------------------------------------------------------
    private void ComputeSensitivitySpecificity(int[,] observed, ContingencyAnalysisResult result)
    {
        // Columns are read as the true condition and rows as the prediction, so sensitivity uses
        // column 0 and specificity uses column 1.
        double a = observed[0, 0], b = observed[0, 1];
        double c = observed[1, 0], d = observed[1, 1];

        // Assume Row 0 = Predicted, Col 0 = Actual
        // Sensitivity = P(Pred+|Actual+) = a / (a + c)
        // Specificity = P(Pred-|Actual-) = d / (b + d)
        if (a + c > 0) result.Sensitivity = a / (a + c);
        // An empty column leaves the matching measure unassigned instead of dividing by zero.
        if (b + d > 0) result.Specificity = d / (b + d);
    }

    // ------------------------------------------------------------------
    // Cohen's Kappa (P15)
    // ------------------------------------------------------------------
    private void ComputeCohensKappa(int[,] observed, double[,] expected,
        int nRows, int nCols, int N, ContingencyAnalysisResult result)
    {
        // This repeats the caller's square check and guards against N = 0 before dividing by N.
        if (nRows != nCols || N == 0) return;
        int n = nRows;

        // Observed agreement (diagonal sum / N)
        double po = 0;
        // Observed agreement is the share of counts on the diagonal.
        for (int i = 0; i < n; i++) po += (double)observed[i, i] / N;

        // Expected agreement (diagonal of expected / N)
        double pe = 0;
        // Chance agreement is the share expected on the diagonal from the margins, reusing the
        // independence expectations.
        for (int i = 0; i < n; i++) pe += expected[i, i] / N;

        // If chance agreement is 1, kappa would divide by zero, so kappa, its SE and its p-value
        // are all skipped. For example, po = 0.8 and pe = 0.5 give κ = 0.3/0.5 = 0.6.
        if (Math.Abs(1 - pe) > 1e-10)
        {
            result.CohensKappa = (po - pe) / (1 - pe);

            // Asymptotic standard error (Fleiss 1981)
            double sumTerm = 0;
            // For each category this adds pri·pci·(pri + pci), built from the row and column
            // proportions of that category.
            for (int i = 0; i < n; i++)
            {
                double pri = 0, pci = 0;
                for (int j = 0; j < n; j++) { pri += (double)observed[i, j] / N; pci += (double)observed[j, i] / N; }
                sumTerm += pri * pci * (pri + pci);
            }
            // Clamping at 0 stops rounding from passing a tiny negative number to Math.Sqrt.
            double numer = Math.Sqrt(Math.Max(0, pe + pe * pe - sumTerm));
            result.CohensKappaSE = numer / ((1 - pe) * Math.Sqrt(N));

            // z-test: z = kappa / SE
            if (result.CohensKappaSE > 0)
            {
                double z = result.CohensKappa / result.CohensKappaSE;
                // The z ratio is passed to PValueHelpers.TwoSidedNormal for a two-sided normal
                // p-value.
                result.CohensKappaPValue = PValueHelpers.TwoSidedNormal(z);
            }
        }

        // Weighted Kappa (P15)
        for (int kind = 0; kind < 2; kind++) // 0=linear, 1=quadratic
        {
            // Loop pass 0 uses linear weights and pass 1 uses quadratic weights. Both start from
            // full credit on the diagonal, and n ≥ 2 keeps n − 1 nonzero.
            double po_w = 0, pe_w = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // For example, with n = 3 and cells one step apart (|i − j| = 1), the linear
                    // weight is 1 − 1/2 = 0.5 and the quadratic weight is 1 − 1/4 = 0.75.
                    double w = kind == 0
                        ? 1.0 - (double)Math.Abs(i - j) / (n - 1)
                        : 1.0 - (double)((i - j) * (i - j)) / ((n - 1) * (n - 1));
                    po_w += w * observed[i, j] / N;
                    pe_w += w * expected[i, j] / N;
                }
            }
            // A weighted kappa whose chance agreement is 1 is stored as NaN.
            double wKappa = Math.Abs(1 - pe_w) > 1e-10 ? (po_w - pe_w) / (1 - pe_w) : double.NaN;
            if (kind == 0) result.WeightedKappaLinear = wKappa;
            else result.WeightedKappaQuadratic = wKappa;
        }
    }

    // ------------------------------------------------------------------
    // Stuart-Maxwell Test (P13) — marginal homogeneity for K×K
    // ------------------------------------------------------------------
    private void ComputeStuartMaxwell(int[,] observed, int nRows, ContingencyAnalysisResult result)
    {
        // The K row-minus-column differences always sum to zero, so only the first K − 1 are used,
        // giving df = K − 1.
        int K = nRows;
        int df = K - 1;

        // d vector: d_i = n_i. - n_.i (row marginal - column marginal, for first K-1)
        var d = new double[df];
        for (int i = 0; i < df; i++)
        {
            double rowSum = 0, colSum = 0;
            for (int j = 0; j < K; j++) { rowSum += observed[i, j]; colSum += observed[j, i]; }
            // For example, a row total of 30 and a column total of 24 for the same category give d
            // = 6.
            d[i] = rowSum - colSum;
        }

        // V matrix: V_ii = T_i. + T_.i - 2*T_ii (diag); V_ij = -(T_ij + T_ji) (off-diag)
        var V = new double[df, df];
        int N = 0;
        for (int i = 0; i < K; i++) for (int j = 0; j < K; j++) N += observed[i, j];

        // Covariance matrix of the K − 1 differences, built from counts only.
        for (int i = 0; i < df; i++)
        {
            for (int j = 0; j < df; j++)
            {
                if (i == j)
                {
                    double rowI = 0, colI = 0;
                    for (int l = 0; l < K; l++) { rowI += observed[i, l]; colI += observed[l, i]; }
                    // Diagonal entry: the off-diagonal counts leaving or entering category i,
                    // which is row total + column total − 2 × the diagonal cell.
                    V[i, i] = rowI + colI - 2 * observed[i, i];
                }
                else
                {
                    // Off-diagonal entry: the negative sum of the two cells that swap categories i
                    // and j.
                    V[i, j] = -(observed[i, j] + observed[j, i]);
                }
            }
        }

        // Chi2DT = d' * V^{-1} * d
        try
        {
            var Vmat = Matrix<double>.Build.DenseOfArray(V);
            var dvec = Vector<double>.Build.DenseOfArray(d);
            // A singular V makes this step throw or produce unusable numbers. The local catch logs
            // a throw, and the statistic fields are then not assigned.
            var Vinv = Vmat.Inverse();
            // Quadratic form d′V⁻¹d, compared against chi-squared with K − 1 df.
            double chi2 = dvec.DotProduct(Vinv.Multiply(dvec));
            result.StuartMaxwellChi2 = chi2;
            result.StuartMaxwellDf = df;
            result.StuartMaxwellPValue = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(df, chi2);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute Stuart-Maxwell test"); }
    }

    // ------------------------------------------------------------------
    // Cochran's Q Test (P14)
    // ------------------------------------------------------------------
    private void ComputeCochranQ(int[,] observed, int nRows, int nCols, ContingencyAnalysisResult result)
    {
        // observed[i,j] = 1 if subject i gave treatment j, 0 otherwise (binary)
        int k = nCols;  // number of treatments
        // Rows are subjects and columns are conditions; every cell has to be 0 or 1.
        int n = nRows;  // number of subjects

        // Check binary
        for (int i = 0; i < n; i++)
            for (int j = 0; j < k; j++)
                if (observed[i, j] < 0 || observed[i, j] > 1)
                {
                    // The first non-binary cell adds a warning and returns before any statistic is
                    // stored.
                    result.ValidationWarnings.Add("CochranQ requires binary (0/1) repeated-measures data; skipped.");
                    return;
                }

        // Q = (k-1) * (k * sum(G_j^2) - T^2) / (k*T - sum(L_i^2))
        double T = 0;
        // G collects successes per condition, L collects successes per subject, and T is the
        // overall total.
        var G = new double[k]; // column sums (treatment totals)
        var L = new double[n]; // row sums (subject totals)
        double sumG2 = 0, sumL2 = 0;

        for (int i = 0; i < n; i++)
            for (int j = 0; j < k; j++) { G[j] += observed[i, j]; L[i] += observed[i, j]; T += observed[i, j]; }

        for (int j = 0; j < k; j++) sumG2 += G[j] * G[j];
        for (int i = 0; i < n; i++) sumL2 += L[i] * L[i];

        // The denominator equals Σ L_i(k − L_i). It is zero when every subject has all 0s or all
        // 1s, and the test is then skipped.
        double denom = k * T - sumL2;
        if (Math.Abs(denom) < 1e-10) return;

        // Example with k = 3 and rows 110, 100, 111, 010: G = 3, 3, 1; L = 2, 1, 3, 1; T = 7. That
        // gives Q = 2(57 − 49)/(21 − 15) ≈ 2.67 on 2 df.
        double Q = (k - 1) * (k * sumG2 - T * T) / denom;
        result.CochranQ = Q;
        result.CochranQDf = k - 1;
        result.CochranQPValue = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(k - 1, Q);
    }

    // ------------------------------------------------------------------
    // Correspondence Analysis via SVD (P16)
    // ------------------------------------------------------------------
    private void ComputeCorrespondenceAnalysis(int[,] observed, double[,] expected,
        int nRows, int nCols, int N, ContingencyAnalysisResult result)
    {
        // The number of dimensions is one less than the smaller side of the table.
        int dims = Math.Min(nRows - 1, nCols - 1);
        if (dims < 1) return;

        // Standardized residuals matrix: (O - E) / sqrt(E)
        var stdRes = new double[nRows, nCols];
        for (int i = 0; i < nRows; i++)
            for (int j = 0; j < nCols; j++)
                stdRes[i, j] = expected[i, j] > 0 ? (observed[i, j] - expected[i, j]) / Math.Sqrt(expected[i, j]) : 0;

        // SVD
        var M = Matrix<double>.Build.DenseOfArray(stdRes);
        // Dividing the Pearson residuals by √N makes the squared singular values sum to χ²/N, the
        // total inertia (apart from cells with E = 0, which are set to 0).
        M = M.Divide(Math.Sqrt(N)); // scaled residuals matrix

        try
        {
            // Full SVD with vectors, because U and VT are needed for the coordinates below.
            var svd = M.Svd(computeVectors: true);
            var U = svd.U;
            var Vt = svd.VT;
            var sv = svd.S;

            // dims is limited by the number of singular values returned, so later indexing stays
            // in range.
            dims = Math.Min(dims, sv.Count);
            result.CASingularValues = new double[dims];
            result.CAExplainedInertia = new double[dims];
            result.CATotalInertia = 0;
            // Total inertia sums every singular value, not just the kept dimensions, so the
            // percentages below can add to less than 100.
            for (int d = 0; d < sv.Count; d++) result.CATotalInertia += sv[d] * sv[d];
            for (int d = 0; d < dims; d++)
            {
                result.CASingularValues[d] = sv[d];
                // For example, singular values 0.3 and 0.1 give inertia 0.1, and the first
                // dimension explains 90%.
                result.CAExplainedInertia[d] = result.CATotalInertia > 0 ? 100.0 * sv[d] * sv[d] / result.CATotalInertia : 0;
            }

            // Row and column coordinates (standard principal coordinates)
            result.CARowCoordinates = new double[nRows, dims];
            result.CAColCoordinates = new double[nCols, dims];

            // The margins are recomputed here from the counts, since only the counts are passed
            // in.
            int[] rowTotals = new int[nRows];
            int[] colTotals = new int[nCols];
            for (int i = 0; i < nRows; i++) for (int j = 0; j < nCols; j++) { rowTotals[i] += observed[i, j]; colTotals[j] += observed[i, j]; }

            for (int i = 0; i < nRows; i++)
            {
                // Each singular-vector entry is scaled by √(N/row total) and by the singular
                // value. An empty row falls back to a weight of 1 instead of dividing by zero.
                double rw = rowTotals[i] > 0 ? Math.Sqrt(N / (double)rowTotals[i]) : 1.0;
                for (int d = 0; d < dims; d++)
                    result.CARowCoordinates[i, d] = rw * U[i, d] * sv[d];
            }
            for (int j = 0; j < nCols; j++)
            {
                // Columns use the same scaling, with √(N/column total) and the matching row of VT.
                double cw = colTotals[j] > 0 ? Math.Sqrt(N / (double)colTotals[j]) : 1.0;
                for (int d = 0; d < dims; d++)
                    result.CAColCoordinates[j, d] = cw * Vt[d, j] * sv[d];
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to compute correspondence analysis"); }
    }

    // ------------------------------------------------------------------
    // Goodman-Kruskal Measures (P17)
    // ------------------------------------------------------------------
    private void ComputeGoodmanKruskal(int[,] observed, int nRows, int nCols, int N,
        int[] rowTotals, int[] colTotals, ContingencyAnalysisResult result)
    {
        // The largest row total is the baseline number of correct guesses when nothing else is
        // known.
        int maxRowT = rowTotals.Max();

        // Lambda (column asymmetric): reduction in error predicting column from row
        // For each column category, max count within rows
        int sumColMaxInRow = 0;
        // For each column this takes the largest single cell and sums those maxima. Lambda below
        // is that sum minus the largest row total, divided by N minus the largest row total.
        for (int j = 0; j < nCols; j++)
        {
            int maxInCol = 0;
            for (int i = 0; i < nRows; i++) maxInCol = Math.Max(maxInCol, observed[i, j]);
            sumColMaxInRow += maxInCol;
        }
        // Lambda = (sum_j max_i(O_ij) - max_i(row_total_i)) / (N - max_i(row_total_i))
        if (N - maxRowT > 0)
            result.GoodmanKruskalLambda = (double)(sumColMaxInRow - maxRowT) / (N - maxRowT);

        // Gamma (ordered: concordant vs discordant pairs) - for ordinal tables
        double concordant = 0, discordant = 0;
        // Counts pairs of observations across all cell pairs, assuming both row and column
        // categories are in order.
        for (int i = 0; i < nRows; i++)
            for (int j = 0; j < nCols; j++)
            {
                // A concordant pair has its second cell in a later row and a later column; both
                // counts are multiplied in double so large products do not overflow int.
                for (int ii = i + 1; ii < nRows; ii++)
                    for (int jj = j + 1; jj < nCols; jj++)
                        concordant += (double)observed[i, j] * observed[ii, jj];
                // A discordant pair has its second cell in a later row but an earlier column.
                for (int ii = i + 1; ii < nRows; ii++)
                    for (int jj = 0; jj < j; jj++)
                        discordant += (double)observed[i, j] * observed[ii, jj];
            }
        if (concordant + discordant > 0)
        {
            // Gamma ranges from −1 to 1. For example, 60 concordant and 20 discordant pairs give
            // 40/80 = 0.5.
            result.GoodmanKruskalGamma = (concordant - discordant) / (concordant + discordant);

            // Somers' d — uses same concordance numerator with an additional tie denominator.
            double tiesPairs = 0;
            // Counts pairs that share a row but differ in column, and adds them to Somers' d
            // denominator only.
            for (int i = 0; i < nRows; i++)
                for (int j = 0; j < nCols - 1; j++)
                    for (int jj = j + 1; jj < nCols; jj++)
                        tiesPairs += (double)observed[i, j] * observed[i, jj];
            if (concordant + discordant + tiesPairs > 0)
            {
                // Approximation using pairwise ties within rows
                result.SomersD = (concordant - discordant) / (concordant + discordant + tiesPairs);
            }
        }

        // Tau (approximated from chi-squared)
        if (!double.IsNaN(result.ChiSquared) && N > 0)
        {
            // This equals χ²/(N·(min − 1)), which is the square of the Cramér's V stored earlier.
            int minDim = Math.Min(nRows, nCols);
            if (minDim > 1)
                result.GoodmanKruskalTau = result.ChiSquared / N / (minDim - 1);
        }
    }

    // ------------------------------------------------------------------
    // Bootstrap CI for Cramer's V (P4)
    // ------------------------------------------------------------------
    private void ComputeBootstrapCramersV(int[,] observed, int nRows, int nCols, int N, int B,
        ContingencyAnalysisResult result)
    {
        // Reconstruct contingency table from counts for resampling
        var cells = new List<(int r, int c)>();
        // Expands the table into one (row, column) entry per observation, so memory grows with N.
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
                for (int k = 0; k < observed[r, c]; k++)
                    cells.Add((r, c));

        // An all-zero table leaves nothing to resample.
        if (cells.Count == 0) return;

        var cellsArr = cells.ToArray();
        var bootstrapV = new double[B];
        int minDim = Math.Min(nRows - 1, nCols - 1);
        // Stops before V's formula would divide by zero.
        if (minDim == 0) return;

        // Replicates run in parallel. Each one writes only its own slot of bootstrapV, so no
        // locking is needed.
        Parallel.For(0, B, b =>
        {
            // Seeding each replicate with 42 + its index makes the interval the same on every run,
            // whatever the thread scheduling.
            var rng = new Random(42 + b);
            var simTable = new int[nRows, nCols];
            // Draws N observations with replacement, so each simulated table has the same total as
            // the observed one.
            for (int i = 0; i < N; i++)
            {
                var (sr, sc) = cellsArr[rng.Next(cellsArr.Length)];
                simTable[sr, sc]++;
            }

            // Compute Cramer's V
            var simRowTotals = new int[nRows];
            var simColTotals = new int[nCols];
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++) { simRowTotals[r] += simTable[r, c]; simColTotals[c] += simTable[r, c]; }

            double chi2 = 0;
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++)
                {
                    // Expected counts come from the simulated table's own margins; a row or column
                    // left empty by the resample contributes nothing.
                    double e = (double)simRowTotals[r] * simColTotals[c] / N;
                    if (e > 0) { double diff = simTable[r, c] - e; chi2 += diff * diff / e; }
                }
            bootstrapV[b] = Math.Sqrt(chi2 / (N * minDim));
        });

        // Sorting gives empirical quantiles for a percentile interval.
        Array.Sort(bootstrapV);
        // For example, B = 1000 puts the bounds at sorted positions 25 and 975.
        int lo = (int)(B * 0.025);
        int hi = (int)(B * 0.975);
        result.CramersVCILower = bootstrapV[lo];
        // Math.Min keeps the upper index inside the array.
        result.CramersVCIUpper = bootstrapV[Math.Min(hi, B - 1)];
    }

    // ------------------------------------------------------------------
    // Freeman-Halton exact test (larger tables, P7)
    // ------------------------------------------------------------------
    private void ComputeFreemanHalton(int[,] observed, int nRows, int nCols,
        int[] rowTotals, int[] colTotals, int N, int nSim, ContingencyAnalysisResult result)
    {
        // Monte Carlo simulation: sample from multivariate hypergeometric
        double chi2Obs = 0;
        // Observed Pearson statistic, recomputed from the passed margins for comparison with the
        // simulated tables.
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
            {
                // Expected counts depend only on the fixed margins, so the same values apply to
                // every simulated table.
                double e = (double)rowTotals[r] * colTotals[c] / N;
                if (e > 0) { double diff = observed[r, c] - e; chi2Obs += diff * diff / e; }
            }

        // Count simulated tables with fixed margins that are at least as extreme
        int moreExtreme = 0;
        // Simulations run in parallel and share only the moreExtreme counter.
        Parallel.For(0, nSim, sim =>
        {
            // The seed is fixed per simulation (42 + index), so the p-value is the same on every
            // run.
            var rng = new Random(42 + sim);
            // Each random table has exactly the observed row and column totals.
            var simTable = GenerateRandomTable(rowTotals, colTotals, nRows, nCols, N, rng);

            double chi2Sim = 0;
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++)
                {
                    double e = (double)rowTotals[r] * colTotals[c] / N;
                    if (e > 0) { double diff = simTable[r, c] - e; chi2Sim += diff * diff / e; }
                }
            // The small tolerance counts ties with the observed statistic as extreme.
            // Interlocked.Increment keeps the shared count correct across threads.
            if (chi2Sim >= chi2Obs - 1e-8) System.Threading.Interlocked.Increment(ref moreExtreme);
        });
        // Adding one to both the count and the total keeps the p-value above zero. For example, 49
        // extreme tables out of 999 give 50/1000 = 0.05.
        result.FreemanHaltonPValue = (double)(moreExtreme + 1) / (nSim + 1); // continuity adjusted
    }

    /// <summary>
    /// Fills a random table cell by cell so that every row and column total matches the given
    /// margins.
    /// </summary>
    internal int[,] GenerateRandomTable(int[] rowTotals, int[] colTotals,
        int nRows, int nCols, int N, Random rng)
    {
        // Sequential hypergeometric sampling — guaranteed to satisfy row and column totals
        var table = new int[nRows, nCols];
        // Works on a clone, so the caller's column totals are not changed.
        var colRemaining = (int[])colTotals.Clone();

        // Every row except the last is sampled; the last row is then fully determined.
        for (int r = 0; r < nRows - 1; r++)
        {
            int rowRemaining = rowTotals[r];
            int totalColRemaining = 0;
            // Pool of observations not yet placed in earlier rows, across all columns.
            foreach (int cr in colRemaining) totalColRemaining += cr;

            for (int c = 0; c < nCols - 1; c++)
            {
                // Sample from hypergeometric: N cells remaining, colRemaining[c] colors, rowRemaining draws
                int sample = SampleHypergeometric(rng, totalColRemaining, colRemaining[c], rowRemaining);
                // The cell takes its sampled count out of the row's remaining budget.
                table[r, c] = sample;
                rowRemaining -= sample;
                // The pool shrinks by this column's full remaining size before that size is
                // decremented. That leaves the pool equal to the later columns' totals, which the
                // next column's draw needs.
                totalColRemaining -= colRemaining[c];
                colRemaining[c] -= sample;
            }
            // Last column for this row is forced
            table[r, nCols - 1] = rowRemaining;
            // The last column takes whatever the row still needs, and that amount is removed from
            // the column's remainder.
            colRemaining[nCols - 1] -= rowRemaining;
        }
        // Last row is forced by remaining column totals
        for (int c = 0; c < nCols; c++) table[nRows - 1, c] = colRemaining[c];

        // The last row receives what remains in each column, so column totals match exactly.
        return table;
    }

    /// <summary>
    /// Draws without replacement one at a time; each draw succeeds with probability
    /// successes/population. For example, population 10, successes 3 and draws 4 yields between 0
    /// and 3.
    /// </summary>
    private static int SampleHypergeometric(Random rng, int population, int successes, int draws)
    {
        // Simulate draws without replacement one at a time
        int count = 0;
        // The loop ends early once no successes remain, since further draws cannot add to the
        // count.
        for (int i = 0; i < draws && successes > 0; i++)
        {
            if (rng.NextDouble() * population < successes) { count++; successes--; }
            population--;
        }
        return count;
    }

    // ------------------------------------------------------------------
    // Holm-Bonferroni correction for pairwise p-values (P5)
    // ------------------------------------------------------------------
    private void ApplyHolmCorrection(List<PairwiseChi2Result> pairs, double alpha)
    {
        // The multiplier m − i shrinks as p-values grow. For example, sorted p-values 0.01, 0.03,
        // 0.04 with m = 3 give 0.03, 0.06, 0.08.
        int m = pairs.Count;
        // Sorts a copy of the list, but the entries are the same objects, so HolmP and Significant
        // are set on the caller's items.
        var sorted = pairs.OrderBy(p => p.PValue).ToList();
        double runningMax = 0.0;
        for (int i = 0; i < sorted.Count; i++)
        {
            // A NaN p-value produces a NaN Holm value and is never marked significant.
            double adj = Math.Min(sorted[i].PValue * (m - i), 1.0);
            // Taking the running maximum keeps adjusted values non-decreasing in sorted order.
            adj = Math.Max(adj, runningMax); // enforce monotone non-decreasing
            sorted[i].HolmP = adj;
            // Significance uses the strict comparison against the parameter's alpha.
            sorted[i].Significant = adj < alpha;
            runningMax = adj;
        }
    }

    // ------------------------------------------------------------------
    // McNemar exact test (P12)
    // ------------------------------------------------------------------
    private void ComputeMcNemarExact(int[,] observed, ContingencyAnalysisResult result)
    {
        // Exact McNemar uses binomial distribution on discordant cells b=n12 and c=n21
        int b = observed[0, 1]; // row0=before pos, col1=after neg
        // Only the two discordant cells matter; the diagonal cells are ignored.
        int c = observed[1, 0]; // row1=before neg, col0=after pos

        // With no discordant pairs the exact and Edwards results are not assigned.
        int nd = b + c; // total discordant
        if (nd == 0) return;

        // Two-sided exact p-value: twice the lower tail of binomial(nd, 1/2) up to min(b,c)
        int minBC = Math.Min(b, c);
        // Each term is C(nd, x)/2^nd, computed through log-gamma so large nd does not overflow.
        double unadjP = 0;
        for (int x = 0; x <= minBC; x++)
            unadjP += Math.Exp(SpecialFunctions.GammaLn(nd + 1) - SpecialFunctions.GammaLn(x + 1)
                              - SpecialFunctions.GammaLn(nd - x + 1) - nd * Math.Log(2));

        // For example, b = 2 and c = 8 give (1 + 10 + 45)/1024 ≈ 0.0547, doubled to ≈ 0.109. The
        // cap at 1 covers b = c, where the doubled tail goes past 1.
        result.McNemarExactPValue = Math.Min(1.0, 2.0 * unadjP); // two-sided

        // Edwards (1948) continuity corrected chi2
        double edwardsChiSq = Math.Max(0, Math.Abs(b - c) - 1);
        result.McNemarEdwardsChi2 = edwardsChiSq * edwardsChiSq / nd;
        result.McNemarEdwardsPValue = 1.0 - ChiSquared.CDF(1, result.McNemarEdwardsChi2);
    }

    // ------------------------------------------------------------------
    // Diagnostic measures for 2×2 (PPV, NPV, F1, MCC, Youden's J)
    // ------------------------------------------------------------------
    private void ComputeDiagnosticMeasures(int[,] observed, ContingencyAnalysisResult result)
    {
        // Same layout as ComputeSensitivitySpecificity: rows are predictions and columns are
        // truth.
        double a = observed[0, 0]; // TP (pred+ , actual+)
        double b = observed[0, 1]; // FP (pred+ , actual-)
        double c = observed[1, 0]; // FN (pred- , actual+)
        double d = observed[1, 1]; // TN (pred- , actual-)
        // N is recomputed from the four cells here instead of being passed in.
        double n = a + b + c + d;

        // Each predictive value is assigned only when its row has counts.
        if (a + b > 0) result.PPV = a / (a + b);
        if (c + d > 0) result.NPV = d / (c + d);
        if (n > 0)
        {
            result.Accuracy = (a + d) / n;
            result.Prevalence = (a + c) / n;
        }
        // Precision and recall fall back to 0, and F1 is assigned only when their sum is positive.
        double precision = a + b > 0 ? a / (a + b) : 0;
        double recall = a + c > 0 ? a / (a + c) : 0;
        if (precision + recall > 0)
            result.F1Score = 2 * precision * recall / (precision + recall);

        // Reads the values stored earlier by ComputeSensitivitySpecificity.
        if (!double.IsNaN(result.Sensitivity) && !double.IsNaN(result.Specificity))
            result.YoudensJ = result.Sensitivity + result.Specificity - 1.0;

        // MCC example: a = 40, b = 10, c = 5, d = 45 give (1800 − 50)/√(50·45·55·50) ≈ 0.70. A
        // zero margin leaves MCC unassigned.
        double mccDenom = Math.Sqrt((a + b) * (a + c) * (d + b) * (d + c));
        if (mccDenom > 0) result.MCC = (a * d - b * c) / mccDenom;
    }

    // ------------------------------------------------------------------
    // Assumption summary (expected counts, independence check)
    // ------------------------------------------------------------------
    private void GenerateAssumptionSummary(double[,] expected, int nRows, int nCols, int N, ContingencyAnalysisResult result)
    {
        // Each row is a (check, status, detail) triple.
        result.AssumptionSummary = new List<(string, string, string)>();
        int total = nRows * nCols;
        int below5 = 0;
        double minExpected = double.MaxValue;
        for (int r = 0; r < nRows; r++)
            for (int c = 0; c < nCols; c++)
            {
                if (expected[r, c] < minExpected) minExpected = expected[r, c];
                // Counts cells with expected count below 5 and tracks the smallest expected count.
                if (expected[r, c] < 5) below5++;
            }
        double pct = 100.0 * below5 / total;
        // PASS needs no cell below 5. WARN allows up to 20% of cells below 5, as long as no cell
        // is under 1. For example, 1 of 6 cells (16.7%) with minimum 2.3 gives WARN, and a minimum
        // of 0.8 gives FAIL.
        string status = below5 == 0 ? "PASS" : (pct <= 20 && minExpected >= 1 ? "WARN" : "FAIL");
        result.AssumptionSummary.Add(("Expected Frequencies", status, $"Min = {minExpected:F2}, {below5}/{total} cells < 5 ({pct:F1}%)"));

        // N ≥ 40 passes, 20 to 39 warns, and anything below 20 fails.
        string ssStatus = N >= 40 ? "PASS" : (N >= 20 ? "WARN" : "FAIL");
        result.AssumptionSummary.Add(("Sample Size", ssStatus, $"N = {N} (≥40 recommended for χ²)"));

        // Independence assumption (cannot be tested, only flagged)
        result.AssumptionSummary.Add(("Independence", "INFO", "Observations must be independent (verify study design)"));

        // Zero cells
        int zeroCells = 0;
        // Reads the observed counts through the result, relying on the main method having stored
        // them.
        for (int r = 0; r < nRows; r++) for (int c = 0; c < nCols; c++) if (result.ObservedCounts[r, c] == 0) zeroCells++;
        string zeroStatus = zeroCells == 0 ? "PASS" : "WARN";
        result.AssumptionSummary.Add(("Zero Cells", zeroStatus, zeroCells == 0 ? "No empty cells" : $"{zeroCells} empty cell(s) — consider collapsing categories"));

        // A recommendation row is added only when expected counts fail, and its advice depends on
        // whether the table is 2×2.
        if (status == "FAIL" && nRows == 2 && nCols == 2)
            result.AssumptionSummary.Add(("Recommendation", "WARN", "Use Fisher's Exact Test instead of Chi-squared"));
        else if (status == "FAIL")
            result.AssumptionSummary.Add(("Recommendation", "WARN", "Consider Freeman-Halton exact test or collapse categories"));
    }

    // ------------------------------------------------------------------
    // APA Format Text (P18)
    // ------------------------------------------------------------------
    private void GenerateAPAText(ContingencyAnalysisParameter param, int nRows, int nCols, int N, ContingencyAnalysisResult result)
    {
        var sb = new System.Text.StringBuilder();
        // Invariant culture keeps a dot as the decimal separator in the formatted numbers,
        // whatever the machine's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Null variable names fall back to the generic words "rows" and "columns".
        string rowVar = param.RowVariableName ?? "rows";
        string colVar = param.OutcomeColumnNames ?? "columns";

        sb.Append(inv, $"A chi-square test of independence was performed to examine the association between {rowVar} and {colVar}");

        if (!double.IsNaN(result.ChiSquared))
        {
            string sig = result.ChiSquaredPValue < 0.05 ? "significant" : "not significant";
            // p below .001 is written as "< .001"; otherwise it is shown to three decimals.
            string pFmt = result.ChiSquaredPValue < 0.001 ? "< .001" : result.ChiSquaredPValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            sb.Append(inv, $". The test was {sig}, χ²({result.Df}, N = {N}) = {result.ChiSquared:F2}, p = {pFmt}");
        }

        if (!double.IsNaN(result.CramersV))
        {
            sb.Append(inv, $", Cramér's V = {result.CramersV:F2}");
        }

        if (!double.IsNaN(result.PhiCoefficient))
        {
            sb.Append(inv, $", φ = {result.PhiCoefficient:F2}");
        }
        // Ends the first sentence whether or not the chi-squared and effect-size clauses were
        // added.
        sb.Append(".");

        // The odds-ratio sentence is limited to 2×2 tables, where ComputeOddsRatio runs.
        if (nRows == 2 && nCols == 2 && !double.IsNaN(result.OddsRatio))
        {
            sb.Append(inv, $" The odds ratio was {result.OddsRatio:F2}, 95% CI [{result.OddsRatioLower:F2}, {result.OddsRatioUpper:F2}].");
        }

        if (!double.IsNaN(result.FisherPValue))
        {
            string pFmt = result.FisherPValue < 0.001 ? "< .001" : result.FisherPValue.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            sb.Append(inv, $" Fisher's exact test: p = {pFmt}.");
        }

        // Overwrites any earlier text with the full sentence sequence.
        result.APAText = sb.ToString();
    }

    // ------------------------------------------------------------------
    // Omnibus Summary (P19)
    // ------------------------------------------------------------------
    private void GenerateOmnibusSummary(ContingencyAnalysisResult result)
    {
        // One row per test, with a formatted statistic, df, p-value and effect-size label.
        result.OmnibusSummary = new List<(string Test, string Statistic, int Df, double PValue, string EffectSize)>();

        if (!double.IsNaN(result.ChiSquared))
            result.OmnibusSummary.Add(("Pearson χ²", $"{result.ChiSquared:F2}", result.Df, result.ChiSquaredPValue,
                !double.IsNaN(result.CramersV) ? $"V = {result.CramersV:F3}" : "—"));

        if (!double.IsNaN(result.ChiSquaredYates))
            result.OmnibusSummary.Add(("χ² (Yates)", $"{result.ChiSquaredYates:F2}", 1, result.ChiSquaredYatesPValue,
                "—"));

        // Tests with no statistic or df are shown with "—" and 0 df.
        if (!double.IsNaN(result.FisherPValue))
            result.OmnibusSummary.Add(("Fisher's Exact", "—", 0, result.FisherPValue, "—"));

        if (!double.IsNaN(result.LikelihoodRatioG2))
            result.OmnibusSummary.Add(("Likelihood-Ratio G²", $"{result.LikelihoodRatioG2:F2}", result.Df, result.LikelihoodRatioPValue,
                "—"));

        if (!double.IsNaN(result.McNemarChi2))
            result.OmnibusSummary.Add(("McNemar", $"{result.McNemarChi2:F2}", 1, result.McNemarPValue, "—"));

        // The "MC" label marks the Monte Carlo estimate, which has no test statistic of its own.
        if (!double.IsNaN(result.FreemanHaltonPValue))
            result.OmnibusSummary.Add(("Freeman-Halton", "MC", 0, result.FreemanHaltonPValue, "—"));

        if (!double.IsNaN(result.CohensKappa))
            result.OmnibusSummary.Add(("Cohen's κ", $"{result.CohensKappa:F3}", 0, result.CohensKappaPValue,
                $"κ = {result.CohensKappa:F3}"));

        if (!double.IsNaN(result.StuartMaxwellChi2))
            result.OmnibusSummary.Add(("Stuart-Maxwell", $"{result.StuartMaxwellChi2:F2}", result.StuartMaxwellDf, result.StuartMaxwellPValue, "—"));

        if (!double.IsNaN(result.CochranQ))
            result.OmnibusSummary.Add(("Cochran's Q", $"{result.CochranQ:F2}", result.CochranQDf, result.CochranQPValue, "—"));
    }

    // ------------------------------------------------------------------
    // Reproduction code (R and Python, P20)
    // ------------------------------------------------------------------
    private void GenerateReproductionCode(ContingencyAnalysisParameter param, ContingencyAnalysisResult result)
    {
        // Table size is read from the stored counts, because the caller passes only the parameter
        // and result.
        int nRows = result.ObservedCounts.GetLength(0);
        int nCols = result.ObservedCounts.GetLength(1);

        var rSb = new System.Text.StringBuilder();
        rSb.AppendLine("# R Reproduction Code");
        rSb.AppendLine("# Construct contingency table");
        rSb.Append("mat <- matrix(c(");
        var cells = new List<string>();
        // R's matrix() fills by column, so cells are listed column by column. For example,
        // [[1,2],[3,4]] is written as c(1, 3, 2, 4).
        for (int c = 0; c < nCols; c++)
            for (int r = 0; r < nRows; r++)
                cells.Add(result.ObservedCounts[r, c].ToString(System.Globalization.CultureInfo.InvariantCulture));
        rSb.Append(string.Join(", ", cells));
        rSb.AppendLine($"), nrow = {nRows}, ncol = {nCols})");
        // Labels are wrapped in double quotes to form R character vectors.
        rSb.AppendLine($"rownames(mat) <- c({string.Join(", ", result.RowLabels.Select(l => "\"" + l + "\""))})");
        rSb.AppendLine($"colnames(mat) <- c({string.Join(", ", result.ColumnLabels.Select(l => "\"" + l + "\""))})");
        rSb.AppendLine();
        rSb.AppendLine("# Chi-squared test");
        rSb.AppendLine("chisq.test(mat)");
        rSb.AppendLine();
        rSb.AppendLine("# Fisher's exact test");
        rSb.AppendLine("fisher.test(mat)");
        rSb.AppendLine();
        rSb.AppendLine("# Cramér's V (rcompanion package)");
        rSb.AppendLine("# library(rcompanion); cramerV(mat)");
        rSb.AppendLine();
        rSb.AppendLine("# Correspondence analysis (ca package)");
        rSb.AppendLine("# library(ca); ca(mat)");
        result.RCode = rSb.ToString();

        var pySb = new System.Text.StringBuilder();
        pySb.AppendLine("# Python Reproduction Code");
        pySb.AppendLine("import numpy as np");
        pySb.AppendLine("from scipy.stats import chi2_contingency, fisher_exact");
        pySb.AppendLine();
        // numpy takes nested row lists, so here the cells are written row by row.
        pySb.Append("observed = np.array([");
        for (int r = 0; r < nRows; r++)
        {
            pySb.Append("[");
            for (int c = 0; c < nCols; c++) { pySb.Append(result.ObservedCounts[r, c]); if (c < nCols - 1) pySb.Append(", "); }
            pySb.Append("]");
            if (r < nRows - 1) pySb.Append(", ");
        }
        pySb.AppendLine("])");
        pySb.AppendLine();
        pySb.AppendLine("# Chi-squared test");
        pySb.AppendLine("chi2, p, dof, expected = chi2_contingency(observed)");
        pySb.AppendLine("print(f'χ² = {chi2:.4f}, p = {p:.4f}, df = {dof}')");
        // The Fisher lines are written only for 2×2 tables.
        if (nRows == 2 && nCols == 2)
        {
            pySb.AppendLine();
            pySb.AppendLine("# Fisher's exact test (2×2 only)");
            pySb.AppendLine("oddsratio, p_fisher = fisher_exact(observed)");
            pySb.AppendLine("print(f'OR = {oddsratio:.4f}, p = {p_fisher:.4f}')");
        }
        pySb.AppendLine();
        pySb.AppendLine("# Cramér's V");
        pySb.AppendLine("import math");
        pySb.AppendLine("n = observed.sum()");
        pySb.AppendLine("min_dim = min(observed.shape) - 1");
        pySb.AppendLine("V = math.sqrt(chi2 / (n * min_dim))");
        pySb.AppendLine("print(f'Cramér\\'s V = {V:.4f}')");
        result.PythonCode = pySb.ToString();
    }

    // ------------------------------------------------------------------
    // Chi-squared criteria interpretation (P23)
    // ------------------------------------------------------------------
    private void GenerateInterpretation(int nRows, int nCols, int N, ContingencyAnalysisResult result)
    {
        // Lines are appended in a fixed order: association, effect size, 2×2 details, then the
        // most extreme cell.
        var sb = new System.Text.StringBuilder();
        var inv = System.Globalization.CultureInfo.InvariantCulture;

        if (!double.IsNaN(result.ChiSquared))
        {
            string sig = result.ChiSquaredPValue < 0.05 ? "statistically significant" : "not statistically significant";
            sb.AppendLine(inv, $"The Pearson chi-squared test indicates a {sig} association " +
                         $"(χ² = {result.ChiSquared:F2}, df = {result.Df}, p = {(result.ChiSquaredPValue < 0.001 ? "< .001" : result.ChiSquaredPValue.ToString("F4", System.Globalization.CultureInfo.InvariantCulture))}).");
        }

        if (!double.IsNaN(result.CramersV))
        {
            // Strength bands for V: at least 0.5 is large, at least 0.3 medium, at least 0.1
            // small, and anything lower negligible.
            string strength = result.CramersV >= 0.5 ? "large" : result.CramersV >= 0.3 ? "medium" : result.CramersV >= 0.1 ? "small" : "negligible";
            sb.AppendLine(inv, $"The effect size is {strength} (Cramér's V = {result.CramersV:F3}).");
        }

        if (nRows == 2 && nCols == 2)
        {
            if (!double.IsNaN(result.OddsRatio))
            {
                // An odds ratio of exactly 1 is described as equal.
                string dir = result.OddsRatio > 1 ? "higher" : (result.OddsRatio < 1 ? "lower" : "equal");
                sb.AppendLine(inv, $"The odds of the outcome in {result.RowLabels[0]} are {dir} than in {result.RowLabels[1]} " +
                             $"(OR = {result.OddsRatio:F2}, 95% CI [{result.OddsRatioLower:F2}, {result.OddsRatioUpper:F2}]).");
            }
            if (!double.IsNaN(result.FisherPValue))
            {
                sb.AppendLine(result.FisherPValue < 0.05
                    ? "Fisher's exact test confirms a significant association."
                    : "Fisher's exact test does not indicate a significant association.");
            }
        }

        // Extreme residuals
        if (result.AdjustedResiduals != null)
        {
            // Starting from double.MinValue ensures the first cell is always taken as the initial
            // maximum.
            double maxAbs = double.MinValue;
            int maxR = 0, maxC = 0;
            for (int r = 0; r < nRows; r++)
                for (int c = 0; c < nCols; c++)
                    if (Math.Abs(result.AdjustedResiduals[r, c]) > maxAbs)
                    {
                        maxAbs = Math.Abs(result.AdjustedResiduals[r, c]);
                        maxR = r; maxC = c;
                    }
            // Only a cell whose |adjusted residual| exceeds 1.96, the two-sided 5% normal cut-off,
            // is reported. The sign decides whether it is called over- or under-represented.
            if (maxAbs > 1.96)
            {
                string dir = result.AdjustedResiduals[maxR, maxC] > 0 ? "over-represented" : "under-represented";
                sb.AppendLine(inv, $"The most notable cell is [{result.RowLabels[maxR]}, {result.ColumnLabels[maxC]}] " +
                             $"(adjusted residual = {result.AdjustedResiduals[maxR, maxC]:F2}, {dir}).");
            }
        }

        result.InterpretationText = sb.ToString();
    }
}
