using Dortetro.Analysis.Enums;

namespace Dortetro.Analysis.Diagnostics;

/// <summary>
/// Maps a parametric <see cref="AllAnalysisTypes"/> entry to the
/// non-parametric counterpart that a violating assumption should fall
/// back to (e.g. Mann-Whitney for a two-group t-test, Wilcoxon
/// signed-rank for a paired t-test, Kruskal-Wallis for one-way ANOVA).
/// </summary>
public interface INonParametricAlternativeMapper
{
    /// <summary>
    /// Resolve the non-parametric alternative for a given parametric
    /// procedure.
    /// </summary>
    NonParametricAlternative GetAlternative(AllAnalysisTypes parametric);
}
