using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.LinearMixedModel;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// REML fit of a split-plot design: whole-plot random intercept plus residual error.
/// Fixed effects use Dortetro's mixed-model coefficient covariance; the overall Wald test
/// uses the covariance submatrix of the non-intercept coefficients.
/// </summary>
public sealed class SplitPlotFit
{
    internal SplitPlotFit(RsmModelFit fit,
        double wholePlotVariance, double residualVariance, bool converged,
        int wholePlotCount, int dfWholePlot, int dfSubplot, IReadOnlyList<bool> isWholePlotCoefficient)
    {
        Fit = fit;
        WholePlotVariance = wholePlotVariance;
        ResidualVariance = residualVariance;
        Converged = converged;
        WholePlotCount = wholePlotCount;
        DfWholePlot = dfWholePlot;
        DfSubplot = dfSubplot;
        IsWholePlotCoefficient = isWholePlotCoefficient;
    }

    /// <summary>Mean fixed-effect estimates with Wald tables populated from the model-based GLS covariance.</summary>
    public RsmModelFit Fit { get; }

    public double WholePlotVariance { get; }

    public double ResidualVariance { get; }

    public bool Converged { get; }

    /// <summary>Parallel to coefficients: false = subplot stratum, true = whole-plot stratum.</summary>
    public IReadOnlyList<bool> IsWholePlotCoefficient { get; }

    public int WholePlotCount { get; }

    public int DfWholePlot { get; }

    public int DfSubplot { get; }
}

public static class SplitPlotAnalyzer
{
    public static SplitPlotFit FitReml(
        DesignMatrix design,
        IReadOnlyList<double> response,
        ModelSpec model,
        IReadOnlyList<int> wholePlotIds,
        IReadOnlyList<bool> isWholePlotFactor,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(wholePlotIds);
        ArgumentNullException.ThrowIfNull(isWholePlotFactor);

        int n = design.RunCount;
        if (response.Count != n || wholePlotIds.Count != n)
            throw new ArgumentException("Response and whole-plot ids must have one entry per run.");
        if (isWholePlotFactor.Count != design.FactorCount)
            throw new ArgumentException("isWholePlotFactor must have one entry per design factor.");

        var coded = new double[n][];
        for (int i = 0; i < n; i++)
        {
            coded[i] = new double[design.FactorCount];
            for (int f = 0; f < design.FactorCount; f++)
                coded[i][f] = design.Coded[i, f];
        }
        var factorNames = design.Factors.Select(f => f.Name).ToArray();
        var encoder = new ModelMatrixEncoder(model, design.Factors);
        int p = encoder.ParameterCount;
        // Unlike the RSM fit, this requires at least one residual df.
        if (n <= p)
            throw new ArgumentException($"Need more runs ({n}) than parameters ({p}) to fit the model.");

        // Expanded (dummy-coded) design matrix — the same encoding RSM uses, so categorical
        // factors get one column per non-reference level instead of being treated as one DOF.
        var x = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, p);
        var y = Vector<double>.Build.Dense(n);
        for (int i = 0; i < n; i++)
        {
            var row = encoder.Expand(coded[i]);
            for (int j = 0; j < p; j++)
                x[i, j] = row[j];
            y[i] = response[i];
        }

        // Maps arbitrary whole-plot ids to dense column indices in order of first appearance;
        // repeated ids join the same group.
        var levelToGroup = new Dictionary<int, int>();
        foreach (var id in wholePlotIds)
        {
            if (!levelToGroup.ContainsKey(id))
                levelToGroup[id] = levelToGroup.Count;
        }
        int g = levelToGroup.Count;
        // Each row of Z has exactly one 1, which gives one random intercept per whole plot.
        var z = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, g);
        for (int i = 0; i < n; i++)
            z[i, levelToGroup[wholePlotIds[i]]] = 1.0;
        var zList = new List<MathNet.Numerics.LinearAlgebra.Matrix<double>> { z };

        LmmSolverResult lmm = SolveReml(x, zList, y,
            "The split-plot model is singular: the fixed-effect matrix X'V⁻¹X cannot be inverted. Remove aliased terms or add runs/whole plots.");

        // Estimates are replaced by the stabilised GLS result; only the variance components and
        // the log-likelihood are taken from the raw REML fit.
        var glsStab = RemlRidgeHelper.Stabilize(x, zList, y, lmm);
        var beta = glsStab.Beta;
        var betaCov = glsStab.BetaCov;

        double sigma2G = lmm.VarianceComponents.Length > 0 ? lmm.VarianceComponents[0] : 0.0;
        double sigma2E = lmm.ResidualVariance;

        // Per-coefficient stratum: a column on a whole-plot randomised factor is estimated across
        // whole plots (whole-plot stratum); a column involving any sub-plot factor is within-whole-plot.
        var isWpCol = new bool[p];
        int nWp = 0;
        for (int j = 0; j < p; j++)
        {
            var factors = encoder.ColumnFactors(j);
            // A column with no factors, such as the intercept, gives All() = true and therefore
            // falls in the whole-plot stratum.
            isWpCol[j] = factors.All(f => isWholePlotFactor[f]);
            if (isWpCol[j])
                nWp++;
        }
        int nSub = p - nWp;

        // Whole-plot df = groups − whole-plot columns, and subplot df = n − groups − subplot
        // columns, both floored at 1; for example 16 runs in 4 plots with 2 whole-plot and 3
        // subplot columns gives 2 and 9.
        int dfWp = Math.Max(1, g - nWp);
        int dfSp = Math.Max(1, n - g - nSub);

        var labels = encoder.Labels(factorNames);
        var terms = new List<RsmCoefficient>(p);
        for (int j = 0; j < p; j++)
        {
            // Negative variances from rounding are clamped to zero, which gives a NaN t statistic
            // instead of a NaN square root.
            double se = Math.Sqrt(Math.Max(0.0, betaCov[j, j]));
            int df = isWpCol[j] ? dfWp : dfSp;
            double t = se > 0 ? beta[j] / se : double.NaN;
            var tDist = new StudentT(0.0, 1.0, df);
            double prob = double.IsNaN(t) ? double.NaN : 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(t)));
            double crit = tDist.InverseCumulativeDistribution(1.0 - alpha / 2.0);
            terms.Add(new RsmCoefficient(labels[j], beta[j], se, t, prob, beta[j] - crit * se, beta[j] + crit * se));
        }

        // Fitted values and residuals come from the stabilised GLS fit.
        var fittedArr = glsStab.Fitted.ToArray();
        var residArr = glsStab.Residuals.ToArray();
        double sse = 0.0;
        double ybar = y.Sum() / n;
        double sst = 0.0;
        for (int i = 0; i < n; i++)
        {
            sse += residArr[i] * residArr[i];
            double d = y[i] - ybar;
            sst += d * d;
        }
        double r2 = sst > 0 ? 1.0 - sse / sst : 0.0;
        // R² here is computed from GLS residuals about the mean, so it is only an OLS-style
        // summary.
        double r2Adj = sst > 0 && n - p > 0 ? 1.0 - (sse / (n - p)) / (sst / (n - 1)) : 0.0;

        // The floor keeps the later divisions finite when both variance components are zero.
        double pooledVar = Math.Max(sigma2G + sigma2E, 1e-300);
        var (diagnostics, r2g) = HatDiagnostics(x, fittedArr, residArr, pooledVar, sst, p, n);

        // Information criteria from the REML log-likelihood.
        int kGls = p + 2; // fixed effects + σ²_G + σ²_E
        // Counts p + 2 parameters, so only one random-effect variance is assumed.
        double glsAic = -2.0 * lmm.LogLikelihood + 2.0 * kGls;
        double glsBic = -2.0 * lmm.LogLikelihood + Math.Log(n) * kGls;
        // The small-sample correction is undefined when n ≤ k + 1.
        double glsAicc = n - kGls - 1 > 0
            ? glsAic + 2.0 * kGls * (kGls + 1) / (n - kGls - 1)
            : double.NaN;

        // Overall Wald F over the non-intercept coefficients, tested on the sub-plot df.
        int waldDf = model.HasIntercept ? p - 1 : p;
        var (waldF, waldProb) = WaldF(beta, betaCov, model.HasIntercept ? 1 : 0, waldDf, dfSp);
        var anova = new RsmAnova(sst - sse, waldDf, sse, dfSp, sst, n - 1, waldF, waldProb);

        // Divides by the pooled variance so that RsmModelFit, which multiplies by its MSE,
        // recovers betaCov.
        var scaledCov = betaCov.Divide(pooledVar);
        var fit = new RsmModelFit(encoder, beta.ToArray(), scaledCov, pooledVar, dfSp, alpha, terms, anova,
            r2, r2Adj, r2g, Math.Sqrt(sigma2E),
            glsAic, glsBic, glsAicc,
            diagnostics, glsStab.ConditionNumber, glsStab.RidgeApplied, glsStab.RidgeLambda);

        return new SplitPlotFit(fit, sigma2G, sigma2E, lmm.Converged, g, dfWp, dfSp, isWpCol);
    }

    internal static (double f, double p) WaldF(Vector<double> beta, Matrix<double> cov, int offset, int q, int dfDen)
    {
        if (q < 1 || dfDen < 1)
            return (double.NaN, double.NaN);
        try
        {
            var b = beta.SubVector(offset, q);
            var V = cov.SubMatrix(offset, q, offset, q);
            // Quadratic form b'V⁻¹b divided by q gives an approximate F on (q, dfDen).
            var num = b.ToRowMatrix().Multiply(V.Inverse()).Multiply(b.ToColumnMatrix())[0, 0] / q;
            var p = 1.0 - new FisherSnedecor(q, dfDen).CumulativeDistribution(num);
            return (num, p);
        }
        catch (Exception)
        {
            // Report the test as not computable instead of failing the whole fit.
            return (double.NaN, double.NaN);
        }
    }

    /// <summary>
    /// Leverage, standardized residuals, Cook's distance and DFFITS from the OLS hat matrix scaled by
    /// <paramref name="pooledVar"/>, and predicted R² from the PRESS residuals.
    /// </summary>
    internal static (RsmDiagnostics Diagnostics, double R2Pred) HatDiagnostics(
        Matrix<double> x, double[] fittedArr, double[] residArr, double pooledVar, double sst, int p, int n)
    {
        // Leverage-based diagnostics use the OLS hat matrix, scaled by the pooled
        // (whole-plot + residual) variance.
        var xtXi = OlsDiagnosticsGuard.TryCholeskyInverse(x.TransposeThisAndMultiply(x), p);

        double[] leverage;
        double[] standardized;
        double[] cook;
        double[] dffits;
        if (xtXi is not null)
        {
            leverage = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeLeverage(x, xtXi, n);
            standardized = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residArr, leverage, pooledVar, n);
            cook = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeCooksDistance(residArr, leverage, pooledVar, p, n);
            dffits = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeDFFITS(standardized, leverage, n);
        }
        else
        {
            leverage = OlsDiagnosticsGuard.NaNs(n);
            standardized = OlsDiagnosticsGuard.NaNs(n);
            cook = OlsDiagnosticsGuard.NaNs(n);
            dffits = OlsDiagnosticsGuard.NaNs(n);
        }
        var diagnostics = new RsmDiagnostics(fittedArr, residArr, leverage, standardized, cook, dffits);

        // Predicted R² from the PRESS residuals e_i / (1 − h_ii).
        double press = 0.0;
        for (int i = 0; i < n; i++)
        {
            double pv = 1.0 - leverage[i];
            if (pv > 1e-12)
            {
                double t = residArr[i] / pv;
                press += t * t;
            }
        }
        // Predicted R² is NaN when the OLS hat matrix cannot be formed, because leverage is all
        // NaN then.
        double r2g = xtXi is null ? double.NaN : sst > 0 ? 1.0 - press / sst : 0.0;
        return (diagnostics, r2g);
    }

    /// <summary>
    /// REML fit of the mixed model; a fixed-effect matrix that cannot be inverted is reported as
    /// <paramref name="singularMessage"/>.
    /// </summary>
    internal static LmmSolverResult SolveReml(
        Matrix<double> x, List<Matrix<double>> zList, Vector<double> y, string singularMessage)
    {
        LmmSolverResult lmm;
        try
        {
            // Up to 100 iterations with tolerance 1e-6; nonconvergence is reported through
            // Converged rather than thrown.
            lmm = LmmSolver.FitREML(x, zList, y, 100, 1e-6);
        }
        catch (Exception ex) when (ex is NullReferenceException or ArgumentNullException)
        {
            throw new InvalidOperationException(singularMessage, ex);
        }
        if (lmm.Beta is null || lmm.BetaCov is null || lmm.Beta.Any(v => !double.IsFinite(v)))
            throw new InvalidOperationException(singularMessage);
        return lmm;
    }
}
