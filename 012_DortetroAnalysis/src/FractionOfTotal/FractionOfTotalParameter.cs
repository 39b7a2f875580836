using CommunityToolkit.Mvvm.ComponentModel;

using Dortetro.Analysis.Enums;
using Dortetro.Analysis.Recoding;
using Dortetro.Analysis.Wizard;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.FractionOfTotal
{
    /// <summary>
    /// Parameters for Fraction of Total analysis.
    /// Computes the fraction (and optional confidence interval) that each category
    /// or value represents of the entire set. Headlines usually show relative
    /// proportions like "40.9% of customers are located in GERMANY".
    ///
    /// Two modes:
    /// - Unpaired: columns of values or categories, one row per observed value.
    /// - Paired / pre-aggregated: a stratum label column (e.g. gender) plus a
    ///   counts column (e.g. number of people). The stratum's share of the
    ///   total count is reported.
    /// </summary>
    public class FractionOfTotalParameter : ObservableObject, IAnalysisParameter, IPresentationOptionsSource
    {
        /// <summary>
        /// The fields below are filled by the host; the manager reads only the data, grouping and
        /// CI fields.
        /// </summary>
        public string TableName { get; set; }

        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.FractionOfTotal;

        /// <summary>
        /// Number of digits behind the decimal point in the output (fractions /
        /// percentages). Set by the host at execution time.
        /// </summary>
        public uint RoundTo { get; set; }

        /// <summary>
        /// All configured column slots in order: first entry is the primary
        /// category column, the rest are data columns.
        /// </summary>
        public List<string> ColumnReferences { get; set; }

        /// <summary>
        /// Name of the primary category column (column 1 in the configured columns).
        /// </summary>
        [WizardSlot(WizardSlot.Y, 0)]
        [Browsable(false)]
        public string CategoryColumnName { get; set; }

        /// <summary>
        /// Values of the primary category column.
        /// </summary>
        [Browsable(false)]
        public List<string> CategoryColumn { get; set; }

        /// <summary>
        /// Name of the optional counts column used in pre-aggregated mode.
        /// When set, <see cref="CategoryColumn"/>[i] is a stratum label and
        /// <see cref="CountsColumn"/>[i] is the corresponding row count - the
        /// stratum's share of the total selection is reported.
        /// </summary>
        [WizardSlot(WizardSlot.X, 0)]
        [Browsable(false)]
        public string CountsColumnName { get; set; }

        /// <summary>
        /// Numeric values of the counts column (pre-aggregated mode).
        /// Empty in unpaired mode.
        /// </summary>
        [Browsable(false)]
        public List<double> CountsColumn { get; set; }

        /// <summary>
        /// Values of all other data columns (numeric category values).
        /// </summary>
        [Browsable(false)]
        public List<List<double>> DataColumns { get; set; } = new();

        /// <summary>
        /// Names of the data columns.
        /// </summary>
        [Browsable(false)]
        public List<string> DataColumnNames { get; set; } = new();

        /// <summary>
        /// Optional recoding (merge / drop / select) of the primary category
        /// column. Applied to the primary column only - data columns are numeric
        /// and pass through unchanged.
        /// </summary>
        [Browsable(false)]
        public CategoryRecoding CategoryRecoding { get; set; }

        /// <summary>
        /// Name of an optional grouping column. When set, counts/fractions are
        /// computed WITHIN each distinct group value, and results are returned
        /// per group in <see cref="FractionOfTotalResult.GroupResults"/>.
        /// </summary>
        [WizardSlot(WizardSlot.Group, 0)]
        [Browsable(false)]
        public string GroupColumnName { get; set; }

        /// <summary>
        /// Per-row group labels (parallel to <see cref="CategoryColumn"/> / <see cref="CountsColumn"/>).
        /// Empty when no group column is configured.
        /// </summary>
        [Browsable(false)]
        public List<string> GroupColumn { get; set; }

        /// <summary>
        /// Optional explicit display order for the group levels.
        /// Levels not listed retain their data-first-appearance order after these.
        /// Empty → natural order.
        /// </summary>
        [Browsable(false)]
        public IReadOnlyList<string> GroupOrder { get; set; }

        /// <summary>
        /// Per-group optional recoding (merge / drop / select categories). Keyed
        /// by the group's display label (group level, or "&lt;group&gt; – &lt;colour display name&gt;"
        /// for an interleaved dim). When a group has an entry here, its primary
        /// category column is recoded through that <see cref="CategoryRecoding"/>
        /// instead of the shared one. Groups without an entry fall back to the
        /// shared recoding. Empty → the shared recoding applies everywhere.
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, CategoryRecoding> PerGroupRecoding { get; set; } = new();

        /// <summary>
        /// How to report results.
        /// Percentages: 0-100 scale (value * 100).
        /// Fractions: decimal 0-1 scale.
        /// </summary>
        [Category("Output")]
        [Display(Name = "Report As")]
        [Description("Show results as percentages (0-100) or fractions (0-1)")]
        public FractionReportAs ReportAs { get; set; }

        /// <summary>
        /// Whether to compute confidence intervals for each proportion.
        /// </summary>
        [Category("Confidence Interval")]
        [Display(Name = "Compute CI")]
        [Description("Whether to compute confidence intervals for each proportion")]
        public bool ComputeCI { get; set; } = true;

        /// <summary>
        /// Confidence level for the confidence intervals.
        /// </summary>
        [Category("Confidence Interval")]
        [Display(Name = "Confidence Level (%)")]
        [Description("Confidence level for intervals (e.g. 95)")]
        public double ConfidenceLevel { get; set; } = 95.0;

        /// <summary>
        /// Method used to compute confidence intervals for proportions.
        /// </summary>
        [Category("Confidence Interval")]
        [Display(Name = "CI Method")]
        [Description("Method for computing confidence intervals")]
        public ProportionCIMethod CIMethod { get; set; }

        /// <summary>
        /// How a numeric variable without a text label is measured: one share per
        /// distinct value (<see cref="FractionNumericMode.ValuePerRow"/>, e.g. each
        /// age's share of the sum) or grouped into <see cref="BinCount"/> value
        /// bins (<see cref="FractionNumericMode.Binned"/>, frequency share per bin).
        /// Only applies when the numeric column selected has no text labels.
        /// </summary>
        [Category("Numeric measure")]
        [Display(Name = "Numeric mode")]
        [Description("For a numeric variable without a text label: 'ValuePerRow' = each value's share of the sum (one bar per row); 'Binned' = frequency share per value-range bin.")]
        public FractionNumericMode NumericMode { get; set; }

        /// <summary>
        /// Number of bins when <see cref="NumericMode"/> is
        /// <see cref="FractionNumericMode.Binned"/>. Ignored otherwise. Clamped to
        /// 2–50 at use.
        /// </summary>
        [Category("Numeric measure")]
        [Display(Name = "Bin count")]
        [Description("Number of bins when Numeric mode = Binned (clamped to 2–50).")]
        public int BinCount { get; set; } = 10;

        /// <summary>
        /// Significance level (retained for common API symmetry - not used for
        /// fraction-of-total itself since it emits descriptive proportions
        /// rather than hypothesis tests).
        /// </summary>
        [Category("Options")]
        [Display(Name = "Alpha")]
        [Description("Significance level")]
        public double Alpha { get; set; } = 0.05;

        /// <summary>Host-side presentation overrides (chart / caption), projected to the UI.</summary>
        public FractionOfTotalOutputOptions OutputOptions { get; set; } = new FractionOfTotalOutputOptions();

        public IPresentationOptions ExportOptions() => OutputOptions;

        /// <summary>
        /// Options of any other type are ignored and the current OutputOptions are kept.
        /// </summary>
        public void ImportOptions(IPresentationOptions options)
        {
            if (options is FractionOfTotalOutputOptions o)
            {
                OutputOptions = o;
            }
        }
    }
}
