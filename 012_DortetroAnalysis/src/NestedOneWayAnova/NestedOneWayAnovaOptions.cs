/*
 * Options for the nested one-way ANOVA: built-in contrasts, the denominator-df method and the
 * p-value adjustment. Unset options give no contrast, containment df and Bonferroni.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.NestedOneWayAnova;

public enum BuiltInContrast
{
    [Display(Name = "None")]
    None,
    [Display(Name = "Polynomial")]
    Polynomial,
    [Display(Name = "Helmert")]
    Helmert,
    [Display(Name = "Treatment vs Control")]
    TreatmentVsControl
}

/// <summary>
/// The NestedTTest namespace declares a separate DfMethod with the same members; code that imports
/// both namespaces must qualify the name.
/// </summary>
public enum DfMethod
{
    [Display(Name = "Containment")]
    Containment,
    [Display(Name = "Satterthwaite")]
    Satterthwaite,
    [Display(Name = "Kenward-Roger")]
    KenwardRoger
}

public enum PValueAdjustment
{
    [Display(Name = "Bonferroni")]
    Bonferroni,
    [Display(Name = "Holm-Bonferroni")]
    HolmBonferroni,
    [Display(Name = "Sidak")]
    Sidak,
    [Display(Name = "Tukey HSD")]
    TukeyHSD,
    [Display(Name = "Benjamini-Hochberg")]
    BenjaminiHochberg,
    [Display(Name = "None")]
    None
}
