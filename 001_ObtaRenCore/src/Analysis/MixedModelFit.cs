using System.Collections.Generic;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Joint fixed + random effects fit: estimates variance components
/// (REML), residual variance, best-linear-unbiased predictions, and
/// Satterthwaite-corrected denominator degrees of freedom for marginal
/// F-tests on the fixed model terms.
/// </summary>
public sealed class MixedModelFit
{
    /// <summary>
    /// Internal, so instances are built only inside this assembly. Every list is stored as passed,
    /// not copied or checked for length, so the caller must keep lists of equal meaning aligned by
    /// index.
    /// </summary>
    internal MixedModelFit(
        RsmModelFit fit,
        System.Collections.Generic.IReadOnlyList<VarianceComponentEstimate> varianceComponents,
        double residualVariance,
        double totalVariance,
        System.Collections.Generic.IReadOnlyList<MixedEffectTest> effectTests,
        System.Collections.Generic.IReadOnlyList<double> denominatorDf,
        bool converged,
        int iterations,
        double remlLogLikelihood,
        System.Collections.Generic.IReadOnlyList<double[]> randomEffectPredictions)
    {
        Fit = fit;
        VarianceComponents = varianceComponents;
        ResidualVariance = residualVariance;
        TotalVariance = totalVariance;
        EffectTests = effectTests;
        // Indexed in step with EffectTests, one entry per fixed term. A NaN entry is kept as is,
        // so any test built from it has no usable denominator df.
        DenominatorDf = denominatorDf;
        Converged = converged;
        Iterations = iterations;
        RemlLogLikelihood = remlLogLikelihood;
        // Each array is indexed by group number within its grouping factor, so its length is that
        // factor's group count.
        RandomEffectPredictions = randomEffectPredictions;
    }

    /// <summary>Fixed-effect RSM fit with variance-component-corrected
    /// standard errors (GLS at the REML optimum).</summary>
    public RsmModelFit Fit { get; }

    /// <summary>Variance components for random effects, in config order.</summary>
    public IReadOnlyList<VarianceComponentEstimate> VarianceComponents { get; }

    /// <summary>Residual variance σ² (always reported).</summary>
    public double ResidualVariance { get; }

    /// <summary>Total variance = Σσ_i² + σ².</summary>
    public double TotalVariance { get; }

    /// <summary>Fixed-effect terms (one per regressor in the design matrix).</summary>
    public IReadOnlyList<MixedEffectTest> EffectTests { get; }

    /// <summary>Satterthwaite-corrected denominator df per fixed effect term.
    /// <c>NaN</c> when df is not well-defined (rank-deficient contrast)
    /// rather than substituting an arbitrary value.</summary>
    public IReadOnlyList<double> DenominatorDf { get; }

    /// <summary>
    /// The fit is returned even when Converged is false, so estimates should be checked against
    /// this flag and Iterations before use.
    /// </summary>
    public bool Converged { get; }
    public int Iterations { get; }

    /// <summary>Restricted log-likelihood at the optimum.</summary>
    public double RemlLogLikelihood { get; }

    /// <summary>BLUP random-effect predictions per group — one entry
    /// per grouping factor (in config order, matching
    /// <see cref="MixedModelConfig.RandomEffects"/>), each indexed by
    /// group number.</summary>
    public IReadOnlyList<double[]> RandomEffectPredictions { get; }
}
