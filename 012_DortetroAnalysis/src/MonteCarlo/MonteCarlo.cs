/*
 * Option enums for the Monte Carlo tool: the distribution to draw from, whether the run generates
 * data or estimates power, and which test a power simulation applies. Defaults are Normal,
 * DataGeneration and TwoSampleT.
 */
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.MonteCarlo;

public enum SimDistribution
{
    Normal,
    Uniform,
    Exponential,
    Poisson,
    Binomial,
    Gamma,
    Beta,
    Lognormal,
    ChiSquared,
    StudentT,
    Weibull,
    Cauchy
}

public enum MonteCarloMode
{
    [Display(Name = "Data Generation")] DataGeneration,
    [Display(Name = "Power Simulation")] PowerSimulation
}

public enum SimTestType
{
    [Display(Name = "Two-Sample t-Test")] TwoSampleT,
    [Display(Name = "Paired t-Test")] PairedT,
    [Display(Name = "One-Way ANOVA")] OneWayANOVA,
    [Display(Name = "Pearson Correlation")]
    Correlation,
    [Display(Name = "Chi-Squared")] ChiSquared
}
