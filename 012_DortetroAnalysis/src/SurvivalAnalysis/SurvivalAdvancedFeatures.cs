using System.Globalization;
using System.Text;
using Dortetro.Analysis.Bayesian;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace Dortetro.Analysis.SurvivalAnalysis;

/// <summary>
/// The optional parts of the survival analysis that <see cref="SurvivalAnalysisManager"/> runs behind
/// its option flags: stepwise Cox selection, landmark analysis, AFT models, time-dependent AUC,
/// bootstrap hazard-ratio intervals, adjusted survival, NRI, log-log median CIs, Uno's C, competing
/// risks (Aalen–Johansen CIF and Gray's test), the report texts and the risk-score deciles.
/// </summary>
internal static class SurvivalAdvancedFeatures
{
    /// <summary>
    /// Every observation gets this one group label, matching the one-entry group list passed to the
    /// Cox fit.
    /// </summary>
    private const string All = "All";

    // ── Cox helpers ────────────────────────────────────────────────────────

    /// <summary>Fits a Cox model on the given covariates into a scratch result.</summary>
    private static SurvivalAnalysisResult FitCox(double[] times, bool[] events, double[][] x, string[] names,
        string[]? strata, CoxTieMethod tieMethod)
    {
        var obs = times.Select((t, i) => (t, events[i], All)).ToList();
        var scratch = new SurvivalAnalysisResult();
        // Alpha is fixed at 0.05; here only the coefficients, likelihood, AIC and covariate values
        // are read back from the scratch result.
        CoxProportionalHazards.ComputeCoxPH(obs, new List<string> { All }, 0.05, scratch, strata!,
            CoxPenaltyType.None, 0.0, x, names, tieMethod);
        return scratch;
    }

    /// <summary>−2 log L + 2k of the model on <paramref name="columns"/>; the null model has k = 0.</summary>
    private static double Aic(double[] times, bool[] events, double[][] pool, string[] poolNames, List<int> columns,
        string[]? strata, CoxTieMethod tieMethod, ref double nullAic)
    {
        if (columns.Count == 0)
        {
            if (double.IsNaN(nullAic))
            {
                // The null AIC comes from CoxLogLikelihood0 of a one-column fit and is cached in
                // nullAic, so that fit runs at most once. The pool needs at least one column.
                var any = FitCox(times, events, pool.Select(r => new[] { r[0] }).ToArray(), new[] { poolNames[0] }, strata, tieMethod);
                nullAic = -2.0 * any.CoxLogLikelihood0;
            }
            return nullAic;
        }
        var x = pool.Select(r => columns.Select(c => r[c]).ToArray()).ToArray();
        var fit = FitCox(times, events, x, columns.Select(c => poolNames[c]).ToArray(), strata, tieMethod);
        // A failed or non-finite fit scores +∞ and can never win a step.
        return fit.CoxCoefficients == null || double.IsNaN(fit.CoxAIC) ? double.PositiveInfinity : fit.CoxAIC;
    }

    /// <summary>
    /// AIC-based stepwise selection ("Forward", "Backward" or "Both") of Cox covariates, optionally
    /// with the pairwise products of the covariates as candidates. Returns the selected columns.
    /// </summary>
    public static (double[][] SelectedMatrix, string[] SelectedNames) RunStepwiseCox(double[] times, bool[] events,
        double[][] covariates, string[] names, string[]? strata, string method, bool includeInteractions, CoxTieMethod tieMethod)
    {
        int p = names.Length;
        // Rows are copied into lists so appending interaction columns leaves the caller's
        // covariates untouched.
        var pool = covariates.Select(r => r.ToList()).ToList();
        var poolNames = names.ToList();
        // Products are added only for up to 6 covariates, so there are at most 15 extra columns
        // (6·5/2), named "a:b".
        if (includeInteractions && p <= 6)
        {
            for (int a = 0; a < p; a++)
                for (int b = a + 1; b < p; b++)
                {
                    for (int i = 0; i < pool.Count; i++) pool[i].Add(covariates[i][a] * covariates[i][b]);
                    poolNames.Add(names[a] + ":" + names[b]);
                }
        }
        var x = pool.Select(r => r.ToArray()).ToArray();
        var xNames = poolNames.ToArray();
        int m = xNames.Length;

        // Any method other than "Forward" or "Backward", including "Both" or an unknown string,
        // runs both directions.
        bool forward = !string.Equals(method, "Backward", StringComparison.OrdinalIgnoreCase);
        bool backward = !string.Equals(method, "Forward", StringComparison.OrdinalIgnoreCase);
        double nullAic = double.NaN;
        // Forward and Both start empty; Backward starts from the main effects.
        var selected = forward ? new List<int>() : Enumerable.Range(0, p).ToList();
        double current = Aic(times, events, x, xNames, selected, strata, tieMethod, ref nullAic);

        // Each accepted move lowers AIC by more than 1e-9, so no set repeats; the cap only bounds
        // the number of refits.
        for (int step = 0; step < 2 * m + 2; step++)
        {
            double best = current;
            List<int>? bestSet = null;
            if (forward)
                foreach (int c in Enumerable.Range(0, m).Except(selected))
                {
                    var trial = selected.Append(c).ToList();
                    double aic = Aic(times, events, x, xNames, trial, strata, tieMethod, ref nullAic);
                    // Additions and removals compete in one step, and only the single best move is
                    // taken. Gains within 1e-9 keep the current set.
                    if (aic < best - 1e-9) { best = aic; bestSet = trial; }
                }
            if (backward)
                foreach (int c in selected)
                {
                    var trial = selected.Where(s => s != c).ToList();
                    double aic = Aic(times, events, x, xNames, trial, strata, tieMethod, ref nullAic);
                    if (aic < best - 1e-9) { best = aic; bestSet = trial; }
                }
            if (bestSet == null) break;
            selected = bestSet;
            current = best;
        }

        // Returned columns follow pool order, not the order they entered.
        selected.Sort();
        return (x.Select(r => selected.Select(c => r[c]).ToArray()).ToArray(), selected.Select(c => xNames[c]).ToArray());
    }

    private static double[] LinearPredictor(SurvivalAnalysisResult result)
    {
        // Requires a fitted model. Each row's predictor uses its first beta.Length values.
        var beta = result.CoxCoefficients!.Select(c => c.Coefficient).ToArray();
        return result.CoxCovariateValues.Select(r => CoxProportionalHazards.Dot(r, beta, beta.Length)).ToArray();
    }

    /// <summary>Breslow cumulative baseline hazard at each distinct event time (at lp = 0) with its variance term.</summary>
    private static List<(double Time, double H0, double Var)> BreslowBaseline(double[] times, bool[] events, double[] lp)
    {
        var list = new List<(double, double, double)>();
        double h = 0, v = 0;
        // Tied event times form one step with d deaths (Breslow handling of ties).
        foreach (double t in times.Where((_, i) => events[i]).Distinct().OrderBy(t => t))
        {
            int d = times.Where((ti, i) => ti == t && events[i]).Count();
            double riskSum = 0;
            // The risk set is everyone with time ≥ t, so subjects censored at t still count.
            for (int i = 0; i < times.Length; i++) if (times[i] >= t) riskSum += Math.Exp(lp[i]);
            // Only reached when every exp(lp) underflows to zero.
            if (riskSum <= 0) continue;
            h += d / riskSum;
            // Sum of d/R², the baseline part of the variance only.
            v += d / (riskSum * riskSum);
            list.Add((t, h, v));
        }
        return list;
    }

    /// <summary>
    /// Kaplan–Meier step function of <paramref name="data"/> (time, counts-as-event):
    /// S(t) when <c>before</c> is false, S(t−) when it is true.
    /// </summary>
    private static Func<double, bool, double> KmStep(IEnumerable<(double Time, bool IsEvent)> data)
    {
        var d = data.OrderBy(v => v.Time).ToList();
        var times = new List<double>();
        var surv = new List<double>();
        double s = 1;
        int atRisk = d.Count;
        for (int i = 0; i < d.Count;)
        {
            double t = d[i].Time;
            int events = 0, all = 0;
            // Events and censorings at the same time are grouped. atRisk drops only after the
            // step, so those censored at t count as at risk for it.
            while (i < d.Count && d[i].Time == t) { if (d[i].IsEvent) events++; all++; i++; }
            // Steps exist only at event times; e.g. 4 at risk with 1 event turns s = 1 into 0.75.
            if (events > 0 && atRisk > 0) { s *= 1 - (double)events / atRisk; times.Add(t); surv.Add(s); }
            atRisk -= all;
        }
        return (t, before) =>
        {
            int idx = times.BinarySearch(t);
            // With step times [2, 5]: t = 3 misses, ~idx = 1, giving surv[0]; t = 5 with before
            // gives surv[0]; t = 1 gives 1.0.
            int last = idx >= 0 ? (before ? idx - 1 : idx) : ~idx - 1;
            return last >= 0 ? surv[last] : 1.0;
        };
    }

    // ── Landmark, AFT ──────────────────────────────────────────────────────

    /// <summary>Kaplan–Meier per group among those still at risk at the landmark, on time since the landmark.</summary>
    public static void ComputeLandmarkAnalysis(List<(double time, bool evt, string grp)> obs, List<string> groups,
        SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result,
        Func<List<(double time, bool evt, string grp)>, double, SurvivalGroupResult> kaplanMeier)
    {
        double landmark = parameter.LandmarkTime;
        result.LandmarkTime = landmark;
        result.LandmarkGroupResults = new List<SurvivalGroupResult>();
        foreach (var g in groups)
        {
            // Only subjects with time ≥ landmark remain, and time is shifted so the landmark
            // becomes zero.
            var atRisk = obs.Where(o => o.grp == g && o.time >= landmark).Select(o => (o.time - landmark, o.evt, o.grp)).ToList();
            if (atRisk.Count == 0) continue;
            // A non-positive Alpha falls back to 0.05.
            var km = kaplanMeier(atRisk, parameter.Alpha > 0 ? parameter.Alpha : 0.05);
            km.GroupName = g;
            result.LandmarkGroupResults.Add(km);
        }
    }

    /// <summary>
    /// Weibull and log-normal accelerated failure time models with the group dummies as covariates,
    /// fitted by maximum likelihood; Wald SEs from the numerical Hessian.
    /// </summary>
    public static void ComputeAFTModel(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        // Zero or negative times are dropped because log t is needed.
        var data = obs.Where(o => o.time > 0).ToList();
        // Requires at least one more positive time than the k + 2 parameters.
        if (data.Count <= groups.Count + 1) throw new ArgumentException("Too few positive survival times for an AFT model.");
        var logT = data.Select(o => Math.Log(o.time)).ToArray();
        // The first group is the reference level and gets no dummy.
        var dummies = groups.Skip(1).ToList();
        var x = data.Select(o => dummies.Select(d => o.grp == d ? 1.0 : 0.0).ToArray()).ToArray();
        int k = dummies.Count;
        result.AFTResults = new List<AFTModelEntry>();

        foreach (var dist in new[] { "Weibull", "LogNormal" })
        {
            // θ = (μ, β1..βk, log σ); ε = (log t − μ − xβ)/σ.
            double NegLogLik(Vector<double> th)
            {
                double sigma = Math.Exp(th[k + 1]);
                double ll = 0;
                for (int i = 0; i < data.Count; i++)
                {
                    double eta = th[0];
                    for (int j = 0; j < k; j++) eta += th[j + 1] * x[i][j];
                    double z = (logT[i] - eta) / sigma;
                    // Weibull uses the extreme-value log-density z − e^z − log σ, plus the −log t
                    // Jacobian, for events, and log-survival −e^z for censored times. In the
                    // log-normal branch, survival is floored at 1e-300 so log never sees 0.
                    if (dist == "Weibull")
                        ll += data[i].evt ? z - Math.Exp(z) - Math.Log(sigma) - logT[i] : -Math.Exp(z);
                    else
                        ll += data[i].evt ? Normal.PDFLn(0, 1, z) - Math.Log(sigma) - logT[i] : Math.Log(Math.Max(1 - Normal.CDF(0, 1, z), 1e-300));
                }
                return -ll;
            }

            var start = Vector<double>.Build.Dense(k + 2);
            // The start is the mean and sample SD of log t. The SD is floored at 1e-3 so log σ
            // stays finite, and Math.Max guards n = 1.
            start[0] = logT.Average();
            double sd = Math.Sqrt(logT.Select(v => (v - start[0]) * (v - start[0])).Sum() / Math.Max(1, logT.Length - 1));
            start[k + 1] = Math.Log(Math.Max(sd, 1e-3));
            var min = NelderMeadSimplex.Minimum(ObjectiveFunction.Value(NegLogLik), start, 1e-10, 20000);
            var th = min.MinimizingPoint;
            // SEs come from the numerical Hessian of the negative log-likelihood at the optimum.
            // Index 0 is the intercept, so slope j sits at j + 1.
            var ses = LaplaceApproximation.FromNumericalHessian(th.ToArray(), v => NegLogLik(Vector<double>.Build.DenseOfArray(v)), stepFloor: 1e-4).StandardErrors;
            double nll = NegLogLik(th);
            for (int j = 0; j < k; j++)
            {
                double b = th[j + 1], se = ses[j + 1];
                // A zero or negative SE yields a NaN z and a NaN p-value.
                double z = se > 0 ? b / se : double.NaN;
                // The interval is always 95% (z = 1.959964). AIC counts k + 2 parameters; e.g. 3
                // groups give k = 2 and 4 parameters.
                result.AFTResults.Add(new AFTModelEntry
                {
                    Distribution = dist,
                    CovariateName = dummies[j],
                    Coefficient = b,
                    AccelerationFactor = Math.Exp(b),
                    SE = se,
                    PValue = double.IsNaN(z) ? double.NaN : 2 * (1 - Normal.CDF(0, 1, Math.Abs(z))),
                    AFLowerCI = Math.Exp(b - 1.959964 * se),
                    AFUpperCI = Math.Exp(b + 1.959964 * se),
                    LogLikelihood = -nll,
                    AIC = 2 * nll + 2 * (k + 2),
                });
            }
        }
    }

    // ── Discrimination ─────────────────────────────────────────────────────

    /// <summary>Cumulative/dynamic AUC of the Cox risk score at the quartiles of the event times.</summary>
    public static void ComputeTimeDependentAUCMethod(List<(double time, bool evt, string grp)> obs, SurvivalAnalysisResult result)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var lp = LinearPredictor(result);
        var eventTimes = times.Where((_, i) => events[i]).OrderBy(t => t).ToArray();
        result.TimeDependentAUC = new List<(double, double)>();
        if (eventTimes.Length == 0) return;
        foreach (double q in new[] { 0.25, 0.5, 0.75 })
        {
            // The horizon is the event time at index floor(q(n − 1)); e.g. 9 events at q = 0.25
            // take the third smallest.
            double t = eventTimes[(int)Math.Floor(q * (eventTimes.Length - 1))];
            double conc = 0, pairs = 0;
            for (int i = 0; i < times.Length; i++)
            {
                // Cases are events by t. Controls are anyone with time beyond t, whatever their
                // status. A higher lp counts as higher risk, and ties count 0.5.
                if (!(events[i] && times[i] <= t)) continue;
                for (int j = 0; j < times.Length; j++)
                {
                    if (times[j] <= t) continue;
                    pairs++;
                    conc += lp[i] > lp[j] ? 1 : lp[i] == lp[j] ? 0.5 : 0;
                }
            }
            // A horizon with no case–control pair is left out.
            if (pairs > 0) result.TimeDependentAUC.Add((t, conc / pairs));
        }
    }

    /// <summary>Uno's IPCW concordance (censoring distribution by Kaplan–Meier), with a bootstrap SE.</summary>
    public static void ComputeUnosCStatistic(List<(double time, bool evt, string grp)> obs, SurvivalAnalysisResult result)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var lp = LinearPredictor(result);
        result.UnoCStatistic = UnoC(times, events, lp, Enumerable.Range(0, times.Length).ToArray());
        // The fixed seed makes the bootstrap SE repeat across runs.
        var rng = new Random(20240611);
        var boot = new List<double>();
        for (int b = 0; b < 100; b++)
        {
            // Subjects are resampled with replacement, but lp is not refitted, so only the C
            // estimate varies.
            var idx = Enumerable.Range(0, times.Length).Select(_ => rng.Next(times.Length)).ToArray();
            double c = UnoC(times, events, lp, idx);
            // Resamples with no comparable pair give NaN and are dropped.
            if (!double.IsNaN(c)) boot.Add(c);
        }
        result.UnoCStatisticSE = boot.Count > 1 ? Math.Sqrt(boot.Select(c => (c - boot.Average()) * (c - boot.Average())).Sum() / (boot.Count - 1)) : double.NaN;
    }

    private static double UnoC(double[] times, bool[] events, double[] lp, int[] idx)
    {
        // G(t−): Kaplan–Meier of the censoring times.
        var censor = KmStep(idx.Select(i => (times[i], !events[i])));
        double CensorSurvivalBefore(double t) => censor(t, true);
        double num = 0, den = 0;
        foreach (int i in idx.Where(i => events[i]))
        {
            // Each pair gets weight 1/G(T_i−)². A zero G would divide by zero, so that case is
            // skipped.
            double g = CensorSurvivalBefore(times[i]);
            if (g <= 0) continue;
            double w = 1 / (g * g);
            foreach (int j in idx)
            {
                // A pair is comparable only when j's time is strictly later, so tied times are
                // never compared. Repeated bootstrap indices count once per copy.
                if (!(times[i] < times[j])) continue;
                den += w;
                num += w * (lp[i] > lp[j] ? 1 : lp[i] == lp[j] ? 0.5 : 0);
            }
        }
        return den > 0 ? num / den : double.NaN;
    }

    /// <summary>Percentile bootstrap intervals of the hazard ratios (refitting the Cox model per resample).</summary>
    public static void ComputeBootstrapHRCIs(List<(double time, bool evt, string grp)> obs, List<string> groups,
        SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result, CancellationToken cancellationToken)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var x = result.CoxCovariateValues;
        var names = result.CoxCovariateNames;
        int n = times.Length, p = names.Length;
        // At least 50 resamples are drawn, whatever BootstrapCount asks.
        int reps = Math.Max(50, parameter.BootstrapCount);
        var rng = new Random(20240611);
        var draws = Enumerable.Range(0, p).Select(_ => new List<double>()).ToArray();
        for (int b = 0; b < reps; b++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var idx = Enumerable.Range(0, n).Select(_ => rng.Next(n)).ToArray();
            var fit = FitCox(idx.Select(i => times[i]).ToArray(), idx.Select(i => events[i]).ToArray(),
                idx.Select(i => x[i]).ToArray(), names, null, parameter.TieMethod);
            // Resamples whose fit fails or loses a covariate are skipped. Non-finite coefficients
            // are also dropped, so columns can end with different draw counts.
            if (fit.CoxCoefficients == null || fit.CoxCoefficients.Count != p) continue;
            for (int j = 0; j < p; j++)
                if (double.IsFinite(fit.CoxCoefficients[j].Coefficient)) draws[j].Add(fit.CoxCoefficients[j].Coefficient);
        }
        double alpha = parameter.Alpha > 0 ? parameter.Alpha : 0.05;
        result.BootstrapHRCIs = new List<BootstrapHREntry>();
        for (int j = 0; j < p; j++)
        {
            var d = draws[j].OrderBy(v => v).ToArray();
            // A covariate with fewer than two draws gets no row.
            if (d.Length < 2) continue;
            double mean = d.Average();
            // Percentiles are taken on the log-HR scale. With 100 draws and alpha 0.05,
            // floor(0.025·99) = 2 and ceil(0.975·99) = 97, the 3rd and 98th sorted values, then
            // exponentiated. The SE stays on the log scale.
            result.BootstrapHRCIs.Add(new BootstrapHREntry
            {
                CovariateName = names[j],
                HR = result.CoxCoefficients![j].HazardRatio,
                BootstrapCILower = Math.Exp(d[(int)Math.Floor(alpha / 2 * (d.Length - 1))]),
                BootstrapCIUpper = Math.Exp(d[(int)Math.Ceiling((1 - alpha / 2) * (d.Length - 1))]),
                BootstrapSE = Math.Sqrt(d.Sum(v => (v - mean) * (v - mean)) / (d.Length - 1)),
            });
        }
    }

    /// <summary>Cox-adjusted survival at the mean covariate values (Breslow baseline, log-scale band).</summary>
    public static void ComputeAdjustedSurvivalCurves(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        var lp = LinearPredictor(result);
        var beta = result.CoxCoefficients!.Select(c => c.Coefficient).ToArray();
        int p = beta.Length;
        // Covariate means per column, so the curve is that of an average-profile subject.
        var meanX = Enumerable.Range(0, p).Select(j => result.CoxCovariateValues.Average(r => r[j])).ToArray();
        double lpMean = CoxProportionalHazards.Dot(meanX, beta, p);
        result.AdjustedSurvivalCurve = new List<(double, double, double, double)>();
        // The baseline uses the fitted lp, so H0 is at lp = 0 and is then scaled by exp(lpMean).
        foreach (var (t, h0, v) in BreslowBaseline(result.CoxTimes, result.CoxEvents, lp))
        {
            double h = h0 * Math.Exp(lpMean);
            double se = Math.Sqrt(v) * Math.Exp(lpMean);
            // S = exp(−H). Adding 1.96 SE to H gives the lower limit. Subtracting it, floored at
            // zero, gives the upper limit, which therefore never exceeds 1.
            result.AdjustedSurvivalCurve.Add((t, Math.Exp(-h), Math.Exp(-(h + 1.959964 * se)), Math.Exp(-Math.Max(0, h - 1.959964 * se))));
        }
    }

    /// <summary>
    /// Continuous (category-free) net reclassification improvement of the full Cox model over the model
    /// without its last covariate (over the null model when there is one covariate), at the median
    /// follow-up time.
    /// </summary>
    public static void ComputeNRI(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var lpNew = LinearPredictor(result);
        int p = result.CoxCovariateNames.Length;
        double[] lpOld;
        if (p >= 2)
        {
            // The reduced model drops the last column and always uses Efron ties, whatever the
            // main fit used.
            var reduced = FitCox(times, events, result.CoxCovariateValues.Select(r => r.Take(p - 1).ToArray()).ToArray(),
                result.CoxCovariateNames.Take(p - 1).ToArray(), null, CoxTieMethod.Efron);
            lpOld = LinearPredictor(reduced);
        }
        else
        {
            // With one covariate the old model is the null model, with lp = 0 for everyone.
            lpOld = new double[times.Length];
        }
        // Risk by t*: 1 − S0(t*)^exp(lp); the two models are compared on their own baselines.
        double tStar = times.OrderBy(t => t).ElementAt(times.Length / 2);
        // With no event by t*, LastOrDefault yields a default tuple with H0 = 0, so every risk is
        // 0.
        double h0New = BreslowBaseline(times, events, lpNew).LastOrDefault(b => b.Time <= tStar).H0;
        double h0Old = BreslowBaseline(times, events, lpOld).LastOrDefault(b => b.Time <= tStar).H0;
        // The baseline is chosen by array reference, so lpNew must be the very instance passed
        // here.
        double Risk(double[] lp, int i) => 1 - Math.Exp(-(lp == lpNew ? h0New : h0Old) * Math.Exp(lp[i]));
        int nE = 0, nNe = 0, upE = 0, downE = 0, upNe = 0, downNe = 0;
        for (int i = 0; i < times.Length; i++)
        {
            bool isEvent = events[i] && times[i] <= tStar;
            bool isNonEvent = times[i] > tStar;
            // Subjects censored at or before t* are neither events nor non-events and are left
            // out.
            if (!isEvent && !isNonEvent) continue;
            double diff = Risk(lpNew, i) - Risk(lpOld, i);
            // Differences within 1e-12 count as no change.
            int up = diff > 1e-12 ? 1 : 0, down = diff < -1e-12 ? 1 : 0;
            if (isEvent) { nE++; upE += up; downE += down; }
            else { nNe++; upNe += up; downNe += down; }
        }
        if (nE == 0 || nNe == 0) throw new ArgumentException("NRI needs events before and survivors after the median time.");
        result.NRIEvents = (double)(upE - downE) / nE;
        // For non-events a move down is the improvement, hence down − up.
        result.NRINonEvents = (double)(downNe - upNe) / nNe;
        result.NRI = result.NRIEvents + result.NRINonEvents;
        // Per class the variance is (up + down)/n². E.g. nE = 10, upE = 6, downE = 2 gives
        // NRIEvents 0.4 and 0.08 for that part.
        double var = (double)(upE + downE) / nE / nE + (double)(upNe + downNe) / nNe / nNe;
        result.NRIPValue = var > 0 ? 2 * (1 - Normal.CDF(0, 1, Math.Abs(result.NRI) / Math.Sqrt(var))) : double.NaN;
    }

    /// <summary>Kaplan–Meier median per group with a Brookmeyer–Crowley CI on the log(−log) scale.</summary>
    public static void ComputeMedianSurvivalsLogTransform(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        result.MedianSurvivalsLogTransform = new List<MedianSurvivalEntry>();
        foreach (var g in groups)
        {
            var grpObs = obs.Where(o => o.grp == g).ToList();
            if (grpObs.Count == 0) continue;
            double s = 1, greenwood = 0;
            double median = double.NaN, lower = double.NaN, upper = double.NaN;
            foreach (double t in grpObs.Where(o => o.evt).Select(o => o.time).Distinct().OrderBy(t => t))
            {
                int nRisk = grpObs.Count(o => o.time >= t);
                int d = grpObs.Count(o => o.time == t && o.evt);
                s *= 1 - (double)d / nRisk;
                // A step where all at risk die makes s = 0 and adds nothing, which avoids division
                // by zero.
                if (nRisk > d) greenwood += d / ((double)nRisk * (nRisk - d));
                double lo = 0, hi = s;
                if (s > 0 && s < 1)
                {
                    // This is the SE of log(−log S) from Greenwood. The band is s^exp(±1.96·SE),
                    // so lo ≤ s ≤ hi.
                    double se = Math.Sqrt(greenwood) / Math.Abs(Math.Log(s));
                    lo = Math.Pow(s, Math.Exp(1.959964 * se));
                    hi = Math.Pow(s, Math.Exp(-1.959964 * se));
                }
                // Each limit is the first event time at which its curve reaches 0.5. Since lo ≤ s
                // ≤ hi, lower ≤ median ≤ upper, and any limit never reached stays NaN.
                if (double.IsNaN(median) && s <= 0.5) median = t;
                if (double.IsNaN(lower) && lo <= 0.5) lower = t;
                if (double.IsNaN(upper) && hi <= 0.5) upper = t;
            }
            result.MedianSurvivalsLogTransform.Add(new MedianSurvivalEntry { GroupName = g, Median = median, LowerCI = lower, UpperCI = upper });
        }
    }

    // ── Competing risks ────────────────────────────────────────────────────

    /// <summary>
    /// Aalen–Johansen cumulative incidence per event type and group, with its delta-method variance,
    /// and Gray's test comparing the groups' subdistribution hazards of the first event type.
    /// </summary>
    public static void ComputeExtendedCompetingRisks(List<(double time, bool evt, string grp)> obs, List<string> groups,
        SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result)
    {
        var types = parameter.CompetingRiskEventTypes;
        var rawTimes = parameter.TimeValues;
        // Event types must align by index with the raw times; type 0 means censored.
        if (types == null || types.Length != rawTimes.Count) throw new ArgumentException("Competing-risk event types do not match the times.");
        // NaN times are dropped, and rows beyond the group labels fall into "All".
        var data = Enumerable.Range(0, rawTimes.Count).Where(i => !double.IsNaN(rawTimes[i]))
            .Select(i => (time: rawTimes[i], type: types[i], grp: parameter.GroupLabels.Count > i ? parameter.GroupLabels[i] : All)).ToList();
        // Only positive types are events; type 0 and below only sit in the risk sets.
        var eventTypes = data.Where(d => d.type > 0).Select(d => d.type).Distinct().OrderBy(v => v).ToList();
        result.CIFTable = new List<CIFTableEntry>();
        // Existing curves are kept; only the "group | type" keys recomputed here are replaced.
        result.CIFData ??= new Dictionary<string, List<(double Time, double CIF)>>();

        foreach (var g in groups)
        {
            var gd = data.Where(d => d.grp == g).ToList();
            foreach (int type in eventTypes)
            {
                double s = 1, cif = 0;
                var curve = new List<(double Time, double CIF)>();
                var steps = new List<(int N, int D, int Dk, double SPrev, double F)>();
                // Steps come at times of any event type, so the CIF stays flat where only other
                // causes occur.
                foreach (double t in gd.Where(d => d.type > 0).Select(d => d.time).Distinct().OrderBy(t => t))
                {
                    int nRisk = gd.Count(d => d.time >= t);
                    int dAll = gd.Count(d => d.time == t && d.type > 0);
                    int dType = gd.Count(d => d.time == t && d.type == type);
                    // The increment uses S(t−) before this step's update. E.g. with 10 at risk, 2
                    // events of which 1 is this type, and s = 1: cif += 0.1, then s = 0.8.
                    cif += s * dType / nRisk;
                    steps.Add((nRisk, dAll, dType, s, cif));
                    s *= 1 - (double)dAll / nRisk;
                    curve.Add((t, cif));
                    // Delta-method variance (Collett): over the steps up to t, the Greenwood part of S,
                    // the step's own binomial part and twice their covariance.
                    double var = 0;
                    foreach (var st in steps)
                    {
                        double gap = cif - st.F;
                        if (st.N > st.D) var += gap * gap * st.D / ((double)st.N * (st.N - st.D));
                        var += st.SPrev * st.SPrev * st.Dk * (st.N - st.Dk) / ((double)st.N * st.N * st.N)
                            - 2 * gap * st.SPrev * st.Dk / ((double)st.N * st.N);
                    }
                    result.CIFTable.Add(new CIFTableEntry { Time = t, EventType = type.ToString(CultureInfo.InvariantCulture), Group = g, CIF = cif, Variance = var });
                }
                result.CIFData[g + " | " + type.ToString(CultureInfo.InvariantCulture)] = curve;
            }
        }

        // Gray's test covers only the smallest event type and needs two groups.
        if (groups.Count >= 2 && eventTypes.Count >= 1)
            GrayTest(data, groups, eventTypes[0], result);
    }

    private static void GrayTest(List<(double time, int type, string grp)> data, List<string> groups, int type, SurvivalAnalysisResult result)
    {
        int k = groups.Count;
        // Censoring survival per group, for the weights of subjects who failed from another cause.
        var censorKm = groups.ToDictionary(g => g, g => KmStep(data.Where(d => d.grp == g).Select(d => (d.time, d.type == 0))));
        double CensorSurv(string g, double t) => censorKm[g](t, false);
        var u = new double[k];
        var v = Matrix<double>.Build.Dense(k, k);
        foreach (double t in data.Where(d => d.type == type).Select(d => d.time).Distinct().OrderBy(t => t))
        {
            var risk = new double[k];
            var dg = new double[k];
            for (int gi = 0; gi < k; gi++)
            {
                // G(t−) is read as G just before t.
                double gT = CensorSurv(groups[gi], t - 1e-12);
                foreach (var d in data.Where(d => d.grp == groups[gi]))
                {
                    // Subjects still at risk count 1. Those who failed from another cause before t
                    // stay in with weight G(t−)/G(T_i), while those censored before t drop out.
                    if (d.time >= t) risk[gi] += 1;
                    else if (d.type > 0 && d.type != type)
                    {
                        double gTi = CensorSurv(groups[gi], d.time);
                        if (gTi > 0) risk[gi] += gT / gTi;
                    }
                    if (d.time == t && d.type == type) dg[gi] += 1;
                }
            }
            double rTot = risk.Sum(), dTot = dg.Sum();
            // A weighted risk set of 1 or less is skipped because the variance divides by rTot −
            // 1.
            if (rTot <= 1) continue;
            for (int a = 0; a < k; a++)
            {
                u[a] += dg[a] - dTot * risk[a] / rTot;
                for (int b = 0; b < k; b++)
                    v[a, b] += dTot * (rTot - dTot) / (rTot - 1) * (risk[a] / rTot) * ((a == b ? 1 : 0) - risk[b] / rTot);
            }
        }
        // Scores sum to zero over the groups and V is singular, so the last group is dropped,
        // leaving k − 1 df.
        var u1 = Vector<double>.Build.DenseOfArray(u.Take(k - 1).ToArray());
        var v1 = v.SubMatrix(0, k - 1, 0, k - 1);
        result.GrayTestDf = k - 1;
        result.GrayTestStatistic = u1 * v1.Inverse() * u1;
        result.GrayTestPValue = 1 - ChiSquared.CDF(k - 1, result.GrayTestStatistic);
    }

    // ── Texts and tables ───────────────────────────────────────────────────

    /// <summary>Checks of the proportional-hazards, censoring and events-per-variable assumptions.</summary>
    public static void GenerateAssumptionSummary(List<(double time, bool evt, string grp)> obs, SurvivalAnalysisResult result)
    {
        var list = new List<(string Assumption, string Test, string Conclusion)>();
        // Proportional hazards is judged against a fixed 0.05.
        if (!double.IsNaN(result.GlobalPHPValue))
            list.Add(("Proportional hazards", $"Schoenfeld global χ² = {result.GlobalPHChi2:F2}, p = {result.GlobalPHPValue:F3}",
                result.GlobalPHPValue < 0.05 ? "Violated" : "Met"));
        int events = obs.Count(o => o.evt);
        // An empty input counts as 0% censored.
        double censored = obs.Count == 0 ? 0 : 1.0 - (double)events / obs.Count;
        list.Add(("Censoring", $"{censored:P0} censored", censored > 0.5 ? "Heavy censoring" : "Acceptable"));
        if (result.CoxCoefficients is { Count: > 0 } coefs)
        {
            // Events per coefficient; a value below 10 is flagged.
            double epv = (double)events / coefs.Count;
            list.Add(("Events per variable", $"EPV = {epv:F1}", epv < 10 ? "Low (< 10)" : "Adequate"));
        }
        result.AssumptionSummary = list;
    }

    /// <summary>APA-style report of the medians, the log-rank test and the Cox hazard ratios.</summary>
    public static void GenerateAPAText(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(string.Format(ci, "Kaplan–Meier survival was estimated for {0} observations ({1} events)", obs.Count, obs.Count(o => o.evt)));
        sb.Append(groups.Count > 1 ? string.Format(ci, " in {0} groups. ", groups.Count) : ". ");
        foreach (var g in result.GroupResults)
            sb.Append(string.Format(ci, "Median survival in {0} was {1}. ", g.GroupName,
                double.IsNaN(g.MedianSurvival) ? "not reached" : g.MedianSurvival.ToString("F2", ci)));
        if (!double.IsNaN(result.LogRankChiSquared))
            sb.Append(string.Format(ci, "The log-rank test gave χ²({0}) = {1:F2}, p {2}. ", result.LogRankDf, result.LogRankChiSquared, FormatP(result.LogRankPValue)));
        if (result.CoxCoefficients != null)
            foreach (var c in result.CoxCoefficients)
                sb.Append(string.Format(ci, "For {0}, HR = {1:F2}, 95% CI [{2:F2}, {3:F2}], p {4}. ", c.Name, c.HazardRatio, c.HRLowerCI, c.HRUpperCI, FormatP(c.PValue)));
        result.APAText = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// E.g. 0.042 prints "= .042", and anything under 0.001 prints "&lt; .001".
    /// </summary>
    private static string FormatP(double p) => p < 0.001 ? "< .001" : "= " + p.ToString("F3", CultureInfo.InvariantCulture).TrimStart('0');

    /// <summary>Kaplan–Meier survival with its CI per group at the user's time points (comma or semicolon separated).</summary>
    public static void ComputeCustomTimepoints(SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result)
    {
        // Commas, semicolons and spaces all separate values. Invariant culture means '.' decimals,
        // and an unparsable value throws.
        result.CustomTimepoints = parameter.CustomTimepoints
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).OrderBy(t => t).ToList();
        result.CustomTimepointResults = new List<(string, double, double, double, double)>();
        foreach (var g in result.GroupResults)
            foreach (double t in result.CustomTimepoints)
            {
                // This takes the last table row at or before t. Before the first row, survival and
                // both limits are 1.
                var row = g.Table.LastOrDefault(e => e.Time <= t);
                result.CustomTimepointResults.Add(row == null
                    ? (g.GroupName, t, 1.0, 1.0, 1.0)
                    : (g.GroupName, t, row.SurvivalProbability, row.LowerCI, row.UpperCI));
            }
    }

    /// <summary>Schoenfeld residuals (x minus its risk-set mean) against time and martingale residuals against the first covariate.</summary>
    public static void GenerateDiagnosticPlotData(SurvivalAnalysisResult result)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var x = result.CoxCovariateValues;
        var lp = LinearPredictor(result);
        int p = result.CoxCovariateNames.Length;
        result.SchoenfeldPlotData = new List<(double, double, string)>();
        for (int i = 0; i < times.Length; i++)
        {
            if (!events[i]) continue;
            double wSum = 0;
            var xBar = new double[p];
            for (int j = 0; j < times.Length; j++)
            {
                // The risk set is time ≥ the event time, and xBar / wSum is the exp(lp)-weighted
                // mean.
                if (times[j] < times[i]) continue;
                double w = Math.Exp(lp[j]);
                wSum += w;
                for (int c = 0; c < p; c++) xBar[c] += w * x[j][c];
            }
            for (int c = 0; c < p; c++)
                result.SchoenfeldPlotData.Add((times[i], x[i][c] - xBar[c] / wSum, result.CoxCovariateNames[c]));
        }
        // Pairs the first covariate with the residuals, truncated to the shorter array.
        if (result.MartingaleResiduals != null)
            result.MartingalePlotData = Enumerable.Range(0, Math.Min(times.Length, result.MartingaleResiduals.Length))
                .Select(i => (x[i][0], result.MartingaleResiduals[i])).ToList();
    }

    /// <summary>R (survival) and Python (lifelines) code that repeats the analysis.</summary>
    public static void GenerateReproductionCode(SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result)
    {
        string time = parameter.TimeColumnName ?? "time", evt = parameter.EventColumnName ?? "event";
        // An empty group name counts as no group. This gives an intercept-only fit and no log-rank
        // or Cox line.
        string grp = string.IsNullOrEmpty(parameter.GroupColumnName) ? null! : parameter.GroupColumnName;
        string rhs = grp ?? "1";
        // Missing group lines become empty strings, and only trailing newlines are trimmed.
        result.RCode = string.Join("\n",
            "library(survival)",
            $"fit <- survfit(Surv(`{time}`, `{evt}`) ~ {(grp == null ? "1" : $"`{grp}`")}, data = df)",
            "summary(fit)",
            grp == null ? "" : $"survdiff(Surv(`{time}`, `{evt}`) ~ `{grp}`, data = df)",
            grp == null ? "" : $"summary(coxph(Surv(`{time}`, `{evt}`) ~ `{grp}`, data = df))").TrimEnd('\n');
        result.PythonCode = string.Join("\n",
            "from lifelines import KaplanMeierFitter, CoxPHFitter",
            "kmf = KaplanMeierFitter()",
            $"kmf.fit(df['{time}'], event_observed=df['{evt}'])",
            grp == null ? "" : $"cph = CoxPHFitter().fit(pd.get_dummies(df[['{time}', '{evt}', '{rhs}']], drop_first=True), duration_col='{time}', event_col='{evt}')").TrimEnd('\n');
    }

    /// <summary>Observed against Breslow-expected events per decile of the Cox risk score.</summary>
    public static void ComputeRiskScoreDeciles(List<(double time, bool evt, string grp)> obs, SurvivalAnalysisResult result)
    {
        var times = result.CoxTimes;
        var events = result.CoxEvents;
        var lp = LinearPredictor(result);
        var baseline = BreslowBaseline(times, events, lp);
        double H0(double t) => baseline.LastOrDefault(b => b.Time <= t).H0;
        // Sorted by ascending lp, so decile 1 has the lowest risk.
        var order = Enumerable.Range(0, times.Length).OrderBy(i => lp[i]).ToArray();
        result.RiskDeciles = new List<RiskDecileEntry>();
        for (int d = 0; d < 10; d++)
        {
            // The cut points are floor(d·n/10). n = 25 gives sizes 2, 3, 2, 3, …; with n < 10 some
            // deciles are empty and skipped.
            var members = order.Skip(d * order.Length / 10).Take((d + 1) * order.Length / 10 - d * order.Length / 10).ToArray();
            if (members.Length == 0) continue;
            var dObs = members.Select(i => (times[i], events[i], All)).ToList();
            double median = double.NaN, s = 1;
            foreach (double t in dObs.Where(o => o.Item2).Select(o => o.Item1).Distinct().OrderBy(t => t))
            {
                s *= 1 - (double)dObs.Count(o => o.Item1 == t && o.Item2) / dObs.Count(o => o.Item1 >= t);
                // The median is the first event time where the decile's Kaplan–Meier curve reaches
                // 0.5, and NaN otherwise.
                if (s <= 0.5) { median = t; break; }
            }
            // Expected events are H0 at each subject's own time times exp(lp), with H0 = 0 before
            // the first event time.
            result.RiskDeciles.Add(new RiskDecileEntry
            {
                Decile = d + 1,
                N = members.Length,
                ObservedEvents = members.Count(i => events[i]),
                ExpectedEvents = members.Sum(i => H0(times[i]) * Math.Exp(lp[i])),
                MeanRiskScore = members.Average(i => lp[i]),
                MedianSurvival = median,
            });
        }
    }
}
