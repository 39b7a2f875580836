/*
 * Plain data holders for AUC results: one object per group, one per subject and one per pair of
 * groups. They hold no logic, and no property computes another, so every value is stored exactly
 * as assigned from outside. Most optional statistics start at NaN, so an unassigned value can be
 * told apart from a real zero. The core numeric fields start at 0, and the strings and arrays are
 * declared non-null but start unset, so they must be assigned before they are read.
 */
namespace Dortetro.Analysis.AUC;

/// <summary>
/// Per-group result; XRange, NetAUC and the other core fields are stored as given, not derived from
/// X, Y or each other.
/// </summary>
public class AUCGroupResult
{
    public string GroupName { get; set; } = null!;
    public int N { get; set; }

    // Core AUC
    public double AUC { get; set; }
    public double NetAUC { get; set; }
    public double SE { get; set; }
    public double CILower { get; set; }
    public double CIUpper { get; set; }
    public double XMin { get; set; }
    public double XMax { get; set; }
    public double XRange { get; set; }
    /// <summary>
    /// X and Y start as null despite their non-nullable type, so reading them before assignment
    /// yields null.
    /// </summary>
    public double[] X { get; set; } = null!;
    public double[] Y { get; set; } = null!;

    // Method variants
    public double AUC_Simpson { get; set; } = double.NaN;
    /// <summary>
    /// Unlike the core block above, these optional variants default to NaN, so a value never
    /// assigned reads as NaN rather than 0.
    /// </summary>
    public double IncrementalAUC { get; set; } = double.NaN;
    public double PartialAUC { get; set; } = double.NaN;
    public double PartialStart { get; set; } = double.NaN;
    public double PartialEnd { get; set; } = double.NaN;

    // Bootstrap CI
    public double BootstrapCILower { get; set; } = double.NaN;
    public double BootstrapCIUpper { get; set; } = double.NaN;
    public double BootstrapSE { get; set; } = double.NaN;

    // AUC split (positive/negative areas)
    public double AUC_Positive { get; set; } = double.NaN;
    public double AUC_Negative { get; set; } = double.NaN;

    // Time-normalized AUC
    public double NormalizedAUC { get; set; } = double.NaN;

    // Descriptives
    public double MeanY { get; set; } = double.NaN;
    public double SDY { get; set; } = double.NaN;
    public double MinY { get; set; } = double.NaN;
    public double MaxY { get; set; } = double.NaN;
    public double Cmax { get; set; } = double.NaN;
    public double Tmax { get; set; } = double.NaN;

    // Per-subject AUC summary
    public double MeanSubjectAUC { get; set; } = double.NaN;
    public double SDSubjectAUC { get; set; } = double.NaN;
    public double MedianSubjectAUC { get; set; } = double.NaN;
}

/// <summary>
/// One row per subject; AUC and NetAUC default to 0, while the other measures default to NaN.
/// </summary>
public class SubjectAUCEntry
{
    public string SubjectID { get; set; } = null!;
    public string GroupName { get; set; } = null!;
    public double AUC { get; set; }
    public double NetAUC { get; set; }
    public double IncrementalAUC { get; set; } = double.NaN;
    public double NormalizedAUC { get; set; } = double.NaN;
    public double Cmax { get; set; } = double.NaN;
    public double Tmax { get; set; } = double.NaN;
}

/// <summary>
/// Comparison of two groups: DeltaAUC, SE_Delta, Z and PValue_Z default to 0 and Significant
/// defaults to false, while every Welch, Mann-Whitney, paired, Wilcoxon, effect-size and Holm field
/// starts at NaN.
/// </summary>
public class AUCPairComparison
{
    public string Group1 { get; set; } = null!;
    public string Group2 { get; set; } = null!;
    public double DeltaAUC { get; set; }
    public double SE_Delta { get; set; }
    public double Z { get; set; }
    public double PValue_Z { get; set; }
    public bool Significant { get; set; }
    public double T_Welch { get; set; } = double.NaN;
    public double DF_Welch { get; set; } = double.NaN;
    public double PValue_Welch { get; set; } = double.NaN;
    public double U_Statistic { get; set; } = double.NaN;
    public double PValue_MannWhitney { get; set; } = double.NaN;
    public double T_Paired { get; set; } = double.NaN;
    public double PValue_Paired { get; set; } = double.NaN;
    public double PValue_Wilcoxon { get; set; } = double.NaN;
    public double CohensD { get; set; } = double.NaN;
    public double HedgesG { get; set; } = double.NaN;
    public double CohensD_CILower { get; set; } = double.NaN;
    public double CohensD_CIUpper { get; set; } = double.NaN;
    /// <summary>
    /// Stays NaN until assigned; nothing here relates it to PValue_Z or Significant.
    /// </summary>
    public double PValue_Holm { get; set; } = double.NaN;
}
