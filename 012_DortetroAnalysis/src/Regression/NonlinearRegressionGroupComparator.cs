using System.Globalization;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Comparisons between the per-group nonlinear fits: the extra-sum-of-squares F test (one curve for
/// all groups against one per group), per-parameter pairwise tests, EC50 ratios, relative potency,
/// a two-stage mixed-effects summary and Schild analysis, plus the nested-model F test.
/// </summary>
internal static class NonlinearRegressionGroupComparator
{
    private static List<NonlinearRegressionResultEntry> Fitted(NonlinearRegressionResult result)
        => result.GroupResults.Where(g => g.Regression?.Coefficients != null && g.Residuals != null && g.StandardErrors != null).ToList();

    private static double Rss(NonlinearRegressionResultEntry g) => g.Residuals.Sum(r => r * r);

    private static int Df(NonlinearRegressionResultEntry g) => g.Residuals.Length - g.Regression.Coefficients.Length;

    /// <summary>Extra-sum-of-squares F test of F = ((SS_simple − SS_complex)/(df_simple − df_complex)) / (SS_complex/df_complex).</summary>
    public static NonlinearModelComparisonResult CompareModels(string complexName, int kComplex, double ssComplex, int dfComplex,
        string simpleName, int kSimple, double ssSimple, int dfSimple)
    {
        int dfn = dfSimple - dfComplex;
        var r = new NonlinearModelComparisonResult
        {
            ModelName1 = complexName,
            parameterCount1 = kComplex,
            ModelName2 = simpleName,
            parameterCount2 = kSimple,
            NullHypothesis = simpleName,
            AlternativeHypothesis = complexName,
            DFn = dfn,
            DFd = dfComplex,
            F = double.NaN,
            PValue = double.NaN,
        };
        if (dfn <= 0 || dfComplex <= 0 || ssComplex <= 0) return r;
        r.F = ((ssSimple - ssComplex) / dfn) / (ssComplex / dfComplex);
        r.PValue = 1 - FisherSnedecor.CDF(dfn, dfComplex, Math.Max(r.F, 0));
        return r;
    }

    /// <summary>Is one curve enough for all groups? Pooled fit against the separate group fits.</summary>
    public static NonlinearGroupComparisonResults PNonlinearGroupComparison(NonlinearRegressionParameter parameter, NonlinearRegressionResult result)
    {
        var groups = Fitted(result);
        var comparison = new NonlinearGroupComparisonResults { NullHypothesis = "One curve for all data sets", F = double.NaN, PValue = double.NaN };
        if (groups.Count < 2) return comparison;
        var tuples = parameter.XYTuples.Where(t => !t.XMissing && !t.YMissing && groups.Any(g => g.GroupName == t.Group)).ToList();
        var x = tuples.Select(t => new[] { t.X }).ToArray();
        var y = tuples.Select(t => t.Y).ToArray();
        var family = parameter.FunctionFamily;
        // The pooled fit starts from the mean of the group estimates.
        var start = Enumerable.Range(0, groups[0].Regression.Coefficients.Length).Select(j => groups.Average(g => g.Regression.Coefficients[j])).ToArray();
        var model = RegressionUtils.GetNonlinearLeastSquaresModel(family.Term, start, family.ParameterNames.ToArray(), "x",
            parameter.MaxIterations, parameter.Tolerance);
        var pooled = model.Learn(x, y);
        double ssPooled = y.Select((v, i) => Math.Pow(v - pooled.Transform(x[i]), 2)).Sum();
        int k = start.Length;
        var c = CompareModels("Separate curves", k * groups.Count, groups.Sum(Rss), groups.Sum(Df), "One curve", k, ssPooled, y.Length - k);
        comparison.F = c.F;
        comparison.PValue = c.PValue;
        comparison.DFn = c.DFn;
        comparison.DFd = c.DFd;
        return comparison;
    }

    /// <summary>
    /// For every parameter and pair of groups, F(1, df1 + df2) = (θ1 − θ2)² / (SE1² + SE2²), with Holm
    /// adjustment over the pairs of each parameter.
    /// </summary>
    public static List<PairwiseGroupTestResult> ComputePairwiseGroupTests(NonlinearRegressionParameter parameter, NonlinearRegressionResult result)
    {
        var groups = Fitted(result);
        var names = parameter.FunctionFamily.ParameterNames;
        var list = new List<PairwiseGroupTestResult>();
        for (int j = 0; j < names.Count; j++)
        {
            var forParam = new List<PairwiseGroupTestResult>();
            for (int a = 0; a < groups.Count; a++)
                for (int b = a + 1; b < groups.Count; b++)
                {
                    var ga = groups[a];
                    var gb = groups[b];
                    if (j >= ga.Regression.Coefficients.Length || j >= gb.Regression.Coefficients.Length) continue;
                    double diff = ga.Regression.Coefficients[j] - gb.Regression.Coefficients[j];
                    double var = ga.StandardErrors[j] * ga.StandardErrors[j] + gb.StandardErrors[j] * gb.StandardErrors[j];
                    int df = Df(ga) + Df(gb);
                    double f = var > 0 ? diff * diff / var : double.NaN;
                    forParam.Add(new PairwiseGroupTestResult
                    {
                        Group1 = ga.GroupName,
                        Group2 = gb.GroupName,
                        ParameterName = names[j],
                        FStatistic = f,
                        PValue = double.IsNaN(f) || df <= 0 ? double.NaN : 1 - FisherSnedecor.CDF(1, df, f),
                    });
                }
            // Holm step-down.
            var ordered = forParam.Where(t => !double.IsNaN(t.PValue)).OrderBy(t => t.PValue).ToList();
            double running = 0;
            for (int r = 0; r < ordered.Count; r++)
            {
                running = Math.Max(running, Math.Min(1, ordered[r].PValue * (ordered.Count - r)));
                ordered[r].PValueAdjusted = running;
            }
            foreach (var t in forParam)
            {
                if (double.IsNaN(t.PValue)) t.PValueAdjusted = double.NaN;
                t.IsSignificant = t.PValueAdjusted < parameter.Alpha;
            }
            list.AddRange(forParam);
        }
        return list;
    }

    /// <summary>Index of the EC50 parameter and whether it is on the log10 scale (name starting with l/log).</summary>
    private static (int Index, bool IsLog) Ec50Parameter(NonlinearRegressionParameter parameter)
    {
        var names = parameter.FunctionFamily.ParameterNames;
        int idx = names.FindIndex(n => n.Contains("EC50", StringComparison.OrdinalIgnoreCase) || n.Contains("IC50", StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return (-1, false);
        string nm = names[idx];
        return (idx, nm.StartsWith("l", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>log10 EC50 and its SE for one group (delta method when fitted on the linear scale).</summary>
    private static (double LogEc50, double Se) LogEc50(NonlinearRegressionResultEntry g, int idx, bool isLog)
    {
        double est = g.Regression.Coefficients[idx], se = g.StandardErrors[idx];
        return isLog ? (est, se) : (Math.Log10(est), se / (est * Math.Log(10)));
    }

    /// <summary>Pairwise EC50 ratios with a Wald F test on the log scale.</summary>
    public static void ComputeEC50RatioTests(NonlinearRegressionResult result, NonlinearRegressionParameter parameter)
    {
        var (idx, isLog) = Ec50Parameter(parameter);
        result.EC50RatioTests = new List<(string, string, double, double, double, double, double)>();
        if (idx < 0) return;
        var groups = Fitted(result);
        for (int a = 0; a < groups.Count; a++)
            for (int b = a + 1; b < groups.Count; b++)
            {
                var (la, sa) = LogEc50(groups[a], idx, isLog);
                var (lb, sb) = LogEc50(groups[b], idx, isLog);
                double var = sa * sa + sb * sb;
                double f = var > 0 ? (la - lb) * (la - lb) / var : double.NaN;
                int df = Df(groups[a]) + Df(groups[b]);
                double p = double.IsNaN(f) || df <= 0 ? double.NaN : 1 - FisherSnedecor.CDF(1, df, f);
                result.EC50RatioTests.Add((groups[a].GroupName, groups[b].GroupName, f, p, Math.Pow(10, la), Math.Pow(10, lb), Math.Pow(10, la - lb)));
            }
    }

    /// <summary>Potency of each group relative to the first: EC50_ref / EC50_group with a 95% CI on the log scale.</summary>
    public static void ComputeRelativePotency(NonlinearRegressionResult result, NonlinearRegressionParameter parameter)
    {
        var (idx, isLog) = Ec50Parameter(parameter);
        result.RelativePotencyResults = new List<(string, string, double, double, double)>();
        var groups = Fitted(result);
        if (idx < 0 || groups.Count < 2) return;
        var (lRef, sRef) = LogEc50(groups[0], idx, isLog);
        foreach (var g in groups.Skip(1))
        {
            var (l, s) = LogEc50(g, idx, isLog);
            double logRp = lRef - l, se = Math.Sqrt(sRef * sRef + s * s);
            result.RelativePotencyResults.Add((g.GroupName, groups[0].GroupName, Math.Pow(10, logRp),
                Math.Pow(10, logRp - 1.959964 * se), Math.Pow(10, logRp + 1.959964 * se)));
        }
    }

    /// <summary>
    /// Two-stage mixed-effects summary: the fixed effects are the means of the group estimates, and
    /// the random-effect variance is their between-group variance minus the mean sampling variance.
    /// </summary>
    public static void ComputeMixedEffects(NonlinearRegressionResult result, NonlinearRegressionParameter parameter)
    {
        var groups = Fitted(result);
        if (groups.Count < 2) return;
        int p = groups.Min(g => g.Regression.Coefficients.Length);
        result.FixedEffects = new double[p];
        result.FixedEffectsSE = new double[p];
        result.RandomEffectVariance = new double[p];
        for (int j = 0; j < p; j++)
        {
            var est = groups.Select(g => g.Regression.Coefficients[j]).ToArray();
            double mean = est.Average();
            double between = est.Sum(e => (e - mean) * (e - mean)) / (est.Length - 1);
            double within = groups.Average(g => g.StandardErrors[j] * g.StandardErrors[j]);
            result.FixedEffects[j] = mean;
            result.FixedEffectsSE[j] = Math.Sqrt(between / est.Length);
            result.RandomEffectVariance[j] = Math.Max(0, between - within);
        }
    }

    /// <summary>
    /// Schild regression of log10(dose ratio − 1) on log10 antagonist concentration; the group names
    /// are the antagonist concentrations and the first group (zero) is the control. pA2 is minus the
    /// x-intercept (−log[B] at a dose ratio of 2); the antagonism counts as competitive when the slope's 95% CI holds 1.
    /// </summary>
    public static void ComputeSchildAnalysis(NonlinearRegressionResult result, NonlinearRegressionParameter parameter)
    {
        var (idx, isLog) = Ec50Parameter(parameter);
        var groups = Fitted(result);
        if (idx < 0 || groups.Count < 3) return;
        double ec50Control = Math.Pow(10, LogEc50(groups[0], idx, isLog).LogEc50);
        var points = new List<(double X, double Y)>();
        foreach (var g in groups.Skip(1))
        {
            if (!double.TryParse(g.GroupName, NumberStyles.Float, CultureInfo.InvariantCulture, out double conc) || conc <= 0) continue;
            double dr = Math.Pow(10, LogEc50(g, idx, isLog).LogEc50) / ec50Control;
            if (dr > 1) points.Add((Math.Log10(conc), Math.Log10(dr - 1)));
        }
        result.SchildPoints = points;
        if (points.Count < 2) return;
        double mx = points.Average(t => t.X), my = points.Average(t => t.Y);
        double sxx = points.Sum(t => (t.X - mx) * (t.X - mx)), sxy = points.Sum(t => (t.X - mx) * (t.Y - my));
        if (sxx <= 0) return;
        double slope = sxy / sxx, intercept = my - slope * mx;
        result.SchildSlope = slope;
        result.SchildIntercept = intercept;
        result.SchildPA2 = intercept / slope;
        if (points.Count > 2)
        {
            double s2 = points.Sum(t => Math.Pow(t.Y - intercept - slope * t.X, 2)) / (points.Count - 2);
            result.SchildSlopeSE = Math.Sqrt(s2 / sxx);
            double half = StudentT.InvCDF(0, 1, points.Count - 2, 0.975) * result.SchildSlopeSE;
            result.SchildIsCompetitive = slope - half <= 1 && 1 <= slope + half;
        }
    }
}
