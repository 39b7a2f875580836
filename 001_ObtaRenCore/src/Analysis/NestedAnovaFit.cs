using ObtaRen.Core.Design;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.LinearMixedModel;
using Dortetro.Analysis.Regression;

namespace ObtaRen.Core.Analysis;

/// <summary>Result of <see cref="NestedAnovaAnalyzer.Fit"/>.</summary>
public sealed class NestedAnovaFit
{
    internal NestedAnovaFit(RsmModelFit fit,
        IReadOnlyList<NestedVarianceComponent> components,
        IReadOnlyList<NestedAnovaTableRow> anovaTable,
        bool topLevelFixed, bool balanced, bool converged, int iterations,
        double remlLogLikelihood, IReadOnlyList<string> warnings)
    {
        Fit = fit;
        Components = components;
        AnovaTable = anovaTable;
        TopLevelFixed = topLevelFixed;
        Balanced = balanced;
        Converged = converged;
        Iterations = iterations;
        RemlLogLikelihood = remlLogLikelihood;
        Warnings = warnings;
    }

    /// <summary>The underlying fixed-effect model fit (GLS coefficients at the REML
    /// variance estimates).</summary>
    public RsmModelFit Fit { get; }

    /// <summary>Variance components, outermost random stratum first, residual last.</summary>
    public IReadOnlyList<NestedVarianceComponent> Components { get; }
    /// <summary>Nested ANOVA table: one row per stratum (each tested against the stratum
    /// below it), then the residual and total rows.</summary>
    public IReadOnlyList<NestedAnovaTableRow> AnovaTable { get; }
    /// <summary>True → the top stratum is a fixed effect (mixed model).</summary>
    public bool TopLevelFixed { get; }
    /// <summary>True when the stratum sizes within each level are constant.</summary>
    public bool Balanced { get; }
    /// <inheritdoc cref="Dortetro.Analysis.LinearMixedModel.LmmSolverResult.Converged"/>
    public bool Converged { get; }
    /// <inheritdoc cref="Dortetro.Analysis.LinearMixedModel.LmmSolverResult.Iterations"/>
    public int Iterations { get; }
    /// <inheritdoc cref="Dortetro.Analysis.LinearMixedModel.LmmSolverResult.REMLLogLikelihood"/>
    public double RemlLogLikelihood { get; }
    /// <summary>Estimation and interpretation warnings (non-convergence, unbalanced).</summary>
    public IReadOnlyList<string> Warnings { get; }
}
