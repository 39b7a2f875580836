using System.Globalization;
using System.Text;
using Dortetro.Analysis.Bayesian;
using Dortetro.Analysis.Regression.FunctionFamilies;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Diagnostics of a fitted nonlinear regression (one group): residual tests, resampling and
/// profile intervals, Bayesian posterior, influence, bands, the report texts and the root finders
/// that the manager's interpolation uses. Covariance matrices are the unscaled (J'J)⁻¹; standard
/// errors multiply them by the residual mean square.
/// </summary>
internal static class NonlinearRegressionDiagnostics
{
    // ── Fitting helpers ────────────────────────────────────────────────────

    private static double Rss(Func<double[], double[], double> f, double[] w, double[][] x, double[] y)
    {
        double s = 0;
        for (int i = 0; i < y.Length; i++) { double r = y[i] - f(w, x[i]); s += r * r; }
        return s;
    }

    /// <summary>
    /// Levenberg–Marquardt least squares over every parameter except <paramref name="fixedIdx"/>
    /// (−1: none), from <paramref name="start"/>.
    /// </summary>
    private static (double[] W, double Rss) FitLm(Func<double[], double[], double> f, Func<double[], double[], double[]> g,
        double[] start, int fixedIdx, double[][] x, double[] y, int maxIter, double tol)
    {
        var w = (double[])start.Clone();
        // fixedIdx −1 matches no index, so all parameters are free.
        var free = Enumerable.Range(0, w.Length).Where(j => j != fixedIdx).ToArray();
        int q = free.Length;
        double rss = Rss(f, w, x, y), lambda = 1e-3;
        // With every parameter fixed (q = 0) no step is taken and the start with its RSS is
        // returned.
        for (int it = 0; it < maxIter && q > 0; it++)
        {
            var jtj = Matrix<double>.Build.Dense(q, q);
            var jtr = Vector<double>.Build.Dense(q);
            for (int i = 0; i < y.Length; i++)
            {
                var grad = g(w, x[i]);
                double r = y[i] - f(w, x[i]);
                for (int a = 0; a < q; a++)
                {
                    jtr[a] += grad[free[a]] * r;
                    for (int b = 0; b < q; b++) jtj[a, b] += grad[free[a]] * grad[free[b]];
                }
            }
            bool improved = false;
            for (int tries = 0; tries < 10 && !improved; tries++)
            {
                var damped = jtj.Clone();
                // Marquardt scaling by the diagonal. The 1e-12 floor still damps a parameter whose
                // gradient column is all zero, so the system stays solvable.
                for (int a = 0; a < q; a++) damped[a, a] += lambda * Math.Max(jtj[a, a], 1e-12);
                Vector<double> delta;
                // A singular system is treated like a rejected step: damping grows tenfold and the
                // solve is retried, at most ten times per iteration.
                try { delta = damped.Solve(jtr); } catch (Exception) { lambda *= 10; continue; }
                var trial = (double[])w.Clone();
                for (int a = 0; a < q; a++) trial[free[a]] += delta[a];
                double trialRss = Rss(f, trial, x, y);
                // Only a finite, strict decrease is accepted, so NaN or infinite RSS from a bad
                // trial is rejected.
                if (double.IsFinite(trialRss) && trialRss < rss)
                {
                    // Relative convergence test, evaluated before rss is overwritten. For example,
                    // rss 2 and tol 1e-10 stop once a step gains ≤ 2e-10. The 1e-300 floor keeps
                    // the bound positive when rss is 0.
                    bool done = rss - trialRss <= tol * Math.Max(rss, 1e-300);
                    w = trial; rss = trialRss; lambda = Math.Max(lambda / 10, 1e-12); improved = true;
                    if (done) return (w, rss);
                }
                else lambda *= 10;
            }
            // Ten failed dampings end the fit; the last accepted point is returned.
            if (!improved) break;
        }
        return (w, rss);
    }

    private static NonlinearLeastSquares ModelFor(FunctionFamily family, double[] start, NonlinearRegressionParameter parameter)
        => RegressionUtils.GetNonlinearLeastSquaresModel(family.Term, start, family.ParameterNames.ToArray(), "x",
            Math.Min(parameter.MaxIterations, 500), parameter.Tolerance);

    private static Func<double[], double[], double[]> GradOf(NonlinearLeastSquares m) => (w, x) =>
    {
        var g = new double[w.Length];
        m.Gradient(w, x, g);
        // A fresh array per call, so callers may keep the returned gradient.
        return g;
    };

    /// <summary>
    /// The Student t is undefined without residual degrees of freedom, so the fixed normal value
    /// 1.959964 is used.
    /// </summary>
    private static double TCrit(int df, double alpha) => df > 0 ? StudentT.InvCDF(0, 1, df, 1 - alpha / 2) : 1.959964;

    // ── Profile likelihood ─────────────────────────────────────────────────

    /// <summary>
    /// Bisection for the value of parameter <paramref name="idx"/> in [a, b] at which the profile RSS
    /// (all other parameters refitted) reaches <paramref name="rssThreshold"/>. NaN when the profile
    /// does not cross the threshold in the interval.
    /// </summary>
    public static double ProfileBisect(Func<double[], double[], double> evalFunc, Func<double[], double[], double[]> gradFunc,
        double[] coefs, int idx, double a, double b, double[][] inputs, double[] outputs, int n, int p,
        double rssThreshold, NonlinearRegressionParameter parameter)
    {
        double mle = coefs[idx];
        // Each profile point refits every other parameter from the full-fit values with parameter
        // idx held at theta.
        double Profile(double theta)
        {
            var start = (double[])coefs.Clone();
            start[idx] = theta;
            return FitLm(evalFunc, gradFunc, start, idx, inputs, outputs, parameter.ProfileInnerLMMaxIterations,
                1e-10 * parameter.ProfileInnerLMToleranceMultiplier).Rss;
        }
        // The MLE end lies inside the region; the other end must lie outside.
        double inner = Math.Abs(a - mle) < Math.Abs(b - mle) ? a : b;
        double outer = inner == a ? b : a;
        // Written as !(…>…) so that a NaN profile value also returns NaN instead of bisecting.
        if (!(Profile(outer) > rssThreshold)) return double.NaN;
        // The tolerance is a percentage of the bracket width. For example, a tolerance setting of
        // 1 and a width of 2 stop at 0.02.
        double tol = parameter.ProfileBisectionTolerance * Math.Max(Math.Abs(outer - inner), 1e-12) / 100;
        for (int it = 0; it < Math.Max(parameter.ProfileBisectionMaxIterations, 1); it++)
        {
            double mid = 0.5 * (inner + outer);
            // Invariant: inner stays on the side at or below the threshold, outer strictly above
            // it.
            if (Profile(mid) > rssThreshold) outer = mid; else inner = mid;
            if (Math.Abs(outer - inner) < tol) break;
        }
        return 0.5 * (inner + outer);
    }

    /// <summary>Profile-likelihood confidence intervals of every parameter (F-based RSS threshold).</summary>
    public static void ComputeProfileLikelihoodCI(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter,
        double[][] inputs, double[] outputs, FunctionFamily family)
    {
        var coefs = result.Regression.Coefficients;
        int n = outputs.Length, p = coefs.Length, df = n - p;
        // With no residual degrees of freedom the profile fields stay unset.
        if (df <= 0) return;
        var model = ModelFor(family, coefs, parameter);
        var grad = GradOf(model);
        double rss = Rss(model.Function, coefs, inputs, outputs);
        // The RSS cut-off is RSS·(1 + F(1, df; 1−α)/df). For example, RSS 10, df 8 and α 0.05 give
        // F ≈ 5.32 and a threshold of about 16.65.
        double threshold = rss * (1 + FisherSnedecor.InvCDF(1, df, 1 - parameter.Alpha) / df);
        result.ProfileCILower = new double[p];
        result.ProfileCIUpper = new double[p];
        result.ProfileCurves = new List<(double, double)>[p];
        for (int j = 0; j < p; j++)
        {
            double se = result.StandardErrors != null && j < result.StandardErrors.Length ? result.StandardErrors[j] : double.NaN;
            // Search half-width is SE·ProfileSearchRangeSE. Without a usable SE it is half of
            // |estimate|, floored at 1e-6 so a zero estimate still gets a bracket.
            double half = double.IsFinite(se) && se > 0 ? se * parameter.ProfileSearchRangeSE : Math.Max(Math.Abs(coefs[j]) * 0.5, 1e-6);
            // The lower bound searches [estimate − half, estimate] and the upper bound [estimate,
            // estimate + half]. A profile that stays below the threshold within half gives NaN.
            result.ProfileCILower[j] = ProfileBisect(model.Function, grad, coefs, j, coefs[j] - half, coefs[j], inputs, outputs, n, p, threshold, parameter);
            result.ProfileCIUpper[j] = ProfileBisect(model.Function, grad, coefs, j, coefs[j], coefs[j] + half, inputs, outputs, n, p, threshold, parameter);
            var curve = new List<(double, double)>();
            // Eleven points from estimate − half to estimate + half; k = 0 is the estimate itself.
            for (int k = -5; k <= 5; k++)
            {
                var start = (double[])coefs.Clone();
                start[j] = coefs[j] + k * half / 5;
                curve.Add((start[j], FitLm(model.Function, grad, start, j, inputs, outputs, parameter.ProfileInnerLMMaxIterations, 1e-9).Rss));
            }
            result.ProfileCurves[j] = curve;
        }
    }

    // ── Resampling and Bayesian ────────────────────────────────────────────

    /// <summary>Root mean squared prediction error of k-fold cross-validation.</summary>
    public static double ComputeKFoldCV(NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs, FunctionFamily family)
    {
        // k is clamped to [2, n]. With n = 0 no fold runs and the result is NaN.
        int n = outputs.Length, k = Math.Min(Math.Max(parameter.KFolds, 2), n);
        // Fixed pseudo-shuffle, so the folds are the same on every run. Equal keys keep index
        // order because OrderBy is stable.
        var order = Enumerable.Range(0, n).OrderBy(i => (i * 7919) % n).ToArray();
        double sse = 0;
        int count = 0;
        for (int fold = 0; fold < k; fold++)
        {
            // Each fold takes every k-th position of the order, so fold sizes differ by at most
            // one.
            var test = order.Where((_, pos) => pos % k == fold).ToHashSet();
            var trainX = Enumerable.Range(0, n).Where(i => !test.Contains(i)).Select(i => inputs[i]).ToArray();
            var trainY = Enumerable.Range(0, n).Where(i => !test.Contains(i)).Select(i => outputs[i]).ToArray();
            // Start values come from the training rows only, using the first input column.
            var start = RegressionUtils.GetStartValues2D(trainX.Select(r => r[0]).ToArray(), trainY, family.Rules, parameter.ParameterStartValues);
            var model = ModelFor(family, start, parameter);
            var reg = model.Learn(trainX, trainY);
            foreach (int i in test)
            {
                double r = outputs[i] - reg.Transform(inputs[i]);
                // Non-finite residuals are left out of both the sum and the count.
                if (double.IsFinite(r)) { sse += r * r; count++; }
            }
        }
        return count > 0 ? Math.Sqrt(sse / count) : double.NaN;
    }

    /// <summary>Case-resampling bootstrap with BCa intervals (jackknife acceleration) for every parameter.</summary>
    public static void ComputeBootstrapBCaCI(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter,
        double[][] inputs, double[] outputs, FunctionFamily family, CancellationToken cancellationToken)
    {
        var mle = result.Regression.Coefficients;
        int n = outputs.Length, p = mle.Length, reps = Math.Max(100, parameter.BootstrapSamples);
        var model = ModelFor(family, mle, parameter);
        var grad = GradOf(model);
        // Fixed seed: identical inputs give identical bootstrap intervals.
        var rng = new Random(20240611);
        var draws = Enumerable.Range(0, p).Select(_ => new List<double>()).ToArray();
        for (int b = 0; b < reps; b++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var idx = Enumerable.Range(0, n).Select(_ => rng.Next(n)).ToArray();
            var (w, rss) = FitLm(model.Function, grad, mle, -1, idx.Select(i => inputs[i]).ToArray(), idx.Select(i => outputs[i]).ToArray(), 100, 1e-10);
            // A non-finite fit drops all of its parameters together, so every draws list has the
            // same length, possibly below reps.
            if (!double.IsFinite(rss)) continue;
            for (int j = 0; j < p; j++) draws[j].Add(w[j]);
        }
        // Jackknife for the acceleration.
        var jack = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var x = inputs.Where((_, k) => k != i).ToArray();
            var y = outputs.Where((_, k) => k != i).ToArray();
            jack[i] = FitLm(model.Function, grad, mle, -1, x, y, 100, 1e-10).W;
        }
        double alpha = parameter.Alpha;
        result.BootstrapCILower = new double[p];
        result.BootstrapCIUpper = new double[p];
        for (int j = 0; j < p; j++)
        {
            var d = draws[j].OrderBy(v => v).ToArray();
            // Fewer than 10 usable draws give NaN bounds.
            if (d.Length < 10) { result.BootstrapCILower[j] = result.BootstrapCIUpper[j] = double.NaN; continue; }
            // z0 is the bias correction from the share of draws below the estimate. The share is
            // clamped to [1e-4, 1−1e-4] so the normal quantile stays finite; a share of 0.5 gives
            // z0 = 0.
            double z0 = Normal.InvCDF(0, 1, Math.Clamp((double)d.Count(v => v < mle[j]) / d.Length, 1e-4, 1 - 1e-4));
            double jm = jack.Average(r => r[j]);
            double num = jack.Sum(r => Math.Pow(jm - r[j], 3)), den = jack.Sum(r => Math.Pow(jm - r[j], 2));
            // The jackknife acceleration is Σ(m−θᵢ)³ / (6·(Σ(m−θᵢ)²)^1.5). It is 0 when every
            // leave-one-out estimate is equal.
            double acc = den > 0 ? num / (6 * Math.Pow(den, 1.5)) : 0;
            // With z0 = 0 and acc = 0 this reduces to Φ(z), so the interval becomes the plain
            // percentile interval.
            double Adj(double z) => Normal.CDF(0, 1, z0 + (z0 + z) / (1 - acc * (z0 + z)));
            // Floor for the lower index and ceiling for the upper one. For example, 1000 draws at
            // an adjusted level of 0.025 give floor(24.975) = 24.
            int lo = (int)Math.Clamp(Math.Floor(Adj(Normal.InvCDF(0, 1, alpha / 2)) * (d.Length - 1)), 0, d.Length - 1);
            int hi = (int)Math.Clamp(Math.Ceiling(Adj(Normal.InvCDF(0, 1, 1 - alpha / 2)) * (d.Length - 1)), 0, d.Length - 1);
            result.BootstrapCILower[j] = d[lo];
            result.BootstrapCIUpper[j] = d[hi];
        }
    }

    /// <summary>
    /// Random-walk Metropolis posterior of the parameters and log σ under flat priors, two chains:
    /// posterior mean/median, 95% HDI, ESS, R̂, DIC and WAIC.
    /// </summary>
    public static void ComputeBayesianMCMC(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter,
        double[][] inputs, double[] outputs)
    {
        var mle = result.Regression.Coefficients;
        int n = outputs.Length, p = mle.Length;
        var f = result.Model.Function;
        double LogLikPoint(double[] th, int i)
        {
            // The last element is log σ, so any proposal yields a positive σ.
            double sigma = Math.Exp(th[p]);
            double r = outputs[i] - f(th, inputs[i]);
            return Normal.PDFLn(0, sigma, r);
        }
        double LogPost(double[] th)
        {
            double s = 0;
            for (int i = 0; i < n; i++) s += LogLikPoint(th, i);
            // A non-finite log-likelihood becomes −∞, the log of zero posterior density.
            return double.IsFinite(s) ? s : double.NegativeInfinity;
        }
        // Floored so the log σ start value is finite even for a perfect fit.
        double sigma0 = Math.Max(result.RootMSE, 1e-8);
        var cov = new double[p + 1, p + 1];
        // Proposal covariance is diagonal: SE², or (10% of |estimate|, at least 1e-3)² without a
        // usable SE.
        for (int j = 0; j < p; j++)
            cov[j, j] = Math.Pow(result.StandardErrors != null && double.IsFinite(result.StandardErrors[j]) && result.StandardErrors[j] > 0
                ? result.StandardErrors[j] : Math.Max(Math.Abs(mle[j]) * 0.1, 1e-3), 2);
        cov[p, p] = 0.01;
        int samples = Math.Max(500, parameter.MCMCMaxIterations - parameter.MCMCBurnIn);
        var chains = new List<double[][]>();
        double accept = 0;
        for (int c = 0; c < 2; c++)
        {
            // Both chains start at the estimate plus log σ₀; they differ only in their seeds.
            var init = mle.Append(Math.Log(sigma0)).ToArray();
            var run = MetropolisHastings.Run(init, LogPost,
                new MetropolisHastings.Options { InitialCovariance = cov, BurnIn = parameter.MCMCBurnIn, Samples = samples, Seed = 1000 + c });
            chains.Add(run.Samples);
            accept += run.AcceptanceRate / 2;
        }
        var pooled = chains.SelectMany(s => s).ToArray();
        result.MCMC_AcceptanceRate = accept;
        result.PosteriorMean = new double[p];
        result.PosteriorMedian = new double[p];
        result.HDILower = new double[p];
        result.HDIUpper = new double[p];
        result.MCMC_ESS = new double[p];
        result.MCMC_Rhat = new double[p];
        for (int j = 0; j < p; j++)
        {
            var v = pooled.Select(s => s[j]).OrderBy(x => x).ToArray();
            result.PosteriorMean[j] = v.Average();
            // For an even count this takes the upper of the two middle draws.
            result.PosteriorMedian[j] = v[v.Length / 2];
            // Shortest interval holding 95% of the draws.
            int w = (int)Math.Floor(0.95 * v.Length);
            int best = 0;
            for (int s = 1; s + w < v.Length; s++) if (v[s + w] - v[s] < v[best + w] - v[best]) best = s;
            result.HDILower[j] = v[best];
            result.HDIUpper[j] = v[Math.Min(best + w, v.Length - 1)];
            var perChain = chains.Select(ch => ch.Select(s => s[j]).ToArray()).ToArray();
            result.MCMC_Rhat[j] = ConvergenceDiagnostics.Rhat(perChain).Rhat;
            // ESS is summed over the two chains.
            result.MCMC_ESS[j] = perChain.Sum(ch => ConvergenceDiagnostics.EffectiveSampleSize(ch).Ess);
        }
        // DIC = D̄ + pD with D = −2 log L; WAIC from the pointwise log-likelihoods of 500 thinned draws.
        var thin = pooled.Where((_, k) => k % Math.Max(1, pooled.Length / 500) == 0).ToArray();
        double dBar = thin.Average(th => -2 * LogPost(th));
        var meanTh = Enumerable.Range(0, p + 1).Select(j => thin.Average(th => th[j])).ToArray();
        // pD = D̄ − D(θ̄), where θ̄ is the mean of the thinned draws including log σ. With flat
        // priors, −2·LogPost is the deviance.
        result.pDIC = dBar + 2 * LogPost(meanTh);
        result.DIC = dBar + result.pDIC;
        double lppd = 0, pWaic = 0;
        for (int i = 0; i < n; i++)
        {
            var ll = thin.Select(th => LogLikPoint(th, i)).ToArray();
            double m = ll.Max();
            // Log-mean-exp shifted by the maximum, so very negative log-likelihoods do not
            // underflow to log 0.
            lppd += m + Math.Log(ll.Average(v => Math.Exp(v - m)));
            double mu = ll.Average();
            // pWAIC adds each point's sample variance of the log-likelihood across draws.
            pWaic += ll.Sum(v => (v - mu) * (v - mu)) / Math.Max(1, ll.Length - 1);
        }
        result.WAIC = -2 * (lppd - pWaic);
    }

    // ── Residual tests ─────────────────────────────────────────────────────

    /// <summary>Wald–Wolfowitz runs test on the signs of the residuals ordered by x.</summary>
    public static void ComputeRunsTest(NonlinearRegressionResultEntry result, double[] x)
    {
        // Zero residuals carry no sign and are dropped. Tied x keep their input order.
        var signs = x.Select((v, i) => (v, r: result.Residuals[i])).OrderBy(t => t.v).Where(t => t.r != 0).Select(t => t.r > 0).ToArray();
        int nPos = signs.Count(s => s), nNeg = signs.Length - nPos;
        int runs = signs.Length == 0 ? 0 : 1 + Enumerable.Range(1, Math.Max(0, signs.Length - 1)).Count(i => signs[i] != signs[i - 1]);
        result.RunsCount = runs;
        int n = nPos + nNeg;
        // Only RunsCount is set when all signs agree; the test is undefined there.
        if (nPos == 0 || nNeg == 0) return;
        // Example: 5 positive and 5 negative signs give an expected 6 runs and a variance of
        // 2000/900 ≈ 2.22.
        double expected = 1 + 2.0 * nPos * nNeg / n;
        double var = 2.0 * nPos * nNeg * (2.0 * nPos * nNeg - n) / ((double)n * n * (n - 1));
        result.RunsExpected = expected;
        if (var <= 0) return;
        result.RunsTestZ = (runs - expected) / Math.Sqrt(var);
        // Too few runs (systematic deviation) is the alternative.
        result.RunsTestP = Normal.CDF(0, 1, result.RunsTestZ);
    }

    /// <summary>Lack-of-fit F test against pure error from replicate x values.</summary>
    public static void ComputeLackOfFit(NonlinearRegressionResultEntry result, double[] x, double[] y)
    {
        // Replicates are grouped by exact equality of x.
        var groups = x.Select((v, i) => (v, i)).GroupBy(t => t.v).ToList();
        int n = y.Length, p = result.Regression.Coefficients.Length, levels = groups.Count;
        double ssPe = groups.Sum(g => { double m = g.Average(t => y[t.i]); return g.Sum(t => (y[t.i] - m) * (y[t.i] - m)); });
        double sse = result.Residuals.Sum(r => r * r);
        int dfPe = n - levels, dfLof = levels - p;
        result.LackOfFitDfPE = dfPe;
        result.LackOfFitDfLoF = dfLof;
        // Without replicates or with too few distinct x, only the degrees of freedom are reported.
        if (dfPe <= 0 || dfLof <= 0 || ssPe <= 0) return;
        result.LackOfFitF = ((sse - ssPe) / dfLof) / (ssPe / dfPe);
        // An SSE below the pure error gives a negative F, clamped to 0 for p = 1.
        result.LackOfFitP = 1 - FisherSnedecor.CDF(dfLof, dfPe, Math.Max(result.LackOfFitF, 0));
    }

    /// <summary>Durbin–Watson statistic of the residuals ordered by x, with its normal-approximation p.</summary>
    public static void ComputeDurbinWatson(NonlinearRegressionResultEntry result, double[] x)
    {
        var r = x.Select((v, i) => (v, r: result.Residuals[i])).OrderBy(t => t.v).Select(t => t.r).ToArray();
        (result.DurbinWatsonStatistic, result.DurbinWatsonPValue) = RegressionDiagnosticsHelper.ComputeDurbinWatsonSorted(r, r.Select((_, i) => (double)i).ToArray());
    }

    // ── Covariance-based results ───────────────────────────────────────────

    /// <summary>Correlations of the parameter estimates from the covariance matrix.</summary>
    public static void ComputeParameterCorrelation(NonlinearRegressionResultEntry result)
    {
        var c = result.CovarianceMatrix;
        int p = c.GetLength(0);
        var corr = new double[p, p];
        for (int i = 0; i < p; i++)
            for (int j = 0; j < p; j++)
                corr[i, j] = c[i, i] > 0 && c[j, j] > 0 ? c[i, j] / Math.Sqrt(c[i, i] * c[j, j]) : (i == j ? 1 : 0);
        result.ParameterCorrelationMatrix = corr;
    }

    /// <summary>HC3 sandwich standard errors: (J'J)⁻¹ J' diag(e²/(1−h)²) J (J'J)⁻¹.</summary>
    public static void ComputeSandwichHC3(NonlinearRegressionResultEntry result, double[,] jacobian, double[] residuals, int n, int p)
    {
        var j = Matrix<double>.Build.DenseOfArray(jacobian);
        var bread = (j.TransposeThisAndMultiply(j)).Inverse();
        var lev = RegressionDiagnosticsHelper.ComputeLeverage(j, bread, n);
        result.RobustSE = RegressionDiagnosticsHelper.ComputeHC3StandardErrors(j, bread, residuals, lev, n, p);
    }

    /// <summary>Leverage (tangent-plane hat matrix), standardized residuals, Cook's distance and DFFITS.</summary>
    public static void ComputeExtendedInfluence(NonlinearRegressionResultEntry result, double[,] jacobian, double[] residuals, int n, int p, double mse)
    {
        var j = Matrix<double>.Build.DenseOfArray(jacobian);
        var h = RegressionDiagnosticsHelper.ComputeLeverage(j, (j.TransposeThisAndMultiply(j)).Inverse(), n);
        result.Leverage = h;
        result.StandardizedResiduals = RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residuals, h, mse, n);
        result.CooksDistance = RegressionDiagnosticsHelper.ComputeCooksDistance(residuals, h, mse, p, n);
        result.DFFITS = RegressionDiagnosticsHelper.ComputeDFFITS(result.StandardizedResiduals, h, n);
        // Cut-offs 2√(p/n), 2p/n and 4/n. For example, n = 20 and p = 4 give 0.894, 0.4 and 0.2.
        double dfCut = 2 * Math.Sqrt((double)p / n), hCut = 2.0 * p / n, dCut = 4.0 / n;
        result.InfluentialObs = new List<(int, double, double, double, string)>();
        for (int i = 0; i < n; i++)
        {
            var flags = new List<string>();
            if (Math.Abs(result.DFFITS[i]) > dfCut) flags.Add("DFFITS");
            if (result.CooksDistance[i] > dCut) flags.Add("Cook's D");
            if (h[i] > hCut) flags.Add("Leverage");
            if (flags.Count > 0) result.InfluentialObs.Add((i, result.DFFITS[i], result.CooksDistance[i], h[i], "High " + string.Join(", ", flags)));
        }
    }

    /// <summary>Residual-versus-fitted pairs and the normal Q-Q points of the residuals.</summary>
    public static void ComputeResidualPlotData(NonlinearRegressionResultEntry result)
    {
        // Without predictions the fitted values are NaN, but the pairs still line up with the
        // residuals.
        var fitted = result.Predictions ?? result.Residuals.Select(_ => double.NaN).ToArray();
        result.ResidualVsFitted = fitted.Select((f, i) => (f, result.Residuals[i])).ToList();
        int n = result.Residuals.Length;
        result.QQPlotData = result.Residuals.OrderBy(r => r)
            .Select((r, i) => (Normal.InvCDF(0, 1, (i + 1 - 0.375) / (n + 0.25)), r)).ToList();
    }

    private static double PointwiseHalfWidth(double[] x, double[,] cov, NonlinearRegression regression, NonlinearLeastSquares model,
        double rootMse, int dof, double alpha, bool prediction)
    {
        int p = regression.Coefficients.Length;
        var g = new double[p];
        model.Gradient(regression.Coefficients, x, g);
        double q = 0;
        for (int a = 0; a < p; a++)
            for (int b = 0; b < p; b++) q += g[a] * cov[a, b] * g[b];
        // q = g′Cg uses the unscaled covariance, hence the rootMse factor. The max with 0 absorbs
        // negative round-off. The +1 adds the residual variance for prediction bands.
        return TCrit(dof, alpha) * rootMse * Math.Sqrt(Math.Max(q, 0) + (prediction ? 1 : 0));
    }

    /// <summary>Lower bound of the pointwise confidence band of the curve at <paramref name="x"/>.</summary>
    public static double GetPointwiseLowerCI(double[] x, double[,] cov, NonlinearRegression regression, NonlinearLeastSquares model,
        double rootMse, int dof, double alpha)
        => regression.Transform(x) - PointwiseHalfWidth(x, cov, regression, model, rootMse, dof, alpha, false);

    /// <summary>Upper bound of the pointwise confidence band of the curve at <paramref name="x"/>.</summary>
    public static double GetPointwiseUpperCI(double[] x, double[,] cov, NonlinearRegression regression, NonlinearLeastSquares model,
        double rootMse, int dof, double alpha)
        => regression.Transform(x) + PointwiseHalfWidth(x, cov, regression, model, rootMse, dof, alpha, false);

    /// <summary>Pointwise prediction bands (curve uncertainty plus residual scatter) over the function points.</summary>
    public static void ComputePredictionBands(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter,
        double[,] cov, NonlinearLeastSquares model, int dfe)
    {
        var xs = result.FunctionPoints?.Select(t => t.X).ToList() ?? new List<double>();
        result.LowerPredictionBand = new List<XYTuple>();
        result.UpperPredictionBand = new List<XYTuple>();
        foreach (double x in xs)
        {
            var xi = new[] { x };
            double yHat = result.Regression.Transform(xi);
            double half = PointwiseHalfWidth(xi, cov, result.Regression, model, result.RootMSE, dfe, parameter.Alpha, true);
            result.LowerPredictionBand.Add(new XYTuple(x, yHat - half));
            result.UpperPredictionBand.Add(new XYTuple(x, yHat + half));
        }
    }

    /// <summary>Bisection for the x in [from, to] where the fitted curve equals <paramref name="y"/>; NaN without a sign change.</summary>
    public static double FindX(double from, double to, NonlinearRegression regression, double y, double tolerance)
    {
        double F(double x) => regression.Transform(new[] { x }) - y;
        double fa = F(from), fb = F(to);
        // A sign change over the bracket is required; NaN at either end also gives NaN.
        if (double.IsNaN(fa) || double.IsNaN(fb) || fa * fb > 0) return double.NaN;
        if (fa == 0) return from;
        if (fb == 0) return to;
        double a = from, b = to;
        for (int it = 0; it < 200 && Math.Abs(b - a) > tolerance; it++)
        {
            double m = 0.5 * (a + b), fm = F(m);
            if (fm == 0) return m;
            // fa always belongs to the left end a, so it is updated whenever a moves.
            if (fa * fm < 0) { b = m; } else { a = m; fa = fm; }
        }
        return 0.5 * (a + b);
    }

    /// <summary>
    /// The x at the half-way response between the fitted minimum and maximum over the data range,
    /// with its CI from the confidence band crossing the same response.
    /// </summary>
    public static void ComputeED50(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter, double[] x, double[] y)
    {
        double lo = x.Min(), hi = x.Max();
        // 201 points, that is 200 equal steps over the observed x range.
        var grid = Enumerable.Range(0, 201).Select(i => lo + (hi - lo) * i / 200.0).ToArray();
        var fitted = grid.Select(v => result.Regression.Transform(new[] { v })).ToArray();
        double half = 0.5 * (fitted.Min() + fitted.Max());
        int dof = y.Length - result.Regression.Coefficients.Length;
        double Cross(Func<double, double> f)
        {
            // The scan runs from the lowest x, so the first crossing is returned.
            for (int i = 1; i < grid.Length; i++)
            {
                double a = f(grid[i - 1]) - half, b = f(grid[i]) - half;
                if (a == 0) return grid[i - 1];
                if (a * b < 0)
                {
                    double l = grid[i - 1], r = grid[i];
                    // Sixty halvings of one grid cell, keeping the sign change inside [l, r].
                    for (int it = 0; it < 60; it++) { double m = 0.5 * (l + r); if ((f(l) - half) * (f(m) - half) <= 0) r = m; else l = m; }
                    return 0.5 * (l + r);
                }
            }
            return double.NaN;
        }
        result.ED50 = Cross(v => result.Regression.Transform(new[] { v }));
        double b1 = Cross(v => GetPointwiseLowerCI(new[] { v }, result.CovarianceMatrix, result.Regression, result.Model, result.RootMSE, dof, parameter.Alpha));
        double b2 = Cross(v => GetPointwiseUpperCI(new[] { v }, result.CovarianceMatrix, result.Regression, result.Model, result.RootMSE, dof, parameter.Alpha));
        // The band crossings swap order for a decreasing curve, hence min and max. Either one
        // missing gives NaN for both bounds.
        result.ED50_Lower = double.IsNaN(b1) || double.IsNaN(b2) ? double.NaN : Math.Min(b1, b2);
        result.ED50_Upper = double.IsNaN(b1) || double.IsNaN(b2) ? double.NaN : Math.Max(b1, b2);
    }

    // ── Texts ──────────────────────────────────────────────────────────────

    /// <summary>The family's formula with the fitted values put in for the parameter names.</summary>
    public static string BuildFittedEquation(FunctionFamily family, double[] coefficients, int roundTo)
    {
        string eq = family.Term;
        // Longer names first, so "Top" is not replaced inside "TopX".
        foreach (var (name, k) in family.ParameterNames.Select((nm, k) => (nm, k)).OrderByDescending(t => t.nm.Length))
        {
            // Parameter names without a coefficient stay unreplaced.
            if (k >= coefficients.Length) continue;
            // Math.Round accepts only 0–15 digits, hence the clamp. The invariant culture keeps
            // "." as the decimal point.
            string value = Math.Round(coefficients[k], Math.Clamp(roundTo, 0, 15)).ToString(CultureInfo.InvariantCulture);
            // The lookarounds limit the match to whole identifiers.
            eq = System.Text.RegularExpressions.Regex.Replace(eq, @"(?<![A-Za-z0-9_])" + System.Text.RegularExpressions.Regex.Escape(name) + @"(?![A-Za-z0-9_])",
                coefficients[k] < 0 ? "(" + value + ")" : value);
        }
        return "y = " + eq;
    }

    /// <summary>APA-style summary of the fit and its parameter estimates.</summary>
    public static string FormatAPA(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter)
    {
        var ci = CultureInfo.InvariantCulture;
        var names = parameter.FunctionFamily.ParameterNames;
        var sb = new StringBuilder();
        sb.Append(string.Format(ci, "A nonlinear regression ({0}) was fitted{1}, R² = {2:F3}, RMSE = {3:F3}, N = {4}.",
            parameter.FunctionFamily.Name, string.IsNullOrEmpty(result.GroupName) ? "" : " for " + result.GroupName,
            result.R2, result.RootMSE, result.N));
        for (int k = 0; k < result.Regression.Coefficients.Length && k < names.Count; k++)
        {
            double lo = result.LowerCIs != null && k < result.LowerCIs.Count ? result.LowerCIs[k] : double.NaN;
            double hi = result.UpperCIs != null && k < result.UpperCIs.Count ? result.UpperCIs[k] : double.NaN;
            sb.Append(string.Format(ci, " {0} = {1:F3} (SE = {2:F3}, {3:F0}% CI [{4:F3}, {5:F3}]).",
                names[k], result.Regression.Coefficients[k], result.StandardErrors?[k] ?? double.NaN, 100 * (1 - parameter.Alpha), lo, hi));
        }
        return sb.ToString();
    }

    /// <summary>Warnings about the sample size, convergence, the residuals and the parameter uncertainty.</summary>
    public static void ComputeValidationWarnings(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter, int n, int p)
    {
        if (n <= p) result.ValidationWarnings.Add($"Only {n} observations for {p} parameters: the fit has no residual degrees of freedom.");
        else if (n < 3 * p) result.ValidationWarnings.Add($"Few observations ({n}) for {p} parameters; estimates may be unstable.");
        if (!result.HasConverged) result.ValidationWarnings.Add("The fit did not converge.");
        if (result.R2 < 0) result.ValidationWarnings.Add("R² is negative: the model fits worse than a horizontal line.");
        var names = parameter.FunctionFamily.ParameterNames;
        for (int k = 0; k < p && result.StandardErrors != null && k < result.StandardErrors.Length; k++)
        {
            double est = result.Regression.Coefficients[k], se = result.StandardErrors[k];
            if (double.IsNaN(se)) result.ValidationWarnings.Add($"The standard error of {(k < names.Count ? names[k] : "parameter " + k)} could not be computed.");
            else if (est != 0 && se > Math.Abs(est) * 10) result.ValidationWarnings.Add($"{(k < names.Count ? names[k] : "Parameter " + k)} is poorly determined (SE > 10 × |estimate|).");
        }
    }

    /// <summary>One row per residual test that was run: check, statistic, p and a flag.</summary>
    public static void BuildOmnibusSummary(NonlinearRegressionResultEntry result, double alpha)
    {
        var rows = new List<(string check, string factor, double statistic, double pValue, string flag)>();
        // Tests whose p-value is NaN were not run and get no row; "!" marks p < alpha.
        void Add(string check, double stat, double pv) { if (!double.IsNaN(pv)) rows.Add((check, "Residuals", stat, pv, pv < alpha ? "!" : "OK")); }
        Add("Runs test", result.RunsTestZ, result.RunsTestP);
        Add("Lack of fit", result.LackOfFitF, result.LackOfFitP);
        Add("Durbin-Watson", result.DurbinWatsonStatistic, result.DurbinWatsonPValue);
        Add("Replicates test", result.ReplicatesTestF, result.ReplicatesTestP);
        Add("Breusch-Pagan", result.BreuschPaganStat, result.BreuschPaganP);
        if (result.NormalDistributionTestResult is { ShapiroWilksPerformed: true } nd)
            Add("Shapiro-Wilk", nd.ShapiroWilksTestStatistic, nd.ShapiroWilksPValue);
        result.OmnibusSummary = rows;
    }

    /// <summary>Assumption checks (independence, fit adequacy, normality, constant variance) with their conclusions.</summary>
    public static List<(string Statistic, string ValueString, string Conclusion)> BuildAssumptionSummary(NonlinearRegressionResultEntry result, double alpha)
    {
        var ci = CultureInfo.InvariantCulture;
        var list = new List<(string, string, string)>();
        if (!double.IsNaN(result.RunsTestP))
            list.Add(("Runs test", string.Format(ci, "z = {0:F2}, p = {1:F3}", result.RunsTestZ, result.RunsTestP),
                result.RunsTestP < alpha ? "Systematic deviation from the curve" : "No systematic deviation"));
        if (!double.IsNaN(result.LackOfFitP))
            list.Add(("Lack of fit", string.Format(ci, "F({0}, {1}) = {2:F2}, p = {3:F3}", result.LackOfFitDfLoF, result.LackOfFitDfPE, result.LackOfFitF, result.LackOfFitP),
                result.LackOfFitP < alpha ? "Model does not fit adequately" : "Adequate fit"));
        if (!double.IsNaN(result.DurbinWatsonStatistic))
            list.Add(("Durbin-Watson", string.Format(ci, "DW = {0:F2}", result.DurbinWatsonStatistic),
                result.DurbinWatsonPValue < alpha ? "Autocorrelated residuals" : "Independent residuals"));
        if (result.NormalDistributionTestResult is { ShapiroWilksPerformed: true } nd)
            list.Add(("Shapiro-Wilk", string.Format(ci, "W = {0:F3}, p = {1:F3}", nd.ShapiroWilksTestStatistic, nd.ShapiroWilksPValue),
                nd.ShapiroWilksPassed ? "Residuals normal" : "Residuals not normal"));
        if (!double.IsNaN(result.BreuschPaganP))
            list.Add(("Breusch-Pagan", string.Format(ci, "χ² = {0:F2}, p = {1:F3}", result.BreuschPaganStat, result.BreuschPaganP),
                result.BreuschPaganP < alpha ? "Heteroscedastic" : "Constant variance"));
        return list;
    }

    /// <summary>R (nls) and Python (scipy curve_fit) code that refits the model from the fitted start values.</summary>
    public static void GenerateReproductionCode(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter)
    {
        var ci = CultureInfo.InvariantCulture;
        var names = parameter.FunctionFamily.ParameterNames;
        var coefs = result.Regression.Coefficients;
        string rTerm = parameter.FunctionFamily.Term;
        // "R" formatting round-trips each double, so the generated start values equal the fitted
        // ones.
        string starts = string.Join(", ", names.Select((nm, k) => nm + " = " + coefs[k].ToString("R", ci)));
        result.RCode = string.Join("\n",
            $"fit <- nls(y ~ {rTerm}, data = df, start = list({starts}))",
            "summary(fit)",
            "confint(fit)");
        string pyTerm = rTerm.Replace("^", "**");
        foreach (var fn in new[] { "exp", "log10", "log", "sqrt", "sin", "cos", "tan", "abs" })
            pyTerm = System.Text.RegularExpressions.Regex.Replace(pyTerm, @"(?<![A-Za-z0-9_.])" + fn + @"\(", "np." + fn + "(");
        result.PythonCode = string.Join("\n",
            "import numpy as np",
            "from scipy.optimize import curve_fit",
            $"def f(x, {string.Join(", ", names)}):",
            $"    return {pyTerm}",
            $"popt, pcov = curve_fit(f, df['x'], df['y'], p0=[{string.Join(", ", coefs.Select(c => c.ToString("R", ci)))}])");
    }
}
