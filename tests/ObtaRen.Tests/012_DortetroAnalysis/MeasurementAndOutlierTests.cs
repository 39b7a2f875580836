using Dortetro.Analysis.BlandAltman;
using Dortetro.Analysis.DescriptiveStatistics;
using Dortetro.Analysis.FractionOfTotal;
using Dortetro.Analysis.GrubbsOutlierTest;
using Dortetro.Analysis.ROCCurve;
using Dortetro.Analysis.VarianceTests;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class MeasurementAndOutlierTests
{
    [Fact]
    public void DescriptiveStatistics_MeanSdMedian()
    {
        // 2,4,4,4,5,5,7,9: mean 5, Σ(x-5)² = 32 → SD = √(32/7), median (4+5)/2.
        var p = new DescriptiveStatisticsParameter
        {
            DataColumnNames = new(new[] { "v" }),
            DataColumns = new() { new() { 2, 4, 4, 4, 5, 5, 7, 9 } },
        };

        var e = new DescriptiveStatisticsManager().PerformDescriptiveStatistics(p).ResultEntries[0];

        Assert.Equal(5.0, e.Mean, 10);
        Assert.Equal(Math.Sqrt(32.0 / 7), e.SD, 10);
        Assert.Equal(4.5, e.Median, 10);
        // 95 % median CI for n = 8: P(B ≤ 0) = 0.0039 ≤ 0.025 < P(B ≤ 1), so x(1) and x(8).
        Assert.Equal(2.0, e.MedianCILo, 10);
        Assert.Equal(9.0, e.MedianCIHi, 10);

        // Grouped, with a name that has no data column: the groups of the one column are compared.
        p.DataColumnNames = new(new[] { "v", "w" });
        p.GroupColumn = new() { "a", "a", "a", "a", "b", "b", "b", "b" };
        var g = new DescriptiveStatisticsManager().PerformDescriptiveStatistics(p);
        Assert.Single(g.GroupComparisons);
    }

    [Fact]
    public void Grubbs_FlagsTheSingleOutlier()
    {
        // 1,2,3,4,100: mean 22, SD √1902.5 → G = 78/√1902.5 = 1.78827 > G crit(5, .05) = 1.715;
        // on 1..4 G = 1.5/1.29099 = 1.162 < 1.481, so the search stops.
        var p = new GrubbsOutlierTestParameter
        {
            DataColumnNames = new() { "v" },
            DataValuesList = new() { new double[] { 1, 2, 3, 4, 100 } },
        };

        var r = new GrubbsOutlierTestManager().PerformGrubbsTest(p).ColumnResults[0];

        Assert.Equal(78 / Math.Sqrt(1902.5), r.Iterations[0].GrubbsStatistic, 5);
        Assert.Equal(new[] { 100.0 }, r.OutlierValues);
    }

    [Fact]
    public void ROC_AreaUnderCurve()
    {
        // Positives 0.35, 0.8 against negatives 0.1, 0.4: 3 of 4 pairs ordered correctly → AUC 0.75.
        var p = new ROCCurveParameter
        {
            ScoreColumn = new() { 0.1, 0.4, 0.35, 0.8 },
            BinaryOutcomeColumn = new() { 0, 0, 1, 1 },
        };

        var r = new ROCCurveManager().PerformROCCurve(p);

        Assert.Equal(0.75, r.Groups[0].AUC, 10);
    }

    [Fact]
    public void BlandAltman_BiasAndSd_AndDemingSlope()
    {
        // Differences ±(-1, 1, -1, -2): |bias| 0.75, SD of differences √(4.75/3).
        var p = new BlandAltmanParameter { DataColumns = new() { new() { 10, 12, 14, 16 }, new() { 11, 11, 15, 18 } } };

        var r = new BlandAltmanManager().PerformBlandAltman(p);

        Assert.Equal(0.75, Math.Abs(r.MeanDifference), 10);
        Assert.Equal(Math.Sqrt(4.75 / 3), r.SDDifference, 10);

        // Deming with λ = 1: Sxx = Syy = 5, Sxy = 3 → slope (0 + √(0 + 36))/6 = 1, intercept 0.
        var d = new DemingRegressionManager().PerformDeming(new double[] { 1, 2, 3, 4 }, new double[] { 2, 1, 4, 3 });
        Assert.Equal(1.0, d.Slope, 10);
        Assert.Equal(0.0, d.Intercept, 10);
    }

    [Fact]
    public void BlandAltman_PassingBablokSlopeShiftedByNegativeSlopes()
    {
        // 45 pairwise slopes, 2 of them below −1: the estimate is the 25th smallest slope
        // ((45 + 1)/2 + 2), which is 1.
        var p = new BlandAltmanParameter
        {
            DataColumns = new()
            {
                new() { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 },
                new() { 1.2, 2.1, 2.8, 4.3, 3.0, 5.7, 7.4, 6.0, 9.2, 9.8 },
            },
        };

        var r = new BlandAltmanManager().PerformBlandAltman(p);

        Assert.Equal(1.0, r.PassingBablok.Slope, 10);
    }

    [Fact]
    public void FractionOfTotal_WilsonInterval()
    {
        // 5 of 10, z = 1.959964: centre 0.5, half-width z·√(0.025 + z²/400)/(1 + z²/10) = 0.26341.
        var (lo, hi) = FractionOfTotalManager.WilsonBrownCI(5, 10);
        Assert.Equal(0.23659, lo, 4);
        Assert.Equal(0.76341, hi, 4);
    }

    [Fact]
    public void FractionOfTotal_ClopperPearsonInterval()
    {
        // 5 of 10: the exact bounds are the 2.5% quantile of Beta(5, 6) and the 97.5% quantile of
        // Beta(6, 5), 0.187086 and 0.812914.
        var (lo, hi) = FractionOfTotalManager.ClopperPearsonCI(5, 10);
        Assert.Equal(0.187086, lo, 4);
        Assert.Equal(0.812914, hi, 4);
    }

    [Fact]
    public void VarianceTests_LeveneBrownForsytheBartlett()
    {
        // (1,2,3) and (2,4,6): absolute deviations (1,0,1) and (2,0,2) from both mean and median →
        // F = (2/3) / ((10/3)/4) = 0.8. Bartlett: s² = 1 and 4, pooled 2.5, C = 1.25,
        // T = (4 ln 2.5 − 2 ln 4)/1.25 = 0.714056.
        var r = new VarianceTestManager().PerformVarianceTest(
            new VarianceTestParameter(0.05, new[] { new double[] { 1, 2, 3 }, new double[] { 2, 4, 6 } }));

        Assert.Equal(0.8, r.LeveneStatistic, 8);
        Assert.Equal(0.8, r.BrownForsytheStatistic, 8);
        Assert.Equal((4 * Math.Log(2.5) - 2 * Math.Log(4)) / 1.25, r.BartlettStatistic, 6);
    }
}
