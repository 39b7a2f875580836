using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.FractionOfTotal
{
    /// <summary>
    /// Single entry in a fraction-of-total breakdown.
    /// </summary>
    public class FractionOfTotalResultEntry
    {
        /// <summary>
        /// Category label (or formatted numeric value) for this entry.
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Number of observations that fell into this category.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Total number of observations across all categories of this column.
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Fraction of Total as decimal 0..1.
        /// </summary>
        public double Fraction { get; set; }

        /// <summary>
        /// Percentage of Total as 0..100.
        /// </summary>
        public double Percentage { get; set; }

        /// <summary>
        /// Lower bound of the confidence interval (depends on ReportAs).
        /// </summary>
        public double CILower { get; set; } = double.NaN;

        /// <summary>
        /// Upper bound of the confidence interval (depends on ReportAs).
        /// </summary>
        public double CIUpper { get; set; } = double.NaN;
    }

    /// <summary>
    /// Result of fraction-of-total analysis: one fraction breakdown per category
    /// column, keyed by the column (grouping) name. When a grouping column is
    /// used, <see cref="GroupColumnName"/> carries its name and
    /// <see cref="GroupResults"/> provides a breakdown per group value.
    /// </summary>
    public class FractionOfTotalResult : IAnalysisResult
    {
        /// <summary>
        /// Entries in each list are ordered by Count, largest first.
        /// </summary>
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.FractionOfTotal;

        /// <summary>
        /// Non-fatal notes surfaced by the analysis itself (e.g. number of
        /// rows skipped because their counts value was negative / NaN).
        /// </summary>
        public List<string> ValidationWarnings { get; set; } = new();

        /// <summary>
        /// Results per column (overall, ignoring any group). The first key is
        /// the primary category column (column 1); additional keys are data
        /// columns.
        /// </summary>
        public Dictionary<string, List<FractionOfTotalResultEntry>> ColumnResults { get; set; } = new();

        /// <summary>
        /// Name of the grouping column (empty when no grouping is used).
        /// </summary>
        public string GroupColumnName { get; set; }

        /// <summary>
        /// Results per group value: keyed by the group value, each entry holds
        /// the fraction breakdown of the category/value column WITHIN that
        /// group. Empty when no grouping column is used.
        /// </summary>
        public Dictionary<string, List<FractionOfTotalResultEntry>> GroupResults { get; set; } = new();
    }
}
