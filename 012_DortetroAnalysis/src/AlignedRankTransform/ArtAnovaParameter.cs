using Dortetro.Analysis.Enums;
using Dortetro.Analysis.TwoWayAnova;

namespace Dortetro.Analysis.AlignedRankTransform;

/// <summary>
/// Parameter for the Aligned-Rank-Transform ANOVA — thin
/// specialisation of <see cref="TwoWayAnovaParameter"/>. Inherits the
/// full TwoWayAnovaParameter shape (NumericColumnName, NumericVector,
/// FactorColumnNames, FactorData, Alpha, etc.); only the analysis
/// type changes, which routes the params through
/// <see cref="ArtAnovaManager"/> instead of the plain
/// <see cref="TwoWayAnovaManager"/>.
/// </summary>
public sealed class ArtAnovaParameter : TwoWayAnovaParameter
{
    /// <summary>
    /// Same rounding default as the base class; only AnalysisType differs.
    /// </summary>
    public ArtAnovaParameter(uint roundTo = 4) : base(roundTo)
    {
        // Set after the base constructor, so this value replaces the base one.
        AnalysisType = AllAnalysisTypes.AlignedRankTransformAnova;
    }
}
