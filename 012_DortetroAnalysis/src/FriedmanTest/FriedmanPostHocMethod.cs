/*
 * Post-hoc choices after a Friedman test; None comes first, so the default value requests no
 * pairwise follow-up.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.FriedmanTest;

public enum FriedmanPostHocMethod
{
    [Display(Name = "Keine")]
    None,
    [Display(Name = "Conover (Holm-korrigiert)")]
    Conover,
    [Display(Name = "Nemenyi (CD)")]
    Nemenyi,
    [Display(Name = "Wilcoxon-Signed-Rank (Bonferroni)")]
    WilcoxonBonferroni
}
