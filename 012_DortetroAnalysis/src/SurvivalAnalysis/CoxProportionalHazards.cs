/*
 * Fits Cox proportional hazards models to survival data and writes coefficients, test statistics
 * and diagnostics into a SurvivalAnalysisResult. ComputeCoxPH builds a covariate matrix, either
 * from supplied columns or as one 0/1 column per non-reference group. It then maximises the
 * stratified partial likelihood by Newton-Raphson with Efron, Breslow or exact tie handling; the
 * exact case uses ExactSubsetDenominator's log-space dynamic programming, built on LogSumExp and
 * LogBinomial. After the fit it fills standard errors, likelihood-ratio, Wald and score tests,
 * correlations and VIFs, then calls the Schoenfeld, residual and log-log helpers, which read
 * fields the fit has already stored. ComputeFrailtyModel reuses the stored coefficients to
 * estimate gamma frailties per cluster, ComputeTimeDependentCox fits a separate start-stop model,
 * and ComputeConcordance returns Harrell's C. Most failures are caught and logged, so fields
 * assigned before a failure stay on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.SurvivalAnalysis;

public static class CoxProportionalHazards
{
    /// <summary>
    /// Used by the fitting and diagnostic methods; their failure paths mostly log and return
    /// instead of throwing, so the log is the only trace of a statistic that was skipped.
    /// </summary>
    private static readonly ILogger _logger = LogHost.For(typeof(CoxProportionalHazards));

    /// <summary>
    /// Computes the natural logarithm of the binomial coefficient C(n, k).
    /// </summary>
    /// <param name="n">The total number of items to choose from.</param>
    /// <param name="k">The number of items to choose.</param>
    /// <returns>The logarithm of the binomial coefficient C(n, k). Returns 0 if <paramref name="k"/> is 0 or equal to <paramref name="n"/>, and negative infinity if <paramref name="k"/> is greater than <paramref name="n"/>.</returns>
    public static double LogBinomial(int n, int k)
    {
        // Works in log space so large risk sets do not overflow. After folding k to min(k, n-k),
        // it adds log((n-i)/(i+1)) for each i below k. Example: n=5, k=3 folds to k=2, giving
        // log(5/1) + log(4/2) = log 10.
        if (k > n) return double.NegativeInfinity;
        if (k == 0 || k == n) return 0.0;
        if (k > n - k) k = n - k;
        double res = 0.0;
        for (int i = 0; i < k; i++)
        {
            res += (Math.Log(n - i) - Math.Log(i + 1));
        }
        return res;
    }

    /// <summary>
    /// Computes the denominator of the Storer-Crowley subset probability (log scale),
    /// the subset score vector, and subset information matrix for one event block.
    /// </summary>
    /// <param name="X">Covariate rows per observation.</param>
    /// <param name="riskSet">Indices of the observations still at risk at the event time.</param>
    /// <param name="eventSet">Indices of the observations that experience an event together.</param>
    /// <param name="p">Number of covariates.</param>
    /// <param name="beta">Current Cox coefficients.</param>
    /// <returns>
    /// denominator: log-denominator of the subset probability,
    /// subsetScore: subset score vector,
    /// subsetInfo: subset information matrix.
    /// </returns>
    public static (double denominator, double[] subsetScore, double[,] subsetInfo) ExactSubsetDenominator(
        double[][] X, List<int> riskSet, List<int> eventSet, int p, double[] beta)
    {
        // Only the size of eventSet is used here; the identities of the tied events enter the
        // likelihood through the caller's numerator. The method returns the log of the sum, over
        // every r-element subset of the risk set, of the product of exp(x·beta). It also returns
        // the mean and covariance of the covariate sum over those subsets, each subset weighted by
        // that product.
        int m = riskSet.Count;
        int r = eventSet.Count;

        // Compute linear predictors for risk set
        double[] xb = new double[m];
        // Everything below is indexed by position in riskSet, not by observation index: xb[i]
        // belongs to riskSet[i].
        for (int i = 0; i < m; i++)
        {
            int idx = riskSet[i];
            double acc = 0;
            for (int j = 0; j < p; j++) acc += X[idx][j] * beta[j];
            xb[i] = acc;
        }

        // DP table value[i, kk] is the log of the sum of the product of the exp risk scores of all
        // combinations of kk observations from the first i
        var dp = new double[m + 1, r + 1];
        // Negative infinity stands for an empty sum (log 0), and a zero entry is log 1 for the
        // single empty subset. LogSumExp passes negative infinity through without producing NaN.
        for (int i = 0; i <= m; i++)
            for (int k = 0; k <= r; k++) dp[i, k] = double.NegativeInfinity;
        dp[0, 0] = 0.0;

        for (int i = 1; i <= m; i++)
        {
            dp[i, 0] = 0.0;
            // Each k-subset of the first i elements either leaves out element i-1 (a) or includes
            // it, adding its log risk score to a (k-1)-subset (b_). Example with three zero
            // predictors and r=2: dp[3,2] ends at log 3, one unit weight for each of the three
            // pairs. k stops at min(i, r) because larger subsets cannot exist yet, and their
            // entries stay negative infinity.
            for (int k = 1; k <= Math.Min(i, r); k++)
            {
                double a = dp[i - 1, k];
                double b_ = dp[i - 1, k - 1] + xb[i - 1];
                dp[i, k] = LogSumExp(a, b_);
            }
        }

        // The caller's risk set contains the event set, so m is at least r and this entry is
        // finite.
        double denominator = dp[m, r];

        // Backward DP: dp2[s, k] is the log of the sum of the product of the exp risk scores of
        // all combinations of k observations from positions s..m-1 (0-based)
        var dp2 = new double[m + 1, r + 1];
        // Mirror of the forward table over suffixes. For each position, subsets drawn before it
        // (dp) can then be combined with subsets drawn after it (dp2) without rerunning the
        // recursion for every element.
        for (int i = 0; i <= m; i++)
            for (int k = 0; k <= r; k++) dp2[i, k] = double.NegativeInfinity;
        dp2[m, 0] = 0.0;
        for (int i = m - 1; i >= 0; i--)
        {
            dp2[i, 0] = 0.0;
            int left = m - i;
            for (int k = 1; k <= Math.Min(left, r); k++)
            {
                double a = dp2[i + 1, k];
                double b_ = dp2[i + 1, k - 1] + xb[i];
                dp2[i, k] = LogSumExp(a, b_);
            }
        }

        // Storer-Crowley subset weights g[i] = P(i is in the event subset)
        var g = new double[m];
        // g[i] is exp(xb[i]) times the weight of all (r-1)-subsets that avoid i, split as j
        // members before i and r-1-j after, divided by the full sum. The j ≤ i and cmp ≤ m-1-i
        // tests skip splits that need more elements than exist on that side. In the three-zero,
        // r=2 example each g is 1·2/3, and the g values add up to r, the expected subset size.
        for (int i = 0; i < m; i++)
        {
            double sumLog = double.NegativeInfinity;
            for (int j = 0; j <= r - 1; j++)
            {
                // complement count
                int cmp = r - 1 - j;
                if (j <= i && cmp <= m - 1 - i)
                {
                    double t = dp[i, j] + dp2[i + 1, cmp];
                    sumLog = LogSumExp(sumLog, t);
                }
            }
            g[i] = Math.Exp(xb[i] + sumLog - denominator);
        }

        // Subset score vector
        var subsetScore = new double[p];
        // Expected covariate sum of the event subset; the caller subtracts it from the observed
        // sum to form the score.
        for (int j = 0; j < p; j++)
        {
            double acc = 0;
            for (int i = 0; i < m; i++) acc += g[i] * X[riskSet[i]][j];
            subsetScore[j] = acc;
        }

        // Subset information matrix
        var weightedMatrix = new double[p, p];
        var subsetInfo = new double[p, p];
        // Diagonal part of E[S Sᵀ] for the subset covariate sum S: each element paired with
        // itself, weighted by its inclusion probability.
        for (int i = 0; i < m; i++)
        {
            int idx = riskSet[i];
            for (int j = 0; j < p; j++)
                for (int k = 0; k < p; k++)
                    weightedMatrix[j, k] += g[i] * X[idx][j] * X[idx][k];
        }

        // For r ≥ 2 the second moment also needs pairwise inclusion probabilities. Once j0 is
        // fixed in the subset, the other r-1 members form a subset of the remaining m-1 elements
        // with the same product weights. Rerunning both tables on that reduced set gives P(i in
        // subset | j0 in subset), and g[j0] times this is the joint probability. This costs a
        // fresh pair of O(m·r) tables per j0. For r = 1 no pair exists, so the diagonal part is
        // the whole second moment.
        if (r >= 2)
        {
            for (int j0 = 0; j0 < m; j0++)
            {
                int m_ = m - 1;
                int r_ = r - 1;
                var xb_ = new double[m_];
                // originalIdx maps a position in the reduced arrays back to its position in
                // riskSet, so the covariate row can be found again.
                var originalIdx = new int[m_];
                int cnt = 0;
                for (int i = 0; i < m; i++)
                    if (i != j0)
                    {
                        xb_[cnt] = xb[i];
                        originalIdx[cnt] = i;
                        cnt++;
                    }

                var dp_ = new double[m_ + 1, r_ + 1];
                for (int i = 0; i <= m_; i++)
                    for (int k = 0; k <= r_; k++) dp_[i, k] = double.NegativeInfinity;
                dp_[0, 0] = 0.0;
                for (int i = 1; i <= m_; i++)
                {
                    dp_[i, 0] = 0.0;
                    for (int k = 1; k <= Math.Min(i, r_); k++)
                    {
                        dp_[i, k] = LogSumExp(dp_[i - 1, k], dp_[i - 1, k - 1] + xb_[i - 1]);
                    }
                }
                double denominator_ = dp_[m_, r_];

                var dp2_ = new double[m_ + 1, r_ + 1];
                for (int i = 0; i <= m_; i++)
                    for (int k = 0; k <= r_; k++) dp2_[i, k] = double.NegativeInfinity;
                dp2_[m_, 0] = 0.0;
                for (int i = m_ - 1; i >= 0; i--)
                {
                    dp2_[i, 0] = 0.0;
                    int left = m_ - i;
                    for (int k = 1; k <= Math.Min(left, r_); k++)
                    {
                        dp2_[i, k] = LogSumExp(dp2_[i + 1, k], dp2_[i + 1, k - 1] + xb_[i]);
                    }
                }

                // The loop over j0 visits every ordered pair, so both x_j0·x_iᵀ and x_i·x_j0ᵀ are
                // added and the matrix stays symmetric.
                int myI = riskSet[j0];
                for (int i = 0; i < m_; i++)
                {
                    double sumLog = double.NegativeInfinity;
                    for (int j = 0; j <= r_ - 1; j++)
                    {
                        int cmp = r_ - 1 - j;
                        if (j <= i && cmp <= m_ - 1 - i)
                        {
                            sumLog = LogSumExp(sumLog, dp_[i, j] + dp2_[i + 1, cmp]);
                        }
                    }
                    var weightLoop = Math.Exp(xb_[i] + sumLog - denominator_);
                    var realWeight = g[j0] * weightLoop;

                    var originalI = originalIdx[i];
                    var idx = riskSet[originalI];
                    for (int k = 0; k < p; k++)
                        for (int m_ty = 0; m_ty < p; m_ty++)
                            weightedMatrix[k, m_ty] += realWeight * X[myI][k] * X[idx][m_ty];
                }
            }
        }

        // Subtracting the outer product of the mean turns E[S Sᵀ] into the covariance of the
        // event-subset covariate sum. The caller subtracts this covariance from I, its negative
        // information.
        for (int k = 0; k < p; k++)
            for (int m_ = 0; m_ < p; m_++)
                subsetInfo[k, m_] = weightedMatrix[k, m_] - subsetScore[k] * subsetScore[m_];

        return (denominator, subsetScore, subsetInfo);
    }

    /// <summary>
    /// Computes the log-sum-exp function for two double-precision floating-point numbers.
    /// </summary>
    /// <param name="a">The first double-precision floating-point number.</param>
    /// <param name="b">The second double-precision floating-point number.</param>
    /// <returns>The result of the log-sum-exp operation.</returns>
    public static double LogSumExp(double a, double b)
    {
        // Returning the other argument when one is negative infinity keeps two empty sums at
        // negative infinity instead of producing NaN from infinity minus infinity. Shifting by the
        // maximum keeps both exponents at or below zero, so large log weights do not overflow. For
        // a = b = 0 the result is log 2.
        if (double.IsNegativeInfinity(a)) return b;
        if (double.IsNegativeInfinity(b)) return a;
        double m = Math.Max(a, b);
        return m + Math.Log(Math.Exp(a - m) + Math.Exp(b - m));
    }

    /// <summary>
    /// Computes the Cox proportional hazards model using the Newton-Raphson method.
    /// </summary>
    /// <param name="obs">List of observations, each with a time-to-event, event status (true if event occurred), and group label.</param>
    /// <param name="groups">List of unique group labels.</param>
    /// <param name="alpha">The significance level for Wald confidence intervals.</param>
    /// <param name="result">The <see cref="SurvivalAnalysisResult"/> object to store Cox regression coefficients, hazard ratios, and diagnostic statistics.</param>
    /// <param name="strata">Optional array of stratum labels aligned with obs; if null all observations share one stratum.</param>
    /// <param name="penalty">Penalized likelihood type: Ridge (L2, shrinks all coefficients) or LASSO (L1 via a smoothed approximation near zero).</param>
    /// <param name="penaltyLambda">Penalty strength λ ≥ 0; 0 = no penalty (default); higher values shrink coefficients more.</param>
    /// <param name="externalCovariates">Optional covariate rows aligned with obs; used instead of group indicators when given with names.</param>
    /// <param name="externalCovariateNames">Names of the external covariates.</param>
    /// <param name="tieMethod">Tie-handling method: Efron (default), Breslow or Exact.</param>
    public static void ComputeCoxPH(List<(double time, bool evt, string grp)> obs, List<string> groups,
        double alpha, SurvivalAnalysisResult result,
        string[] strata = null!,
        CoxPenaltyType penalty = CoxPenaltyType.None,
        double penaltyLambda = 0.0,
        double[][] externalCovariates = null!,
        string[] externalCovariateNames = null!,
        CoxTieMethod tieMethod = CoxTieMethod.Efron)
    {
        try
        {
            // Unified path: accepts externalCovariates with names; otherwise derives one column per non-reference group (binary encoding).
            int p;
            var covNames = new List<string>();
            double[][] X;

            // External covariates are used only when both arrays are supplied and the row count
            // equals obs.Count; otherwise the group-indicator fallback applies. p comes from the
            // name count, so each external row must hold at least that many values.
            if (externalCovariates != null && externalCovariateNames != null && externalCovariates.Length == obs.Count)
            {
                p = externalCovariateNames.Length;
                covNames = externalCovariateNames.ToList();
                X = externalCovariates;
                _logger.LogDebug("ComputeCoxPH: External covariates p={P}, n={N}, events={NEvents}, names={Names}...",
                    p, obs.Count, obs.Count(o => o.evt), string.Join(",", covNames.Take(5)));
            }
            else
            {
                // groups[0] is the reference and gets no column; every later group gets a 0/1
                // column, and a label not in groups also encodes as all zeros. Example: groups [A,
                // B, C] give columns B and C, so a row in A is (0,0) and a row in C is (0,1). A
                // single group leaves p = 0, and the method returns without writing anything.
                string refGroup = groups[0];
                covNames = groups.Skip(1).ToList();
                p = covNames.Count;
                if (p == 0) return;
                X = new double[obs.Count][];
                for (int i = 0; i < obs.Count; i++)
                {
                    X[i] = new double[p];
                    for (int j = 0; j < p; j++)
                        X[i][j] = obs[i].grp == covNames[j] ? 1.0 : 0.0;
                }
            }

            if (p == 0) return;

            // Strata setup — each stratum contributes its own partial likelihood.
            // obsStrata[i] = stratum label for observation i; all "all" if not provided.
            int n = obs.Count;
            // Null strata put every observation into one stratum labelled "all". Labels are sorted
            // so strata are visited in a fixed order, and IsStratified and Strata are set only
            // when there are two or more.
            var obsStrata = strata ?? Enumerable.Repeat("all", n).ToArray();
            var distinctStrata = obsStrata.Distinct().OrderBy(s => s).ToList();
            int nStrata = distinctStrata.Count;
            if (nStrata > 1)
            {
                result.IsStratified = true;
                result.Strata = distinctStrata;
            }
            bool useEfron = tieMethod == CoxTieMethod.Efron;
            _logger.LogDebug("[Cox] tieMethod={TieMethod}, useEfron={UseEfron}", tieMethod, useEfron);

            // Log-partial-likelihood at the null model (β = 0) — used for likelihood-ratio test.
            double logLik0 = 0.0;
            // At beta = 0 every risk score is 1, so each event-time term depends only on counts.
            // Example with 5 at risk and 2 tied events: Exact subtracts log C(5,2) = log 10, Efron
            // log 5 + log 4, Breslow 2·log 5. These match what the matching branch of the Newton
            // loop produces at beta = 0, which keeps the likelihood-ratio statistic consistent.
            // Math.Max(1, …) keeps each logarithm finite.
            foreach (string stratum in distinctStrata)
            {
                var sIdx = Enumerable.Range(0, n).Where(i => obsStrata[i] == stratum).ToList();
                // Ties use exact equality of the double times, so values must match bit for bit to
                // count as tied.
                foreach (double et in sIdx.Where(i => obs[i].evt).Select(i => obs[i].time).Distinct().OrderBy(t => t).ToList())
                {
                    int d = sIdx.Count(i => obs[i].time == et && obs[i].evt);
                    int riskCount = sIdx.Count(i => obs[i].time >= et);
                    if (tieMethod == CoxTieMethod.Exact)
                    {
                        logLik0 -= LogBinomial(riskCount, d);
                    }
                    else
                    {
                        for (int ke = 0; ke < d; ke++)
                        {
                            if (useEfron) logLik0 -= Math.Log(Math.Max(1, riskCount - ke));
                            else logLik0 -= Math.Log(Math.Max(1, riskCount));
                        }
                    }
                }
            }
            _logger.LogDebug("[Cox] logLik0={LogLik0:F6}, AIC0={AIC0:F4}, n={N}, events={Events}",
                logLik0, -2.0 * logLik0, n, obs.Count(o => o.evt));

            // === Newton-Raphson stratified Cox with Efron ties correction ==================
            var beta = new double[p];
            double logLik = double.NaN;
            var info = new double[p, p];
            int iterCount = 0;
            double finalMaxDeltaBeta = double.PositiveInfinity;

            // At most 30 passes, with beta starting at zero. Each pass rebuilds score (first
            // derivative) and I (second derivative, the negative information) from scratch. Strata
            // share beta but never risk sets, so their sums simply add. logLik and info keep the
            // values from the last completed pass, evaluated at the beta before that pass's
            // update.
            for (int iter = 0; iter < 30; iter++)
            {
                var score = new double[p];
                var I = new double[p, p];
                logLik = 0.0;

                foreach (string stratum in distinctStrata)
                {
                    var stratumOrder = Enumerable.Range(0, n).Where(i => obsStrata[i] == stratum).ToArray();
                    var uniqueEventTimes = stratumOrder.Where(i => obs[i].evt).Select(i => obs[i].time).Distinct().OrderBy(t => t).ToList();

                    foreach (double t in uniqueEventTimes)
                    {
                        // The risk set holds everyone in the stratum with time ≥ t, so tied events
                        // and rows censored at t are included. Both lists are rebuilt by scanning
                        // the stratum at every event time.
                        var riskSet = stratumOrder.Where(i => obs[i].time >= t).ToList();
                        var eventSet = stratumOrder.Where(i => obs[i].time == t && obs[i].evt).ToList();

                        double S0 = 0.0;
                        var S1 = new double[p];
                        var S2 = new double[p, p];

                        // S0, S1 and S2 are the exp(x·beta)-weighted sums of 1, x and x·xᵀ over
                        // the risk set; their ratios give the risk-set mean and covariance of x.
                        foreach (int i in riskSet)
                        {
                            double eta = 0.0;
                            for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                            double expEta = Math.Exp(eta);
                            S0 += expEta;
                            for (int j = 0; j < p; j++)
                            {
                                S1[j] += X[i][j] * expEta;
                                for (int k = 0; k < p; k++) S2[j, k] += X[i][j] * X[i][k] * expEta;
                            }
                        }

                        // Keeps the divisions and logarithms below finite if every exponential
                        // underflows to zero.
                        if (S0 <= 0) S0 = 1e-300;

                        int d = eventSet.Count;
                        // Exact ties: the term is the log of the conditional probability that
                        // exactly this event set fails, the sum of its linear predictors minus the
                        // log subset sum. The score is the observed covariate sum minus its subset
                        // expectation, and the subset covariance is subtracted from I. S0, S1 and
                        // S2 are not used in this branch.
                        if (tieMethod == CoxTieMethod.Exact && d >= 1)
                        {
                            double sumEta = 0;
                            foreach (int i in eventSet)
                            {
                                double eta = 0;
                                for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                                sumEta += eta;
                            }
                            var (logSum, subsetScore, subsetInfo) =
                                ExactSubsetDenominator(X, riskSet, eventSet, p, beta);
                            logLik += sumEta - logSum;
                            for (int j = 0; j < p; j++)
                            {
                                double a = 0;
                                foreach (int i in eventSet) a += X[i][j];
                                score[j] += a - subsetScore[j];
                            }
                            for (int j = 0; j < p; j++)
                                for (int k = 0; k < p; k++) I[j, k] -= subsetInfo[j, k];
                        }
                        else if (useEfron && d > 1)
                        {
                            // Efron: for the l-th of d tied events the denominator drops the
                            // fraction l/d of the events' own weight, and S1 and S2 are reduced
                            // the same way. Example with d = 2: l = 0 uses the full S0, and l = 1
                            // uses S0 minus half the events' summed weight. Each of the d terms
                            // adds the events' mean linear predictor and mean covariates, so the
                            // numerator totals their full sums. A single event takes the else
                            // branch, where Efron and Breslow coincide.
                            double sumExpEvents = 0;
                            var d1 = new double[p];
                            var d2 = new double[p, p];
                            foreach (int i in eventSet)
                            {
                                double eta = 0;
                                for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                                double expEta = Math.Exp(eta);
                                sumExpEvents += expEta;
                                for (int j = 0; j < p; j++)
                                {
                                    d1[j] += X[i][j] * expEta;
                                    for (int k = 0; k < p; k++) d2[j, k] += X[i][j] * X[i][k] * expEta;
                                }
                            }
                            for (int l = 0; l < d; l++)
                            {
                                double frac = (double)l / d;
                                double S0_l = S0 - frac * sumExpEvents;
                                if (S0_l <= 0) S0_l = 1e-300;

                                double sumEta = 0;
                                foreach (int i in eventSet)
                                {
                                    double eta = 0;
                                    for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                                    sumEta += eta;
                                }
                                logLik += sumEta / d - Math.Log(S0_l);

                                for (int j = 0; j < p; j++)
                                {
                                    double S1_j = S1[j] - frac * d1[j];
                                    double xSum = 0;
                                    foreach (int i in eventSet) xSum += X[i][j];
                                    score[j] += xSum / d - S1_j / S0_l;
                                    for (int k = 0; k < p; k++)
                                    {
                                        double S2_jk = S2[j, k] - frac * d2[j, k];
                                        double S1_k = S1[k] - frac * d1[k];
                                        I[j, k] -= S2_jk / S0_l - S1_j * S1_k / (S0_l * S0_l);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Breslow, and any event time with one event: each event uses the full
                            // risk set, adding eta - log S0, its covariates minus the weighted
                            // mean, and the weighted covariance to the negative information.
                            foreach (int i in eventSet)
                            {
                                double eta = 0;
                                for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                                logLik += eta - Math.Log(S0);
                                for (int j = 0; j < p; j++)
                                {
                                    score[j] += X[i][j] - S1[j] / S0;
                                    for (int k = 0; k < p; k++) I[j, k] -= S2[j, k] / S0 - S1[j] * S1[k] / (S0 * S0);
                                }
                            }
                        }
                    }
                }

                // Ridge/LASSO penalty
                if (penalty == CoxPenaltyType.Ridge && penaltyLambda > 0)
                {
                    for (int j = 0; j < p; j++)
                    {
                        logLik -= 0.5 * penaltyLambda * beta[j] * beta[j];
                        score[j] -= penaltyLambda * beta[j];
                        I[j, j] -= penaltyLambda; // Add to info matrix diagonal
                    }
                }
                else if (penalty == CoxPenaltyType.LASSO && penaltyLambda > 0)
                {
                    // Smoothed absolute value. Beyond ε = 0.01 the penalty is λ|β|, with slope
                    // λ·sign(β) and no curvature. Inside ε it is the quadratic λ(β²/(2ε) + ε/2),
                    // which meets λ|β| with the same value and slope at |β| = ε and adds curvature
                    // λ/ε to the diagonal. Example λ = 2, β = 0.005: penalty 2·(0.00125 + 0.005) =
                    // 0.0125.
                    const double epsilon = 0.01;
                    for (int j = 0; j < p; j++)
                    {
                        if (Math.Abs(beta[j]) > epsilon)
                        {
                            logLik -= penaltyLambda * Math.Abs(beta[j]);
                            score[j] -= penaltyLambda * Math.Sign(beta[j]);
                        }
                        else
                        {
                            logLik -= penaltyLambda * (beta[j] * beta[j] / (2.0 * epsilon) + epsilon / 2.0);
                            score[j] -= penaltyLambda * beta[j] / epsilon;
                            I[j, j] -= penaltyLambda / epsilon;
                        }
                    }
                }

                // Solve Newton: δ = I^{-1} score
                info = new double[p, p];
                // info is the positive information, and the step solves info·δ = score. If
                // inversion throws, the loop stops with beta at its last applied value, while info
                // keeps the matrix just built.
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < p; k++) info[j, k] = -I[j, k];
                var infoMat = Matrix<double>.Build.DenseOfArray(info);
                var scoreVec = Vector<double>.Build.DenseOfArray(score);
                Vector<double> delta;
                try
                {
                    delta = infoMat.Inverse().Multiply(scoreVec);
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Cox Newton-Raphson: singular information matrix, stopping iteration");
                    break;
                }
                catch (ArithmeticException ex)
                {
                    _logger.LogDebug(ex, "Cox Newton-Raphson: arithmetic error in matrix inversion, stopping iteration");
                    break;
                }

                // The largest absolute coordinate change decides convergence. iterCount and
                // finalMaxDeltaBeta record only passes whose step was applied.
                double maxDelta = 0;
                for (int j = 0; j < p; j++)
                {
                    beta[j] += delta[j];
                    maxDelta = Math.Max(maxDelta, Math.Abs(delta[j]));
                }

                iterCount = iter + 1;
                finalMaxDeltaBeta = maxDelta;
                if (maxDelta < 1e-9) break;
            }

            // Mark result as non-converged when we exited the loop at the iteration cap
            // without the step-size tolerance having been met.
            if (iterCount >= 30 && finalMaxDeltaBeta >= 1e-9)
            {
                // Reached only when all 30 passes applied a step and the last one was still at
                // least 1e-9. A break on a singular matrix leaves iterCount below 30 and adds no
                // warning. The message is in German and reports the last step size.
                result.ValidationWarnings.Add(
                    $"Cox-Regression hat nach 30 Iterationen nicht konvergiert (max |Δβ| = {finalMaxDeltaBeta:E2}). Koeffizienten sind möglicherweise unzuverlässig — prüfen Sie auf perfekte Separation einer Kovariate oder extreme Skalenunterschiede zwischen Kovariaten.");
            }

            // === Result fill ==============================================================
            double z95 = new Normal().InverseCumulativeDistribution(1.0 - alpha / 2.0);
            // z95 is the 1 - alpha/2 normal quantile, so it equals about 1.96 only for alpha =
            // 0.05. The inverse information serves as the coefficient covariance. If inversion
            // throws, the SVD pseudoinverse V·S⁺·Uᵀ is used, with singular values at or below
            // 1e-10 set to zero, so those directions get zero variance instead of ending the fit.
            var varCov = Matrix<double>.Build.DenseOfArray(info);
            Matrix<double> infoInv;
            try { infoInv = varCov.Inverse(); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Cox: information matrix singular, attempting pseudoinverse via SVD");
                // Try pseudoinverse when information matrix is singular (e.g., perfect multicollinearity)
                try
                {
                    var svd = varCov.Svd(true);
                    var sInv = svd.S.Map(s => s > 1e-10 ? 1.0 / s : 0.0, Zeros.AllowSkip);
                    infoInv = svd.VT.TransposeThisAndMultiply(
                        Matrix<double>.Build.DiagonalOfDiagonalVector(sInv))
                        .Multiply(svd.U.Transpose());
                    _logger.LogDebug("Cox: Used pseudoinverse (singular info matrix)");
                }
                catch (ArithmeticException arEx)
                {
                    _logger.LogError(arEx, "Cox pseudoinverse failed (arithmetic)");
                    return;
                }
                catch (InvalidOperationException invEx)
                {
                    _logger.LogError(invEx, "Cox pseudoinverse failed (invalid operation)");
                    return;
                }
            }

            var coxEntries = new List<CoxCoefficientEntry>();
            for (int j = 0; j < p; j++)
            {
                // A zero or negative variance gives se 0, which forces z to 0 and p to 1 and
                // collapses the interval onto the hazard ratio. Example: beta 0.5, se 0.2, alpha
                // 0.05 gives HR 1.65 with interval exp(0.5 ± 0.392), about 1.11 to 2.44.
                double se = Math.Sqrt(Math.Max(infoInv[j, j], 0.0));
                double z = se > 0 ? beta[j] / se : 0.0;
                double pv = se > 0 ? PValueHelpers.TwoSidedNormal(z) : 1.0;
                double hr = Math.Exp(beta[j]);
                // The "(vs reference)" suffix is added only when externalCovariates is null; if
                // the array is non-null, names are used as they stand.
                string name = externalCovariates != null ? covNames[j] : covNames[j] + " (vs " + groups[0] + ")";
                coxEntries.Add(new CoxCoefficientEntry
                {
                    Name = name,
                    Coefficient = beta[j],
                    HazardRatio = hr,
                    StandardError = se,
                    ZScore = z,
                    PValue = pv,
                    HRLowerCI = Math.Exp(beta[j] - z95 * se),
                    HRUpperCI = Math.Exp(beta[j] + z95 * se)
                });
            }

            // Likelihood-ratio test: 2·(LogLik_beta - LogLik_0) ~ χ²(p)
            double lrChi2 = 2.0 * (logLik - logLik0);
            // Twice the log-likelihood gain, clamped at zero, is referred to a chi-square with p
            // degrees of freedom. With a penalty, logLik includes the penalty term. Example:
            // logLik0 = -100 and logLik = -95 give a statistic of 10 on p df.
            double lrPValue = 1.0 - new ChiSquared(p).CumulativeDistribution(Math.Max(lrChi2, 0.0));

            // Harrell's C concordance on training data
            double c = ComputeConcordance(obs.Select(o => o.time).ToArray(),
                obs.Select(o => o.evt).ToArray(), X, beta);

            // The concordance computed just above pools all observations, ignoring strata. AIC
            // counts p parameters whether or not a penalty was applied.
            result.CoxCoefficients = coxEntries;
            result.CoxLogLikelihood = logLik;
            result.CoxLogLikelihood0 = logLik0;
            result.CoxLikelihoodRatioChi2 = lrChi2;
            result.CoxLikelihoodRatioDf = p;
            result.CoxLikelihoodRatioPValue = lrPValue;
            result.CoxN = obs.Count;
            result.CoxNEvents = obs.Count(o => o.evt);
            result.CoxConcordance = c;

            result.CoxAIC = -2.0 * logLik + 2.0 * p;
            result.CoxNeg2LL = -2.0 * logLik;
            // Ratio measure, skipped when logLik0 is exactly zero, as with no events or only one
            // subject at risk at each event. Example: -100 to -90 gives 0.1.
            if (logLik0 != 0)
            {
                result.CoxPseudoR2 = 1.0 - (logLik / logLik0);
            }
            try
            {
                // infoInv is inverted back to the information, so the statistic is βᵀ·I·β. If
                // infoInv came from the pseudoinverse, this second inversion can throw; the catch
                // then leaves the Wald fields unset.
                var bVec = Vector<double>.Build.DenseOfArray(beta);
                var invInfo = infoInv.Inverse();
                double wald = bVec.DotProduct(invInfo.Multiply(bVec));
                result.CoxWaldChi2 = wald;
                result.CoxWaldPValue = 1.0 - new ChiSquared(p).CumulativeDistribution(Math.Max(wald, 0.0));
            }
            catch (ArithmeticException ex)
            {
                _logger.LogWarning(ex, "Wald test arithmetic error");
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "Wald test matrix inversion error");
            }
            try
            {
                // Score test (logrank test): U'·I⁻¹·U where U=score at β=0, I=information at β=0
                var idxOrder = Enumerable.Range(0, n)
                    .OrderBy(i => obs[i].time)
                    .ThenByDescending(i => obs[i].evt ? 1 : 0)
                    .ToArray();

                // Score test at beta = 0: each event contributes its covariates minus a risk-set
                // mean, and the information uses risk-set covariances, so no fitted value enters.
                // Sets are built per distinct (time, stratum) pair, so risk sets stay within one
                // stratum. The sums do not depend on the order of idxOrder.
                var score0 = new double[p];
                var info0 = new double[p, p];

                foreach (var (t, st) in idxOrder.Where(i => obs[i].evt).Select(i => (obs[i].time, obsStrata[i])).Distinct().OrderBy(q => q.Item1))
                {
                    var riskSet = idxOrder.Where(i => obs[i].time >= t && obsStrata[i] == st).ToList();
                    if (riskSet.Count == 0) continue;
                    var eventSet = idxOrder.Where(i => obs[i].time == t && obs[i].evt && obsStrata[i] == st).ToList();

                    var xSumEvent = new double[p];
                    var xSumRisk = new double[p];
                    foreach (int i in eventSet)
                        for (int j = 0; j < p; j++) xSumEvent[j] += X[i][j];
                    foreach (int i in riskSet)
                        for (int j = 0; j < p; j++) xSumRisk[j] += X[i][j];

                    // Exact ties at beta = 0: the event set is a uniform random d-subset of the m
                    // at risk. The score therefore subtracts d times the mean, and the information
                    // is the hypergeometric covariance d·P·(m-d)/(m-1), where P divides by m.
                    // Example m = 5, d = 2: each event adds 3/4 of P.
                    if (tieMethod == CoxTieMethod.Exact && eventSet.Count >= 1)
                    {
                        // Storer-Crowley subset uniform: E[x] = xbar_r (sum over R / m),
                        // E[x x'] = risk-set scatter matrix P.
                        var meanRisk = new double[p];
                        for (int j = 0; j < p; j++) meanRisk[j] = xSumRisk[j] / riskSet.Count;
                        foreach (int i in eventSet)
                            for (int j = 0; j < p; j++) score0[j] += X[i][j] - meanRisk[j];
                        var P = new double[p, p];
                        foreach (int i in riskSet)
                            for (int j = 0; j < p; j++)
                                for (int k = 0; k < p; k++)
                                    P[j, k] += (X[i][j] - meanRisk[j]) * (X[i][k] - meanRisk[k]) / riskSet.Count;
                        for (int l = 0; l < eventSet.Count; l++)
                            for (int j = 0; j < p; j++)
                                for (int k = 0; k < p; k++)
                                    info0[j, k] += P[j, k] * (riskSet.Count - eventSet.Count) / Math.Max(riskSet.Count - 1, 1);
                        continue;
                    }

                    // Efron: for the l-th tied event, the risk set is reduced by the fraction l/r
                    // of the event block.
                    if (useEfron && eventSet.Count > 1)
                    {
                        // Efron at beta = 0: the l-th tie sees an effective risk count of m - l,
                        // and its mean and scatter remove the fraction l/r of the event rows'
                        // sums. Example m = 5, r = 2: l = 0 uses all five rows, and l = 1 divides
                        // by 4 after removing half of the two events' sums. The raw scatter sums
                        // are recomputed for every j, k and l.
                        double m_ = riskSet.Count;
                        double r_ = eventSet.Count;
                        for (int l = 0; l < r_; l++)
                        {
                            double frac = l / r_;
                            double effRisk = m_ - frac * r_;
                            if (effRisk <= 0) continue;
                            // Reduced risk-set mean
                            var subMean = new double[p];
                            for (int j = 0; j < p; j++)
                                subMean[j] = (xSumRisk[j] - frac * xSumEvent[j]) / effRisk;
                            int i_l = eventSet[l];
                            for (int j = 0; j < p; j++) score0[j] += X[i_l][j] - subMean[j];
                            for (int j = 0; j < p; j++)
                                for (int k = 0; k < p; k++)
                                {
                                    double riskScatter = 0;
                                    foreach (int i in riskSet) riskScatter += X[i][j] * X[i][k];
                                    double eventScatter = 0;
                                    foreach (int i in eventSet) eventScatter += X[i][j] * X[i][k];
                                    double subInfo = (riskScatter - frac * eventScatter) / effRisk
                                        - subMean[j] * subMean[k];
                                    info0[j, k] += subInfo;
                                }
                        }
                        continue;
                    }

                    // Breslow / tie-free single event: uniform subset model
                    var xbarRisk = new double[p];
                    // Breslow or a single event: each event subtracts the plain risk-set mean and
                    // adds the full risk-set covariance P0 (divided by m), so d tied events add
                    // d·P0.
                    for (int j = 0; j < p; j++) xbarRisk[j] = xSumRisk[j] / riskSet.Count;

                    foreach (int i in eventSet)
                    {
                        for (int j = 0; j < p; j++)
                            score0[j] += X[i][j] - xbarRisk[j];
                    }

                    var P0 = new double[p, p];
                    foreach (int i in riskSet)
                        for (int j = 0; j < p; j++)
                            for (int k = 0; k < p; k++)
                                P0[j, k] += (X[i][j] - xbarRisk[j]) * (X[i][k] - xbarRisk[k])
                                            / riskSet.Count;

                    foreach (int i in eventSet)
                        for (int j = 0; j < p; j++)
                            for (int k = 0; k < p; k++)
                                info0[j, k] += P0[j, k];
                }

                // A failed inversion here leaves only the score-test fields unset; the statistics
                // already stored stay in place.
                var infoMat0 = Matrix<double>.Build.DenseOfArray(info0);
                var scoreVec0 = Vector<double>.Build.DenseOfArray(score0);
                var info0Inv = infoMat0.Inverse();
                double scoreStat = scoreVec0.DotProduct(info0Inv.Multiply(scoreVec0));
                result.CoxScoreChi2 = scoreStat;
                result.CoxScorePValue = 1.0 - new ChiSquared(p).CumulativeDistribution(Math.Max(scoreStat, 0.0));
            }
            catch (ArithmeticException ex)
            {
                _logger.LogWarning(ex, "Score test arithmetic error");
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "Score test matrix inversion error");
            }

            // === Diagnostics: VIF, Parameter Correlation ===
            if (penalty != CoxPenaltyType.None)
            {
                // The penalty name and λ are recorded whenever a penalty type was chosen, even if
                // λ is zero and no penalty was applied.
                result.CoxPenaltyUsed = penalty.ToString();
                result.CoxPenaltyLambda = penaltyLambda;
            }

            // Parameter correlation matrix from inverse information
            try
            {
                // Correlation from the covariance as c_ij / sqrt(c_ii·c_jj), with negative
                // variances clamped to zero. The entry is 0 where the product is at or below
                // 1e-15, as in a direction zeroed by the pseudoinverse.
                var corrMat = new double[p, p];
                for (int i = 0; i < p; i++)
                    for (int j = 0; j < p; j++)
                    {
                        double diagProd = Math.Sqrt(Math.Max(infoInv[i, i], 0.0) * Math.Max(infoInv[j, j], 0.0));
                        corrMat[i, j] = diagProd > 1e-15 ? infoInv[i, j] / diagProd : 0.0;
                    }
                result.CoxParameterCorrelation = corrMat;
            }
            catch (ArithmeticException ex)
            {
                _logger.LogWarning(ex, "Parameter correlation matrix arithmetic error");
            }

            // Variance Inflation Factor (VIF) per covariate
            try
            {
                // Each covariate is regressed by ordinary least squares on the others plus an
                // intercept, and VIF = 1/(1 - R²); R² = 0.75 gives 4. A single covariate or a
                // constant column gets 1, an exact fit gets 999, and a failed solve gives NaN for
                // that covariate alone. The regression uses the unweighted design matrix and
                // ignores strata.
                result.CoxVIF = new double[p];
                for (int i = 0; i < p; i++)
                {
                    // Regress X_i on all other covariates (OLS), check R²
                    var xi = new double[n];
                    var xOthers = new double[n][];
                    for (int k = 0; k < n; k++) { xi[k] = X[k][i]; xOthers[k] = new double[p - 1]; }
                    int col = 0;
                    for (int j = 0; j < p; j++)
                    {
                        if (j == i) continue;
                        for (int k = 0; k < n; k++) xOthers[k][col] = X[k][j];
                        col++;
                    }

                    if (p <= 1) { result.CoxVIF[i] = 1.0; continue; }

                    // OLS: X_others * gamma ~ X_i
                    double yMean = xi.Average();
                    double ssTot = xi.Sum(v => (v - yMean) * (v - yMean));
                    if (ssTot < 1e-15) { result.CoxVIF[i] = 1.0; continue; }

                    // Build design matrix with intercept
                    int nPred = p - 1;
                    var xDesign = Matrix<double>.Build.Dense(n, nPred + 1);
                    for (int k = 0; k < n; k++)
                    {
                        xDesign[k, 0] = 1.0;
                        for (int j = 0; j < nPred; j++) xDesign[k, j + 1] = xOthers[k][j];
                    }
                    var yVec = Vector<double>.Build.DenseOfArray(xi);

                    // Solve via normal equations: gamma = (D'D)^-1 D'y
                    try
                    {
                        var dtd = xDesign.TransposeThisAndMultiply(xDesign);
                        var dty = xDesign.TransposeThisAndMultiply(yVec);
                        var gamma = dtd.Solve(dty);
                        var predicted = xDesign.Multiply(gamma);
                        var residuals = yVec - predicted;
                        double ssRes = residuals.DotProduct(residuals);
                        double r2 = 1.0 - ssRes / ssTot;
                        result.CoxVIF[i] = r2 < 1.0 ? 1.0 / (1.0 - r2) : 999.0;
                    }
                    catch (ArithmeticException ex)
                    {
                        _logger.LogDebug(ex, "VIF computation failed for covariate {Index} (arithmetic error)", i);
                        result.CoxVIF[i] = double.NaN;
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.LogDebug(ex, "VIF computation failed for covariate {Index} (singular matrix)", i);
                        result.CoxVIF[i] = double.NaN;
                    }
                }
            }
            catch (ArithmeticException ex)
            {
                _logger.LogWarning(ex, "VIF computation arithmetic error");
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "VIF computation matrix error");
            }

            // === Schoenfeld Residuals and PH Assumption Test ===
            ComputeSchoenfeldTest(obs.Select(o => o.time).ToArray(),
                                  obs.Select(o => o.evt).ToArray(), X, beta, p, obs.Count,
                                  infoInv, alpha, result);
            // The residual and log-log helpers, like the Schoenfeld test just above, run last
            // because they read fields written earlier. The Schoenfeld test takes names from
            // CoxCoefficients, the residual step copies those names, and the log-log step reads
            // the group survival tables already on the result.
            ComputeCoxResiduals(obs.Select(o => o.time).ToArray(),
                               obs.Select(o => o.evt).ToArray(), X, beta, obs.Count, p, result);
            ComputeLogLogData(obs, groups, result);
        }
        catch (Exception ex)
        {
            // Any other exception abandons the remaining steps; fields assigned before it stay on
            // the result.
            _logger.LogDebug(ex, "Cox PH computation failed (non-critical), leaving results as NaN");
        }
    }

    /// <summary>
    /// Computes the Schoenfeld residuals and the proportional hazards (PH) assumption test.
    /// </summary>
    /// <param name="times">An array of survival times.</param>
    /// <param name="events">An array of event statuses (true if the event occurred).</param>
    /// <param name="X">The design matrix containing covariate values for each observation.</param>
    /// <param name="beta">The vector of estimated Cox regression coefficients.</param>
    /// <param name="p">The number of covariates.</param>
    /// <param name="n">The number of observations.</param>
    /// <param name="vcov">The variance-covariance matrix of the estimated coefficients.</param>
    /// <param name="alpha">The significance level for the PH test.</param>
    /// <param name="result">The <see cref="SurvivalAnalysisResult"/> object to store the test results.</param>
    public static void ComputeSchoenfeldTest(double[] times, bool[] events, double[][] X, double[] beta,
        int p, int n, Matrix<double> vcov, double alpha, SurvivalAnalysisResult result)
    {
        try
        {
            // One risk set over all observations is used at each event time, with no strata. An
            // event's residual is its covariates minus the exp(x·beta)-weighted risk-set mean.
            // Tied events get separate residuals against the same mean, appended in time order.
            var uniqueEventTimes = Enumerable.Range(0, n)
                .Where(i => events[i])
                .Select(i => times[i])
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            var schoenfeldResiduals = new List<double[]>();
            var eventTimeList = new List<double>();

            foreach (double t in uniqueEventTimes)
            {
                var riskSet = Enumerable.Range(0, n).Where(i => times[i] >= t).ToList();
                var eventSet = Enumerable.Range(0, n).Where(i => events[i] && times[i] == t).ToList();

                // Compute weighted mean of X at risk time t
                double S0 = 0.0;
                var S1 = new double[p];
                foreach (int i in riskSet)
                {
                    double eta = 0.0;
                    for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                    double expEta = Math.Exp(eta);
                    S0 += expEta;
                    for (int j = 0; j < p; j++) S1[j] += X[i][j] * expEta;
                }
                if (S0 <= 0) continue;

                var weightedMeanX = S1.Select(s => s / S0).ToArray();

                // Schoenfeld residual for event at time t: r = X_i - weighted_mean(X)
                foreach (int i in eventSet)
                {
                    var residual = new double[p];
                    for (int j = 0; j < p; j++)
                        residual[j] = X[i][j] - weightedMeanX[j];
                    schoenfeldResiduals.Add(residual);
                    eventTimeList.Add(t);
                }
            }

            int d = schoenfeldResiduals.Count;
            // With fewer than three residuals the list is set empty and the global fields are left
            // as they were.
            if (d < 3)
            {
                result.SchoenfeldTests = new List<SchoenfeldTestEntry>();
                return;
            }

            // Event ranks 1..d (no ties averaging)
            var eventRanks = new double[d];
            // Ranks follow the order in which residuals were appended, so tied event times get
            // distinct consecutive ranks.
            for (int i = 0; i < d; i++) eventRanks[i] = i + 1;

            // For each covariate, correlate the scaled Schoenfeld residuals with the event ranks
            var perCovTests = new List<SchoenfeldTestEntry>();
            for (int j = 0; j < p; j++)
            {
                // Extract j-th scaled residual component
                var scaledResiduals = new double[d];
                // Scaling uses only the diagonal variance: residual × d × var(beta_j) + beta_j.
                // Example: d = 10, variance 0.04, residual 0.5 and beta 0.3 give 0.5·10·0.04 + 0.3
                // = 0.5.
                for (int i = 0; i < d; i++) scaledResiduals[i] = schoenfeldResiduals[i][j] * d * vcov[j, j] + beta[j];

                // Correlation (rho) between scaled residuals and ranks
                double mean1 = scaledResiduals.Average();
                double mean2 = eventRanks.Average();
                double num = 0, den1 = 0, den2 = 0;
                for (int i = 0; i < d; i++)
                {
                    double dx = scaledResiduals[i] - mean1;
                    double dy = eventRanks[i] - mean2;
                    num += dx * dy;
                    den1 += dx * dx;
                    den2 += dy * dy;
                }
                // Pearson correlation with the ranks; if either side has zero variance, rho is 0,
                // which gives chi2 0 and p 1. Example: rho = 0.4 over d = 25 events gives chi2 =
                // 4.0 and p ≈ 0.046, which is flagged as a violation.
                double rho = (den1 > 0 && den2 > 0) ? num / Math.Sqrt(den1 * den2) : 0;

                // Test statistic: chi2 = d * rho^2 ~ chi²(1)
                double chi2 = d * rho * rho;
                double pValue = 1.0 - new ChiSquared(1).CumulativeDistribution(chi2);

                perCovTests.Add(new SchoenfeldTestEntry
                {
                    CovariateName = result.CoxCoefficients[j].Name,
                    Rho = rho,
                    Chi2 = chi2,
                    PValue = pValue,
                    PHViolated = pValue < 0.05
                });
            }

            result.SchoenfeldTests = perCovTests;

            // Global PH test: sum of chi²(1) ~ chi²(p)
            double globalChi2 = perCovTests.Sum(t => t.Chi2);
            // The global statistic adds the per-covariate chi-squares, as if they were
            // independent, and refers the sum to p degrees of freedom.
            result.GlobalPHChi2 = globalChi2;
            result.GlobalPHDf = p;
            result.GlobalPHPValue = 1.0 - new ChiSquared(p).CumulativeDistribution(globalChi2);
        }
        catch (Exception ex)
        {
            // Covers failures such as CoxCoefficients not yet being set; the result then gets an
            // empty test list.
            _logger.LogDebug(ex, "Schoenfeld PH test computation failed, returning empty test list");
            result.SchoenfeldTests = new List<SchoenfeldTestEntry>();
        }
    }

    /// <summary>
    /// Computes the data for log-log survival plots.
    /// </summary>
    /// <param name="obs">A list of observations, each with a time-to-event, event status (true if the event occurred), and group label.</param>
    /// <param name="groups">A list of unique group labels.</param>
    /// <param name="result">The <see cref="SurvivalAnalysisResult"/> object to store the log-log plot data.</param>
    public static void ComputeLogLogData(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        // Reset on every call, so earlier plot data is discarded. Points come from each group's
        // table in result.GroupResults, which must be filled before this runs.
        result.LogLogData = [];

        // Compute per-group: log(-log(S(t))) vs log(t) from the KM results
        foreach (var grName in result.GroupResults)
        {
            var plotData = new LogLogPlotData { GroupName = grName.GroupName };

            if (grName.Table != null)
            {
                foreach (var row in grName.Table)
                {
                    // Times at or below zero and survival of exactly 0 or 1 would give infinite
                    // logarithms, so those rows are skipped. Example: t = e, S = 0.5 gives the
                    // point (1, log 0.693 ≈ -0.367). Under proportional hazards the group curves
                    // run parallel.
                    if (row.Time > 0 && row.SurvivalProbability > 0 && row.SurvivalProbability < 1)
                    {
                        double lg = Math.Log(row.Time);
                        double ll = Math.Log(-Math.Log(row.SurvivalProbability));
                        if (!double.IsNaN(ll) && !double.IsInfinity(ll))
                        {
                            plotData.LogTime.Add(lg);
                            plotData.LogLogSurvival.Add(ll);
                        }
                    }
                }
                // Groups without a usable row are left out, so this list can be shorter than
                // GroupResults.
                if (plotData.LogTime.Count > 0)
                    result.LogLogData.Add(plotData);
            }
        }
    }

    /// <summary>
    /// Computes residuals from a fitted Cox PH model (already computed coefficients):
    ///   - Cox-Snell residuals  r_i = -log S(t | X_i)        (~ Exp(1) under correct model)
    ///   - Martingale residuals M_i = delta_i - r_i           (delta = 1 if event)
    ///   - Deviance residuals   d_i = sign(M_i) sqrt(-2 (M_i + delta ln(delta - M_i)))
    ///   - DFBETA per covariate j: delta_beta_j ≈ M_i * X_ij / n (cheap closed-form approximation).
    ///
    /// Uses the Breslow baseline cumulative hazard with the current beta.
    /// </summary>
    public static void ComputeCoxResiduals(double[] times, bool[] events, double[][] X, double[] beta,
        int n, int p, SurvivalAnalysisResult result)
    {
        try
        {
            // Linear predictors
            var eta = new double[n];
            // Linear predictors and everything below use all observations together, without
            // strata.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++) eta[i] += X[i][j] * beta[j];

            var expEta = new double[n];
            for (int i = 0; i < n; i++) expEta[i] = Math.Exp(eta[i]);

            // Breslow baseline cumulative hazard
            double cumHazard = 0;
            var h0 = new double[n];

            // Breslow cumulative hazard. Times are walked in ascending order, including times with
            // only censored rows, and each time with d events adds d/S0, where S0 sums exp(eta)
            // over rows with time ≥ t. Every row receives the running total at its own time.
            // Example: S0 = 4 with one death, then S0 = 2 with one death, gives 0.25 and then
            // 0.75.
            foreach (double t in Enumerable.Range(0, n)
                .OrderBy(i => times[i]).Select(i => times[i]).Distinct().OrderBy(t => t))
            {
                int deaths = 0;
                for (int i = 0; i < n; i++) if (times[i] == t && events[i]) deaths++;
                if (deaths == 0)
                {
                    for (int i = 0; i < n; i++) if (times[i] == t) h0[i] = cumHazard;
                    continue;
                }
                double S0 = 0;
                for (int i = 0; i < n; i++) if (times[i] >= t) S0 += expEta[i];
                double h = S0 > 0 ? deaths / S0 : 0;
                cumHazard += h;

                for (int i = 0; i < n; i++) if (times[i] == t) h0[i] = cumHazard;
            }

            // Cox-Snell residuals: r_i = H0(t_i) * exp(eta_i)
            result.CoxSnellResiduals = new double[n];
            for (int i = 0; i < n; i++) result.CoxSnellResiduals[i] = h0[i] * expEta[i];

            // Martingale residuals: M_i = delta_i - r_i
            result.MartingaleResiduals = new double[n];
            // At most 1 for an event row, and zero or negative for a censored row.
            for (int i = 0; i < n; i++) result.MartingaleResiduals[i] = (events[i] ? 1.0 : 0.0) - result.CoxSnellResiduals[i];

            // Deviance residuals: d_i = sign(M_i) sqrt(-2(M_i + delta ln(delta - M_i)))
            result.DevianceResiduals = new double[n];
            // The 1e-10 keeps the logarithm finite when delta - M is zero, and for censored rows
            // the logarithm is multiplied by zero, leaving term = M. Example: an event with
            // Cox-Snell 0.5 gives M = 0.5, term = 0.5 + ln 0.5 ≈ -0.193, and a residual of about
            // +0.621. Max(0, …) stops rounding from producing NaN under the square root.
            for (int i = 0; i < n; i++)
            {
                double M = result.MartingaleResiduals[i];
                double delta = events[i] ? 1.0 : 0.0;
                double term = M + delta * Math.Log(delta - M + 1e-10);
                result.DevianceResiduals[i] = Math.Sign(M) * Math.Sqrt(Math.Max(0.0, -2.0 * term));
            }

            // DFBETA approximation: delta_beta_j ≈ M_i * X_ij / n  (event of size 1 each)
            // Store as matrix: n rows × p columns
            result.DfBeta = new double[n][];
            // Each entry is the row's martingale residual times its covariate value, divided by n.
            for (int i = 0; i < n; i++)
            {
                result.DfBeta[i] = new double[p];
                for (int j = 0; j < p; j++)
                    result.DfBeta[i][j] = result.MartingaleResiduals[i] * X[i][j] / n;
            }

            // Store covariate values and names for the *Residual columns
            result.CoxCovariateValues = X;
            // Names are null when no coefficient list exists yet. X, times and events are stored
            // as the array references passed in.
            result.CoxCovariateNames = result.CoxCoefficients?.Select(c => c.Name).ToArray();
            result.CoxTimes = times;
            result.CoxEvents = events;
        }
        catch (ArithmeticException ex)
        {
            _logger.LogDebug(ex, "Cox residuals computation failed (non-critical)");
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "Cox residuals computation failed (non-critical)");
        }
    }

    // ===== Gamma Frailty Model =====

    /// <summary>
    /// Computes a gamma frailty model for clustered/repeated observations.
    /// The frailty model accounts for unobserved heterogeneity between groups/individuals.
    /// Model: h_ij(t) = z_i * h0(t) * exp(beta' X_ij), where z_i ~ Gamma(1/theta, 1/theta)
    /// </summary>
    /// <param name="obs">List of observations with (time, event, categoryLabel).</param>
    /// <param name="groups">Unique category names.</param>
    /// <param name="parameter">Analysis parameters including frailty column.</param>
    /// <param name="result">Result object to populate with frailty estimates.</param>
    public static void ComputeFrailtyModel(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisParameter parameter, SurvivalAnalysisResult result)
    {
        try
        {
            int n = obs.Count;
            // Cluster ids align with obs by position: a shorter array skips the model, and a
            // longer one is cut to its first n entries.
            string[] clusters = parameter.FrailtyClusterIds;

            if (clusters == null || clusters.Length < n)
                return;

            if (clusters.Length > n) clusters = clusters.Take(n).ToArray();

            var uniqueClusters = clusters.Distinct().OrderBy(c => c).ToList();
            int nClusters = uniqueClusters.Count;

            if (nClusters < 2)
                return; // Need at least 2 clusters for frailty modeling

            // Uses the coefficients already stored by a Cox fit and keeps them fixed; only
            // frailties and theta are estimated. Rows are rebuilt as group indicators with
            // groups[0] as reference, so the stored coefficients must follow that encoding and
            // order.
            var coxEntries = result.CoxCoefficients;
            var beta = coxEntries != null ? coxEntries.Select(c => c.Coefficient).ToArray() : null;
            if (beta == null)
                return; // Need Cox coefficients first

            int p = beta.Length;
            string refGroup = groups[0];
            var covNames = groups.Skip(1).ToList();

            var X = new double[n][];
            var times = new double[n];
            var events = new bool[n];
            for (int i = 0; i < n; i++)
            {
                X[i] = new double[p];
                times[i] = obs[i].time;
                events[i] = obs[i].evt;
                for (int j = 0; j < p; j++)
                    X[i][j] = obs[i].grp == covNames[j] ? 1.0 : 0.0;
            }

            // Gamma frailty EM algorithm
            // Initialize theta (frailty variance) and frailty values
            double theta = 0.5;
            // Every cluster starts at frailty 1 and theta at 0.5. Passes stop after 30 iterations,
            // or earlier once theta moves by less than 1e-6.
            var frailty = new double[nClusters];
            for (int k = 0; k < nClusters; k++) frailty[k] = 1.0;

            for (int iter = 0; iter < 30; iter++)
            {
                // E-step: compute expected frailty per cluster
                var numerator = new double[nClusters];
                var denominator = new double[nClusters];

                // Cumulative baseline hazard at each observation's event time
                var obsCumHazard = new double[n];
                double cumHazard = 0;
                // Each pass recomputes the baseline cumulative hazard Breslow-style with
                // frailty-weighted risk scores over all distinct times, and each row receives the
                // value at its own time. uniqueClusters.IndexOf is a linear search repeated for
                // every row at every time.
                foreach (double t in Enumerable.Range(0, n).Select(i => times[i]).Distinct().OrderBy(t => t))
                {
                    var eventAt = Enumerable.Range(0, n).Count(i => times[i] == t && events[i]);

                    double S0 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        var cIdx = uniqueClusters.IndexOf(clusters[i]);
                        if (times[i] >= t)
                            S0 += frailty[cIdx] * Math.Exp(Dot(X[i], beta, p));
                    }

                    if (S0 > 0) cumHazard += eventAt / S0;

                    for (int i = 0; i < n; i++)
                    {
                        if (times[i] == t)
                            obsCumHazard[i] = cumHazard;
                    }
                }

                // Per cluster, the numerator counts observed events and the denominator sums
                // expected hazard, cumulative hazard times exp(x·beta).
                for (int i = 0; i < n; i++)
                {
                    int k = uniqueClusters.IndexOf(clusters[i]);
                    if (events[i]) numerator[k]++;
                    denominator[k] += obsCumHazard[i] * Math.Exp(Dot(X[i], beta, p));
                }

                // Update frailty as the gamma posterior mean
                for (int k = 0; k < nClusters; k++)
                {
                    // Gamma posterior mean with shape and rate both 1/theta: (events + 1/theta) /
                    // (expected + 1/theta). Example: theta 0.5, 3 events and expected 1.5 give
                    // (3+2)/(1.5+2) ≈ 1.43. Clusters with more events than expected move above 1.
                    frailty[k] = theta > 0
                        ? (numerator[k] + 1.0 / theta) / (denominator[k] + 1.0 / theta)
                        : 1.0;
                }

                // Update theta: method-of-moments using between-cluster frailty variance
                double meanZ = frailty.Average();
                // Theta becomes the sample variance of the current frailties, with an n-1 divisor,
                // floored at 0.001 so 1/theta stays finite in the next pass.
                double varZ = frailty.Sum(v => (v - meanZ) * (v - meanZ)) / Math.Max(nClusters - 1, 1);
                double thetaOld = theta;
                theta = Math.Max(0.001, varZ);
                if (Math.Abs(theta - thetaOld) < 1e-6) break;
            }

            result.HasFrailty = true;
            result.FrailtyVariable = parameter.FrailtyColumn;
            result.FrailtyVariance = theta;
            result.FrailtyValues = new Dictionary<string, double>();
            for (int k = 0; k < nClusters; k++)
                result.FrailtyValues[uniqueClusters[k]] = frailty[k];
        }
        catch (ArithmeticException ex)
        {
            _logger.LogDebug(ex, "Gamma frailty model computation failed (non-critical)");
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "Gamma frailty model computation failed (non-critical)");
        }
    }

    /// <summary>
    /// Uses only the first p entries of both arrays.
    /// </summary>
    public static double Dot(double[] x, double[] beta, int p)
    {
        double sum = 0;
        for (int i = 0; i < p; i++) sum += x[i] * beta[i];
        return sum;
    }

    // ===== Time-Dependent Cox Regression =====

    /// <summary>
    /// Computes a time-dependent Cox regression model where event times and covariate values
    /// change over observation windows (counting process format).
    /// Supports Start-Stop survival data with external covariates measured at multiple time points.
    /// </summary>
    /// <param name="parameter">Analysis parameters with StartTimes, StopTimes, GroupLabels, EventValues.</param>
    /// <param name="groups">Group labels for covariate naming.</param>
    /// <param name="result">Result object to populate with time-dependent Cox estimates.</param>
    public static void ComputeTimeDependentCox(SurvivalAnalysisParameter parameter, List<string> groups, SurvivalAnalysisResult result)
    {
        try
        {
            // Each row is a (start, stop] window with its own status and group, and a status above
            // zero marks an event at the stop time. All four arrays must have the same length, or
            // the method returns without writing anything.
            double[] twrap = parameter.StartTimes;
            double[] tstop = parameter.StopTimes;
            double[] status = parameter.EventValuesAllRows;
            string[] groupLabels = parameter.GroupLabelsAllRows;
            // Covariate-major layout: tdCovariates[j][i] is covariate j on row i, and a row past
            // the end of that array gets 0.
            double[][] tdCovariates = parameter.TimeDependentCovariateData ?? Array.Empty<double[]>();

            if (twrap == null || tstop == null || status == null || groupLabels == null)
                return;

            int n = twrap.Length;
            if (tstop.Length != n || status.Length != n || groupLabels.Length != n)
                return;

            string refGroup = groups[0];
            var covNames = groups.Skip(1).ToList();
            int calCovs = covNames.Count; // static group covariates
            int tdCovs = tdCovariates.Length;
            int p = calCovs + tdCovs;

            if (p == 0) return;

            var events = new bool[n];
            var X = new double[n][];
            var catLabels = new string[n];

            for (int i = 0; i < n; i++)
            {
                events[i] = status[i] > 0;
                // An empty group label encodes as the reference group.
                catLabels[i] = string.IsNullOrEmpty(groupLabels[i]) ? refGroup : groupLabels[i];
                X[i] = new double[p];

                // Group indicators
                for (int j = 0; j < calCovs; j++)
                    X[i][j] = catLabels[i] == covNames[j] ? 1.0 : 0.0;

                // Time-dependent covariates at this row
                for (int j = 0; j < tdCovs; j++)
                    X[i][calCovs + j] = (i < tdCovariates[j].Length) ? tdCovariates[j][i] : 0.0;
            }

            // Time-dependent Cox partial likelihood via Newton-Raphson
            var beta = new double[p];
            double logLik = 0;
            var info = new double[p, p];

            // Sort by stop time
            var uniqueEventTimes = Enumerable.Range(0, n)
                .Where(i => events[i])
                .Select(i => tstop[i])
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // Newton-Raphson over stop times that carry an event, with at most 30 passes. Ties use
            // the Breslow form only, and there are no strata or penalties.
            for (int iter = 0; iter < 30; iter++)
            {
                var score = new double[p];
                var I = new double[p, p]; // information matrix
                logLik = 0;

                // A row is at risk at t when start < t ≤ stop. Example: a subject split into
                // windows (0,5] and (5,10] is at risk at t = 5 only through the first window.
                foreach (double currentTime in uniqueEventTimes)
                {
                    // Risk set: (twrap < t) && (tstop >= t) — person-time aggregated format
                    var riskSet = Enumerable.Range(0, n)
                        .Where(i => twrap[i] < currentTime && tstop[i] >= currentTime)
                        .ToList();

                    var eventSet = Enumerable.Range(0, n)
                        .Where(i => events[i] && tstop[i] == currentTime)
                        .ToList();

                    double S0 = 0;
                    var S1 = new double[p];
                    var S2 = new double[p, p];

                    foreach (int i in riskSet)
                    {
                        double eta = 0;
                        for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                        double expEta = Math.Exp(eta);
                        S0 += expEta;
                        for (int j = 0; j < p; j++)
                        {
                            S1[j] += X[i][j] * expEta;
                            for (int k = 0; k < p; k++) S2[j, k] += X[i][j] * X[i][k] * expEta;
                        }
                    }

                    // A time with an empty risk set contributes nothing.
                    if (S0 <= 0) continue;

                    foreach (int i in eventSet)
                    {
                        double eta = 0;
                        for (int j = 0; j < p; j++) eta += X[i][j] * beta[j];
                        logLik += eta - Math.Log(S0);
                        for (int j = 0; j < p; j++)
                        {
                            score[j] += X[i][j] - S1[j] / S0;
                            for (int k = 0; k < p; k++)
                                I[j, k] -= (S2[j, k] / S0 - (S1[j] * S1[k]) / (S0 * S0));
                        }
                    }
                }

                // Newton-Raphson step
                info = new double[p, p];
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < p; k++)
                        info[j, k] = -I[j, k];

                var Mat = Matrix<double>.Build.DenseOfArray(info);
                var scoreVec = Vector<double>.Build.DenseOfArray(score);
                Vector<double> delta;
                // On a singular matrix the loop stops with the last applied beta, and info keeps
                // the matrix just built.
                try { delta = Mat.Inverse().Multiply(scoreVec); }
                catch (InvalidOperationException ex)
                {
                    _logger.LogDebug(ex, "Time-dependent Cox Newton-Raphson: singular information matrix, stopping iteration");
                    break;
                }
                catch (ArithmeticException ex)
                {
                    _logger.LogDebug(ex, "Time-dependent Cox Newton-Raphson: arithmetic error in matrix inversion, stopping iteration");
                    break;
                }

                double maxDelta = 0;
                for (int j = 0; j < p; j++)
                {
                    beta[j] += delta[j];
                    maxDelta = Math.Max(maxDelta, Math.Abs(delta[j]));
                }
                if (maxDelta < 1e-9) break;
            }

            // Results
            result.IsTimeDependentCox = true;

            // IsTimeDependentCox is set before the covariance inversion, so it is already true if
            // the method returns below on a singular matrix.
            var tdCovNames = parameter.TimeDependentCovariateNames != null
                ? parameter.TimeDependentCovariateNames.ToList()
                : new List<string>();
            var allNames = new List<string>(covNames);
            allNames.AddRange(tdCovNames.Take(tdCovs));

            result.TimeDependentCovariateNames = tdCovNames;

            // Interval width follows parameter.Alpha through the 1 - alpha/2 normal quantile.
            double z95 = new MathNet.Numerics.Distributions.Normal().InverseCumulativeDistribution(1.0 - parameter.Alpha / 2.0);
            var varCov = Matrix<double>.Build.DenseOfArray(info);
            Matrix<double> infoInv;
            try { infoInv = varCov.Inverse(); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Time-dependent Cox: singular variance-covariance matrix, aborting");
                return;
            }

            var coxEntries = new List<CoxCoefficientEntry>();
            for (int j = 0; j < p; j++)
            {
                double se = Math.Sqrt(Math.Max(infoInv[j, j], 0.0));
                double z = se > 0 ? beta[j] / se : 0.0;
                double pv = se > 0 ? PValueHelpers.TwoSidedNormal(z) : 1.0;
                // Columns without a supplied name get "X" plus their 1-based position, and every
                // column from calCovs onward gets the "(t-dep)" suffix.
                string name = j < allNames.Count ? allNames[j] : $"X{j + 1}";
                // Mark time-dependent covariates visually
                if (j >= calCovs) name += " (t-dep)";

                coxEntries.Add(new CoxCoefficientEntry
                {
                    Name = name,
                    Coefficient = beta[j],
                    HazardRatio = Math.Exp(beta[j]),
                    StandardError = se,
                    ZScore = z,
                    PValue = pv,
                    HRLowerCI = Math.Exp(beta[j] - z95 * se),
                    HRUpperCI = Math.Exp(beta[j] + z95 * se)
                });
            }

            // Only coefficients, log-likelihood and counts are stored for this model; no tests or
            // diagnostics are computed.
            result.CoxCoefficients = coxEntries;
            result.CoxLogLikelihood = logLik;
            result.CoxN = n;
            result.CoxNEvents = Enumerable.Count(events, e => e);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Time-dependent Cox computation failed (non-critical)");
        }
    }

    // ===== Harrell's C-Index (Concordance) Computation =====

    public static double ComputeConcordance(double[] times, bool[] events, double[][] X, double[] beta)
    {
        // Harrell's C: probability that the predicted ranking agrees with the observed ranking
        // Counts pairs where higher risk score → shorter survival time
        int n = times.Length;
        // The risk score is the linear predictor x·beta, so a higher score predicts earlier
        // failure.
        int p = beta.Length;
        var riskScores = new double[n];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < p; j++)
                riskScores[i] += X[i][j] * beta[j];

        int concordant = 0, discordant = 0, tiedRiskPairs = 0;
        for (int i = 0; i < n; i++)
        {
            // A pair is usable only when row i had an event and row j's time is strictly later;
            // equal times are never compared, and censored rows serve only as the later member.
            if (!events[i]) continue; // Only consider events as "reference" (Harrell's C convention)
            for (int j = 0; j < n; j++)
            {
                if (i == j) continue;
                if (times[j] <= times[i]) continue; // Need j's time > i's time for valid comparison

                // Higher risk score should mean shorter survival
                if (riskScores[i] > riskScores[j]) concordant++;
                else if (riskScores[i] < riskScores[j]) discordant++;
                else tiedRiskPairs++;
            }
        }

        // Tied risk scores count as half-concordant. Example: 6 concordant, 2 discordant and 2
        // tied pairs give (6 + 1) / 10 = 0.7. NaN is returned when no usable pair exists.
        int totalPairs = concordant + discordant + tiedRiskPairs;
        if (totalPairs == 0) return double.NaN;
        return (concordant + 0.5 * tiedRiskPairs) / totalPairs;
    }
}
