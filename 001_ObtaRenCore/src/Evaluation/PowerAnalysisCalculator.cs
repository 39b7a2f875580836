using Dortetro.Analysis;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Post-hoc power analysis for a response model. The model F-test of a
/// least-squares fit has the noncentral F(k, n−p, λ) distribution under the
/// alternative; each term gets its own degree of freedom and its own
/// noncentrality λ_j = γ_j²/(c_jj·σ²), with c_jj the diagonal of the
/// information-matrix inverse for that column. Power is the upper-tail
/// probability under that noncentral F, evaluated with
/// <see cref="StatisticalUtils.FTestPower"/>.
/// </summary>
public static class PowerAnalysisCalculator
{
    /// <summary>
    /// Overall model F-test power: P(F(k, n−p, λ) > F_{1−α;k,n−p}) with
    /// λ = f²·(k + (n−p) + 1) under Cohen's effect size f² = R²/(1−R²).
    /// </summary>
    /// <param name="numeratorDf">Model degrees of freedom k (model terms, excluding the intercept).</param>
    /// <param name="denominatorDf">Error degrees of freedom n − p.</param>
    /// <param name="effectSizeF2">Cohen's f² ≥ 0 (0 = no effect, the alpha level).</param>
    /// <param name="alpha">Significance level.</param>
    public static double OverallModelPower(int numeratorDf, int denominatorDf, double effectSizeF2, double alpha)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(numeratorDf, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(denominatorDf, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(effectSizeF2);
        // λ = f²·(k + d2 + 1) is ≥ 0 for f² ≥ 0, so power grows with f².
        double lambda = effectSizeF2 * (numeratorDf + denominatorDf + 1);
        return StatisticalUtils.FTestPower(numeratorDf, denominatorDf, lambda, alpha);
    }

    /// <summary>
    /// Per-term power versus replications: at N = m·n runs (same design,
    /// m sets) the column noncentrality scales linearly, λ_j(m) = m·δ²/c_jj.
    /// Points where the error df m·n − p is below 1 are skipped.
    /// </summary>
    /// <param name="design">The design; defines X.</param>
    /// <param name="model">The fitted model with the contracted term set.</param>
    /// <param name="signalToNoise">Anticipated signal-to-noise ratio δ.</param>
    /// <param name="alpha">Significance level.</param>
    /// <param name="maxReplicates">Largest replicate multiplier m on the curve.</param>
    /// <param name="stepsPerReplicate">Curve resolution: points per unit of m.</param>
    public static IReadOnlyList<PowerCurve> PowerVersusReplicates(DesignMatrix design, ModelSpec model,
        double signalToNoise, double alpha, int maxReplicates = 5, int stepsPerReplicate = 12)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(signalToNoise);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxReplicates, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(stepsPerReplicate, 1);

        // A non-invertible information matrix yields no curves instead of throwing.
        if (!DesignEvaluationExtras.TryInverse(design, model, out var inv))
            return Array.Empty<PowerCurve>();
        int n = design.RunCount;
        int p = inv.RowCount;
        double lambda2 = signalToNoise * signalToNoise;
        var labels = DesignEvaluationExtras.TermLabels(design, model);
        var curves = new List<PowerCurve>();
        for (int j = 0; j < p; j++)
        {
            // The intercept is not tested, so it gets no curve.
            if (DesignEvaluationExtras.IsIntercept(model, j)) continue;
            double cjj = inv[j, j];
            var ns = new List<double>();
            var ps = new List<double>();
            // Grid from m = 1 to m = maxReplicates; all columns share the grid.
            int totalSteps = (maxReplicates - 1) * stepsPerReplicate;
            for (int step = 0; step <= totalSteps; step++)
            {
                // m steps in fractions of a replicate. Example: with 12 steps, step 6 gives m =
                // 1.5.
                double m = 1.0 + (double)step / stepsPerReplicate;
                double errDf = m * n - p;
                // Points with no error degrees of freedom, or with a non-positive c_jj, are left
                // out, so curves may start later than m = 1.
                if (errDf < 1.0 || cjj <= 0.0) continue;
                ns.Add(m * n);
                // Each term is a 1-df test, and the noncentrality grows linearly with m.
                ps.Add(StatisticalUtils.FTestPower(1, errDf, lambda2 * m / cjj, alpha));
            }
            // A column without any valid point still gets an (empty) curve.
            curves.Add(new PowerCurve(labels[j], ns, ps));
        }
        return curves;
    }

    /// <summary>
    /// Per-term power versus effect size: at signal-to-noise SN the column
    /// noncentrality is SN²/c_jj. The error df is fixed at n − p.
    /// </summary>
    /// <param name="design">The design; defines X.</param>
    /// <param name="model">The fitted model with the contracted term set.</param>
    /// <param name="alpha">Significance level.</param>
    /// <param name="maxSignalToNoise">Right edge of the curve.</param>
    /// <param name="points">Curve resolution.</param>
    public static IReadOnlyList<PowerCurve> PowerVersusEffectSize(DesignMatrix design, ModelSpec model,
        double alpha, double maxSignalToNoise = 3.0, int points = 61)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxSignalToNoise);
        ArgumentOutOfRangeException.ThrowIfLessThan(points, 2);

        if (!DesignEvaluationExtras.TryInverse(design, model, out var inv))
            return Array.Empty<PowerCurve>();
        int n = design.RunCount;
        int p = inv.RowCount;
        double errDf = n - p;
        // A saturated design has no error degrees of freedom, so no power can be computed.
        if (errDf < 1.0)
            return Array.Empty<PowerCurve>();
        var labels = DesignEvaluationExtras.TermLabels(design, model);
        var curves = new List<PowerCurve>();
        for (int j = 0; j < p; j++)
        {
            if (DesignEvaluationExtras.IsIntercept(model, j)) continue;
            double cjj = inv[j, j];
            var sn = new double[points];
            var pw = new double[points];
            // SN = 0 → no effect → power is the level alpha.
            for (int i = 0; i < points; i++)
            {
                // Points are evenly spaced from 0 to maxSignalToNoise inclusive; for example, 61
                // points up to 3 gives steps of 0.05.
                double value = maxSignalToNoise * i / (points - 1);
                sn[i] = value;
                pw[i] = cjj > 0.0 && value > 0.0
                    ? StatisticalUtils.FTestPower(1, errDf, value * value / cjj, alpha)
                    : alpha;
            }
            curves.Add(new PowerCurve(labels[j], sn, pw));
        }
        return curves;
    }
}
