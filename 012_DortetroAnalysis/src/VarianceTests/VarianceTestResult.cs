namespace Dortetro.Analysis.VarianceTests;

/// <summary>
/// Represents the results of the Bartlett, Levene, and Brown-Forsythe homogeneity of variance tests.
/// </summary>
public class VarianceTestResult
{
    /// <summary>
    /// Raw Bartlett chi-squared statistic as returned by the test.
    /// </summary>
    public double BartlettStatistic { get; set; }
    public double BartlettPValue { get; set; }
    /// <summary>
    /// Passed means the p-value is not below alpha, i.e. equal variances are not rejected.
    /// </summary>
    public bool BartlettPassed { get; set; }

    public double LeveneStatistic { get; set; }
    public double LevenePValue { get; set; }
    public bool LevenePassed { get; set; }

    public double BrownForsytheStatistic { get; set; }
    public double BrownForsythePValue { get; set; }
    public bool BrownForsythePassed { get; set; }
}
