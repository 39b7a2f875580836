namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// NormalityLogLikelihood is 0, so it is the default.
/// </summary>
public enum BoxCoxCriterion
{
    /// The headline criterion.
    NormalityLogLikelihood,
    /// Maximise the Shapiro-Wilk p-value.
    ShapiroWilkP,
    /// Maximise the Anderson-Darling p-value alone.
    AndersonDarlingP,
}
