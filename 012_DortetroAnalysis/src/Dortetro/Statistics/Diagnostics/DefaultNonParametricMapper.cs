using Dortetro.Analysis.Diagnostics;
using Dortetro.Analysis.Enums;
using Dortetro.Analysis.OneSampleAnalysis;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.TTest;
using Dortetro.Main.Interfaces;

namespace Dortetro.Statistics.Diagnostics;

/// <summary>
/// Static lookup table for non-parametric alternatives to parametric analyses.
///
/// The <c>ApplyAction</c> for an entry, where present, switches the analysis parameter
/// to the non-parametric route (e.g. clears
/// <see cref="Dortetro.Analysis.TTest.TTestParameter.AssumeNormalDistribution"/>).
/// </summary>
public sealed class DefaultNonParametricMapper : INonParametricAlternativeMapper
{
    /// <summary>
    /// The mapped target type may differ from the key: RM-ANOVA maps to Friedman and
    /// multi-factorial ANOVA maps to ART-ANOVA, while the others keep their own type and only
    /// switch a parameter.
    /// </summary>
    private static readonly Dictionary<AllAnalysisTypes, NonParametricAlternative> _table = new()
    {
        [AllAnalysisTypes.TTest] = new(
            AllAnalysisTypes.TTest,
            "Mann-Whitney-U / Wilcoxon",
            FlipNormalAssumption<TTestParameter>(p => p.AssumeNormalDistribution = false)),

        [AllAnalysisTypes.OneWayAnova] = new(
            AllAnalysisTypes.OneWayAnova,
            "Kruskal-Wallis",
            FlipNormalAssumption<OneWayAnovaParameter>(p => p.AssumeNormalDistribution = false)),

        // RM-ANOVA maps to the Friedman test; no parameter mutation.
        [AllAnalysisTypes.RepeatedMeasuresAnova] = new(
            AllAnalysisTypes.FriedmanTest,
            "Friedman",
            ApplyAction: null),

        // Multi-factorial ANOVA maps to the aligned rank transform ANOVA; no parameter mutation.
        [AllAnalysisTypes.MultiFactorialAnova] = new(
            AllAnalysisTypes.AlignedRankTransformAnova,
            "ART-ANOVA",
            ApplyAction: null),

        [AllAnalysisTypes.OneSampleAnalysis] = new(
            AllAnalysisTypes.OneSampleAnalysis,
            "Wilcoxon Signed-Rank",
            FlipNormalAssumption<OneSampleAnalysisParameter>(p =>
            {
                // For a one-sample analysis, the t-test is turned off and Wilcoxon is turned on,
                // instead of clearing a normality flag.
                p.PerformOneSampleT = false;
                p.PerformWilcoxon = true;
            }))
    };

    /// <summary>
    /// Analysis types that are not in the table have no alternative, so null is returned.
    /// </summary>
    public NonParametricAlternative? GetAlternative(AllAnalysisTypes parametric) =>
        _table.TryGetValue(parametric, out var alt) ? alt : null;

    /// <summary>
    /// Builds an <see cref="NonParametricAlternative.ApplyAction"/> that applies
    /// <paramref name="mutate"/> to the parameter object when it is of type
    /// <typeparamref name="T"/>, and does nothing otherwise.
    /// </summary>
    private static Action<IAnalysisParameter> FlipNormalAssumption<T>(Action<T> mutate)
        where T : class, IAnalysisParameter => p =>
        {
            // A parameter object of another type is left unchanged, so applying an entry to the
            // wrong analysis does nothing.
            if (p is T typed)
            {
                mutate(typed);
            }
        };
}
