/*
 * Turns effect estimates into ranked Pareto bars with an individual and a simultaneous cutoff.
 * Build drops null and non-estimable effects, then picks one of two scales: residual t when
 * residual df is at least 1 and some t statistic is finite, otherwise Lenth's pseudo standard
 * error. Each helper returns values aligned index for index with the estimable list, plus both
 * cutoffs. Bars with non-finite values are counted as non-estimable, and the rest are sorted and
 * ranked. FromFit feeds a fitted model's estimates, residual df and alpha into Build.
 */
namespace ObtaRen.Core.Plots;

using MathNet.Numerics.Distributions;
using ObtaRen.Core.Analysis;
using System.Collections.Generic;
using System.Linq;

/// <summary>Builds <see cref="ParetoPlotData"/> from a fitted model.</summary>
public static class ParetoPlotBuilder
{
    /// <summary>
    /// Builds Pareto data from effect estimates. With residual degrees of freedom and
    /// finite t statistics, the bars are |t| against Student t reference lines;
    /// otherwise they are Lenth pseudo-t values against Lenth's margins.
    /// </summary>
    public static ParetoPlotData Build(IReadOnlyList<EffectEstimate> effects,
                                       int residualDf, string responseName,
                                       double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(effects);
        ArgumentNullException.ThrowIfNull(responseName);
        // The negated form also rejects a NaN alpha, since both comparisons are false for NaN.
        if (!(alpha > 0 && alpha < 1))
        {
            throw new ArgumentOutOfRangeException(nameof(alpha), alpha,
                "alpha must lie strictly between 0 and 1.");
        }

        var estimable = effects.Where(e => e is not null && e.IsEstimable).ToList();
        double[] rawValues;
        double upper;
        double sim;
        var scale = residualDf < 1 || !estimable.Any(e => double.IsFinite(e.TStatistic))
            ? ParetoScale.Lenth
            : ParetoScale.Residual;
        if (scale is ParetoScale.Lenth)
        {
            (rawValues, upper, sim) = Lenth(estimable, alpha);
        }
        else
        {
            (rawValues, upper, sim) = Residual(estimable, residualDf, alpha);
        }

        var bars = new List<ParetoBar>(estimable.Count);
        // The count starts with the null and non-estimable entries, and the loop adds bars whose
        // value is not finite.
        int nonEstimable = effects.Count - estimable.Count;
        for (int i = 0; i < estimable.Count; i++)
        {
            double value = rawValues[i];
            if (!double.IsFinite(value)) { nonEstimable++; continue; }
            bars.Add(new ParetoBar(
                estimable[i].Label,
                value,
                estimable[i].Effect,
                0,
                double.IsFinite(upper) && value > upper,
                double.IsFinite(sim) && value > sim));
        }
        // Ranks are assigned after sorting by value, with label ties broken ordinally, so rank 0
        // is the largest bar. A negative residual df is reported as 0.
        return new ParetoPlotData(
            [.. bars.OrderByDescending(b => b.Value).ThenBy(b => b.Label, StringComparer.Ordinal)
               .Select((b, i) => b with { Rank = i })],
            scale, upper, sim, Math.Max(0, residualDf), alpha, responseName, nonEstimable);
    }

    /// <summary>Builds Pareto data from the effect estimates of a fitted model.</summary>
    public static ParetoPlotData FromFit(RsmModelFit fit, string responseName,
                                         EffectScale scale = EffectScale.Factorial,
                                         double? alpha = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        return Build(EffectEstimates.FromFit(fit, scale), fit.Anova.DfResidual,
                     responseName, alpha ?? fit.Alpha);
    }

    private static (double[] Values, double Upper, double Simultaneous)
        Residual(IReadOnlyList<EffectEstimate> effects, int df, double alpha)
    {
        var values = effects.Select(e => Math.Abs(e.TStatistic)).ToArray();
        // The floor of 1 keeps the divisor positive for an empty list. For example, alpha 0.05 and
        // five effects give a Bonferroni quantile at 1 - 0.05/10 = 0.995.
        int m = Math.Max(1, effects.Count);
        // This is the two-sided individual cutoff: df 10 and alpha 0.05 give about 2.228.
        double upper = StudentT.InvCDF(0, 1, df, 1 - alpha / 2);
        double sim = StudentT.InvCDF(0, 1, df, 1 - alpha / (2.0 * m));
        return (values, upper, sim);
    }

    private static (double[] Values, double Upper, double Simultaneous)
        Lenth(IReadOnlyList<EffectEstimate> effects, double alpha)
    {
        var scale = LenthPse.Compute(effects.Select(e => e.Effect).ToList(), alpha);
        if (!scale.IsUsable)
        {
            // With NaN values every bar is skipped and counted as non-estimable, and NaN cutoffs
            // flag nothing.
            return (Enumerable.Repeat(double.NaN, effects.Count).ToArray(),
                    double.NaN, double.NaN);
        }
        // Dividing the margins by the PSE puts the cutoffs on the same pseudo-t scale as the bar
        // values.
        return (
            effects.Select(e => Math.Abs(scale.PseudoT(e.Effect))).ToArray(),
            scale.MarginOfError / scale.Pse,
            scale.SimultaneousMarginOfError / scale.Pse);
    }
}
