/*
 * Options for the nested t-test: the df method and the one-sided direction. Its DfMethod is a type
 * distinct from the nested ANOVA's, despite identical members.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.NestedTTest;

public enum DfMethod
{
    [Display(Name = "Containment (K−G)")]
    Containment,
    [Display(Name = "Satterthwaite")]
    Satterthwaite,
    [Display(Name = "Kenward-Roger")]
    KenwardRoger
}

public enum AlternativeDirection
{
    [Display(Name = "Group 1 > Group 2")]
    Group1Greater,
    [Display(Name = "Group 1 < Group 2")]
    Group1Less
}
