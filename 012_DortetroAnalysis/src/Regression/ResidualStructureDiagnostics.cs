namespace Dortetro.Analysis.Regression;

using System;
using System.Collections.Generic;
using MathNet.Numerics.Distributions;

/// <summary>
/// Residual-structure diagnostics on residuals in their native order:
/// drift (least-squares trend slope/p), Durbin-Watson + lag-1 ACF
/// + runs-test autocorrelation, ACF periodicity (lags 2..N/2, Bonferroni-corrected
/// normal threshold over those lags), and residual-vs-order |e| correlation
/// heteroscedasticity. <c>Analyze</c> returns <c>null</c> below 8 observations
/// or when all residuals are zero. The <c>Has*</c> checks also sort residuals by
/// fitted values and repeat the analysis; <c>GetDominantLag</c> takes the lag with
/// the larger |ACF| of the data-order and predicted-order analyses.
/// </summary>
public static class ResidualStructureDiagnostics
{
	public sealed record Finding(string Key, double Statistic, double PValue, bool Flagged, string Detail);

	public sealed record Result(int N, double TrendSlope, double TrendP, bool TrendFlag,
		double DurbinWatson, double Lag1Acf, double RunsZ, double RunsP, bool AutocorrFlag,
		int DominantLag, double DominantAcf, double AcfThreshold, bool PeriodicityFlag,
		double HeteroCorr, double HeteroP, bool HeteroFlag,
		IReadOnlyList<Finding> Findings);

	public static Result? Analyze(IReadOnlyList<double> residualsInOrder, double alpha = 0.05)
	{
		if (residualsInOrder is null) return null;

		var n = residualsInOrder.Count;
		// Fewer than 8 observations returns null. Callers treat null as "no flag".
		if (n < 8) return null;

		// copy
		var e = new double[n];
		// The data is copied into an array so the Acf and the index loops can run on a fixed
		// snapshot.
		for (var i = 0; i < n; i++) e[i] = residualsInOrder[i];

		// SSE
		double sse = 0;
		foreach (var v in e) sse += v * v;
		// All-zero residuals give SSE=0. That would make DW and ACF divide by zero, so no result
		// is returned.
		if (sse <= 0) return null;

		// 1. TREND — drift: least-squares slope of e ~ time
		// e[i] = intercept + slope*(i+1). slope and p via t-distribution
		double tMean = (n + 1) / 2.0; // (1+2+...+n)/n
		double sxx = 0, sxy = 0;
		for (var i = 0; i < n; i++)
		{
			var dx = i + 1 - tMean;
			sxx += dx * dx;
			sxy += dx * e[i];
		}
		var trendSlope = sxx > 0 ? sxy / sxx : 0;

		// The intercept is fixed at -slope*tMean. This forces the fitted line through zero at the
		// mean time.
		var intercept = -trendSlope * tMean;
		double sseDrift = 0;
		for (var i = 0; i < n; i++)
		{
			var pred = intercept + trendSlope * (i + 1);
			var d = e[i] - pred;
			sseDrift += d * d;
		}

		var tVar = n > 2 && sxx > 0 ? Math.Sqrt((sseDrift / (n - 2)) / sxx) : double.NaN;
		var trendT = !double.IsNaN(tVar) && tVar > 0 ? trendSlope / tVar : 0;
		// If the residual spread around the line is zero, or tVar is NaN, the p-value is 1, so the
		// trend never flags in that case.
		var trendP = double.IsNaN(tVar) || tVar == 0 ? 1.0 : 2.0 * (1 - StudentT.CDF(0, 1, n - 2, Math.Abs(trendT)));

		// 2a. Durbin-Watson
		// DW = sum((e_i - e_{i-1})^2) / SSE
		double durbinWatson = 0;
		for (var i = 1; i < n; i++)
		{
			var d = e[i] - e[i - 1];
			durbinWatson += d * d;
		}
		durbinWatson /= sse;

		// 2b. lag-1 ACF — raw ACF (not p-value); not multiplied by alpha
		var lag1Acf = Acf(e, 1, sse);

		// 2c. runs test (Wald-Wolfowitz on positive/negative sign)
		int runs = 1, plusCount = 0;
		for (var i = 0; i < n; i++)
		{
			// Zero residuals count with the positive group, so a zero never starts a new run
			// against a positive value.
			if (e[i] >= 0) plusCount++;
			if (i > 0 && (e[i] >= 0) != (e[i - 1] >= 0)) runs++;
		}

		var minusCount = n - plusCount;
		double runsZ = 0, runsP = 1;

		// When every residual has the same sign, the variance is undefined. RunsZ stays 0 and
		// runsP stays 1, so the runs test never flags.
		if (plusCount > 0 && minusCount > 0)
		{
			// With 4 non-negative and 4 negative residuals, 2*4*4/8+1 = 5 runs are expected.
			var expectedRuns = 2.0 * plusCount * minusCount / n + 1.0;
			var varianceRuns = 2.0 * plusCount * minusCount * (2.0 * plusCount * minusCount - n)
				/ ((double)n * n * (n - 1));

			if (varianceRuns > 0)
			{
				runsZ = (runs - expectedRuns) / Math.Sqrt(varianceRuns);
				runsP = 2.0 * (1 - Normal.CDF(0, 1, Math.Abs(runsZ)));
			}
		}

		// Combine autocorrelation flag. lag1Acf is a raw correlation (NOT a p-value) — it is
		// compared against the correlation critical value 1.96/sqrt(n), not multiplied by alpha.
		var autocorrFlag = runsP < alpha || Math.Abs(lag1Acf) > 1.96 / Math.Sqrt(n);

		// 3. PERIODICITY — dominant ACF among lags 2..N/2
		var maxLag = Math.Max(2, n / 2);
		// For n=8, maxLag=4, so lags 2, 3 and 4 make 3 comparisons. Bonferroni divides alpha by 3.
		var maxMultipleComparisons = Math.Max(1, maxLag - 1); // lags 2..n/2

		// For alpha=0.05 and n=8, this is the 1-0.05/3/2 ≈ 0.9917 normal quantile, about 2.39,
		// divided by sqrt(8). That gives a threshold of about 0.845.
		var acfThreshold = Normal.InvCDF(0, 1, 1 - (alpha / maxMultipleComparisons) / 2.0) / Math.Sqrt(n);

		var dominantLag = 0;
		var dominantAcf = 0.0;

		for (var lag = 2; lag <= maxLag; lag++)
		{
			var acfAtLag = Acf(e, lag, sse);
			if (Math.Abs(acfAtLag) > Math.Abs(dominantAcf))
			{
				dominantAcf = acfAtLag;
				dominantLag = lag;
			}
		}

		var periodicityFlag = Math.Abs(dominantAcf) > acfThreshold;

		// 4. HETEROSKEDASTICITY — corr(|e|, time)
		var absE = new double[n];
		for (var i = 0; i < n; i++) absE[i] = Math.Abs(e[i]);

		// This is NaN when |e| is constant. The findings list keeps the raw NaN, while the p-value
		// is computed from the substituted 0.
		var rawHeteroCorr = CorrWithIndex(absE);

		// NaN becomes 0; |r| is clamped below 1 so the t statistic stays finite.
		var heteroCorr = double.IsNaN(rawHeteroCorr) ? 0.0 : Math.Max(-0.999999, Math.Min(0.999999, rawHeteroCorr));
		// The t statistic with n-2 degrees of freedom tests whether the |e|-versus-order
		// correlation is zero.
		var heteroT = heteroCorr * Math.Sqrt((n - 2) / (1.0 - heteroCorr * heteroCorr));
		var heteroP = 2.0 * (1 - StudentT.CDF(0, 1, n - 2, Math.Abs(heteroT)));
		var heteroFlag = heteroP < alpha;

		var findings = new List<Finding>
		{
			new("trend", trendSlope, trendP, trendP < alpha, $"slope={trendSlope:0.###}/obs"),
			new("autocorrelation", durbinWatson, runsP, autocorrFlag, $"DW={durbinWatson:0.00}, lag-1 r={lag1Acf:0.00}"),
			new("periodicity", dominantAcf, double.NaN, periodicityFlag,
				dominantLag > 0 ? $"lag {dominantLag}, r={dominantAcf:0.00}" : "none"),
			new("heteroscedasticity", rawHeteroCorr, heteroP, heteroFlag,
				$"corr(|e|,order)={rawHeteroCorr:0.00}"),
		};

		return new Result(
			N: n,
			TrendSlope: trendSlope,
			TrendP: trendP,
			TrendFlag: trendP < alpha,
			DurbinWatson: durbinWatson,
			Lag1Acf: lag1Acf,
			RunsZ: runsZ,
			RunsP: runsP,
			AutocorrFlag: autocorrFlag,
			DominantLag: dominantLag,
			DominantAcf: dominantAcf,
			AcfThreshold: acfThreshold,
			PeriodicityFlag: periodicityFlag,
			HeteroCorr: rawHeteroCorr,
			HeteroP: heteroP,
			HeteroFlag: heteroFlag,
			Findings: findings);
	}

	/// <summary>Heteroscedasticity flag in data order or in predicted order.</summary>
	public static bool HasParameterRemediableIssue(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha = 0.05)
		=> AnyFlag(residualsInOrder, fitted, alpha, r => r.HeteroFlag);

	public static bool HasTrend(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha = 0.05)
		=> AnyFlag(residualsInOrder, fitted, alpha, r => r.TrendFlag);

	public static bool HasPeriodicity(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha = 0.05)
		=> AnyFlag(residualsInOrder, fitted, alpha, r => r.PeriodicityFlag);

	public static int GetDominantLag(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha = 0.05)
	{
		var byTime = Analyze(residualsInOrder, alpha);
		var byPred = AnalyzeByPredicted(residualsInOrder, fitted, alpha);

		var lag = 0;
		var best = 0.0;

		void consider(Result? r)
		{
			if (r is null || r.DominantLag <= 0) return;
			// The comparison is strict, so on a tie the data-order lag is kept.
			if (Math.Abs(r.DominantAcf) > best) { best = Math.Abs(r.DominantAcf); lag = r.DominantLag; }
		}

		// data order first; predicted order wins only with a strictly larger |ACF|
		consider(byTime);
		consider(byPred);
		return lag;
	}

	private static bool AnyFlag(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha, Func<Result, bool> selector)
	{
		var byTime = Analyze(residualsInOrder, alpha);
		// Data order is checked first, and the sort runs only when it does not already flag.
		if (byTime is not null && selector(byTime)) return true;

		var byPred = AnalyzeByPredicted(residualsInOrder, fitted, alpha);
		return byPred is not null && selector(byPred);
	}

	/// <summary>Second view by PREDICTED values — handles structure invisible in time.</summary>
	private static Result? AnalyzeByPredicted(IReadOnlyList<double> residualsInOrder, IReadOnlyList<double> fitted, double alpha)
	{
		// Without fitted values, only the data-order result counts.
		if (fitted is null || fitted.Count <= 0) return null;

		// Only the first min(count) residuals are paired with fitted values, so extra entries in
		// either list are ignored. If that count is below 8, Analyze returns null and the
		// predicted-order view contributes nothing.
		var n = Math.Min(residualsInOrder.Count, fitted.Count);
		var idx = new int[n];
		for (var i = 0; i < n; i++) idx[i] = i;
		// Sorting indices rather than values keeps each residual tied to its own fitted value. The
		// order among equal fitted values is not fixed by Array.Sort.
		Array.Sort(idx, (a, b) => fitted[a].CompareTo(fitted[b]));

		var eSorted = new double[n];
		for (var i = 0; i < n; i++) eSorted[i] = residualsInOrder[idx[i]];

		return Analyze(eSorted, alpha);
	}

	// ---------------------------------------------------------------- helpers

	/// <summary>Raw autocorrelation at the given lag, normalized by the residual sum of squares.</summary>
	private static double Acf(double[] e, int lag, double sse)
	{
		var n = e.Length;
		double acc = 0;

		// The lagged products are not mean-centred and are divided by the full SSE. The sum
		// shrinks as the lag grows because fewer pairs remain.
		for (var i = lag; i < n; i++) acc += e[i] * e[i - lag];
		// Callers already reject SSE<=0. This check also maps a NaN SSE to 0.
		if (!(sse > 0)) return 0;

		return acc / sse;
	}

	/// <summary>Pearson product-moment correlation between y and the 1..n index (time).</summary>
	private static double CorrWithIndex(double[] y)
	{
		var n = y.Length;
		var xMean = (n + 1) / 2.0;
		var yMean = 0.0;

		foreach (var v in y) yMean += v;
		yMean /= n;

		double sxx = 0, syy = 0, sxy = 0;

		for (var i = 0; i < n; i++)
		{
			var dx = i + 1 - xMean;
			var dy = y[i] - yMean;

			sxx += dx * dx;
			syy += dy * dy;
			sxy += dx * dy;
		}

		var den = Math.Sqrt(sxx * syy);
		// Returns NaN when y is constant or n<2, because the correlation is undefined.
		if (!(den > 0)) return double.NaN;

		return sxy / den;
	}
}
