/*
 * Holds the statistics for one comparison between Group1 and Group2, as stored in the Pairwise and
 * DunnettComparisons lists. The core values default to 0 or false, and the extended interval,
 * power and TOST values default to NaN.
 */
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.NestedOneWayAnova;

public class PairwiseResult
{
    public string Group1 { get; set; }
    public string Group2 { get; set; }
    public double MeanDiff { get; set; }
    public double SE { get; set; }
    public double T { get; set; }
    public double Df { get; set; }
    public double PValueRaw { get; set; }
    public double PValueAdj { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    /// <summary>
    /// Set by the producer rather than derived from PValueAdj here, so the flag and the p-value are
    /// not kept consistent by this class.
    /// </summary>
    public bool Significant { get; set; }
    public double CohensD { get; set; }
    public bool IsEquivalent { get; set; }

    public double CohensDCILower { get; set; } = double.NaN;
    public double CohensDCIUpper { get; set; } = double.NaN;

    public double PostHocPower { get; set; } = double.NaN;

    public double BootstrapCILower { get; set; } = double.NaN;
    public double BootstrapCIUpper { get; set; } = double.NaN;

    public double BCaCILower { get; set; } = double.NaN;
    public double BCaCIUpper { get; set; } = double.NaN;

    public double GlassDelta1 { get; set; } = double.NaN;
    public double GlassDelta2 { get; set; } = double.NaN;
    /// <summary>
    /// The four TOST fields are independent. IsEquivalent is not computed from them.
    /// </summary>
    public double TOSTtLower { get; set; } = double.NaN;
    public double TOSTtUpper { get; set; } = double.NaN;
    public double TOSTpLower { get; set; } = double.NaN;
    public double TOSTpUpper { get; set; } = double.NaN;
}
