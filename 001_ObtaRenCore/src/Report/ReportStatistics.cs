/*
 * Computes adequate precision: the range of the fitted values divided by the square root of
 * p·σ²/n, where σ² is the residual mean square, p the coefficient count and n the number of fitted
 * values. Returns NaN when there are no fitted values or no residual degrees of freedom.
 */
using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Report;

public static class ReportStatistics
{
    public static double AdequatePrecision(RsmModelFit fit)
    {
        ArgumentNullException.ThrowIfNull(fit);
        double[] fitted = fit.Diagnostics.Fitted;
        if (fitted.Length == 0 || fit.Anova.DfResidual <= 0)
        {
            return double.NaN;
        }

        double residualVariance = fit.Anova.SsResidual / fit.Anova.DfResidual;
        int p = fit.Coefficients.Count;
        int n = fitted.Length;
        double denominator = p * residualVariance / n;
        if (denominator <= 0.0)
        {
            return double.NaN;
        }

        return (fitted.Max() - fitted.Min()) / Math.Sqrt(denominator);
    }
}
