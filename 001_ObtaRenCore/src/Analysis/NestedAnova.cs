/*
 * Fits a strictly nested hierarchy of categorical factors as a REML mixed model and wraps the
 * result for downstream consumers. Runs are first mapped to unit ids at every level. Trailing
 * levels with one run per unit are then dropped from the random part. X comes from the model
 * encoder, and one indicator block per random level forms Z; both go to the REML solver, whose
 * estimates are ridge-stabilized for GLS. The stabilized estimates then feed the optional
 * parametric-bootstrap intervals, the variance-component shares, a classical nested ANOVA table
 * built from unit means, and the RsmModelFit view. The warnings list, the unit arrays and the
 * retained depth (topStratum) are shared by all these steps.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.LinearMixedModel;
using Dortetro.Analysis.Regression;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Analysis of a nested (split-plot / hierarchical) study via REML mixed models with
/// per-level random intercepts.
///
/// Every categorical factor of the <see cref="DesignMatrix"/> is one level of a strict
/// chain — listed outermost first (`Plot`, then `Split` for a classical split-plot,
/// which yields the intercept-only variance model
/// `y = μ + B_plot + W_plot:split + ε`). Level sizes may vary.
///
/// Two estimation modes:
/// * **Random** (default): every stratum is a random intercept; the fixed part is
///   the intercept only.
/// * **Fixed top-level**: the top stratum enters as fixed effects; the random
///   intercepts are those of the remaining levels.
///
/// Variance parameters are estimated by REML. Fixed-effect standard errors use the
/// GLS covariance (X'V⁻¹X)⁻¹ at those estimates, stabilized by
/// <see cref="RemlRidgeHelper"/>, and coefficient tests use the whole-plot degrees of
/// freedom. Non-convergence is reported and the last iterate returned — the variance
/// components then may read 0.0, which is still a valid REML estimate, not a sign
/// error.
/// </summary>
public static class NestedAnovaAnalyzer
{
    /// <param name="design">Design whose categorical factors form the hierarchy
    /// (outermost first).</param>
    /// <param name="response">One response value per run, in run order.</param>
    /// <param name="topLevelFixed">Mixed model (top stratum fixed) instead of the
    /// default variance model where every level is random.</param>
    /// <param name="alpha">Significance level for coefficient and variance-component
    /// intervals.</param>
    /// <param name="bootstrapSamples">Parametric-bootstrap resamples for the intervals of
    /// the variance components (0 disables).</param>
    /// <param name="seed">Seed for the bootstrap.</param>
    public static NestedAnovaFit Fit(
        DesignMatrix design,
        IReadOnlyList<double> response,
        bool topLevelFixed = false,
        double alpha = 0.05,
        int bootstrapSamples = 400,
        int seed = 20260808)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(response);
        int n = design.RunCount;
        int a = design.FactorCount;
        if (response.Count != n)
            throw new ArgumentException("Response must have one value per run.");
        if (design.Factors.Any(f => f.Type != FactorType.Categorical))
            throw new ArgumentException("Nested analysis requires categorical hierarchy factors only.");

        // unitOf[d][i] is the dense id of the level-d unit that run i belongs to, unitCount[d] is
        // the number of such units, and parent[d][u] is the id of the enclosing level d-1 unit (-1
        // at the top).
        var levelNames = design.Factors.Select(f => f.Name).ToArray();
        var unitOf = new int[a][];
        var unitCount = new int[a];
        var parent = new int[a][];

        // One dictionary serves every level; it is cleared per level, so ids restart at 0 for each
        // level.
        var lookup = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int d = 0; d < a; d++)
        {
            lookup.Clear();
            unitOf[d] = new int[n];
            var pars = new List<int>();
            for (int i = 0; i < n; i++)
            {
                // The key joins the rounded codes of columns 0..d, so a unit is identified by its
                // full path. For example, Split 2 under Plot 1 ("1|2") differs from Split 2 under
                // Plot 3 ("3|2"). Because of this, every run in a unit shares the same parent
                // unit.
                string key = string.Join("|",
                    System.Linq.Enumerable.Range(0, d + 1)
                          .Select(c => ((int)Math.Round(design.Coded[i, c])).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                if (!lookup.TryGetValue(key, out int id))
                {
                    // Ids are handed out in order of first appearance, giving 0..count-1 with no
                    // gaps.
                    id = lookup.Count;
                    lookup[key] = id;
                    // The parent is recorded once, when a unit is first seen, from the
                    // already-built ids of the level above.
                    pars.Add(d == 0 ? -1 : unitOf[d - 1][i]);
                }
                unitOf[d][i] = id;
            }
            unitCount[d] = lookup.Count;
            parent[d] = pars.ToArray();
        }
        if (unitCount[0] < 2)
            throw new ArgumentException("The top hierarchy level needs at least two units.");

        // Strata whose every unit holds one run cannot support their own variance
        // component — it is confounded with the stratum below. Identify them (report,
        // don't refuse: the model is still identifiable — the confounded stratum's
        // variance simply is the residual).
        var warnings = new List<string>();
        // This walks upward from the innermost level while every unit at that level holds exactly
        // one run. For example, with Plot holding 3 runs and each Split holding 1, topStratum ends
        // at 1 and Split gets a warning. Levels at or beyond topStratum are left out of the random
        // part and ANOVA.
        int topStratum = a;
        while (topStratum >= 1)
        {
            var counts = new int[unitCount[topStratum - 1]];
            for (int i = 0; i < n; i++) counts[unitOf[topStratum - 1][i]]++;
            if (!counts.All(c => c == 1)) break;
            warnings.Add($"Stratum '{levelNames[topStratum - 1]}' has a single observation per unit; " +
                         "its variance is confounded with (and reported as part of) the residual.");
            topStratum--;
        }
        // topStratum 0 means no level has replication. In fixed mode, level 0 is fixed, so at
        // least one more replicated level (topStratum at least 2) is needed to leave a random
        // stratum.
        if (topStratum == 0 || (topLevelFixed && topStratum < 2))
            throw new ArgumentException(topLevelFixed
                ? "The mixed nested model needs at least one random stratum with replication below the fixed top level."
                : "The nested design has no replication at any stratum; variance components cannot be estimated.");

        // Fixed top level: the top factor enters X as a fixed effect and stratum 0
        // leaves the random part.
        int randomStart = topLevelFixed ? 1 : 0;

        // In fixed mode the model holds one term built on factor 0, the top level. Otherwise it
        // has no terms.
        var model = topLevelFixed
            ? new ModelSpec(a, new[] { new ModelTerm(new[] { (0, 1) }) }, true)
            : new ModelSpec(a, Array.Empty<ModelTerm>(), true);
        var encoder = new ModelMatrixEncoder(model, design.Factors);
        int p = encoder.ParameterCount;

        var x = Matrix<double>.Build.Dense(n, p);
        var y = Vector<double>.Build.Dense(n);
        var row = new double[a];
        // Each run's coded row is expanded by the encoder into one row of X with p columns.
        for (int i = 0; i < n; i++)
        {
            for (int d = 0; d < a; d++) row[d] = design.Coded[i, d];
            double[] e = encoder.Expand(row);
            for (int j = 0; j < p; j++) x[i, j] = e[j];
            y[i] = response[i];
        }

        // There is one n-by-units indicator matrix per random level from randomStart up to
        // topStratum-1. For example, 4 plots with 3 single-run splits each in random mode gives
        // topStratum 1 and a single 12×4 block.
        var zBlocks = new List<Matrix<double>>();
        for (int d = randomStart; d < topStratum; d++)
        {
            var z = Matrix<double>.Build.Dense(n, unitCount[d]);
            for (int i = 0; i < n; i++) z[i, unitOf[d][i]] = 1.0;
            zBlocks.Add(z);
        }

        LmmSolverResult reml;
        try
        {
            reml = LmmSolver.FitREML(x, zBlocks, y, maxIter: 200, tol: 1e-8);
        }
        catch (Exception ex) when (ex is NullReferenceException or ArgumentNullException)
        {
            throw new InvalidOperationException(
                "The nested model is singular: the fixed-effect matrix X'V⁻¹X cannot be inverted. " +
                "Check the hierarchy for strata with a single unit.", ex);
        }
        // A missing or non-finite beta is treated the same way as a thrown failure.
        if (reml.Beta is null || reml.BetaCov is null || reml.Beta.Any(v => !double.IsFinite(v)))
            throw new InvalidOperationException(
                "The nested model is singular: the fixed-effect matrix X'V⁻¹X cannot be inverted. " +
                "Check the hierarchy for strata with a single unit.");
        // The stabilized beta, covariance, fitted values, residuals, condition number and ridge
        // settings are what BuildRsmFit reports. The raw REML result supplies only the variance
        // parts.
        var gls = RemlRidgeHelper.Stabilize(x, zBlocks, y, reml);
        if (!reml.Converged)
            warnings.Add("REML did not converge; the variance components are the last iterate.");

        int k = zBlocks.Count;
        // There are k+1 interval slots, with the residual last. They stay NaN when the bootstrap
        // is disabled, skipped, or yields too few replicates.
        var lo = System.Linq.Enumerable.Repeat(double.NaN, k + 1).ToArray();
        var hi = System.Linq.Enumerable.Repeat(double.NaN, k + 1).ToArray();
        // Resampling is attempted only from a converged fit.
        if (bootstrapSamples > 0 && reml.Converged)
            BootstrapCi(x, zBlocks, reml, bootstrapSamples, seed, alpha, lo, hi, warnings);

        // Shares are taken over random components plus residual. For example, components 2 and 1
        // with residual 1 give a total of 4 and shares of 50%, 25% and 25%.
        double total = reml.VarianceComponents.Take(k).Sum() + reml.ResidualVariance;
        var components = new List<NestedVarianceComponent>(k + 1);
        for (int c = 0; c < k; c++)
        {
            // Component c belongs to level randomStart + c. Nested levels are labelled
            // "Child(Parent)", for example "Split(Plot)".
            int d = randomStart + c;
            string name = d == 0 ? levelNames[0] : levelNames[d] + "(" + levelNames[d - 1] + ")";
            double var = reml.VarianceComponents[c];
            components.Add(new NestedVarianceComponent(
                name, var, Math.Sqrt(Math.Max(0, var)),
                total > 0 ? 100.0 * var / total : double.NaN, lo[c], hi[c], unitCount[d]));
        }
        components.Add(new NestedVarianceComponent(
            "Residual", reml.ResidualVariance, Math.Sqrt(Math.Max(0, reml.ResidualVariance)),
            total > 0 ? 100.0 * reml.ResidualVariance / total : double.NaN, lo[k], hi[k], n));

        bool balanced = IsBalanced(unitOf, unitCount, topStratum, n);
        var table = BuildAnovaTable(y, unitOf, unitCount, topStratum, levelNames, n);
        if (!balanced)
            warnings.Add("Unbalanced hierarchy: the ANOVA F-tests are approximate; the REML variance " +
                         "components are exact.");

        var fit = BuildRsmFit(design, encoder, model, reml, gls, x, y, unitCount, topStratum, randomStart, topLevelFixed, alpha);
        return new NestedAnovaFit(fit, components, table, topLevelFixed, balanced,
            reml.Converged, reml.Iterations, reml.REMLLogLikelihood, warnings);
    }

    /// <summary>
    /// A level is balanced when all its units hold the same number of runs. For example, plots with
    /// 3, 3 and 2 runs make the design unbalanced. Only levels below depth are checked.
    /// </summary>
    private static bool IsBalanced(int[][] unitOf, int[] unitCount, int depth, int n)
    {
        for (int d = 0; d < depth; d++)
        {
            var counts = new int[unitCount[d]];
            for (int i = 0; i < n; i++) counts[unitOf[d][i]]++;
            if (counts.Distinct().Count() > 1) return false;
        }
        return true;
    }

    // ------------------------------------------------------------------ ANOVA table

    private static IReadOnlyList<NestedAnovaTableRow> BuildAnovaTable(
        Vector<double> y, int[][] unitOf, int[] unitCount, int depth, string[] levelNames, int n)
    {
        double grand = y.Sum() / n;
        var means = new double[depth][];
        var counts = new int[depth][];
        // Unit means are built as sums, then divided by run counts. Every count is at least 1,
        // because ids only arise from runs.
        for (int d = 0; d < depth; d++)
        {
            means[d] = new double[unitCount[d]];
            counts[d] = new int[unitCount[d]];
            for (int i = 0; i < n; i++)
            {
                means[d][unitOf[d][i]] += y[i];
                counts[d][unitOf[d][i]]++;
            }
            for (int u = 0; u < unitCount[d]; u++) means[d][u] /= counts[d][u];
        }

        var ss = new double[depth];
        var df = new int[depth];
        for (int d = 0; d < depth; d++)
        {
            for (int u = 0; u < unitCount[d]; u++)
            {
                // The parent mean is that of the unit one level up, found via the first run of
                // unit u. All runs of u share that parent, so any run would give the same result.
                double parentMean = grand;
                if (d > 0)
                {
                    for (int i = 0; i < n; i++)
                        if (unitOf[d][i] == u) { parentMean = means[d - 1][unitOf[d - 1][i]]; break; }
                }
                double e = means[d][u] - parentMean;
                // The sum of squares weights each unit's deviation from its parent by the unit's
                // run count.
                ss[d] += counts[d][u] * e * e;
            }
            // Degrees of freedom are top units minus 1, or child units minus parent units. For
            // example, 4 plots and 12 splits give 3 and 8.
            df[d] = d == 0 ? unitCount[0] - 1 : unitCount[d] - unitCount[d - 1];
        }

        double resSs = 0.0;
        for (int i = 0; i < n; i++)
        {
            // Residuals are deviations from the innermost retained unit mean. For example, 24 runs
            // in 12 splits leave 12 residual degrees of freedom.
            double e = y[i] - means[depth - 1][unitOf[depth - 1][i]];
            resSs += e * e;
        }
        int resDf = n - unitCount[depth - 1];

        // Mean squares; each stratum is tested against the stratum below it (exact for
        // balanced designs, approximate otherwise).
        var ms = new double[depth];
        for (int d = 0; d < depth; d++)
            ms[d] = df[d] > 0 ? ss[d] / df[d] : double.NaN;
        double msRes = resDf > 0 ? resSs / resDf : double.NaN;

        var rows = new List<NestedAnovaTableRow>(depth + 2);
        for (int d = 0; d < depth; d++)
        {
            // Each level is tested against the mean square of the level directly below, and the
            // deepest level against the residual.
            double den = d < depth - 1 ? ms[d + 1] : msRes;
            int denDf = d < depth - 1 ? df[d + 1] : resDf;
            double f = double.NaN, pv = double.NaN;
            // F and p stay NaN unless the denominator is a positive number and both degrees of
            // freedom are positive.
            if (!double.IsNaN(den) && df[d] > 0 && denDf > 0 && den > 0)
            {
                f = ms[d] / den;
                pv = 1.0 - new FisherSnedecor(df[d], denDf).CumulativeDistribution(f);
            }
            string label = d == 0 ? levelNames[0] : levelNames[d] + "(" + levelNames[d - 1] + ")";
            rows.Add(new NestedAnovaTableRow(label, ss[d], df[d], ms[d], f, pv));
        }
        rows.Add(new NestedAnovaTableRow("Residual", resSs, resDf, msRes, double.NaN, double.NaN));
        // The Total row adds up the parts rather than recomputing from y.
        double total = ss.Sum() + resSs;
        rows.Add(new NestedAnovaTableRow("Total", total, n - 1, double.NaN, double.NaN, double.NaN));
        return rows;
    }

    // ------------------------------------------------------------------ bootstrap CIs

    /// <summary>Parametric bootstrap: simulate from the REML fit, refit, take the alpha/2
    /// and 1 − alpha/2 percentiles of each variance component. Refits that fail to
    /// converge are discarded. CIs stay NaN when fewer than max(50, samples/4)
    /// replicates converged.</summary>
    private static void BootstrapCi(
        Matrix<double> x, List<Matrix<double>> zBlocks, LmmSolverResult reml,
        int samples, int seed, double alpha, double[] ciLo, double[] ciHi, List<string> warnings)
    {
        int n = x.RowCount;
        int k = zBlocks.Count;
        var rng = new Random(seed);
        var replicates = new List<double[]>(samples);
        // Simulation centres on X times the raw REML beta, not the stabilized one. Standard
        // deviations are clamped at 0 before the square root.
        var mu = x.Multiply(reml.Beta);
        var sdU = System.Linq.Enumerable.Range(0, k).Select(i =>
            Math.Sqrt(Math.Max(0, reml.VarianceComponents[i]))).ToArray();
        double sdE = Math.Sqrt(Math.Max(0, reml.ResidualVariance));

        for (int b = 0; b < samples; b++)
        {
            var ys = Vector<double>.Build.Dense(n);
            mu.CopyTo(ys);
            for (int i = 0; i < k; i++)
            {
                // Each replicate draws one normal effect per unit of each random level, spreads it
                // to the unit's runs through Z, then adds independent residual noise.
                var u = Vector<double>.Build.Dense(zBlocks[i].ColumnCount,
                    _ => sdU[i] * MathNet.Numerics.Distributions.Normal.Sample(rng, 0.0, 1.0));
                ys += zBlocks[i].Multiply(u);
            }
            for (int i = 0; i < n; i++)
                ys[i] += sdE * MathNet.Numerics.Distributions.Normal.Sample(rng, 0.0, 1.0);
            try
            {
                // Refits use a looser budget than the main fit: 100 iterations and a tolerance of
                // 1e-6.
                var r = LmmSolver.FitREML(x, zBlocks, ys, maxIter: 100, tol: 1e-6);
                if (!r.Converged) continue;
                var rep = new double[k + 1];
                for (int i = 0; i < k; i++) rep[i] = r.VarianceComponents[i];
                rep[k] = r.ResidualVariance;
                replicates.Add(rep);
            }
            catch { /* non-estimable replicate */ }
        }

        // The threshold is max(50, samples/4). For example, 400 samples need 100 converged
        // replicates. With fewer than 50 samples the threshold can never be met.
        if (replicates.Count < Math.Max(50, samples / 4))
        {
            warnings.Add($"Bootstrap CIs unavailable: only {replicates.Count} of {samples} " +
                         "replicates converged.");
            return;
        }

        for (int i = 0; i <= k; i++)
        {
            var sorted = replicates.Select(d => d[i]).OrderBy(v => v).ToArray();
            ciLo[i] = Quantile(sorted, alpha / 2);
            ciHi[i] = Quantile(sorted, 1 - alpha / 2);
        }
    }

    /// <summary>
    /// Linear interpolation between order statistics at position q·(length−1). For example, with
    /// 101 values and q = 0.025, pos is 2.5, giving the midpoint of sorted[2] and sorted[3]. The
    /// array must be non-empty.
    /// </summary>
    private static double Quantile(double[] sorted, double q)
    {
        double pos = q * (sorted.Length - 1);
        int lower = (int)Math.Floor(pos);
        int upper = (int)Math.Ceiling(pos);
        return sorted[lower] + (pos - lower) * (sorted[upper] - sorted[lower]);
    }

    // ------------------------------------------------------------------ RsmModelFit shim

    /// <summary>Assemble the <see cref="RsmModelFit"/> view the rest of doe-stat consumes —
    /// coefficients with GLS standard errors and whole-plot df, OLS hat-matrix
    /// diagnostics scaled by the total variance, AIC/BIC/AICc from the mixed-model
    /// log-likelihood.</summary>
    private static RsmModelFit BuildRsmFit(
        DesignMatrix design, ModelMatrixEncoder encoder, ModelSpec model, LmmSolverResult reml,
        RemlRidgeHelper.GlsStabilization gls, Matrix<double> x, Vector<double> y,
        int[] unitCount, int depth, int randomStart, bool topLevelFixed, double alpha)
    {
        int n = design.RunCount;
        int p = encoder.ParameterCount;
        var beta = gls.Beta;
        var betaCov = gls.BetaCov;
        string[] names = design.Factors.Select(f => f.Name).ToArray();
        IReadOnlyList<string> labels = encoder.Labels(names);
        int topUnits = unitCount[0];
        // The whole-plot degrees of freedom are top units minus 1 in random mode. In fixed mode
        // they are level-1 units minus top units, for example 12 − 4 = 8. Either way the value is
        // floored at 1.
        int whDf = topLevelFixed ? Math.Max(1, unitCount[1] - topUnits) : Math.Max(1, topUnits - 1);

        var coefficients = new List<RsmCoefficient>(p);
        for (int j = 0; j < p; j++)
        {
            double seJ = Math.Sqrt(Math.Max(0, betaCov[j, j]));
            var tDist = new StudentT(0.0, 1.0, whDf);
            // t is left NaN when the standard error is 0, and the p-value is two-sided. The
            // interval uses the t quantile on the same whole-plot degrees of freedom.
            double t = seJ > 0 ? beta[j] / seJ : double.NaN;
            double pv = double.IsNaN(t) ? double.NaN : 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(t)));
            double q = tDist.InverseCumulativeDistribution(1 - alpha / 2);
            coefficients.Add(new RsmCoefficient(labels[j], beta[j], seJ, t, pv, beta[j] - q * seJ, beta[j] + q * seJ));
        }

        var fitted = gls.Fitted.ToArray();
        var residuals = gls.Residuals.ToArray();
        double rss = 0.0;
        double mean = y.Sum() / n;
        double tss = 0.0;
        // R² compares GLS residuals against the spread of y around its plain mean.
        for (int i = 0; i < n; i++)
        {
            rss += residuals[i] * residuals[i];
            double d = y[i] - mean;
            tss += d * d;
        }

        double r2 = tss > 0 ? 1.0 - rss / tss : 0.0;
        double r2adj = tss > 0 && n - p > 0 ? 1.0 - (rss / (n - p)) / (tss / (n - 1)) : 0.0;

        int k = depth - randomStart;
        // The total variance is floored at 1e-300 so the later divisions by it stay finite.
        double totalVariance = Math.Max(reml.VarianceComponents.Take(k).Sum() + reml.ResidualVariance, 1e-300);
        // Leverage comes from the ordinary X'X hat matrix. If its Cholesky inverse fails, all four
        // diagnostic arrays are NaN.
        var xtx = x.TransposeThisAndMultiply(x);
        var xtxInv = OlsDiagnosticsGuard.TryCholeskyInverse(xtx, p);
        double[] leverage, stdResiduals, cook, dffits;
        if (xtxInv != null)
        {
            leverage = RegressionDiagnosticsHelper.ComputeLeverage(x, xtxInv, n);
            stdResiduals = RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residuals, leverage, totalVariance, n);
            cook = RegressionDiagnosticsHelper.ComputeCooksDistance(residuals, leverage, totalVariance, p, n);
            dffits = RegressionDiagnosticsHelper.ComputeDFFITS(stdResiduals, leverage, n);
        }
        else
        {
            leverage = OlsDiagnosticsGuard.NaNs(n);
            stdResiduals = OlsDiagnosticsGuard.NaNs(n);
            cook = OlsDiagnosticsGuard.NaNs(n);
            dffits = OlsDiagnosticsGuard.NaNs(n);
        }
        var diagnostics = new RsmDiagnostics(fitted, residuals, leverage, stdResiduals, cook, dffits);

        double press = 0.0;
        for (int i = 0; i < n; i++)
        {
            double denom = 1.0 - leverage[i];
            // PRESS skips runs whose leverage is within 1e-12 of 1, which avoids dividing by
            // nearly zero.
            if (denom > 1e-12) { double d = residuals[i] / denom; press += d * d; }
        }
        double predR2 = xtxInv == null ? double.NaN
            : tss > 0 ? 1.0 - press / tss : 0.0;

        // The parameter count is the p fixed coefficients plus the k random variances plus 1 for
        // the residual variance. For example, p = 1 and k = 1 give 3.
        int dfModel = p + k + 1;
        double aic = -2.0 * reml.LogLikelihood + 2.0 * dfModel;
        double bic = -2.0 * reml.LogLikelihood + Math.Log(n) * dfModel;
        // AICc is NaN when n − dfModel − 1 is not positive.
        double aicc = (n - dfModel - 1 > 0)
            ? aic + (2.0 * dfModel * (dfModel + 1)) / (n - dfModel - 1)
            : double.NaN;

        // This Wald F uses every coefficient except the first: b'V⁻¹b divided by the number of
        // terms. It is referred to F(terms, whole-plot degrees of freedom), and an inversion
        // failure leaves F and p as NaN.
        int terms = p - 1;
        double modelF = double.NaN, modelP = double.NaN;
        if (terms >= 1)
        {
            try
            {
                var b1 = beta.SubVector(1, terms);
                var v1 = betaCov.SubMatrix(1, terms, 1, terms);
                double num = b1.ToRowMatrix().Multiply(v1.Inverse()).Multiply(b1.ToColumnMatrix())[0, 0] / terms;
                modelF = num;
                modelP = 1.0 - new FisherSnedecor(terms, whDf).CumulativeDistribution(modelF);
            }
            catch { /* singular submatrix */ }
        }
        // Both degrees of freedom are floored at 1.
        var anova = new RsmAnova(tss - rss, Math.Max(1, terms), rss, Math.Max(1, n - p),
            tss, n - 1, modelF, modelP);

        // The covariance is divided by the total variance, so multiplying it by the totalVariance
        // passed alongside recovers betaCov.
        var covariance = betaCov.Divide(totalVariance);
        return new RsmModelFit(encoder, beta.ToArray(), covariance, totalVariance, whDf, alpha,
            coefficients, anova, r2, r2adj, predR2, Math.Sqrt(reml.ResidualVariance),
            aic, bic, aicc, diagnostics, gls.ConditionNumber, gls.RidgeApplied, gls.RidgeLambda);
    }
}

/// <summary>
/// Helpers for the ordinary-least-squares diagnostics path.
/// </summary>
internal static class OlsDiagnosticsGuard
{
    /// <summary>
    /// Inverts X'X by solving its Cholesky factorization against the identity. Returns null when
    /// the factorization throws ArgumentException.
    /// </summary>
    internal static Matrix<double>? TryCholeskyInverse(Matrix<double> xtx, int p)
    {
        try { return xtx.Cholesky().Solve(Matrix<double>.Build.DenseIdentity(p)); }
        catch (ArgumentException) { return null; }
    }

    internal static double[] NaNs(int n)
    {
        var a = new double[n];
        Array.Fill(a, double.NaN);
        return a;
    }
}
