/*
 * Test variants offered by the t-test analysis, covering unpaired, paired and one-sample designs
 * in parametric and rank-based forms. The default value is TTestUnpaired.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.TTest;

public enum TTestTypes
{
    [Display(Name = "Unpaired t-Test")]
    TTestUnpaired,

    [Display(Name = "Welch Test")]
    Welch,

    [Display(Name = "Mann-Whitney-U-Test")]
    MannWhitney,

    [Display(Name = "Paired t-Test")]
    TTestPaired,

    [Display(Name = "Wilcoxon Sign-Rank Test")]
    WilcoxonSR,

    [Display(Name = "One-Sample t-Test")]
    OneSampleT,

    [Display(Name = "One-Sample Wilcoxon")]
    OneSampleWilcoxon
}
