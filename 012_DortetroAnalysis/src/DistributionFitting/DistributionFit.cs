using System;
using System.Collections.Generic;

namespace Dortetro.Analysis.DistributionFitting
{
    /// <summary>Immutable result of fitting a named distribution to a sample.</summary>
    /// <param name="DistributionName">Human-readable name of the fitted distribution.</param>
    /// <param name="ParameterNames">Ordered parameter names (e.g. ["μ", "σ"]).</param>
    /// <param name="Parameters">Corresponding parameter values.</param>
    /// <param name="ParameterCount">Number of free parameters, used for AIC/BIC.</param>
    /// <param name="LogLikelihood">Total log-likelihood of the sample under the fitted model.</param>
    /// <param name="Aic">Akaike Information Criterion (AIC = 2k − 2 ln L).</param>
    /// <param name="Aicc">Bias-corrected AIC.</param>
    /// <param name="Bic">Bayesian Information Criterion (BIC = k ln n − 2 ln L).</param>
    /// <param name="Pdf">Fitted probability density function f(x).</param>
    public sealed record DistributionFit(
        string DistributionName,
        IReadOnlyList<string> ParameterNames,
        IReadOnlyList<double> Parameters,
        int ParameterCount,
        double LogLikelihood,
        double Aic,
        double Aicc,
        double Bic,
        Func<double, double> Pdf);
}
