using ObtaRen.Core.Models;
using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Analysis;

/// <summary>Is the linear-blending block significant over the fitted model's
/// error? The linear block vanishes from the classical model (constraint),
/// so the test is: linear model vs. the fitted mixture model it is nested
/// in, F(df_lin, df_res(full)).</summary>
public static class MixtureAnova
{
    /// <summary>
    /// Returns null rather than throwing whenever the test cannot be formed: an intercept model,
    /// fewer than two linear terms, no residual degrees of freedom, or a non-positive sum of
    /// squares or error mean square.
    /// </summary>
    public static LinearMixtureTest? LinearMixture(RsmModelFit fit,
                                                   IReadOnlyList<double[]> codedRows,
                                                   IReadOnlyList<double> response,
                                                   ModelSpec model,
                                                   IReadOnlyList<string> factorNames)
    {
        ArgumentNullException.ThrowIfNull(fit); ArgumentNullException.ThrowIfNull(codedRows);
        ArgumentNullException.ThrowIfNull(response); ArgumentNullException.ThrowIfNull(model);
        if (model.HasIntercept) { return null; }          // ordinary RSM: not a mixture model

        // The linear block: component main effects only (degree-1 mixture terms).
        var linear = model.Terms.Where(IsLinearBlending).ToList();
        if (linear.Count < 2 || fit.Anova.DfResidual < 1) { return null; }

        var restricted = new ModelSpec(model.FactorCount, linear, hasIntercept: false);
        var nested     = RsmAnalyzer.Fit(codedRows, response, restricted, factorNames, fit.Alpha);
        // The linear block's sum of squares is the part of the total the linear-only model
        // explains, taken as total minus that model's residual, because a no-intercept mixture
        // model has no separate mean term to subtract.
        double ssLin   = fit.Anova.SsTotal - nested.Anova.SsResidual;
        int dfLin      = linear.Count - 1;                 // sum-constraint on p terms
        // The error term comes from the full fitted model, not the nested one, so the F ratio uses
        // the full model's residual degrees of freedom as its denominator.
        double msError = fit.Anova.SsResidual / fit.Anova.DfResidual;
        if (!(ssLin > 0) || dfLin < 1 || !(msError > 0)) { return null; }

        double msLin = ssLin / dfLin;
        double F     = msLin / msError;
        // Upper-tail probability; the clamp on the next line keeps rounding in the CDF from giving
        // a value just outside [0, 1].
        double p     = 1 - new FisherSnedecor(dfLin, fit.Anova.DfResidual).CumulativeDistribution(F);
        return new LinearMixtureTest(ssLin, dfLin, msLin, F, Math.Clamp(p, 0, 1));
    }

    /// <summary>A linear blending term: exactly one factor, to the first power.</summary>
    private static bool IsLinearBlending(ModelTerm term)
        => term.IsSimpleMonomial && term.Powers.Count == 1 && term.Powers[0].Item2 == 1;
}
