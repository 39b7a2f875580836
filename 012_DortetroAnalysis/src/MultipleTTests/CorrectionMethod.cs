/*
 * Corrections offered when many t-tests are run, one per row. None is the last member (value 7),
 * so the default value is BenjaminiHochberg rather than uncorrected.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.MultipleTTests;

public enum CorrectionMethod
{
    [Display(Name = "Benjamini-Hochberg (FDR)")]
    BenjaminiHochberg,
    [Display(Name = "Bonferroni")]
    Bonferroni,
    [Display(Name = "Holm-Bonferroni")]
    Holm,
    [Display(Name = "Holm-Šidák")]
    HolmSidak,
    [Display(Name = "Benjamini-Yekutieli")]
    BenjaminiYekutieli,
    [Display(Name = "Benjamini-Krieger-Yekutieli (two-stage FDR)")]
    BenjaminiKriegerYekutieli,
    [Display(Name = "Šidák")]
    Sidak,
    [Display(Name = "None (uncorrected)")]
    None
}
