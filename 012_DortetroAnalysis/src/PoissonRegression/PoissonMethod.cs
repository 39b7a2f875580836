using System.ComponentModel.DataAnnotations;

namespace Dortetro.Analysis.PoissonRegression;

/// <summary>
/// Poisson-family variants:
///   • <see cref="QuasiPoisson"/> — Poisson fit with SEs inflated by the
///     square root of the Pearson dispersion.
///   • <see cref="NegativeBinomial"/> — NB2 fit.
///   • <see cref="ZeroInflated"/> — zero-inflated Poisson (Lambert 1992),
///     modelling an excess probability mass at zero.
/// </summary>
public enum PoissonMethod
{
    [Display(Name = "Poisson")] Poisson,
    [Display(Name = "Quasi-Poisson")] QuasiPoisson,
    [Display(Name = "Negative Binomial")] NegativeBinomial,
    [Display(Name = "Zero-Inflated Poisson")] ZeroInflated
}
