/*
 * Holds the outcome of each normality test and of the Box-Cox analysis for one group, as
 * NormalDistributionTestComputation fills it in. Each test's Performed flag tells whether its
 * other fields were set. Passed is true when the p-value is at least alpha.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Dortetro.Analysis.NormalDistributionTests;

public class NormalDistributionTestResult
{
    public NormalDistributionTestResult()
    {
    }

    public string GroupName { get; set; } = "";

    // ---- Anderson–Darling ----
    public bool AndersonDarlingPerformed { get; set; }

    /// <summary>
    /// This is a string because very small values are stored as the text "&lt;0.00001".
    /// </summary>
    public string AndersonDarlingPValue { get; set; }

    public double AndersonDarlingTestStatistic { get; set; }

    public bool AndersonDarlingPassed { get; set; }

    // ---- Shapiro–Wilk ----
    public bool ShapiroWilksPerformed { get; set; }

    public double ShapiroWilksPValue { get; set; }

    public double ShapiroWilksTestStatistic { get; set; }

    public bool ShapiroWilksPassed { get; set; }

    // ---- Lilliefors ----
    public bool LillieforsPerformed { get; set; }

    public double LillieforsPValue { get; set; }

    public double LillieforsTestStatistic { get; set; }

    public bool LillieforsPassed { get; set; }

    // ---- D'Agostino–Pearson ----
    public bool DAgostinoPerformed { get; set; }

    public double DAgostinoPValue { get; set; }

    public double DAgostinoTestStatistic { get; set; }

    public bool DAgostinoPassed { get; set; }

    // ---- Box–Cox Transformation ----
    public bool BoxCoxPerformed { get; set; }

    public double BoxCoxOptimalLambda { get; set; }

    public double BoxCoxRoundedLambda { get; set; }

    public string BoxCoxRecommendedTransformation { get; set; }

    /// <summary>
    /// Data-contract serialisation skips this property, so the lambda/log-likelihood profile is not
    /// carried along.
    /// </summary>
    [IgnoreDataMember]
    public List<(double Lambda, double LogLik)> BoxCoxProfile { get; set; }
}
