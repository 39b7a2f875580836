/*
 * Computes the area under a Y-over-X curve for one or more groups of rows, with uncertainty
 * estimates, per-subject summaries and optional between-group tests. PerformAUC is the only public
 * entry point. It validates the columns, picks the rows for each group, drops NaN pairs and sorts
 * by X, then passes the sorted arrays to private helpers, most of which reduce to TrapezoidalAUC.
 * Per-subject AUCs from every group go into one shared result.SubjectAUCs list, and
 * ComputeGroupComparisons later splits that list by group name, so comparisons must run after the
 * group loop. The text outputs (assumption checks, APA sentences, interpretation and R/Python
 * snippets) are built last, from the finished result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Utilities;

namespace Dortetro.Analysis.AUC;

public class AUCManager
{
    private readonly ILogger<AUCManager> _logger;
    private readonly Random _rng = new(42);

    /// <summary>
    /// A null logger is replaced by NullLogger, so _logger is never null and the warning in
    /// PerformAUC needs no null check.
    /// </summary>
    public AUCManager(ILogger<AUCManager>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<AUCManager>.Instance;
    }

    /// <summary>
    /// Throws AnalysisValidationException when fewer than two data columns are given. Column 0 is
    /// X, column 1 is Y, and an optional column 2 holds subject IDs. Returns one AUCGroupResult for
    /// each group that has at least two usable points; smaller groups are skipped without notice,
    /// so Groups can be empty.
    /// </summary>
    public AUCResult PerformAUC(AUCParameter parameter)
    {
        var result = new AUCResult();

        if (parameter.DataColumns == null || parameter.DataColumns.Count < 2)
        {
            throw new AnalysisValidationException(
                "AUC requires at least 2 numerical columns (X and Y).");
        }

        // Only indices below the shorter of the two arrays are read later, so extra rows in the
        // longer column are ignored.
        var allX = parameter.DataColumns[0].ToArray();
        var allY = parameter.DataColumns[1].ToArray();

        var group = parameter.GroupColumn != null
            ? parameter.GroupColumn.ToArray()
            : null;

        List<string>? subjectList = null;
        // Subject IDs are read only when SubjectColumn is non-empty and a third data column
        // exists. Its numbers are formatted with InvariantCulture, so 1.5 becomes "1.5" in any
        // locale. If the conversion fails, only a warning is logged and subjectList stays null,
        // which turns off per-subject output.
        if (!string.IsNullOrEmpty(parameter.SubjectColumn) && parameter.DataColumns.Count > 2)
        {
            try
            {
                subjectList = parameter.DataColumns[2].Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList();
            }
            catch (Exception ex) 
            { 
                _logger.LogWarning(ex, "Failed to resolve subject column");
            }
        }

        // Determine groups to compute
        var groupsToCompute = new List<string>();
        // Per-group mode needs both PerGroup and a non-empty group column. Empty or null labels
        // are dropped, and Distinct keeps the first-seen order, which then sets the order of
        // result.Groups and of every pairwise comparison. Otherwise one pseudo-group named "All"
        // takes every row.
        if (group != null && group.Length > 0 && parameter.PerGroup)
        {
            groupsToCompute = group.Where(g => !string.IsNullOrEmpty(g)).Distinct().ToList();
        }
        else
        {
            groupsToCompute.Add("All");
        }

        // ConfidenceLevel is a percentage: 95 gives confLevel 0.95 and alpha 0.05.
        double confLevel = parameter.ConfidenceLevel / 100.0;
        double alpha = 1.0 - confLevel;

        foreach (var groupName in groupsToCompute)
        {
            var xList = new List<double>();
            var yList = new List<double>();
            var subjForGroup = new List<string>();

            // A row enters the group only when both X and Y are non-NaN. In "All" mode every valid
            // row matches, and so does any row whose index lies past the end of the group array.
            for (int i = 0; i < Math.Min(allX.Length, allY.Length); i++)
            {
                if (!double.IsNaN(allX[i]) && !double.IsNaN(allY[i]))
                {
                    if (group == null || group.Length <= i || groupName == "All" || group[i] == groupName)
                    {
                        xList.Add(allX[i]);
                        yList.Add(allY[i]);
                        if (subjectList != null && subjectList.Count > i)
                            subjForGroup.Add(subjectList[i]);
                    }
                }
            }

            // Sort by X
            var order = Enumerable.Range(0, xList.Count).OrderBy(i => xList[i]).ToArray();
            // OrderBy is stable, so rows with equal X keep their input order. X, Y and subject IDs
            // are all permuted with the same order array, which keeps them aligned.
            var sortedX = order.Select(i => xList[i]).ToArray();
            var sortedY = order.Select(i => yList[i]).ToArray();
            // Positions beyond the subject list get "", which ComputeSubjectAUCs skips as an empty
            // ID.
            var sortedSubj = subjForGroup.Count > 0
                ? order.Select(i => i < subjForGroup.Count ? subjForGroup[i] : "").ToArray()
                : null;

            int n = sortedX.Length;
            // With fewer than two points there is no interval to integrate, so the group adds no
            // entry to result.Groups.
            if (n < 2) continue;

            double baseline = parameter.BaselineY;

            // === Compute AUC methods ===

            // Trapezoidal (basic)
            double totalAuc = TrapezoidalAUC(sortedX, sortedY, 0.0);
            // Net AUC subtracts BaselineY from each Y before integrating, so it equals totalAuc −
            // baseline × xRange. Example: x = 0, 2, y = 3, 5, baseline 1 gives total 8 and net (2
            // + 4) / 2 × 2 = 6.
            double netAuc = TrapezoidalAUC(sortedX, sortedY, baseline);

            // Simpson's rule
            double simpsonsAuc = double.NaN;
            // The IntegrationMethod comparison is an exact, case-sensitive string match; for any
            // other value AUC_Simpson stays NaN.
            if (parameter.IntegrationMethod == "Simpson" || parameter.IntegrationMethod == "Both")
            {
                simpsonsAuc = SimpsonsAUC(sortedX, sortedY);
            }

            // Incremental AUC
            double incrementalAuc = double.NaN;
            if (parameter.ComputeIncrementalAUC && n >= 2)
            {
                // The incremental baseline is the Y of the smallest-X point, not BaselineY, so the
                // result equals totalAuc − y0 × xRange and can be negative. Example: x = 0, 1, 2,
                // y = 2, 4, 2 gives total 6 and incremental 6 − 2 × 2 = 2.
                double baseY = sortedY[0];
                incrementalAuc = 0.0;
                for (int i = 0; i < n - 1; i++)
                {
                    double dx = sortedX[i + 1] - sortedX[i];
                    incrementalAuc += dx * (sortedY[i] - baseY + (sortedY[i + 1] - baseY)) / 2.0;
                }
            }

            // Partial AUC
            double partialAuc = double.NaN;
            if (parameter.ComputePartialAUC)
            {
                // Returns NaN when PartialStart is not below PartialEnd.
                partialAuc = ComputePartialAUC(sortedX, sortedY, parameter.PartialStart, parameter.PartialEnd);
            }

            // Positive/Negative AUC
            double aucPositive = double.NaN;
            double aucNegative = double.NaN;
            if (parameter.ComputeAUCSplit)
            {
                // Both outputs are non-negative magnitudes, and AUC_Positive − AUC_Negative equals
                // netAuc for the same baseline.
                ComputeAUCSplit(sortedX, sortedY, baseline, out aucPositive, out aucNegative);
            }

            // Normalized AUC
            double normalizedAUC = double.NaN;
            // xRange is 0 when all X values are equal, and NormalizedAUC then stays NaN instead of
            // dividing by zero. Otherwise it is the mean curve height over the X span.
            double xRange = sortedX[n - 1] - sortedX[0];
            if (parameter.ComputeNormalizedAUC && xRange > 0)
            {
                normalizedAUC = totalAuc / xRange;  // normalize by X range
            }

            // === Jackknife (delete-1 leave-one-out) for SE & CI ===
            var jackAucs = new double[n];
            // Each leave-one-out curve drops one point. Dropping an interior point merges its two
            // intervals into one trapezoid, and dropping an endpoint shortens the range. The
            // remaining points stay sorted, so no re-sort is needed. The loop costs O(n²).
            for (int k = 0; k < n; k++)
            {
                var xJack = sortedX.Where((_, i) => i != k).ToArray();
                var yJack = sortedY.Where((_, i) => i != k).ToArray();
                jackAucs[k] = TrapezoidalAUC(xJack, yJack, 0.0);
            }

            double meanJack = jackAucs.Average();
            double sumSqDev = jackAucs.Sum(a => (a - meanJack) * (a - meanJack));
            // This is the jackknife standard error, sqrt((n−1)/n · Σ(θk − θ̄)²). Example: n = 3
            // with leave-one-out AUCs 4, 6, 8 gives mean 6, squared sum 8 and se = sqrt(2/3 × 8) ≈
            // 2.31. The confidence interval below is totalAuc ± tCrit·se, where tCrit is the
            // Student t quantile at 1 − alpha/2 with n − 2 degrees of freedom, or 1.96 when n = 2.
            double se = Math.Sqrt((n - 1.0) / n * sumSqDev);

            // Student's t critical value
            double tCrit = n > 2 ? StudentT.InvCDF(0, 1, n - 2, 1.0 - alpha / 2.0) : 1.96;

            // === Bootstrap CI ===
            double bootCILower = double.NaN;
            double bootCIUpper = double.NaN;
            double bootSE = double.NaN;

            // The bootstrap runs only when requested and n is at least 4; otherwise its three
            // outputs stay NaN.
            if (parameter.ComputeBootstrapCI && n >= 4)
            {
                ComputeBootstrapCI(sortedX, sortedY, parameter.BootstrapSamples, alpha,
                    out bootCILower, out bootCIUpper, out bootSE);
            }

            // === Mean, SD, Cmax, Tmax ===
            double meanY = sortedY.Average();
            // This is the sample SD with an n − 1 divisor. n is at least 2 here, so the 0.0 branch
            // is never taken.
            double sdY = n > 1 ? Math.Sqrt(sortedY.Sum(v => (v - meanY) * (v - meanY)) / (n - 1)) : 0.0;
            // IndexOf returns the first occurrence of the maximum, so on a plateau Tmax is the
            // smallest X at the peak.
            int cmaxIdx = Array.IndexOf(sortedY, sortedY.Max());

            // === Build group result ===
            var grpResult = new AUCGroupResult
            {
                GroupName = groupName,
                N = n,
                AUC = totalAuc,
                NetAUC = netAuc,
                SE = se,
                CILower = totalAuc - tCrit * se,
                CIUpper = totalAuc + tCrit * se,
                XMin = sortedX.Min(),
                XMax = sortedX.Max(),
                XRange = xRange,
                X = sortedX,
                Y = sortedY,
                AUC_Simpson = simpsonsAuc,
                IncrementalAUC = incrementalAuc,
                PartialAUC = partialAuc,
                PartialStart = parameter.PartialStart,
                PartialEnd = parameter.PartialEnd,
                BootstrapCILower = bootCILower,
                BootstrapCIUpper = bootCIUpper,
                BootstrapSE = bootSE,
                AUC_Positive = aucPositive,
                AUC_Negative = aucNegative,
                NormalizedAUC = normalizedAUC,
                MeanY = meanY,
                SDY = sdY,
                MinY = sortedY.Min(),
                MaxY = sortedY.Max(),
                Cmax = sortedY.Max(),
                Tmax = sortedX[cmaxIdx],
            };

            // AUC per subject
            if (sortedSubj != null && sortedSubj.Length > 0)
            {
                // Subjects are evaluated on this group's already-sorted points, so each subject's
                // series is in X order.
                var subjectAucs = ComputeSubjectAUCs(sortedX, sortedY, sortedSubj, groupName, baseline, parameter);
                if (subjectAucs.Count > 0)
                {
                    // The SD of subject AUCs is the sample SD; it is 0 when only one subject has
                    // two or more points.
                    grpResult.MeanSubjectAUC = subjectAucs.Average(s => s.AUC);
                    grpResult.SDSubjectAUC = subjectAucs.Count > 1
                        ? Math.Sqrt(subjectAucs.Sum(s => (s.AUC - grpResult.MeanSubjectAUC) * (s.AUC - grpResult.MeanSubjectAUC)) / (subjectAucs.Count - 1))
                        : 0.0;

                    // For an odd count the median is the middle value; for an even count it
                    // averages the two middle values. Example: AUCs 1, 3, 5, 9 give (3 + 5) / 2 =
                    // 4.
                    var sortedSubjectEntries = subjectAucs.OrderBy(s => s.AUC).ToList();
                    grpResult.MedianSubjectAUC = sortedSubjectEntries.Count % 2 == 1
                        ? sortedSubjectEntries[sortedSubjectEntries.Count / 2].AUC
                        : (sortedSubjectEntries[sortedSubjectEntries.Count / 2 - 1].AUC +
                           sortedSubjectEntries[sortedSubjectEntries.Count / 2].AUC) / 2.0;

                    // One list collects subjects from all groups; each entry carries its GroupName
                    // so GetSubjectAUCsForGroup can separate them again.
                    if (result.SubjectAUCs == null) result.SubjectAUCs = new List<SubjectAUCEntry>();
                    result.SubjectAUCs.AddRange(subjectAucs);
                }
            }

            // The group result is added whether or not subject data was available.
            result.Groups.Add(grpResult);
        }

        // === Between-group pairwise comparisons ===
        if (result.Groups.Count >= 2 && parameter.CompareGroups)
        {
            // Comparisons need at least two groups that survived the n ≥ 2 check, and
            // CompareGroups must be set.
            result.PairComparisons = ComputeGroupComparisons(result, parameter);
        }

        // === Extra outputs ===
        if (parameter.ShowAssumptionSummary)
        {
            result.AssumptionSummary = GenerateAssumptionSummary(result, parameter);
        }
        if (parameter.ShowAPAFormat)
        {
            result.APAText = GenerateAPAText(result, parameter);
        }
        if (parameter.ShowReproductionCode)
        {
            result.RCode = GenerateRCode(parameter);
            result.PythonCode = GeneratePythonCode(parameter);
        }

        // The interpretation text is produced on every call, unlike the optional outputs above.
        result.InterpretationText = GenerateInterpretation(result, parameter);

        return result;
    }

    /// <summary>
    /// Trapezoidal AUC calculation (shared by multiple methods).
    /// </summary>
    private static double TrapezoidalAUC(double[] x, double[] y, double baseline = 0)
    {
        // Sums dx · ((y[i] − b) + (y[i+1] − b)) / 2 over each consecutive pair. It assumes x is
        // ascending, because a negative dx would subtract area. Fewer than two points give 0.
        // Example: x = 0, 1, 3, y = 2, 4, 0, b = 0 gives 3 + 4 = 7.
        double auc = 0;
        for (int i = 0; i < x.Length - 1; i++)
        {
            double dx = x[i + 1] - x[i];
            auc += dx * (y[i] - baseline + (y[i + 1] - baseline)) / 2.0;
        }
        return auc;
    }

    /// <summary>
    /// Simpson's rule AUC (handles non-equidistant X spacing).
    /// </summary>
    private static double SimpsonsAUC(double[] x, double[] y)
    {
        // With fewer than three points no parabola can be fitted, so the trapezoid result is
        // returned.
        int n = x.Length;
        if (n < 3) return TrapezoidalAUC(x, y, 0);

        double auc = 0;
        int i = 0;

        // Handle pairs of intervals
        for (; i + 2 < n; i += 2)
        {
            // Each loop pass consumes two adjacent intervals, [x_i, x_{i+1}] and [x_{i+1},
            // x_{i+2}].
            double h0 = x[i + 1] - x[i];
            double h1 = x[i + 2] - x[i + 1];

            // The intervals count as equal when their difference is below 1e-10 times the larger
            // of |h0| and 1. For spacings smaller than 1 this becomes an absolute tolerance of
            // 1e-10.
            if (Math.Abs(h0 - h1) < 1e-10 * Math.Max(Math.Abs(h0), 1.0))
            {
                // Equal spacing: standard Simpson
                double h = h0;
                // Example: h = 1 and y = 0, 1, 4 (samples of x²) give (0 + 4 + 4) / 3 = 8/3, which
                // is the exact integral.
                auc += h / 3.0 * (y[i] + 4.0 * y[i + 1] + y[i + 2]);
            }
            else
            {
                // Unequal spacing: modified Simpson (Cartwright's formula)
                double sum = h0 + h1;
                double coeff0 = sum / 6.0;
                // These weights integrate the parabola through three unevenly spaced points. They
                // add up to h0 + h1 and reduce to h/3, 4h/3, h/3 when h0 = h1, which matches the
                // equal-spacing branch.
                double cA = coeff0 * (2.0 * h0 - h1) / h0;
                double cB = coeff0 * sum * sum / (h0 * h1);
                double cC = coeff0 * (2.0 * h1 - h0) / h1;

                auc += cA * y[i] + cB * y[i + 1] + cC * y[i + 2];
            }
        }

        // Handle remaining odd interval
        if (i < n - 1)
        {
            // When the number of intervals is odd, the last interval is a trapezoid. Example: 4
            // points give one Simpson pair plus one trapezoid.
            double h = x[i + 1] - x[i];
            auc += h * (y[i] + y[i + 1]) / 2.0;
        }

        return auc;
    }

    /// <summary>
    /// Compute AUC within a specified X range using linear interpolation.
    /// </summary>
    private static double ComputePartialAUC(double[] x, double[] y, double xStart, double xEnd)
    {
        // Returns NaN for fewer than two points or for an empty or reversed window.
        if (x.Length < 2 || xStart >= xEnd) return double.NaN;

        // Interpolate Y at xStart and xEnd
        var xPoints = new List<double>();
        var yPoints = new List<double>();

        // Start point
        double yStart = LinearInterpolate(x, y, xStart);
        // LinearInterpolate clamps outside the data range. A window reaching past the data
        // therefore gets endpoints at xStart and xEnd with the edge Y, and the part outside the
        // data is integrated as a flat line.
        if (!double.IsNaN(yStart))
        {
            xPoints.Add(xStart);
            yPoints.Add(yStart);
        }

        // Interior points
        for (int i = 0; i < x.Length; i++)
        {
            // The inequalities are strict, so a sample lying exactly on a bound is not added twice
            // next to its interpolated copy.
            if (x[i] > xStart && x[i] < xEnd)
            {
                xPoints.Add(x[i]);
                yPoints.Add(y[i]);
            }
        }

        // End point
        double yEnd = LinearInterpolate(x, y, xEnd);
        if (!double.IsNaN(yEnd))
        {
            xPoints.Add(xEnd);
            yPoints.Add(yEnd);
        }

        if (xPoints.Count < 2) return double.NaN;

        // The gathered points are in ascending X because the input is sorted and the bounds
        // bracket the interior points.
        return TrapezoidalAUC(xPoints.ToArray(), yPoints.ToArray(), 0);  // raw (net=false)
    }

    /// <summary>Linear interpolation of y at target x.</summary>
    private static double LinearInterpolate(double[] x, double[] y, double xTarget)
    {
        // Targets at or beyond either end return the edge Y instead of extrapolating.
        if (xTarget <= x[0]) return y[0];
        if (xTarget >= x[x.Length - 1]) return y[y.Length - 1];

        for (int i = 0; i < x.Length - 1; i++)
        {
            // The first interval that brackets the target is used. Example: x = 0, 2, y = 1, 5,
            // target 0.5 gives t = 0.25 and y = 1 + 0.25 × 4 = 2.
            if (xTarget >= x[i] && xTarget <= x[i + 1])
            {
                double t = (xTarget - x[i]) / (x[i + 1] - x[i]);
                return y[i] + t * (y[i + 1] - y[i]);
            }
        }
        // Reached only if no interval brackets the target, for example when x is not ascending or
        // the target is NaN.
        return double.NaN;
    }

    /// <summary>
    /// Compute positive and negative AUC components.
    /// Positive AUC = portions above baseline, Negative AUC = portions below baseline.
    /// </summary>
    private static void ComputeAUCSplit(double[] x, double[] y, double baseline,
        out double aucPos, out double aucNeg)
    {
        // Both sums are accumulated as positive magnitudes.
        aucPos = 0;
        aucNeg = 0;

        for (int i = 0; i < x.Length - 1; i++)
        {
            double dx = x[i + 1] - x[i];
            double y1 = y[i] - baseline;
            double y2 = y[i + 1] - baseline;

            // A point exactly on the baseline counts as non-negative, so it is handled by the
            // first branch that matches.
            if (y1 >= 0 && y2 >= 0)
            {
                aucPos += dx * (y1 + y2) / 2.0;
            }
            else if (y1 <= 0 && y2 <= 0)
            {
                aucNeg += dx * (Math.Abs(y1) + Math.Abs(y2)) / 2.0;
            }
            else
            {
                // Sign change — need to find zero crossing
                double zeroX = x[i] + dx * Math.Abs(y1) / (Math.Abs(y1) + Math.Abs(y2));
                // The crossing point is placed by linear interpolation at a fraction |y1| / (|y1|
                // + |y2|) of dx. That denominator is positive here because the two signs strictly
                // differ. Example: dx = 2, y1 = 3, y2 = −1 puts the crossing 1.5 along; positive
                // area is 1.5 × 3 / 2 = 2.25 and negative area is 0.5 × 1 / 2 = 0.25.
                double dx1 = zeroX - x[i];
                double dx2 = x[i + 1] - zeroX;

                if (y1 >= 0)
                {
                    aucPos += dx1 * Math.Abs(y1) / 2.0;
                    aucNeg += dx2 * Math.Abs(y2) / 2.0;
                }
                else
                {
                    aucNeg += dx1 * Math.Abs(y1) / 2.0;
                    aucPos += dx2 * Math.Abs(y2) / 2.0;
                }
            }
        }
    }

    /// <summary>
    /// Bootstrap CI for AUC.
    /// </summary>
    private void ComputeBootstrapCI(double[] x, double[] y, int B, double alpha,
        out double ciLower, out double ciUpper, out double bootSE)
    {
        // B is the number of bootstrap replicates; each replicate draws n rows with replacement.
        int n = x.Length;
        var bootAucs = new double[B];

        // Original AUC for BCa jackknife
        double origAuc = TrapezoidalAUC(x, y, 0);

        // Bootstrap resampling (parallel, each worker gets its own RNG)
        int bootSeed = 42;
        // Random is not thread-safe, so each worker gets its own instance. The init lambda
        // increments bootSeed atomically, giving workers distinct seeds 43, 44 and so on. Each
        // iteration writes only its own bootAucs[b] slot, so no lock is needed.
        Parallel.For(0, B,
            () => new Random(Interlocked.Increment(ref bootSeed)),
            (b, state, localRng) =>
            {
                var idx = new int[n];
                // Drawing n indices in [0, n) with replacement makes one bootstrap resample.
                for (int i = 0; i < n; i++) idx[i] = localRng.Next(n);
                Array.Sort(idx);

                // Deduplicate: sorting may make identical X adjacent
                var sortedPairs = idx.Select(i => (x: x[i], y: y[i])).OrderBy(p => p.x).ToArray();
                // The pairs are re-sorted by X, and only the first pair in each run of X values
                // within 1e-15 is kept. Repeated draws of one row, and different rows sharing an
                // X, therefore collapse to one point. Because the sorts are stable over ascending
                // indices, the row with the lowest index supplies the Y.
                var xJack = new List<double>();
                var yJack = new List<double>();
                double prevX = double.NaN;
                foreach (var (curX, curY) in sortedPairs)
                {
                    if (double.IsNaN(prevX) || Math.Abs(curX - prevX) > 1e-15)
                    {
                        xJack.Add(curX);
                        yJack.Add(curY);
                        prevX = curX;
                    }
                }

                // If fewer than two distinct X values remain (for example, every draw hit one
                // row), the original AUC is used for that replicate.
                bootAucs[b] = xJack.Count >= 2 ? TrapezoidalAUC(xJack.ToArray(), yJack.ToArray(), 0) : origAuc;
                return localRng;
            },
            localRng => { });

        // The bootstrap SE is the spread of the replicate AUCs, as computed by
        // BootstrapUtils.StandardDeviation.
        bootSE = BootstrapUtils.StandardDeviation(bootAucs);

        // BCa jackknife (parallel -- lightweight O(n) per iteration)
        var jackAucs = new double[n];
        // These leave-one-out AUCs are the same values PerformAUC computes; here they are fed to
        // the BCa calculation.
        Parallel.For(0, n, k =>
        {
            var xJack = x.Where((_, i) => i != k).ToArray();
            var yJack = y.Where((_, i) => i != k).ToArray();
            jackAucs[k] = TrapezoidalAUC(xJack, yJack, 0);
        });

        // BootstrapUtils.BCaCI builds the interval from the replicates, the jackknife values, the
        // full-data AUC and alpha.
        var (lo, hi) = BootstrapUtils.BCaCI(bootAucs, jackAucs, origAuc, alpha);

        ciLower = lo;
        ciUpper = hi;
    }

    /// <summary>
    /// Compute AUC for each subject in their group.
    /// </summary>
    private List<SubjectAUCEntry> ComputeSubjectAUCs(double[] x, double[] y, string[] subj,
        string groupName, double baseline, AUCParameter param)
    {
        var entries = new List<SubjectAUCEntry>();
        // Empty IDs are excluded, including the "" placeholders PerformAUC creates for rows with
        // no subject ID.
        var distinctSubj = subj.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();

        foreach (var subjId in distinctSubj)
        {
            var sx = new List<double>();
            var sy = new List<double>();

            // The scan is O(subjects × n). Points are taken in the group's sorted X order, so each
            // subject's arrays are already ascending.
            for (int i = 0; i < Math.Min(x.Length, subj.Length); i++)
            {
                if (subj[i] == subjId)
                {
                    sx.Add(x[i]);
                    sy.Add(y[i]);
                }
            }

            // Subjects with fewer than two points are left out, so the list can be shorter than
            // the number of distinct IDs.
            if (sx.Count < 2) continue;

            var xArr = sx.ToArray();
            var yArr = sy.ToArray();

            double subjAuc = TrapezoidalAUC(xArr, yArr, 0);
            double subjNetAuc = TrapezoidalAUC(xArr, yArr, baseline);

            double subjXRange = xArr.Max() - xArr.Min();
            int subjCmaxIdx = Array.IndexOf(yArr, yArr.Max());

            var entry = new SubjectAUCEntry
            {
                SubjectID = subjId,
                GroupName = groupName,
                AUC = subjAuc,
                NetAUC = subjNetAuc,
                Cmax = yArr.Max(),
                Tmax = xArr[subjCmaxIdx],
            };

            // Incremental
            if (param.ComputeIncrementalAUC && yArr.Length >= 2)
            {
                // Each subject's incremental AUC uses that subject's own first (smallest-X) Y as
                // its baseline.
                double baseY = yArr[0];
                double incAuc = 0;
                for (int i = 0; i < xArr.Length - 1; i++)
                {
                    double dx = xArr[i + 1] - xArr[i];
                    incAuc += dx * (yArr[i] - baseY + (yArr[i + 1] - baseY)) / 2.0;
                }
                entry.IncrementalAUC = incAuc;
            }

            // Normalized
            if (param.ComputeNormalizedAUC && subjXRange > 0)
            {
                // NormalizedAUC stays unset for a subject whose points all share one X.
                entry.NormalizedAUC = subjAuc / subjXRange;
            }

            entries.Add(entry);
        }

        return entries;
    }

    /// <summary>
    /// Between-group pairwise comparisons using multiple statistical tests.
    /// </summary>
    private List<AUCPairComparison> ComputeGroupComparisons(AUCResult result, AUCParameter param)
    {
        var comparisons = new List<AUCPairComparison>();

        // Each unordered pair is visited once, with i < j, so k groups give k(k−1)/2 comparisons,
        // and DeltaAUC is earlier group minus later group.
        for (int i = 0; i < result.Groups.Count; i++)
        {
            for (int j = i + 1; j < result.Groups.Count; j++)
            {
                var g1 = result.Groups[i];
                var g2 = result.Groups[j];

                // SE_Delta treats the two groups as independent and adds their jackknife
                // variances. Example: SEs 3 and 4 give 5.
                var comp = new AUCPairComparison
                {
                    Group1 = g1.GroupName,
                    Group2 = g2.GroupName,
                    DeltaAUC = g1.AUC - g2.AUC,
                    SE_Delta = Math.Sqrt(g1.SE * g1.SE + g2.SE * g2.SE)
                };

                // Wald Z-test
                comp.Z = comp.SE_Delta > 0 ? comp.DeltaAUC / comp.SE_Delta : 0;
                // When both SEs are 0, z is set to 0 instead of dividing by zero.
                comp.PValue_Z = PValueHelpers.TwoSidedNormal(comp.Z);

                // If we have subject data, run t-tests and Mann-Whitney
                var s1 = GetSubjectAUCsForGroup(result, g1.GroupName);
                var s2 = GetSubjectAUCsForGroup(result, g2.GroupName);

                // The subject-level tests need at least two subject AUCs in each group; otherwise
                // the Welch, Mann-Whitney, paired and effect-size fields keep their defaults.
                if (s1 != null && s2 != null && s1.Length >= 2 && s2.Length >= 2)
                {
                    double m1 = s1.Average(), m2 = s2.Average();
                    double v1 = Variance(s1), v2 = Variance(s2);
                    int n1 = s1.Length, n2 = s2.Length;

                    // Welch's t-test
                    double welchDenom = Math.Sqrt(v1 / n1 + v2 / n2);
                    // Welch's t uses the Welch–Satterthwaite degrees of freedom; the pooled n1 +
                    // n2 − 2 is used only if that denominator is not positive.
                    if (welchDenom > 0)
                    {
                        comp.T_Welch = (m1 - m2) / welchDenom;
                        double num = (v1 / n1 + v2 / n2) * (v1 / n1 + v2 / n2);
                        double denom = (v1 / n1) * (v1 / n1) / (n1 - 1) + (v2 / n2) * (v2 / n2) / (n2 - 1);
                        comp.DF_Welch = denom > 0 ? num / denom : n1 + n2 - 2;
                        comp.PValue_Welch = PValueHelpers.TwoSidedStudentT(comp.T_Welch, comp.DF_Welch);
                    }

                    // Mann-Whitney U test
                    ComputeMannWhitneyU(s1, s2, out double U, out double pMW);
                    // U counts the pairs where the group-1 value is larger, with ties counting
                    // half.
                    comp.U_Statistic = U;
                    comp.PValue_MannWhitney = pMW;

                    // Paired analysis (if requested)
                    if (param.PairedComparison && s1.Length == s2.Length)
                    {
                        // Paired t-test
                        int pn = s1.Length;
                        // The pairing is by position: the k-th subject AUC of group 1 is matched
                        // with the k-th of group 2, in the order they appear in
                        // result.SubjectAUCs. The code only checks that the counts are equal.
                        var diffs = new double[pn];
                        for (int k = 0; k < pn; k++) diffs[k] = s1[k] - s2[k];
                        double meanD = diffs.Average();
                        double sdD = pn > 1 ? Math.Sqrt(diffs.Sum(d => (d - meanD) * (d - meanD)) / (pn - 1)) : 0;

                        // If every difference is the same (sdD = 0), no paired t is computed.
                        if (sdD > 0 && pn > 1)
                        {
                            comp.T_Paired = meanD / (sdD / Math.Sqrt(pn));
                            comp.PValue_Paired = PValueHelpers.TwoSidedStudentT(comp.T_Paired, pn - 1);
                        }

                        // Wilcoxon signed-rank test (nonparametric paired)
                        var nonZeroDiffs = diffs.Where(d => Math.Abs(d) > 1e-15).Select(d => (diff: d, absDiff: Math.Abs(d))).ToArray();
                        // Differences with magnitude at most 1e-15 are dropped before ranking, so
                        // wN can be smaller than pn.
                        if (nonZeroDiffs.Length > 0)
                        {
                            // Ranks 1..wN are assigned in order of |d|, and only positive
                            // differences add to the rank sum.
                            var ranked = nonZeroDiffs.OrderBy(d => d.absDiff).ToArray();
                            double posRankSum = 0;
                            for (int k = 0; k < ranked.Length; k++)
                            {
                                double rank = k + 1;
                                if (ranked[k].diff > 0) posRankSum += rank;
                            }

                            int wN = ranked.Length;
                            // Under the null hypothesis the signed-rank sum has mean wN(wN+1)/4
                            // and variance wN(wN+1)(2wN+1)/24. wSd holds that variance, and its
                            // square root is taken below. Example: wN = 4 gives mean 5 and
                            // variance 7.5.
                            double wMean = wN * (wN + 1) / 4.0;
                            double wSd = wN * (wN + 1) * (2 * wN + 1) / 24.0;
                            if (wSd > 0)
                            {
                                double wZ = (posRankSum - wMean) / Math.Sqrt(wSd);
                                comp.PValue_Wilcoxon = PValueHelpers.TwoSidedNormal(wZ);
                            }
                        }
                    }

                    // Effect sizes
                    if (param.ComputeEffectSize)
                    {
                        // The pooled SD weights each group's sample variance by its degrees of
                        // freedom.
                        double pooledSd = Math.Sqrt(((n1 - 1) * v1 + (n2 - 1) * v2) / (n1 + n2 - 2));
                        if (pooledSd > 0)
                        {
                            // Cohen's d
                            comp.CohensD = (m1 - m2) / pooledSd;

                            // Hedges' g (bias-corrected)
                            double correction = 1.0 - (3.0 / (4.0 * (n1 + n2 - 2) - 1));
                            // The correction factor is 1 − 3/(4·df − 1) with df = n1 + n2 − 2.
                            // Example: n1 = n2 = 5 gives df 8 and a factor of 1 − 3/31 ≈ 0.903.
                            comp.HedgesG = comp.CohensD * correction;

                            // Cohen's d CI
                            double seD = Math.Sqrt((double)(n1 + n2) / (n1 * n2) + (comp.CohensD * comp.CohensD) / (2.0 * (n1 + n2)));
                            // This normal quantile uses param.Alpha, not the alpha derived from
                            // ConfidenceLevel.
                            double zCrit = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, 1.0 - param.Alpha / 2.0);
                            comp.CohensD_CILower = comp.CohensD - zCrit * seD;
                            comp.CohensD_CIUpper = comp.CohensD + zCrit * seD;
                        }
                    }
                }

                // Significant first reflects the raw Wald p-value. When there is more than one
                // comparison, the Holm step below overwrites it.
                comp.Significant = comp.PValue_Z < param.Alpha;
                comparisons.Add(comp);
            }
        }

        // === Holm-Bonferroni correction for multiple pairwise comparisons ===
        if (comparisons.Count > 1)
        {
            // Sort comparisons by Z p-value (ascending)
            var sorted = comparisons.OrderBy(c => c.PValue_Z).ToList();
            // Holm step-down: the i-th smallest p (counting from 0) is multiplied by (m − i),
            // capped at 1, and kept non-decreasing with a running maximum. Example: p = 0.01,
            // 0.04, 0.03 with m = 3 become 0.03, 0.06 and 0.06. The sorted list holds the same
            // objects, so the updates appear in comparisons in their original order. With only one
            // comparison, PValue_Holm is never set.
            int numTests = sorted.Count;

            double runningMax = 0.0;
            for (int idx = 0; idx < numTests; idx++)
            {
                double rawP = sorted[idx].PValue_Z;
                double adjustedP = Math.Max(runningMax, Math.Min(rawP * (numTests - idx), 1.0));
                runningMax = adjustedP;
                sorted[idx].PValue_Holm = adjustedP;
                sorted[idx].Significant = adjustedP < param.Alpha;
            }
        }

        return comparisons;
    }

    /// <summary>Get subject AUC values for a specific group.</summary>
    private double[]? GetSubjectAUCsForGroup(AUCResult result, string groupName)
    {
        // Returns null for no data, which the caller treats the same as having fewer than two
        // subjects.
        if (result.SubjectAUCs == null || result.SubjectAUCs.Count == 0) return null;
        var values = result.SubjectAUCs.Where(s => s.GroupName == groupName).Select(s => s.AUC).ToArray();
        return values.Length > 0 ? values : null;
    }

    /// <summary>Mann-Whitney U test.</summary>
    private static void ComputeMannWhitneyU(double[] a, double[] b, out double U, out double p)
    {
        // The pairwise count costs O(n1 × n2).
        int n1 = a.Length, n2 = b.Length;
        U = 0;
        for (int i = 0; i < n1; i++)
            for (int j = 0; j < n2; j++)
                if (a[i] > b[j]) U += 1.0;
                else if (Math.Abs(a[i] - b[j]) < 1e-15) U += 0.5;

        // Normal approximation for U distribution
        double meanU = n1 * n2 / 2.0;
        // The normal approximation uses mean n1n2/2 and SD sqrt(n1n2(n1+n2+1)/12). Example: n1 =
        // n2 = 3 gives mean 4.5 and SD ≈ 2.29.
        double sdU = Math.Sqrt((double)n1 * n2 * (n1 + n2 + 1) / 12.0);
        double z = sdU > 0 ? (U - meanU) / sdU : 0;
        p = PValueHelpers.TwoSidedNormal(z);
    }

    /// <summary>
    /// Enhanced assumption summary with monotonicity, spacing, outliers.
    /// </summary>
    private List<(string Check, string Status, string Detail)> GenerateAssumptionSummary(
        AUCResult result, AUCParameter param)
    {
        var summary = new List<(string Check, string Status, string Detail)>();

        foreach (var grpResult in result.Groups)
        {
            // Check names get a group prefix only when more than one group exists.
            string prefix = result.Groups.Count > 1 ? $"[{grpResult.GroupName}] " : "";

            // 1. Sufficient data points
            summary.Add(grpResult.N >= 5
                ? (prefix + "Data Points", "PASS", $"N = {grpResult.N} (≥ 5)")
                : (prefix + "Data Points", "WARN", $"N = {grpResult.N} (< 5, low precision)"));

            // 2. X is monotonically increasing
            bool isMonotone = true;
            // X was sorted in PerformAUC, so only repeated X values can fail this strict check.
            for (int i = 1; i < grpResult.X.Length; i++)
            {
                if (grpResult.X[i] <= grpResult.X[i - 1])
                {
                    isMonotone = false;
                    break;
                }
            }
            summary.Add(isMonotone
                ? (prefix + "X Monotonicity", "PASS", "X values are strictly increasing")
                : (prefix + "X Monotonicity", "WARN", "Non-monotone X detected — check data sorting"));

            // 3. X spacing equality (for Simpson's vs trapezoid recommendation)
            if (grpResult.X.Length >= 3)
            {
                var diffs = new double[grpResult.X.Length - 1];
                for (int i = 0; i < diffs.Length; i++)
                    diffs[i] = grpResult.X[i + 1] - grpResult.X[i];

                double meanDiff = diffs.Average();
                // Spacing counts as equal when every gap is within 5% of the mean gap, and the
                // 1e-10 floor avoids dividing by zero. Example: gaps 1, 1 and 1.04 have a mean of
                // about 1.0133; the largest deviation is about 2.6%, so the check passes.
                bool equalSpacing = diffs.All(d => Math.Abs(d - meanDiff) / Math.Max(Math.Abs(meanDiff), 1e-10) < 0.05);

                summary.Add(equalSpacing
                    ? (prefix + "X Spacing", "PASS", "Approximately equal spacing (Simpson's valid)")
                    : (prefix + "X Spacing", "WARN", "Unequal spacing — trapezoid recommended over Simpson's"));
            }

            // 4. Outlier detection (Y values > 3 SD from mean)
            if (grpResult.N >= 5 && grpResult.SDY > 0)
            {
                // Outliers are counted against the group's sample mean and SD. The check needs N ≥
                // 5 and a non-zero SD.
                int outlierCount = grpResult.Y.Count(v => Math.Abs(v - grpResult.MeanY) > 3.0 * grpResult.SDY);
                summary.Add(outlierCount == 0
                    ? (prefix + "Y Outliers", "PASS", "No extreme Y values (±3 SD)")
                    : (prefix + "Y Outliers", "WARN", $"{outlierCount} values exceed ±3 SD from mean"));
            }
        }

        return summary;
    }

    /// <summary>Generate APA 7th edition formatted text.</summary>
    private string GenerateAPAText(AUCResult result, AUCParameter param)
    {
        // RoundTo is truncated to an int and used as the number of decimal places for Math.Round.
        int rd = (int)param.RoundTo;
        var lines = new List<string>();

        foreach (var g in result.Groups)
        {
            // ConfidenceLevel is printed with no decimals, so 95 appears as "95% CI".
            string ciStr = $"{param.ConfidenceLevel:F0}% CI [{Math.Round(g.CILower, rd)}, {Math.Round(g.CIUpper, rd)}]";

            lines.Add($"The total AUC for {g.GroupName} was {Math.Round(g.AUC, rd)} " +
                      $"(SE = {Math.Round(g.SE, rd)}, {ciStr}).");
        }

        if (result.PairComparisons != null)
        {
            foreach (var c in result.PairComparisons)
            {
                string sig = c.Significant ? "significant" : "not significant";
                string effStr = !double.IsNaN(c.CohensD) ? $", d = {Math.Round(c.CohensD, 3)}" : "";
                lines.Add($"The AUC difference between {c.Group1} and {c.Group2} was {sig}, " +
                          $"ΔAUC = {Math.Round(c.DeltaAUC, rd)}, z = {Math.Round(c.Z, 3)}, p = {c.PValue_Z:G3}{effStr}.");
            }
        }

        // All sentences are joined with spaces into one paragraph.
        return string.Join(" ", lines);
    }

    /// <summary>Generate R code for reproduction.</summary>
    private string GenerateRCode(AUCParameter param)
    {
        // The template is fixed except for the bootstrap block; it expects vectors x and y to
        // already exist in the R session.
        var lines = new List<string>
        {
            "# R code for AUC analysis",
            "library(MESS)   # for auc()",
            "library(pracma) # for trapz()",
            "",
            "# Trapezoidal AUC",
            "auc_total <- MESS::auc(x, y, type = \"spline\")",
            "auc_trap  <- pracma::trapz(x, y)",
            "",
            "# Incremental AUC (relative to first value)",
            "auc_inc <- MESS::auc(x, y - y[1], type = \"spline\")",
        };

        if (param.ComputeBootstrapCI)
        {
            lines.Add("");
            lines.Add("# Bootstrap CI");
            lines.Add($"B <- {param.BootstrapSamples}");
            lines.Add("boot_aucs <- replicate(B, {");
            lines.Add("  idx <- sample(length(x), replace = TRUE)");
            lines.Add("  pracma::trapz(sort(x[idx]), y[idx[order(x[idx])]])");
            lines.Add("})");
            // The quantile levels are Alpha/2 and 1 − Alpha/2, for example 0.025 and 0.975 when
            // Alpha is 0.05.
            lines.Add($"quantile(boot_aucs, c({param.Alpha / 2.0}, {1.0 - param.Alpha / 2.0}))");
        }

        return string.Join("\n", lines);
    }

    /// <summary>Generate Python code for reproduction.</summary>
    private string GeneratePythonCode(AUCParameter param)
    {
        // This mirrors the R template and expects NumPy arrays x and y to be defined.
        var lines = new List<string>
        {
            "# Python code for AUC analysis",
            "import numpy as np",
            "from sklearn.metrics import auc",
            "from scipy import integrate",
            "",
            "# Trapezoidal AUC",
            "auc_total = np.trapz(y, x)",
            "",
            "# Simpson's Rule",
            "auc_simpson = integrate.simps(y, x)",
            "",
            "# Incremental AUC",
            "auc_inc = np.trapz(y - y[0], x)",
        };

        if (param.ComputeBootstrapCI)
        {
            lines.Add("");
            lines.Add("# Bootstrap CI");
            lines.Add($"B = {param.BootstrapSamples}");
            lines.Add("boot_aucs = []");
            lines.Add("for _ in range(B):");
            lines.Add("    idx = np.random.choice(len(x), len(x), replace=True)");
            lines.Add("    idx_sorted = idx[np.argsort(x[idx])]");
            lines.Add("    boot_aucs.append(np.trapz(y[idx_sorted], x[idx_sorted]))");
            // np.percentile takes percentages, so the levels are scaled by 100, for example 2.5
            // and 97.5.
            lines.Add($"np.percentile(boot_aucs, [{param.Alpha / 2.0 * 100}, {(1.0 - param.Alpha / 2.0) * 100}])");
        }

        return string.Join("\n", lines);
    }

    /// <summary>Generate comprehensive interpretation text.</summary>
    private string GenerateInterpretation(AUCResult result, AUCParameter param)
    {
        int rd = (int)param.RoundTo;
        var lines = new List<string>();

        foreach (var grpResult in result.Groups)
        {
            // The X range is always rounded to 2 decimals, while AUC, SE and CI use RoundTo.
            lines.Add($"Group \"{grpResult.GroupName}\": Total AUC = {Math.Round(grpResult.AUC, rd)} over X range " +
                      $"[{Math.Round(grpResult.XMin, 2)}, {Math.Round(grpResult.XMax, 2)}], " +
                      $"SE = {Math.Round(grpResult.SE, rd)}, {param.ConfidenceLevel:F0}% CI [{Math.Round(grpResult.CILower, rd)}, {Math.Round(grpResult.CIUpper, rd)}].");

            if (!double.IsNaN(grpResult.NormalizedAUC))
            {
                lines.Add($"  Time-normalized AUC = {Math.Round(grpResult.NormalizedAUC, rd)} (average Y level).");
            }

            if (!double.IsNaN(grpResult.IncrementalAUC))
            {
                // Y[0] is the smallest-X value, the same baseline PerformAUC uses for the
                // incremental AUC.
                lines.Add($"  Incremental AUC = {Math.Round(grpResult.IncrementalAUC, rd)} (change from baseline Y = {Math.Round(grpResult.Y[0], rd)}).");
            }

            if (!double.IsNaN(grpResult.Cmax))
            {
                lines.Add($"  Peak: Cmax = {Math.Round(grpResult.Cmax, rd)} at Tmax = {Math.Round(grpResult.Tmax, 2)}.");
            }
        }

        if (result.PairComparisons != null && result.PairComparisons.Count > 0)
        {
            lines.Add("");
            foreach (var c in result.PairComparisons)
            {
                // When there are several comparisons, Significant is the Holm-adjusted flag, but
                // the p printed is still the raw Wald p-value.
                if (c.Significant)
                {
                    lines.Add($"{c.Group1} vs {c.Group2}: Significant difference (p = {c.PValue_Z:G3}). " +
                              $"ΔAUC = {Math.Round(c.DeltaAUC, rd)}." +
                              (!double.IsNaN(c.CohensD) ? $" Cohen's d = {Math.Round(c.CohensD, 3)}." : ""));
                }
                else
                {
                    lines.Add($"{c.Group1} vs {c.Group2}: No significant difference (p = {c.PValue_Z:G3}).");
                }
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>Compute variance of an array.</summary>
    private static double Variance(double[] arr)
    {
        // Returns the sample variance with an n − 1 divisor, or 0 for fewer than two values.
        if (arr.Length < 2) return 0;
        double m = arr.Average();
        return arr.Sum(x => (x - m) * (x - m)) / (arr.Length - 1);
    }
}
