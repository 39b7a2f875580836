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

/// <summary>
/// REML analysis of a split-split-plot experiment, on the pattern of <see cref="SplitPlotAnalyzer"/>:
/// random intercepts for whole plots and for sub-plots within them, fixed effects by stabilised
/// GLS, and each coefficient tested on the containment degrees of freedom of its stratum.
/// </summary>
public static class SplitSplitPlotAnalyzer
{
    /// <param name="design">The coded runs.</param>
    /// <param name="response">One response value per run.</param>
    /// <param name="model">The fixed-effect model.</param>
    /// <param name="wholePlotIds">The whole plot of each run.</param>
    /// <param name="subPlotIds">The sub-plot of each run; sub-plots are told apart within their whole plot.</param>
    /// <param name="isWholePlotFactor">Per factor: very hard to change (set per whole plot).</param>
    /// <param name="isSubPlotFactor">Per factor: hard to change (set per sub-plot).</param>
    /// <param name="alpha">Significance level of the coefficient intervals.</param>
    public static SplitSplitPlotFit FitReml(
        DesignMatrix design,
        IReadOnlyList<double> response,
        ModelSpec model,
        IReadOnlyList<int> wholePlotIds,
        IReadOnlyList<int> subPlotIds,
        IReadOnlyList<bool> isWholePlotFactor,
        IReadOnlyList<bool> isSubPlotFactor,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(wholePlotIds);
        ArgumentNullException.ThrowIfNull(subPlotIds);
        ArgumentNullException.ThrowIfNull(isWholePlotFactor);
        ArgumentNullException.ThrowIfNull(isSubPlotFactor);

        int n = design.RunCount;
        if (response.Count != n || wholePlotIds.Count != n || subPlotIds.Count != n)
            throw new ArgumentException("Response, whole-plot and sub-plot ids must have one entry per run.");
        if (isWholePlotFactor.Count != design.FactorCount || isSubPlotFactor.Count != design.FactorCount)
            throw new ArgumentException("The whole-plot and sub-plot flags must have one entry per design factor.");

        var factorNames = design.Factors.Select(f => f.Name).ToArray();
        var encoder = new ModelMatrixEncoder(model, design.Factors);
        int p = encoder.ParameterCount;
        if (n <= p)
            throw new ArgumentException($"Need more runs ({n}) than parameters ({p}) to fit the model.");

        var x = Matrix<double>.Build.Dense(n, p);
        var y = Vector<double>.Build.Dense(n);
        for (int i = 0; i < n; i++)
        {
            var coded = new double[design.FactorCount];
            for (int f = 0; f < design.FactorCount; f++)
                coded[f] = design.Coded[i, f];
            var row = encoder.Expand(coded);
            for (int j = 0; j < p; j++)
                x[i, j] = row[j];
            y[i] = response[i];
        }

        // Dense group indices in order of first appearance; a sub-plot is keyed by its whole plot
        // too, so sub-plot ids numbered within each whole plot still name distinct groups.
        var wholeGroup = new Dictionary<int, int>();
        var subGroup = new Dictionary<(int, int), int>();
        for (int i = 0; i < n; i++)
        {
            if (!wholeGroup.ContainsKey(wholePlotIds[i]))
                wholeGroup[wholePlotIds[i]] = wholeGroup.Count;
            if (!subGroup.ContainsKey((wholePlotIds[i], subPlotIds[i])))
                subGroup[(wholePlotIds[i], subPlotIds[i])] = subGroup.Count;
        }
        int gWp = wholeGroup.Count;
        int gSp = subGroup.Count;
        var zWp = Matrix<double>.Build.Dense(n, gWp);
        var zSp = Matrix<double>.Build.Dense(n, gSp);
        for (int i = 0; i < n; i++)
        {
            zWp[i, wholeGroup[wholePlotIds[i]]] = 1.0;
            zSp[i, subGroup[(wholePlotIds[i], subPlotIds[i])]] = 1.0;
        }
        var zList = new List<Matrix<double>> { zWp, zSp };

        LmmSolverResult lmm = SplitPlotAnalyzer.SolveReml(x, zList, y,
            "The split-split-plot model is singular: the fixed-effect matrix X'V⁻¹X cannot be inverted. Remove aliased terms or add runs, sub-plots or whole plots.");

        var glsStab = RemlRidgeHelper.Stabilize(x, zList, y, lmm);
        var beta = glsStab.Beta;
        var betaCov = glsStab.BetaCov;

        double sigma2Wp = lmm.VarianceComponents.Length > 0 ? lmm.VarianceComponents[0] : 0.0;
        double sigma2Sp = lmm.VarianceComponents.Length > 1 ? lmm.VarianceComponents[1] : 0.0;
        double sigma2E = lmm.ResidualVariance;

        // A column on whole-plot factors only (the intercept too) lies in the whole-plot stratum; one
        // on whole-plot and sub-plot factors in the sub-plot stratum; one with any run-level factor
        // in the sub-sub-plot stratum.
        var strata = new SplitStratum[p];
        int nWp = 0, nSp = 0;
        for (int j = 0; j < p; j++)
        {
            var factors = encoder.ColumnFactors(j);
            if (factors.All(f => isWholePlotFactor[f]))
            {
                strata[j] = SplitStratum.WholePlot;
                nWp++;
            }
            else if (factors.All(f => isWholePlotFactor[f] || isSubPlotFactor[f]))
            {
                strata[j] = SplitStratum.SubPlot;
                nSp++;
            }
            else
            {
                strata[j] = SplitStratum.SubSubPlot;
            }
        }
        int nSsp = p - nWp - nSp;

        // Containment degrees of freedom: each stratum's groups less the groups of the stratum
        // above and less the columns estimated in it, floored at 1.
        int dfWp = Math.Max(1, gWp - nWp);
        int dfSp = Math.Max(1, gSp - gWp - nSp);
        int dfSsp = Math.Max(1, n - gSp - nSsp);

        var labels = encoder.Labels(factorNames);
        var terms = new List<RsmCoefficient>(p);
        for (int j = 0; j < p; j++)
        {
            double se = Math.Sqrt(Math.Max(0.0, betaCov[j, j]));
            int df = strata[j] switch
            {
                SplitStratum.WholePlot => dfWp,
                SplitStratum.SubPlot => dfSp,
                _ => dfSsp,
            };
            double t = se > 0 ? beta[j] / se : double.NaN;
            var tDist = new StudentT(0.0, 1.0, df);
            double prob = double.IsNaN(t) ? double.NaN : 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(t)));
            double crit = tDist.InverseCumulativeDistribution(1.0 - alpha / 2.0);
            terms.Add(new RsmCoefficient(labels[j], beta[j], se, t, prob, beta[j] - crit * se, beta[j] + crit * se));
        }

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
        double r2Adj = sst > 0 && n - p > 0 ? 1.0 - (sse / (n - p)) / (sst / (n - 1)) : 0.0;

        // Leverage-based diagnostics use the OLS hat matrix, scaled by the pooled variance.
        double pooledVar = Math.Max(sigma2Wp + sigma2Sp + sigma2E, 1e-300);
        var (diagnostics, r2g) = SplitPlotAnalyzer.HatDiagnostics(x, fittedArr, residArr, pooledVar, sst, p, n);

        // Fixed effects plus the three variances.
        int kGls = p + 3;
        double glsAic = -2.0 * lmm.LogLikelihood + 2.0 * kGls;
        double glsBic = -2.0 * lmm.LogLikelihood + Math.Log(n) * kGls;
        double glsAicc = n - kGls - 1 > 0
            ? glsAic + 2.0 * kGls * (kGls + 1) / (n - kGls - 1)
            : double.NaN;

        // Overall Wald F over the non-intercept coefficients, tested on the sub-sub-plot df.
        int waldDf = model.HasIntercept ? p - 1 : p;
        var (waldF, waldProb) = SplitPlotAnalyzer.WaldF(beta, betaCov, model.HasIntercept ? 1 : 0, waldDf, dfSsp);
        var anova = new RsmAnova(sst - sse, waldDf, sse, dfSsp, sst, n - 1, waldF, waldProb);

        var scaledCov = betaCov.Divide(pooledVar);
        var fit = new RsmModelFit(encoder, beta.ToArray(), scaledCov, pooledVar, dfSsp, alpha, terms, anova,
            r2, r2Adj, r2g, Math.Sqrt(sigma2E),
            glsAic, glsBic, glsAicc,
            diagnostics, glsStab.ConditionNumber, glsStab.RidgeApplied, glsStab.RidgeLambda);

        return new SplitSplitPlotFit(fit, sigma2Wp, sigma2Sp, sigma2E, lmm.Converged, gWp, gSp,
            dfWp, dfSp, dfSsp, strata);
    }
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
