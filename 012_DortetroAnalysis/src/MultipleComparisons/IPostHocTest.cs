using System.Collections.Generic;

namespace Dortetro.Analysis.MultipleComparisons
{
    /// <summary>
    /// Inputs for a post-hoc method: the pooled error, its residual degrees of freedom,
    /// the per-cell responses and the family alpha.
    /// </summary>
    public sealed class PostHocInput
    {
        public double PooledMSE { get; init; }
        public int ResidualDf { get; init; }
        /// <summary>
        /// Keyed by cell label; each array holds the raw responses for one cell.
        /// </summary>
        public Dictionary<string, double[]> CellGroups { get; init; } = new();
        /// <summary>
        /// Family-wise alpha, used both for the significance flags and for the interval width.
        /// </summary>
        public double Alpha { get; init; } = 0.05;
        /// <summary>CellGroups key of the control cell.</summary>
        public string ControlLabel { get; init; }
    }

    /// <summary>Result of post-hoc test; table empty if not applicable.</summary>
    public sealed class PostHocTable
    {
        /// <summary>
        /// Matches the producing test's TestId so that results can be traced back to the registry.
        /// </summary>
        public string TestId { get; init; } = "";
        public EffectId Effect { get; init; }
        public List<PostHocRow> Rows { get; init; } = new();
    }

    /// <summary>
    /// One pairwise comparison with test statistic and adjusted p-value.
    /// RawPValue, CILower, CIUpper default to NaN to signal "not applicable".
    /// </summary>
    public sealed class PostHocRow
    {
        public string Group1 { get; init; } = "";
        public string Group2 { get; init; } = "";
        /// <summary>
        /// Mean1, Mean2 and MeanDiff keep the same group order as Group1 and Group2.
        /// </summary>
        public double Mean1 { get; init; }
        public double Mean2 { get; init; }
        public double MeanDiff { get; init; }
        public double StandardError { get; init; }
        public double TestStatistic { get; init; }
        /// <summary>Test distribution degrees of freedom.</summary>
        public double Df { get; init; }
        public int N1 { get; init; }
        public int N2 { get; init; }
        /// <summary>Unadjusted per-contrast p-value. NaN when the test reports only adjusted p.</summary>
        public double RawPValue { get; init; } = double.NaN;
        /// <summary>
        /// Always filled in, unlike RawPValue; Significant should follow from it together with
        /// Alpha.
        /// </summary>
        public double AdjustedPValue { get; init; }
        /// <summary>Lower bound of the confidence interval for MeanDiff. NaN when not applicable.</summary>
        public double CILower { get; init; } = double.NaN;
        /// <summary>Upper bound of the confidence interval for MeanDiff. NaN when not applicable.</summary>
        public double CIUpper { get; init; } = double.NaN;
        public bool Significant { get; init; }
    }
}
