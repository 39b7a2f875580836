namespace Dortetro.Analysis.VarianceTests;

/// <summary>
/// Performs Bartlett, Levene, and Brown-Forsythe homogeneity of variance tests in one call.
/// </summary>
public class VarianceTestManager
{
    /// <summary>
    /// Performs all three variance tests and returns the result.
    /// A test passes when its p-value is not below alpha.
    /// </summary>
    public VarianceTestResult PerformVarianceTest(VarianceTestParameter parameter)
    {
        // All three tests run on the same group arrays; GroupArrays is nullable but passed through
        // unchecked.
        var bart = VarianceTests.Bartlett(parameter.GroupArrays);
        var lev = VarianceTests.Levene(parameter.GroupArrays);
        var bf = VarianceTests.BrownForsythe(parameter.GroupArrays);

        return new VarianceTestResult
        {
            BartlettStatistic = bart.Statistic,
            BartlettPValue = bart.PValue,
            BartlettPassed = !(bart.PValue < parameter.Alpha),

            LeveneStatistic = lev.Statistic,
            LevenePValue = lev.PValue,
            LevenePassed = !(lev.PValue < parameter.Alpha),

            BrownForsytheStatistic = bf.Statistic,
            BrownForsythePValue = bf.PValue,
            BrownForsythePassed = !(bf.PValue < parameter.Alpha)
        };
    }
}
