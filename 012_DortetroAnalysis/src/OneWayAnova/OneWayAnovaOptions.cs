/*
 * Option enums for the one-way ANOVA: the omnibus test (classic, Welch or Kruskal-Wallis), the
 * follow-up scope, a preferred post-hoc test, an FDR correction and the p-value print style. Each
 * default is the first member, so unset options give a classic ANOVA, no follow-up, all available
 * post-hoc tests, no FDR correction and numeric p-values.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.OneWayAnova;

public enum OneWayAnovaTypes
{
    [Display(Name = "Anova")]
    Anova,

    [Display(Name = "Welch Anova")]
    WelchAnova,

    [Display(Name = "Kruskal-Wallis Test")]
    KruskalWallisTest
}

public enum FollowUpTestTypes
{
    None,

    [Display(Name = "Compare all groups")]
    AllGroups,

    [Display(Name = "Compare to controlgroup")]
    ControlGroup
}

/// Desired post-hoc test override. <see cref="None"/> means "no explicit preference";
/// any other value names the test the user wants for the factor it's paired with.
public enum PreferredPostHocTest
{
    [Display(Name = "All available")]
    None,

    [Display(Name = "Tukey HSD")]
    Tukey,

    [Display(Name = "Scheffé")]
    Scheffe,

    [Display(Name = "Games-Howell")]
    GamesHowell,

    [Display(Name = "Fisher LSD")]
    FisherLSD,

    [Display(Name = "Dunnett")]
    Dunnett,

    [Display(Name = "Dunnett T3")]
    DunnettT3,

    [Display(Name = "Dunn")]
    Dunn,

    [Display(Name = "Conover-Iman")]
    ConoverIman,

    [Display(Name = "Bonferroni")]
    Bonferroni,

    [Display(Name = "Šidák")]
    Sidak,

    [Display(Name = "Holm-Šidák")]
    HolmSidak,
}

/// <summary>
/// Offers only the FDR-controlling subset of MultipleTTests.CorrectionMethod, with None placed
/// first so that it is the default.
/// </summary>
public enum FDRCorrectionType
{
    [Display(Name = "None")]
    None,

    [Display(Name = "Benjamini-Hochberg")]
    BenjaminiHochberg,

    [Display(Name = "Benjamini-Yekutieli")]
    BenjaminiYekutieli,

    [Display(Name = "Benjamini-Krieger-Yekutieli")]
    BenjaminiKriegerYekutieli
}

public enum PValueStyleType
{
    [Display(Name = "Numeric (0.0234)")]
    Numeric,

    [Display(Name = "GP Stars (***)")]
    GP,
}
