namespace ObtaRen.Core.Analysis;

using System;
using System.Collections.Generic;
using MathNet.Numerics.Distributions;

/// <summary>
/// Confirmation-run diagnostics: is a number measured at a chosen factor
/// setting consistent with what the fitted model predicted there? (C5.6.3)
/// </summary>
/// <remarks>
/// <para>The check is the prediction interval C5.6.1 already computed,
/// turned round: instead of asking where a new observation <em>should</em>
/// land, it asks whether the observation that was <em>actually</em> made did.
/// A run outside the interval is not automatically a bad run -- some runs
/// fall outside by chance -- which is exactly why the per-run <c>t</c> is
/// reported alongside the verdict rather than only the boolean.</para>
///
/// <para>Across several runs a single miss may be noise; a run of misses is a
/// model that no longer describes the process. The aggregate is the mean of
/// the squared <c>t</c> values, compared against an F distribution with the
/// number of usable runs and the residual degrees of freedom.</para>
/// </remarks>
public static class ConfirmationAnalyzer
{
    /// <summary>Analyses confirmation runs against a fitted response model.</summary>
    public static ConfirmationResult Analyze(
        RsmModelFit fit, IReadOnlyList<ConfirmationRun> runs)
    {
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(runs);
        if (runs.Count == 0)
        {
            throw new ArgumentException("At least one confirmation run is required.", nameof(runs));
        }

        // Every run must supply one coded coordinate per model factor; a point
        // of another dimension cannot be evaluated by this model at all.
        int factorCount = fit.Encoder.Model.FactorCount;
        for (int r = 0; r < runs.Count; r++)
        {
            IReadOnlyList<double> coded = runs[r].CodedPoint;
            // The full check runs before any prediction, so one bad run rejects the whole call and
            // no partial result is returned.
            if (coded is null || coded.Count != factorCount)
            {
                throw new ArgumentException(
                    $"Confirmation run {r + 1} has {coded?.Count ?? 0} coordinate(s), but the model was " +
                    $"fitted for {factorCount} factor(s). A confirmation run can only be tested against a " +
                    "model of the design it was measured on.",
                    nameof(runs));
            }
        }

        int df = fit.Anova.DfResidual;
        var results = new List<ConfirmationRunResult>(runs.Count);
        double sumT2 = 0.0;
        int nT = 0;

        foreach (ConfirmationRun run in runs)
        {
            RsmPrediction pred = fit.PredictWithIntervals(run.CodedPoint);
            double residual = run.Observed - pred.Fit;

            double t = double.NaN;
            double tP = double.NaN;
            bool within = false;
            bool tSupplied = false;

            // A zero, negative or non-finite standard error, or no residual degrees of freedom,
            // leaves t, its p-value and the interval verdict unset; such a run still appears in
            // PerRun with TSupplied false and WithinInterval false.
            if (double.IsFinite(pred.SePrediction)
                && pred.SePrediction > 0.0
                && df > 0)
            {
                t = residual / pred.SePrediction;
                if (double.IsFinite(t))
                {
                    // Two-sided p-value: with df 10 and t = 2.23 this is about 0.05.
                    tP = 2.0 * (1.0 - StudentT.CDF(0.0, 1.0, df, Math.Abs(t)));
                    within = run.Observed >= pred.PiLower && run.Observed <= pred.PiUpper;
                    // A run with no usable t contributes nothing to mean(t^2).
                    // Counting it would make the aggregate collapse towards zero
                    // ("a good fit") for any run the interval could not be
                    // evaluated at -- in the limit df_resid = 0, i.e. the
                    // exact-fit case -- and quietly report PASS for evidence that
                    // it never had. It must be left out, and left out of nT too,
                    // or the denominator is wrong as well.
                    sumT2 += t * t;
                    nT++;
                    tSupplied = true;
                }
            }

            results.Add(new ConfirmationRunResult(
                Run: run,
                Predicted: pred.Fit,
                PiLower: pred.PiLower,
                PiUpper: pred.PiUpper,
                Residual: residual,
                StandardError: pred.SePrediction,
                TStatistic: t,
                PValue: tP,
                WithinInterval: within,
                IncludedInJointTest: tSupplied));
        }

        double meanSquaredT = double.NaN;
        double overallP = double.NaN;
        bool good = false;
        // With no usable run or no residual degrees of freedom the overall p-value stays NaN and
        // GoodFit stays false, never a default pass.
        if (df > 0 && nT > 0)
        {
            meanSquaredT = sumT2 / nT;
            // Upper tail of F(nT, df): three runs with t values 1, 2 and 0 give mean t^2 of 5/3,
            // tested against F(3, df).
            overallP = 1.0 - FisherSnedecor.CDF(nT, df, meanSquaredT);
            // The overall verdict passes when the p-value is at least alpha, so equality with
            // alpha counts as a good fit.
            good = overallP >= fit.Alpha;
        }

        return new ConfirmationResult(
            Runs: results,
            FStatistic: meanSquaredT,
            DfNumerator: nT,
            DfDenominator: df,
            PValue: overallP,
            ModelConfirmed: good);
    }
}
