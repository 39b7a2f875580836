/*
 * Option enums for ROC analysis: how the AUC confidence interval is computed, how the reported
 * cutoff is chosen, and which direction of the score counts as positive. Defaults are DeLong,
 * YoudenIndex and Greater.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.ROCCurve;

public enum AUCCIMethod
{
    [Display(Name = "DeLong")]
    DeLong,
    [Display(Name = "Bootstrap (1000)")]
    Bootstrap,
    [Display(Name = "Hanley-McNeil")]
    HanleyMcNeil
}

public enum CutoffMethod
{
    [Display(Name = "Youden Index (max J)")]
    YoudenIndex,
    [Display(Name = "Closest to (0,1)")]
    ClosestTopLeft,
    [Display(Name = "Target Sensitivity")]
    TargetSensitivity,
    [Display(Name = "Target Specificity")]
    TargetSpecificity,
    [Display(Name = "Cost-Weighted")]
    CostWeighted
}

public enum ROCDirection
{
    [Display(Name = "Greater (higher = positive)")]
    Greater,
    [Display(Name = "Less (lower = positive)")]
    Less
}
