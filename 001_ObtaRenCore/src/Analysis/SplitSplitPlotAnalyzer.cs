using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.LinearMixedModel;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// REML fit of a split-split-plot design: whole-plot random intercept, sub-plot random intercept,
/// plus residual error — a three-tier variance decomposition.
/// Fixed effects use Dortetro's mixed-model coefficient covariance; per-coefficient strata
/// correspond to the random effect whose variability they share.
/// </summary>
public sealed class SplitSplitPlotFit
{
    internal SplitSplitPlotFit(RsmModelFit fit,
        double wholePlotVariance, double subPlotVariance, double residualVariance, bool converged,
        int wholePlotCount, int subPlotCount,
        int dfWholePlot, int dfSubPlot, int dfSubSubPlot,
        IReadOnlyList<SplitStratum> coefficientStrata)
    {
        Fit = fit;
        WholePlotVariance = wholePlotVariance;
        SubPlotVariance = subPlotVariance;
        ResidualVariance = residualVariance;
        Converged = converged;
        WholePlotCount = wholePlotCount;
        SubPlotCount = subPlotCount;
        DfWholePlot = dfWholePlot;
        DfSubPlot = dfSubPlot;
        DfSubSubPlot = dfSubSubPlot;
        CoefficientStrata = coefficientStrata;
    }

    /// <summary>Mean fixed-effect estimates with Wald tables populated from the model-based GLS covariance.</summary>
    public RsmModelFit Fit { get; }

    /// <summary>Variance of the whole-plot random intercept (σ²_whole).</summary>
    public double WholePlotVariance { get; }

    /// <summary>Variance of the sub-plot random intercept (σ²_sub).</summary>
    public double SubPlotVariance { get; }

    /// <summary>Residual variance (σ²_e).</summary>
    public double ResidualVariance { get; }

    /// <summary>Whether the underlying linear mixed model converged.</summary>
    public bool Converged { get; }

    /// <summary>Number of distinct whole-plot groups.</summary>
    public int WholePlotCount { get; }

    /// <summary>Number of distinct sub-plot groups.</summary>
    public int SubPlotCount { get; }

    /// <summary>Error degrees of freedom for the whole-plot stratum.</summary>
    public int DfWholePlot { get; }

    /// <summary>Error degrees of freedom for the sub-plot stratum.</summary>
    public int DfSubPlot { get; }

    /// <summary>Error degrees of freedom for the within-sub-plot (residual) stratum.</summary>
    public int DfSubSubPlot { get; }

    /// <summary>Parallel to coefficients: which random-effect stratum each coefficient is estimated against.</summary>
    public IReadOnlyList<SplitStratum> CoefficientStrata { get; }
}

/// <summary>Which random-effect stratum a fixed-effect coefficient is estimated against in a split-plot design.</summary>
public enum SplitStratum
{
    /// <summary>Variability of whole plots (shared by every run in a whole plot). Estimated against σ²_whole.</summary>
    WholePlot,

    /// <summary>Variability of sub-plots within whole plots (shared by a sub-plot's runs). Estimated against σ²_sub.</summary>
    SubPlot,

    /// <summary>Within-sub-plot (runs-level) variability. Estimated against σ²_e.</summary>
    SubSubPlot,
}
