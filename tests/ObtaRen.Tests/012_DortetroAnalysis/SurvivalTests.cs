using Dortetro.Analysis.SurvivalAnalysis;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class SurvivalTests
{
    [Fact]
    public void KaplanMeierLogRankAndMedians()
    {
        // A dies at 1, 2, 3 and B at 4, 5, 6, no censoring. Log-rank by hand: at t = 1, 2, 3 the
        // expected deaths in A are 3/6, 2/5, 1/4 (E = 1.15, O = 3) with variances 0.25, 0.24, 0.1875,
        // so χ² = 1.85² / 0.6775 = 5.0517. Medians: A 2, B 5.
        var p = new SurvivalAnalysisParameter(TestPreferences.Service)
        {
            TimeValues = new() { 1, 2, 3, 4, 5, 6 },
            EventValues = new() { 1, 1, 1, 1, 1, 1 },
            GroupLabels = new() { "A", "A", "A", "B", "B", "B" },
            ShowAPAFormat = true,
        };

        var r = new SurvivalAnalysisManager().PerformSurvivalAnalysis(p);

        Assert.Equal(1.85 * 1.85 / 0.6775, r.LogRankChiSquared, 4);
        Assert.Equal(2.0, r.GroupResults.Single(g => g.GroupName == "A").MedianSurvival, 10);
        Assert.Equal(5.0, r.MedianSurvivalsLogTransform.Single(m => m.GroupName == "B").Median, 10);
        Assert.Contains("log-rank", r.APAText);
    }

    [Fact]
    public void StepwiseCox_KeepsThePredictiveCovariate()
    {
        // The hazard rises with x (times fall as x grows, all events), z is noise unrelated to time.
        double[] times = { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 };
        bool[] events = Enumerable.Repeat(true, 10).ToArray();
        double[] xs = { 0.1, 0.3, 0.2, 0.5, 0.4, 0.7, 0.6, 0.9, 0.8, 1.0 };
        double[] zs = { 1, 0, 0, 1, 1, 0, 1, 0, 0, 1 };
        var matrix = xs.Select((x, i) => new[] { x, zs[i] }).ToArray();

        var (_, names) = RunStepwise(times, events, matrix);

        Assert.Contains("x", names);
    }

    [Fact]
    public void UnoC_AndCompetingRiskIncidence()
    {
        // A dies at 1, 3, 5 and B at 2, 4, 6 (no censoring), so Cox gives B the lower risk score.
        // Without censoring Uno's C is Harrell's: of the 15 ordered pairs, 6 A-before-B pairs are
        // concordant, 3 B-before-A pairs discordant and 6 same-group pairs tie (½) → 9/15 = 0.6.
        // Causes in A: 1, 2, 1 → Aalen–Johansen CIF of cause 1 at t = 5 is 1/3 + (1/3)·1 = 2/3.
        // Causes in B: 2, 1, 1 → CIF of cause 1 is 0, 1/3, 2/3; its delta-method variance at t = 6
        // (Collett) is Greenwood part 4/54 + 3/54, binomial part 3/54, minus twice the covariance 3/54 = 2/27.
        var p = new SurvivalAnalysisParameter(TestPreferences.Service)
        {
            TimeValues = new() { 1, 2, 3, 4, 5, 6 },
            EventValues = new() { 1, 1, 1, 1, 1, 1 },
            GroupLabels = new() { "A", "B", "A", "B", "A", "B" },
            ComputeUnoCStatistic = true,
            CompetingRiskColumn = "cause",
            CompetingRiskEventTypes = new[] { 1, 2, 2, 1, 1, 1 },
        };

        var r = new SurvivalAnalysisManager().PerformSurvivalAnalysis(p);

        Assert.Equal(0.6, r.UnoCStatistic, 10);
        Assert.Equal(2.0 / 3, r.CIFData["A | 1"].Last().CIF, 10);
        Assert.Equal(2.0 / 27, r.CIFTable.Single(c => c.Group == "B" && c.EventType == "1" && c.Time == 6).Variance, 10);
    }

    private static (double[][], string[]) RunStepwise(double[] times, bool[] events, double[][] matrix)
    {
        // The stepwise selector is reached through the manager, as the program calls it.
        var p = new SurvivalAnalysisParameter(TestPreferences.Service)
        {
            TimeValues = times.ToList(),
            EventValues = events.Select(e => e ? 1.0 : 0.0).ToList(),
            GroupLabels = times.Select(_ => "All").ToList(),
            CoxCovariateMatrix = matrix,
            CoxCovariateNames = new[] { "x", "z" },
            PerformStepwise = true,
            StepwiseMethod = "Forward",
            StepwiseIncludeInteractions = false,
        };
        new SurvivalAnalysisManager().PerformSurvivalAnalysis(p);
        return (p.CoxCovariateMatrix, p.CoxCovariateNames);
    }
}
