using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.FractionOfTotal;

/// <summary>
/// No member is assigned a value, so ValuePerRow is 0 and is the default for an unset field.
/// </summary>
public enum FractionNumericMode
{
    ValuePerRow,
    Binned
}

public enum FractionReportAs
{
    Percentages,
    Fractions
}

// CI methods for the small result table. Wilson-Brown is the primary CI
// (better at small/extreme proportions — Brown, Cai & DasGupta 2001); the
// others are offered for comparison.
public enum ProportionCIMethod
{
    [Display(Name = "Wilson-Brown")] WilsonBrown,
    Wald,
    [Display(Name = "Clopper-Pearson")] ClopperPearson,
    Jeffreys
}
