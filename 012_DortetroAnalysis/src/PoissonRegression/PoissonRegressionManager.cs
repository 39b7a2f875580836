/*
 * Fits a log-link Poisson regression to count data by iteratively reweighted least squares, then
 * derives a broad set of diagnostics from that single fit. PerformPoissonRegression builds an
 * intercept-first design matrix and a log offset, runs the main Newton loop, and keeps three
 * values that every later block reads: the coefficient vector, the inverse information matrix and
 * the fitted means. Optional blocks pass the same design matrix, counts and offset to private
 * helpers. These helpers refit negative binomial, zero-inflated, cross-validation and drop-one
 * models, each with its own Newton loop. Many blocks sit in their own try/catch, so a failure
 * there is logged and leaves only that part of the result unfilled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.Regression;
using NormalDist = MathNet.Numerics.Distributions.Normal;

namespace Dortetro.Analysis.PoissonRegression;

/// <summary>
/// Poisson Regression analysis manager using IRLS (log-link GLM).
/// </summary>
public class PoissonRegressionManager
{
    /// <summary>
    /// Shared by every instance. The Newton loops log failed matrix steps at debug level, and the
    /// optional blocks log their caught exceptions at error level.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger<PoissonRegressionManager> _logger =
        LogHost.For<PoissonRegressionManager>();

    /// <summary>
    /// Performs Poisson regression analysis with optional negative binomial and zero-inflated fits.
    /// </summary>
    public PoissonRegressionResult PerformPoissonRegression(
        PoissonRegressionParameter parameter,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only here, before any work starts. The long fitting loops below
        // never look at the token again.
        cancellationToken.ThrowIfCancellationRequested();

        // Returned without being filled when there are no observations or no predictor names.
        // Callers must therefore accept a result in which nothing has been computed.
        var result = new PoissonRegressionResult();
        var xyTuples = parameter.XYTuples;

        if (xyTuples == null || xyTuples.Count == 0)
            return result;

        int n = xyTuples.Count;
        // Expanded names win over the raw names. The name count p sets the number of slope
        // columns, regardless of how long each observation's value array is.
        var xNames = parameter.ExpandedXNames ?? parameter.XNames;
        int p = xNames?.Count ?? 0;

        if (p == 0)
            return result;

        // Convert XY tuples to double arrays (observation-major)
        double[][] xRaw = xyTuples.Select(t =>
            t.XValues ?? new[] { t.X }).ToArray();
        // Each row uses its XValues array when one is present, otherwise the single X value. Rows
        // can therefore differ in length, and the design-matrix loop below has to cope with that.
        double[] yRaw = xyTuples.Select(t => t.Y).ToArray();

        // Clamp negative counts to zero
        for (int i = 0; i < n; i++)
            yRaw[i] = Math.Max(yRaw[i], 0.0);

        // Column 0 is the intercept, so coefficient j+1 belongs to predictor name j throughout the
        // method.
        int pFull = p + 1; // includes intercept

        // Build design matrix X (n x (1 + p)) — intercept first
        var X = Matrix<double>.Build.Dense(n, pFull);
        // Row i becomes [1, x_i1, ..., x_ip]. If a row's array is shorter than p, its remaining
        // columns stay at the zero the dense builder starts with. Values beyond position p are
        // ignored.
        for (int i = 0; i < n; i++)
        {
            X[i, 0] = 1.0; // intercept
            for (int j = 0; j < p && j < xRaw[i].Length; j++)
                X[i, j + 1] = xRaw[i][j];
        }

        // Compute log offset
        double[] offset = new double[n];
        // Offsets are used only when exactly one value per observation is supplied. Each positive
        // exposure becomes its natural log, for example exposure 10 gives offset 2.303, so mu =
        // 10·exp(x·beta). A non-positive exposure gets offset 0, which is the same as an exposure
        // of 1.
        if (parameter.OffsetValues != null && parameter.OffsetValues.Length == n)
        {
            for (int i = 0; i < n; i++)
                offset[i] = parameter.OffsetValues[i] > 0.0
                    ? Math.Log(parameter.OffsetValues[i])
                    : 0.0;
        }

        // -------------------------------------------------------------------
        // PHASE 1: Fit Poisson model via IRLS (log-link GLM)
        // -------------------------------------------------------------------

        // Initialize beta to zeros (beta[0] = log(mean(y)))
        var beta = Vector<double>.Build.Dense(pFull, 0.0);
        // With no offset, starting the intercept at log(mean y) makes the first iteration's fitted
        // mean equal the sample mean. When every count is zero, meanY is 0 and the intercept
        // starts at 0 instead.
        double meanY = yRaw.Average();
        if (meanY > 0.0)
            beta[0] = Math.Log(meanY); // intercept starts at log(mean)

        // Covariance matrix: (X^T W X)^-1 at convergence
        Matrix<double>? covBeta = null;

        // Fitted values
        double[] muHat = new double[n];

        // IRLS iteration
        const int maxIter = 50;
        // The loop stops when the largest absolute coefficient step drops below 1e-8. Otherwise it
        // ends after 50 passes and keeps the last estimates.
        const double tol = 1e-8;

        // Each pass is one Newton step on the Poisson log-likelihood: beta += (X^T W X)^-1 X^T (y
        // − mu). Under the canonical log link this is the same as Fisher scoring. The offset
        // enters only through mu, because eta here excludes it.
        for (int iter = 0; iter < maxIter; iter++)
        {
            // Linear predictor without offset: eta = X * beta
            var eta = X.Multiply(beta);

            // Fitted values mu_i = exp(eta_i + offset_i)
            var mu = Vector<double>.Build.Dense(n);
            // The exponent is capped at 500 so that exp cannot overflow to infinity even when the
            // coefficients run away.
            for (int i = 0; i < n; i++)
                mu[i] = Math.Exp(Math.Min(eta[i] + offset[i], 500));

            // Variance weights W = mu (Poisson variance = mu)
            var W = mu.Clone();
            for (int i = 0; i < n; i++)
                W[i] = Math.Max(W[i], 1e-10); // prevent zero weights

            // Fisher information matrix: X^T W X
            var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
            // The information matrix is built with an explicit triple loop, which costs n·pFull²
            // multiplications on every pass.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < pFull; j++)
                    for (int k = 0; k < pFull; k++)
                        XtWX[j, k] += X[i, j] * W[i] * X[i, k];

            // Score vector: X^T (y - mu)
            var yMinusMu = Vector<double>.Build.DenseOfArray(yRaw) - mu;
            // Score of the Poisson log-likelihood. It is zero at the maximum, so the update step
            // shrinks as the fit converges.
            var score = X.TransposeThisAndMultiply(yMinusMu.ToColumnMatrix()).Column(0);

            // Solve for Beta update: XtWX^-1 * score
            Matrix<double>? inv;
            try
            {
                // If inversion throws, the loop exits and keeps the estimates and covariance from
                // the last completed pass.
                inv = XtWX.Inverse();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "XtWX matrix inverse failed during Poisson IRLS iteration");
                break;
            }

            var deltaBeta = inv.Multiply(score);
            double maxDelta = deltaBeta.AbsoluteMaximum();

            beta += deltaBeta;
            // covBeta holds the inverse computed at the start of this pass, that is, at the beta
            // before this update. It is reused below as the model-based coefficient covariance,
            // for the hat matrix, and as the bread of the sandwich estimator.
            covBeta = inv;

            if (maxDelta < tol)
                break;
        }

        // covBeta is null only when the very first inversion threw. No estimates exist in that
        // case, so the empty result is returned.
        if (covBeta == null)
            return result;

        // Recompute final fitted values
        for (int i = 0; i < n; i++)
        {
            // The offset is added back here, because the loop's eta left it out and the fitted
            // means must include the exposure.
            double etaI = offset[i];
            for (int j = 0; j < pFull; j++)
                etaI += X[i, j] * beta[j];
            muHat[i] = Math.Exp(Math.Min(etaI, 500));
        }

        // Compute log-likelihood (Poisson: y*log(mu) - mu - log(y!))
        double ll = 0.0;
        for (int i = 0; i < n; i++)
        {
            // The mean is floored so that log never sees zero. LogFactorial goes through the Gamma
            // function, so non-integer counts still give a finite value.
            double muI = Math.Max(muHat[i], 1e-15);
            ll += yRaw[i] * Math.Log(muI) - muI - LogFactorial(yRaw[i]);
        }

        // Null model log-likelihood (intercept-only)
        double llNull = 0.0;
        // The intercept-only model gives every observation the sample mean and does not include
        // the offset.
        double muNull = Math.Max(meanY, 1e-15);
        for (int i = 0; i < n; i++)
            llNull += yRaw[i] * Math.Log(muNull) - muNull - LogFactorial(yRaw[i]);

        // -------------------------------------------------------------------
        // PHASE 2: Build coefficients with IRR and CIs
        // -------------------------------------------------------------------

        double confLevel = parameter.ConfidenceLevel / 100.0;
        // ConfidenceLevel is a percentage. For example, 95 gives confLevel 0.95 and zCrit =
        // Φ⁻¹(0.975) ≈ 1.96. The same critical value is reused for the robust and quasi-Poisson
        // intervals.
        double zCrit = new NormalDist().InverseCumulativeDistribution(
            1.0 - (1.0 - confLevel) / 2.0);

        var coefficients = new List<PoissonCoefficient>();
        // Names are prepended with the intercept label so that list index j lines up with
        // coefficient index j.
        var xNamesWithIntercept = new List<string> { "(Intercept)" };
        if (xNames != null)
            xNamesWithIntercept.AddRange(xNames);

        for (int j = 0; j < pFull; j++)
        {
            double bj = beta[j];
            // A negative diagonal, which can appear in a near-singular inverse, is clamped to zero
            // instead of producing NaN. A zero SE then forces z to 0 and p to 1.
            double seJ = Math.Sqrt(Math.Max(covBeta[j, j], 0.0));
            double zStat = seJ > 0 ? bj / seJ : 0.0;
            double pVal = seJ > 0 ? PValueHelpers.TwoSidedNormal(zStat) : 1.0;
            // exp(beta) is the factor by which the expected count is multiplied per unit increase
            // of the predictor. Example: beta 0.2 gives IRR 1.221, and with SE 0.05 the 95%
            // interval is exp(0.2 ± 0.098) = [1.107, 1.347].
            double irr = Math.Exp(bj);

            // A name falls back to X{j} when there are fewer names than columns.
            coefficients.Add(new PoissonCoefficient
            {
                Name = j < xNamesWithIntercept.Count
                    ? xNamesWithIntercept[j]
                    : $"X{j}",
                Beta = bj,
                SE = seJ,
                Z = zStat,
                PValue = pVal,
                IRR = irr,
                IRRLowerCI = Math.Exp(bj - zCrit * seJ),
                IRRUpperCI = Math.Exp(bj + zCrit * seJ)
            });
        }

        // -------------------------------------------------------------------
        // PHASE 3: Model-level statistics
        // -------------------------------------------------------------------

        double nullDeviance = 0.0;
        double residualDeviance = 0.0;
        double pearsonChi2 = 0.0;
        double[] pearsonResiduals = new double[n];
        double[] devianceResiduals = new double[n];
        double[] residuals = new double[n];

        // Observed counts are rounded to integers for the result. Every statistic below still uses
        // the unrounded doubles.
        int[] observedY = new int[n];

        // Pearson chi2 and deviance residuals
        for (int i = 0; i < n; i++)
        {
            // The fitted mean is floored so that the Pearson divisions and the log(y/mu) terms
            // stay finite.
            double muI = Math.Max(muHat[i], 1e-15);

            residuals[i] = yRaw[i] - muI;
            // Math.Round uses banker's rounding by default, so a value of 2.5 is stored as 2.
            observedY[i] = (int)Math.Round(yRaw[i]);

            // Pearson residual
            pearsonResiduals[i] = residuals[i] / Math.Sqrt(muI);

            // Deviance residual: sqrt(2 * (y*log(y/mu) - (y - mu))) * sign(y - mu)
            double devL = 0.0;
            // When y is 0, the y·log(y/mu) term is taken as its limit 0, leaving devL = mu.
            // Example: y 0 and mu 2 give deviance residual −√4 = −2. Example: y 4 and mu 2 give
            // √(2·(4·ln2 − 2)) = 1.09.
            if (yRaw[i] > 0)
                devL += yRaw[i] * Math.Log(yRaw[i] / muI);
            devL -= yRaw[i] - muI;
            double signI = yRaw[i] >= muI ? 1.0 : -1.0;
            // The floor at zero keeps tiny negative rounding errors from turning the square root
            // into NaN.
            devianceResiduals[i] = signI * Math.Sqrt(Math.Max(2.0 * devL, 0.0));

            // Residual deviance contribution: 2 * (y*log(y/mu) - (y - mu))
            if (yRaw[i] > 0)
                residualDeviance += 2.0 * yRaw[i] * Math.Log(yRaw[i] / muI);
            // The residual deviance is the sum of the squared deviance residuals computed above.
            residualDeviance -= 2.0 * (yRaw[i] - muI);

            // Pearson chi2 contribution: (y - mu)^2 / mu
            pearsonChi2 += (yRaw[i] - muI) * (yRaw[i] - muI) / muI;
        }

        // Null deviance
        double muNullD = Math.Max(meanY, 1e-15);
        // Same formula as the residual deviance, with every fitted mean replaced by the sample
        // mean. The offset is again ignored.
        for (int i = 0; i < n; i++)
        {
            if (yRaw[i] > 0)
                nullDeviance += 2.0 * yRaw[i] * Math.Log(yRaw[i] / muNullD);
            nullDeviance -= 2.0 * (yRaw[i] - muNullD);
        }

        // n − pFull can be zero or negative for tiny samples. The divisor is floored at 1 so the
        // dispersion stays finite. Example: Pearson chi2 30 with n 23 and pFull 3 gives df 20 and
        // dispersion 1.5.
        int df = n - pFull;
        double dispersionParam = pearsonChi2 / Math.Max(df, 1);

        // Pseudo R2 (McFadden)
        double pseudoR2 = llNull != 0.0 ? 1.0 - ll / llNull : 0.0;

        // AIC / BIC
        double aic = -2.0 * ll + 2.0 * pFull;
        // Both criteria count every coefficient including the intercept. AIC charges 2 per
        // coefficient and BIC charges ln(n). For the McFadden value above, ll −80 against llNull
        // −100 gives 1 − 0.8 = 0.2.
        double bic = -2.0 * ll + pFull * Math.Log(n);

        // Goodness-of-fit tests (deviance and Pearson chi2)
        double devianceGOF = residualDeviance;
        // Upper-tail chi-square probabilities on df degrees of freedom. They stay NaN when df ≤ 0,
        // and the summaries below test for that.
        double devianceGOFPValue = df > 0
            ? 1.0 - new ChiSquared(df).CumulativeDistribution(devianceGOF)
            : double.NaN;
        double pearsonGOFPValue = df > 0
            ? 1.0 - new ChiSquared(df).CumulativeDistribution(pearsonChi2)
            : double.NaN;

        // These assignments complete the core result. Every block below adds optional fields, and
        // the quasi-Poisson block rewrites these coefficient objects in place.
        result.Coefficients = coefficients;
        result.N = n;
        result.NParameters = pFull;
        result.LogLikelihood = ll;
        result.NullLogLikelihood = llNull;
        result.NullDeviance = nullDeviance;
        result.ResidualDeviance = residualDeviance;
        result.AIC = aic;
        result.BIC = bic;
        result.McFaddenR2 = pseudoR2;
        result.PearsonChi2 = pearsonChi2;
        result.DispersionParameter = dispersionParam;
        result.DevianceGOF = devianceGOF;
        result.DevianceGOFPValue = devianceGOFPValue;
        result.PearsonGOFPValue = pearsonGOFPValue;
        result.FittedValues = muHat;
        result.Residuals = residuals;
        result.DevianceResiduals = devianceResiduals;
        result.PearsonResiduals = pearsonResiduals;
        result.ObservedY = observedY;

        // -------------------------------------------------------------------
        // PHASE 4: Leverage, robust (sandwich) SEs, overdispersion, CV, etc.
        // -------------------------------------------------------------------

        // Leverage (hat matrix diagonal): h_ii = x_i^T (X^T W X)^-1 x_i * w_i
        double[]? leverage = null;

        // Leverage and Cook's distance from the weighted hat matrix
        try
        {
            // Diagonal weights are built as dense n×n matrices, so memory grows with n² and the
            // final product multiplies two n×n matrices. Large samples make this the costliest
            // step of the core path.
            var W = Matrix<double>.Build.DenseIdentity(n);
            for (int i = 0; i < n; i++)
                W[i, i] = Math.Max(muHat[i], 1e-10);

            var sqrtW = Matrix<double>.Build.DenseIdentity(n);
            for (int i = 0; i < n; i++)
                sqrtW[i, i] = Math.Sqrt(W[i, i]);

            // H = W^½ X (X^T W X)^-1 X^T W^½. Its diagonal entries are the leverages.
            var H = sqrtW * X * covBeta * X.Transpose() * sqrtW;

            leverage = new double[n];
            var cooksDistance = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The cap at 0.999 keeps 1 − h away from zero in Cook's distance and in the
                // sandwich adjustment below.
                double h = Math.Min(H[i, i], 0.999);
                leverage[i] = h;
                double r = pearsonResiduals[i];
                // Cook's distance = r²·h / (pFull·(1−h)²). Example: Pearson residual 2, leverage
                // 0.2 and pFull 3 give 4·0.2/(3·0.64) = 0.417.
                cooksDistance[i] = r * r * h / (pFull * (1.0 - h) * (1.0 - h));
            }

            result.Leverage = leverage;
            result.CooksDistance = cooksDistance;
        }
        catch (Exception ex)
        {
            // If this block throws, leverage stays null and the sandwich estimator below treats
            // every h as 0.
            _logger.LogError(ex, "PoissonRegressionManager error");
        }

        // LR test (vs. null model with intercept only) and
        // global Wald test: chi2 = beta[1:]^T V[1:,1:]^-1 beta[1:]
        try
        {
            // LR = 2·(ll − llNull), with one degree of freedom per slope. A negative value is
            // clamped to 0 for the p-value but stored unchanged.
            double lrDiff = -2.0 * (llNull - ll);
            int lrDf = pFull - 1;
            double lrP = lrDf > 0
                ? 1.0 - new ChiSquared(lrDf).CumulativeDistribution(Math.Max(lrDiff, 0.0))
                : 1.0;

            result.LRChi2 = lrDiff;
            result.LRPValue = lrP;

            // The Wald test covers only the slope block of the covariance. If that block cannot be
            // inverted, the LR values set above are kept.
            if (pFull > 1)
            {
                var betaNoInt = beta.SubVector(1, pFull - 1);
                var VSub = covBeta.SubMatrix(1, pFull - 1, 1, pFull - 1);
                var VSubInv = VSub.Inverse();
                double wald = betaNoInt.ToRowMatrix().Multiply(VSubInv).Multiply(betaNoInt.ToColumnMatrix())[0, 0];

                result.WaldChi2 = wald;
                result.WaldDf = pFull - 1;
                result.WaldPValue = 1.0 - new ChiSquared(pFull - 1).CumulativeDistribution(Math.Max(wald, 0.0));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PoissonRegressionManager error");
        }

        // Sandwich variance estimator (model-robust SEs, leverage-adjusted)
        // V = (X^T W X)^-1 * (sum_i x_i x_i^T * (e_i / (1 - h_ii))^2) * (X^T W X)^-1
        try
        {
            // The meat sums x_i x_iᵀ weighted by squared response residuals, so it reflects the
            // observed variance rather than the Poisson assumption var = mu.
            var meat = Matrix<double>.Build.Dense(pFull, pFull);
            for (int i = 0; i < n; i++)
            {
                double hI = leverage != null ? leverage[i] : 0.0;
                // Dividing by 1 − h gives an HC3-style correction. The 0.01 floor limits the
                // inflation to a factor of 100.
                double resI = residuals[i] / Math.Max(1.0 - hI, 0.01);

                for (int j = 0; j < pFull; j++)
                    for (int k = 0; k < pFull; k++)
                        meat[j, k] += X[i, j] * X[i, k] * resI * resI;
            }

            // Bread·meat·bread. The bread is covBeta, the same inverse used for the model-based
            // SEs.
            var robCov = covBeta * meat * covBeta;

            var robustCoeffs = new List<PoissonCoefficient>();
            for (int j = 0; j < pFull; j++)
            {
                double seRob = Math.Sqrt(Math.Max(robCov[j, j], 0.0));
                double zRob = seRob > 0 ? beta[j] / seRob : 0.0;
                double pRob = seRob > 0 ? PValueHelpers.TwoSidedNormal(zRob) : 1.0;

                robustCoeffs.Add(new PoissonCoefficient
                {
                    Name = j < xNamesWithIntercept.Count
                        ? xNamesWithIntercept[j]
                        : $"X{j}",
                    Beta = beta[j],
                    SE = seRob,
                    Z = zRob,
                    PValue = pRob,
                    IRR = Math.Exp(beta[j]),
                    IRRLowerCI = Math.Exp(beta[j] - zCrit * seRob),
                    IRRUpperCI = Math.Exp(beta[j] + zCrit * seRob)
                });
            }

            // The robust list uses new objects, so the quasi-Poisson rescaling below does not
            // touch these SEs.
            result.RobustCoefficients = robustCoeffs;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PoissonRegressionManager error");
        }

        // Quasi-Poisson: scale SEs by sqrt(dispersion)
        if (parameter.Method == PoissonMethod.QuasiPoisson && dispersionParam > 0.0)
        {
            // Betas and IRRs are unchanged; only SEs, z, p and intervals grow by √dispersion.
            // Example: dispersion 2.25 gives scale 1.5, so an SE of 0.10 becomes 0.15. The objects
            // are changed in place, so the APA text later shows the scaled values.
            result.MethodUsed = "Quasi-Poisson";
            double scale = Math.Sqrt(dispersionParam);
            foreach (var c in result.Coefficients)
            {
                c.SE *= scale;
                c.Z = c.SE > 0 ? c.Beta / c.SE : 0.0;
                c.PValue = c.SE > 0 ? PValueHelpers.TwoSidedNormal(c.Z) : 1.0;
                c.IRRLowerCI = Math.Exp(c.Beta - zCrit * c.SE);
                c.IRRUpperCI = Math.Exp(c.Beta + zCrit * c.SE);
            }
        }

        // Zero count detection and ZIP suggestion
        {
            // Under the fitted Poisson model P(Y=0) = exp(−mu), so expected zeros are the sum of
            // these. Example: 100 rows with mu 0.5 expect 60.7 zeros, and a zero-inflation
            // suggestion needs more than 91.
            int observedZeros = yRaw.Count(v => v == 0.0);
            double expectedZeros = 0.0;
            for (int i = 0; i < n; i++)
                expectedZeros += Math.Exp(-muHat[i]);

            result.ObservedZeros = observedZeros;
            result.ExpectedZeros = expectedZeros;
            result.SuggestZeroInflated = observedZeros > expectedZeros * 1.5;
        }

        // Overdispersion diagnostics
        {
            // Cameron-Trivedi check: it regresses a_i = (y − mu)² − y on mu without an intercept.
            // Under equidispersion a_i has mean zero, and a positive slope means the variance
            // exceeds the mean.
            if (parameter.PerformOverdispersionTest)
            {
                try
                {
                    // Cameron-Trivedi test
                    double sumWY = 0, sumWYA = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double aI = (yRaw[i] - muHat[i]) * (yRaw[i] - muHat[i]) - yRaw[i];
                        sumWY += muHat[i] * muHat[i];
                        sumWYA += muHat[i] * aI;
                    }

                    // This is the least-squares slope of a on mu through the origin. It is 0 when
                    // every fitted mean is zero.
                    double betaCT = sumWY > 0 ? sumWYA / sumWY : 0.0;

                    double sumDiff2 = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double aI = (yRaw[i] - muHat[i]) * (yRaw[i] - muHat[i]) - yRaw[i];
                        double diffI = aI - betaCT * muHat[i];
                        sumDiff2 += diffI * diffI;
                    }

                    // The SE comes from the residual variance about that slope, divided by n − 1
                    // and by Σmu².
                    double seCT = Math.Sqrt(sumDiff2 / ((n - 1) * sumWY));
                    double tCT = seCT > 0 ? betaCT / seCT : 0.0;
                    // One-sided upper-tail normal p-value, so only overdispersion counts as
                    // significant. It is fixed at 1 for n ≤ 2.
                    double pCT = n > 2 ? 1.0 - NormalDist.CDF(0, 1, tCT) : 1.0;

                    result.CameronTrivediT = tCT;
                    result.CameronTrivediP = pCT;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "PoissonRegressionManager error");
                }
            }
        }

        // Negative binomial and zero-inflated fit
        if (parameter.Method == PoissonMethod.NegativeBinomial || parameter.ShowModelComparison)
        {
            try
            {
                // Runs when NB is the chosen method or a model comparison is requested. Every
                // theta fit starts from the converged Poisson coefficients.
                FitNegativeBinomial(X, yRaw, offset, n, pFull, beta, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        if (parameter.Method == PoissonMethod.ZeroInflated || parameter.ShowModelComparison)
        {
            try
            {
                // Runs when ZIP is the chosen method or a model comparison is requested. Its
                // stored log-likelihood and coefficients are read later by the Vuong test.
                FitZIP(X, yRaw, offset, n, pFull, xNamesWithIntercept, zCrit, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // VIF and condition number
        if (parameter.ComputeVIF && p > 1)
        {
            try
            {
                // Each VIF comes from regressing one predictor on all the others plus an
                // intercept, giving 1/(1 − R²). Example: R² 0.8 gives VIF 5. A predictor that is
                // constant within 1e-15 gets VIF 1, and R² ≥ 1 gives the sentinel 999.
                var vif = new double[p];
                for (int j = 0; j < p; j++)
                {
                    var xj = new double[n];
                    for (int i = 0; i < n; i++)
                        xj[i] = X[i, j + 1];

                    double meanJ = xj.Average();
                    double SSTj = xj.Sum(v => (v - meanJ) * (v - meanJ));
                    if (SSTj < 1e-15)
                    {
                        vif[j] = 1.0;
                        continue;
                    }

                    // Regress xj on all other x_k (k != j) via least squares
                    int df2 = p - 1;
                    // Column 0 is an intercept. The remaining p − 1 columns copy every predictor
                    // except j, in their original order.
                    var Xo = Matrix<double>.Build.Dense(n, df2 + 1);
                    for (int i = 0; i < n; i++)
                    {
                        Xo[i, 0] = 1.0;
                        int l = 1;
                        for (int k = 0; k < p; k++)
                        {
                            if (k != j)
                                Xo[i, l++] = X[i, k + 1];
                        }
                    }

                    var XoT = Xo.TransposeThisAndMultiply(Xo);
                    var XoTy = Xo.TransposeThisAndMultiply(Vector<double>.Build.DenseOfArray(xj).ToColumnMatrix()).Column(0);
                    // The normal equations are solved directly. If the other predictors are
                    // exactly collinear this may throw, which ends the whole VIF block.
                    var betaJ = XoT.Solve(XoTy.ToColumnMatrix()).Column(0);

                    double SSEj = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double fitted = 0;
                        for (int l = 0; l < df2 + 1; l++)
                            fitted += Xo[i, l] * betaJ[l];
                        SSEj += (xj[i] - fitted) * (xj[i] - fitted);
                    }

                    double r2j = 1.0 - SSEj / SSTj;
                    vif[j] = r2j < 1.0 ? 1.0 / (1.0 - r2j) : 999.0;
                }

                result.VIF = vif;

                // Condition number
                var XAll = X.SubMatrix(0, n, 1, p);
                // Singular values are taken of the raw predictor columns without the intercept or
                // any scaling, so the ratio changes with units. Example: singular values 50 and 2
                // give 25. A smallest value ≤ 1e-15 gives infinity.
                var svd = XAll.Svd(true);
                var sValues = svd.S;
                double sMax = sValues.Maximum();
                double sMin = sValues.Minimum();
                result.ConditionNumber = sMin > 1e-15 ? sMax / sMin : double.PositiveInfinity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // Post-hoc power
        if (parameter.PerformPowerAnalysis)
        {
            try
            {
                // The LR statistic 2·(ll − llNull) is used as the noncentrality parameter, with
                // one degree of freedom per slope.
                double chi2Stat = -2.0 * (llNull - ll);
                int dfPower = pFull - 1;
                // Power is left unset when there are no slopes or no residual degrees of freedom.
                if (dfPower > 0 && n > pFull)
                {
                    result.PostHocPower = ChiSquaredPower(dfPower, chi2Stat, parameter.Alpha);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // Cross-validation
        if (parameter.PerformCrossValidation)
        {
            try
            {
                // Folds are refit with plain Poisson regression whatever Method is chosen.
                KFoldCrossValidation(X, yRaw, offset, n, pFull, parameter.KFolds, result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // LR tests for each predictor (drop one at a time)
        if (p > 0)
        {
            try
            {
                var lrTests = new List<(string Name, double LR, int Df, double P)>();
                // For each predictor, its column (skip + 1) is removed and the reduced model
                // refit. The intercept is never dropped, which keeps column 0 valid for the
                // helper's starting value.
                for (int skip = 0; skip < p; skip++)
                {
                    int redCols = pFull - 1;
                    var Xred = Matrix<double>.Build.Dense(n, redCols);
                    for (int i = 0; i < n; i++)
                    {
                        int col = 0;
                        for (int j = 0; j < pFull; j++)
                        {
                            if (j == skip + 1) continue;
                            Xred[i, col++] = X[i, j];
                        }
                    }

                    double llRed = FitPoissonLL(Xred, yRaw, offset, n, redCols);
                    // Twice the log-likelihood lost by dropping one predictor, tested on 1 degree
                    // of freedom. A non-positive value gets p = 1.
                    double chi = -2.0 * (llRed - ll);
                    double pVal = chi > 0 ? 1.0 - new ChiSquared(1).CumulativeDistribution(chi) : 1.0;
                    // xNames is non-null here because p > 0 could only be reached through a
                    // non-null name list.
                    string pName = skip < xNames!.Count ? xNames[skip] : $"X{skip + 1}";
                    lrTests.Add((pName, chi, 1, pVal));
                }
                result.LRTests = lrTests;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // Vuong test: Poisson vs ZIP
        if (parameter.PerformVuongTest && !double.IsNaN(result.ZIPLogLikelihood))
        {
            try
            {
                // Coefficients are reused in index order, matching column j of X for both the
                // count part and the inflation part.
                var betaZIP = result.ZIPCountCoefficients.Select(c => c.Beta).ToArray();
                var betaZIPInf = result.ZIPInflationCoefficients.Select(c => c.Beta).ToArray();

                // Each entry is one observation's log-likelihood ratio of ZIP over Poisson. Their
                // mean and spread form the Vuong statistic.
                double[] scorePoisson = new double[n];  // log f(ZIP) - log f(Poisson)
                for (int i = 0; i < n; i++)
                {
                    double etaZIP = offset[i];
                    double etaInf = 0.0;
                    for (int j = 0; j < pFull; j++)
                    {
                        etaZIP += X[i, j] * betaZIP[j];
                        etaInf += X[i, j] * betaZIPInf[j];
                    }
                    double muZIP = Math.Exp(Math.Min(etaZIP, 500));
                    double pInf = 1.0 / (1.0 + Math.Exp(-etaInf));
                    pInf = Math.Max(Math.Min(pInf, 1.0 - 1e-10), 1e-10);

                    // For a zero count, the probability is the inflation mass plus the Poisson
                    // zero. For a positive count, it is the Poisson probability scaled by 1 −
                    // pInf.
                    double logfZIP = yRaw[i] == 0.0
                        ? Math.Log(pInf + (1.0 - pInf) * Math.Exp(-muZIP))
                        : Math.Log(1.0 - pInf) + yRaw[i] * Math.Log(Math.Max(muZIP, 1e-15)) - muZIP - LogFactorial(yRaw[i]);

                    double muPois = Math.Max(muHat[i], 1e-15);
                    // The y > 0 guard skips the 0·log term for zero counts.
                    double logfPois = (yRaw[i] > 0.0 ? yRaw[i] * Math.Log(muPois) : 0.0)
                                    - muPois - LogFactorial(yRaw[i]);

                    scorePoisson[i] = logfZIP - logfPois;
                }

                double sumScore = scorePoisson.Sum();
                double meanScore = sumScore / n;
                double sdScore = Math.Sqrt(scorePoisson.Sum(v => (v - meanScore) * (v - meanScore)) / n);
                // 2·pFull − pFull is the ZIP model's extra parameter count, so this is a BIC-style
                // penalty of pFull·ln(n)/2. Example: pFull 3 and n 100 give 6.91, which is
                // subtracted from the summed ratios.
                double rawZVuong = ((2 * pFull - pFull) * Math.Log(n)) / 2.0;
                // The standard deviation divides by n rather than n − 1. An almost constant ratio
                // gives z = 0.
                double vuongZ = sdScore > 1e-12 ? (sumScore - rawZVuong) / (Math.Sqrt(n) * sdScore) : 0.0;
                double vuongP = PValueHelpers.TwoSidedNormal(vuongZ);

                result.VuongZ = vuongZ;
                result.VuongPValue = vuongP;
                // The ±1.96 cutoffs are fixed at the two-sided 5% level whatever Alpha is.
                result.VuongConclusion = vuongZ > 1.96 ? "ZIP preferred" : vuongZ < -1.96 ? "Standard Poisson preferred" : "No significant difference";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // Normality tests on deviance residuals
        if (parameter.PerformNormalDistributionTests && devianceResiduals.Length > 7)
        {
            try
            {
                // Deviance residuals are passed as the residuals under test. The guard above
                // requires more than seven of them.
                var normParams = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestParameter
                {
                    Alpha = parameter.Alpha,
                    Residuals = devianceResiduals
                };
                var normResult = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult();
                Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(normParams, normResult, _logger);
                result.NormalDistributionTestResult = normResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // APA formatting
        if (parameter.ShowAPAFormat)
        {
            try
            {
                // The model line is written only when the LR statistic is a number. p-values below
                // .001 are printed as "p < .001".
                var sb = new StringBuilder();
                double chi2 = result.LRChi2;
                double lrPValue = result.LRPValue;
                string pStr = double.IsNaN(lrPValue) ? "" : lrPValue < 0.001 ? "p < .001" : $"p = {Math.Round(lrPValue, 3)}";
                if (!double.IsNaN(chi2))
                    sb.AppendLine(CultureInfo.InvariantCulture, $"Model: LR chi2({pFull - 1}) = {Math.Round(chi2, 2)}, {pStr}");

                double ciPct = parameter.ConfidenceLevel;
                foreach (var c in result.Coefficients)
                {
                    // Only slopes are listed. Their SEs and intervals include the quasi-Poisson
                    // scaling when that method is in use.
                    if (c.Name == "(Intercept)") continue;
                    string pStr2 = c.PValue < 0.001 ? "p < .001" : $"p = {Math.Round(c.PValue, 3)}";
                    sb.AppendLine(CultureInfo.InvariantCulture, $"{c.Name}: IRR = {Math.Round(c.IRR, 2)}, {ciPct}% CI [{Math.Round(c.IRRLowerCI, 2)}, {Math.Round(c.IRRUpperCI, 2)}], " +
                        $"z = {Math.Round(c.Z, 2)}, {pStr2}");
                }
                result.APAText = sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PoissonRegressionManager error");
            }
        }

        // Assumption summary
        if (parameter.ShowAssumptionSummary)
        {
            var assumptions = new List<(string, string, string)>();
            // Dispersion check
            string dispStatus = dispersionParam < 1.5 ? "Pass" : dispersionParam < 2.0 ? "Warning" : "Fail";
            assumptions.Add(("Equidispersion", dispStatus, $"Dispersion = {Math.Round(dispersionParam, 3)}"));
            // Zero check
            double obsExpRatio = result.ExpectedZeros > 0 ? result.ObservedZeros / result.ExpectedZeros : 0;
            string zeroStatus = obsExpRatio < 1.5 ? "Pass" : obsExpRatio < 2.0 ? "Warning" : "Fail";
            assumptions.Add(("Zero Inflation", zeroStatus, $"Obs/Exp = {Math.Round(obsExpRatio, 2)}"));
            // Multicollinearity
            if (result.VIF != null && result.VIF.Length > 0)
            {
                // The VIF row appears only when the VIF block ran and succeeded.
                double maxVIF = result.VIF.Max();
                string mcStat = maxVIF < 5.0 ? "Pass" : maxVIF < 10.0 ? "Warning" : "Fail";
                assumptions.Add(("Multicollinearity", mcStat, $"Max VIF = {Math.Round(maxVIF, 2)}"));
            }
            // Sample size (EPV)
            double epv = (double)n / Math.Max(p, 1);
            // Here EPV is observations per predictor. Example: n 120 with 8 predictors gives 15,
            // which passes; 10 to 15 warns and below 10 fails.
            string epvStat = epv >= 15 ? "Pass" : epv >= 10 ? "Warning" : "Fail";
            assumptions.Add(("Sample Size (EPV)", epvStat, $"EPV = {Math.Round(epv, 1)}"));
            // GOF
            if (!double.IsNaN(devianceGOFPValue))
            {
                // Judged at a fixed 0.05 level, not at Alpha.
                string gofStat = devianceGOFPValue >= 0.05 ? "Pass" : "Fail";
                assumptions.Add(("Deviance GOF", gofStat, $"p = {Math.Round(devianceGOFPValue, 4)}"));
            }
            result.AssumptionSummary = assumptions;
        }

        // Omnibus summary
        if (parameter.ShowOmnibusSummary)
        {
            // Each test is listed only when its statistic exists. LR and Wald use Alpha; the GOF
            // and Cameron-Trivedi verdicts use a fixed 0.05.
            var tests = new List<(string, string, double, double, string)>();
            if (!double.IsNaN(result.LRChi2))
                tests.Add(("Likelihood Ratio", "chi2", result.LRChi2, result.LRPValue, result.LRPValue < parameter.Alpha ? "Significant" : "Not significant"));
            if (!double.IsNaN(result.WaldChi2))
                tests.Add(("Wald", "chi2", result.WaldChi2, result.WaldPValue, result.WaldPValue < parameter.Alpha ? "Significant" : "Not significant"));
            if (!double.IsNaN(devianceGOFPValue))
                tests.Add(("Deviance GOF", "chi2", devianceGOF, devianceGOFPValue, devianceGOFPValue >= 0.05 ? "Good fit" : "Poor fit"));
            if (!double.IsNaN(pearsonGOFPValue))
                tests.Add(("Pearson GOF", "chi2", pearsonChi2, pearsonGOFPValue, pearsonGOFPValue >= 0.05 ? "Good fit" : "Poor fit"));
            // Cameron-Trivedi appears only when its p-value is positive, which requires the
            // overdispersion test to have run.
            if (result.CameronTrivediP > 0)
                tests.Add(("Cameron-Trivedi", "t", result.CameronTrivediT, result.CameronTrivediP, result.CameronTrivediP < 0.05 ? "Overdispersed" : "OK"));
            if (!double.IsNaN(result.VuongPValue))
                tests.Add(("Vuong (ZIP)", "Z", result.VuongZ, result.VuongPValue, result.VuongConclusion));
            // Power is judged against the 0.8 benchmark. No p-value applies, so NaN is stored in
            // that slot.
            if (!double.IsNaN(result.PostHocPower))
                tests.Add(("Post-hoc Power", "1-beta", result.PostHocPower, double.NaN, result.PostHocPower >= 0.8 ? "Adequate" : "Low power"));
            result.OmnibusSummary = tests;
        }

        // Residual plot data
        if (parameter.ShowResidualPlotData)
        {
            var devResidVsFitted = new List<(double, double)>();
            var pearsonResidVsFitted = new List<(double, double)>();
            for (int i = 0; i < n; i++)
            {
                // Each pair is (fitted mean, residual), for plotting residuals against fitted
                // values.
                devResidVsFitted.Add((muHat[i], devianceResiduals[i]));
                pearsonResidVsFitted.Add((muHat[i], pearsonResiduals[i]));
            }
            result.DevianceResidualVsFitted = devResidVsFitted;
            result.PearsonResidualVsFitted = pearsonResidVsFitted;

            // QQ plot data for deviance residuals (vs standard normal)
            var sortedResid = devianceResiduals.OrderBy(v => v).ToArray();
            var qqData = new List<(double, double)>();
            for (int i = 0; i < sortedResid.Length; i++)
            {
                // Plotting positions are (i + 0.5)/n. Example: with 10 residuals the smallest is
                // paired with Φ⁻¹(0.05) = −1.645.
                double qProb = (i + 0.5) / sortedResid.Length;
                double qNorm = NormalDist.InvCDF(0.0, 1.0, qProb);
                qqData.Add((qNorm, sortedResid[i]));
            }
            result.QQPlotData = qqData;
        }

        // Reproduction code
        if (parameter.ShowReproductionCode)
        {
            // The formula uses the unexpanded XNames, not ExpandedXNames, so factor-expanded
            // columns appear as their source names.
            string yName = parameter.YName ?? "Y";
            string xVars = string.Join(" + ", parameter.XNames ?? new List<string>());
            // Two offset syntaxes are prepared: a keyword argument for the Python call and a
            // formula term for the R call.
            string offsetTerm = !string.IsNullOrEmpty(parameter.OffsetColumn) ? $", offset=log({parameter.OffsetColumn})" : "";
            string offsetR = !string.IsNullOrEmpty(parameter.OffsetColumn) ? $" + offset(log({parameter.OffsetColumn}))" : "";

            if (parameter.Method == PoissonMethod.NegativeBinomial)
            {
                result.RCode = $"library(MASS)\nmodel <- glm.nb({yName} ~ {xVars}{offsetR}, data=df)\nsummary(model)\nexp(cbind(IRR=coef(model), confint(model)))";
                result.PythonCode = $"import statsmodels.api as sm\nimport statsmodels.formula.api as smf\nmodel = smf.negativebinomial(\"{yName} ~ {xVars}\", data=df{offsetTerm})\nresult = model.fit()\nprint(result.summary())";
            }
            else if (parameter.Method == PoissonMethod.ZeroInflated)
            {
                result.RCode = $"library(pscl)\nmodel <- zeroinfl({yName} ~ {xVars}{offsetR} | {xVars}, data=df)\nsummary(model)\nvuong(model, glm({yName} ~ {xVars}, family=poisson, data=df))";
                result.PythonCode = $"from statsmodels.discrete.count_model import ZeroInflatedPoisson\n# ZIP requires manual setup in statsmodels\nmodel = ZeroInflatedPoisson(\"{yName} ~ {xVars}\", data=df)\nresult = model.fit()\nprint(result.summary())";
            }
            else
            {
                string familyR = parameter.Method == PoissonMethod.QuasiPoisson ? "quasipoisson" : "poisson";
                result.RCode = $"model <- glm({yName} ~ {xVars}{offsetR}, family={familyR}(link=\"log\"), data=df)\nsummary(model)\nexp(cbind(IRR=coef(model), confint(model)))";
                result.PythonCode = $"import statsmodels.api as sm\nimport statsmodels.formula.api as smf\nmodel = smf.glm(\"{yName} ~ {xVars}\", data=df, family=sm.families.Poisson(){offsetTerm})\nresult = model.fit()\nprint(result.summary())";
            }
        }

        return result;
    }

    /// <summary>
    /// Negative binomial regression fit (NB2, theta by grid and golden-section search).
    /// </summary>
    private void FitNegativeBinomial(
        Matrix<double> X, double[] y, double[] offset, int n, int pFull,
        Vector<double> poissonBeta,
        PoissonRegressionResult result)
    {
        // Stage 1: coarse grid over 0.1..100
        double bestTheta = 1.0;
        // Theta is the NB2 shape: variance = mu + mu²/theta. Larger theta moves closer to Poisson,
        // and smaller theta allows more overdispersion.
        double bestLL = double.NegativeInfinity;

        double[] coarseTheta = { 0.1, 0.5, 1.0, 2.0, 5.0, 10.0, 20.0, 50.0, 100.0 };
        foreach (double t0 in coarseTheta)
        {
            // Every candidate theta refits the coefficients from the Poisson estimates. Only the
            // log-likelihood is used to choose theta.
            var (nbBeta, nbLL) = FitNBForTheta(X, y, offset, n, pFull, poissonBeta, t0);
            if (nbLL > bestLL)
            {
                bestLL = nbLL;
                bestTheta = t0;
            }
        }

        // Stage 2: golden-section search around bestTheta
        double gsLower = Math.Max(bestTheta / 3.0, 0.01);
        // The search bracket is one third to three times the best grid value, with the lower end
        // floored at 0.01. Example: best 5 gives [1.667, 15].
        double gsUpper = bestTheta * 3.0;
        double gsRatio = (Math.Sqrt(5.0) + 1.0) / 2.0; // Golden ratio ≈ 1.618

        for (int gsIter = 0; gsIter < 30; gsIter++)
        {
            // Two interior points split the bracket at the golden ratio. Keeping the side of the
            // better point assumes the log-likelihood has a single peak inside the bracket.
            double m1 = gsUpper - (gsUpper - gsLower) / gsRatio;
            double m2 = gsLower + (gsUpper - gsLower) / gsRatio;

            var (_, llM1) = FitNBForTheta(X, y, offset, n, pFull, poissonBeta, m1);
            var (_, llM2) = FitNBForTheta(X, y, offset, n, pFull, poissonBeta, m2);

            if (llM1 > llM2)
                gsUpper = m2;
            else
                gsLower = m1;

            // The bracket shrinks by about 0.618 each pass. It stops at a width below 0.01 or
            // after 30 passes, which reduces a width of 13.3 to roughly 0.0007.
            if (gsUpper - gsLower < 0.01)
                break;
        }

        double refinedTheta = (gsLower + gsUpper) / 2.0;
        var (refinedBeta, refinedLL) = FitNBForTheta(X, y, offset, n, pFull, poissonBeta, refinedTheta);
        // The refined theta is kept only if it beats the best grid point, so the grid result is a
        // floor on the stored log-likelihood.
        if (refinedLL > bestLL)
        {
            bestLL = refinedLL;
            bestTheta = refinedTheta;
        }

        result.NBTheta = bestTheta;
        result.NBLogLikelihood = bestLL;
        // Only theta, log-likelihood and AIC are stored; the NB coefficients are discarded. The
        // AIC counts the pFull coefficients plus one for theta.
        result.NBAIC = -2.0 * bestLL + 2 * (pFull + 1); // +1 for theta
    }

    private (Vector<double> Beta, double LL) FitNBForTheta(
        Matrix<double> X, double[] y, double[] offset, int n, int pFull,
        Vector<double> initBeta, double theta)
    {
        // The copy keeps the caller's Poisson coefficients unchanged across the many theta fits.
        var beta = initBeta.Clone();
        const int maxIter = 30;
        const double tol = 1e-8;

        for (int iter = 0; iter < maxIter; iter++)
        {
            var eta = X.Multiply(beta);

            // mu_i = exp(eta_i + offset_i)
            var mu = new double[n];
            for (int i = 0; i < n; i++)
                mu[i] = Math.Exp(Math.Min(eta[i] + offset[i], 500));

            // IRLS for NB: W_i = mu_i / (1 + mu_i/theta), weights = W
            var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
            var score = Vector<double>.Build.Dense(pFull);

            for (int i = 0; i < n; i++)
            {
                // NB variance function: V(mu) = mu + mu^2/theta
                // Weight = mu^2 / V(mu) = mu / (1 + mu/theta)
                double vMu = mu[i] / (1.0 + mu[i] / theta);
                vMu = Math.Max(vMu, 1e-10);

                double resid = (y[i] - mu[i]) / (1.0 + mu[i] / theta);
                for (int j = 0; j < pFull; j++)
                {
                    score[j] += X[i, j] * resid;
                    for (int k = 0; k < pFull; k++)
                        XtWX[j, k] += X[i, j] * vMu * X[i, k];
                }
            }

            Vector<double> deltaBeta;
            try
            {
                // Solving the system directly avoids forming an explicit inverse. If the solve
                // throws, the fit stops at the current beta.
                deltaBeta = XtWX.Solve(score.ToColumnMatrix()).Column(0);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Matrix solve failed during negative binomial IRLS iteration");
                break;
            }

            beta += deltaBeta;
            if (deltaBeta.AbsoluteMaximum() < tol)
                break;
        }

        // Compute log-likelihood
        double ll = 0.0;
        var etaFinal = X.Multiply(beta);
        for (int i = 0; i < n; i++)
        {
            double muI = Math.Exp(Math.Min(etaFinal[i] + offset[i], 500));
            muI = Math.Max(muI, 1e-15);
            // NB2 log-likelihood: lnΓ(y+θ) − lnΓ(θ) − ln y! + θ·ln(θ/(θ+mu)) + y·ln(mu/(θ+mu)).
            ll += SpecialFunctions.GammaLn(y[i] + theta)
                - SpecialFunctions.GammaLn(theta)
                - LogFactorial(y[i])
                + theta * Math.Log(theta / (theta + muI))
                + y[i] * Math.Log(muI / (theta + muI));
        }

        return (beta, ll);
    }

    /// <summary>
    /// Zero-inflated Poisson fit via EM with IRLS M-steps.
    /// </summary>
    private void FitZIP(
        Matrix<double> X, double[] y, double[] offset, int n, int pFull,
        List<string> names, double zAlpha,
        PoissonRegressionResult result)
    {
        // Initial values
        var beta = Vector<double>.Build.Dense(pFull, 0.0);
        double meanY = y.Average();
        if (meanY > 0.0)
            beta[0] = Math.Log(meanY);

        var gamma = Vector<double>.Build.Dense(pFull, 0.0);
        // An inflation intercept of −2 starts every row at pInf = 1/(1 + e²) ≈ 0.119.
        gamma[0] = -2.0; // logit of small probability

        double ll = double.NegativeInfinity;

        // Alternating EM: estimate proportion p_i, then update beta and gamma via IRLS
        const int maxEM = 50;
        // Each outer pass computes zero-state posteriors and then refits both parts, each with up
        // to 20 Newton steps. It stops when the observed-data log-likelihood changes by less than
        // 1e-6.
        for (int iter = 0; iter < maxEM; iter++)
        {
            var etaPois = X.Multiply(beta);
            var etaLogit = X.Multiply(gamma);

            var mu = new double[n];
            var pInf = new double[n];
            var probZByZero = new double[n];
            for (int i = 0; i < n; i++)
            {
                mu[i] = Math.Exp(Math.Min(etaPois[i] + offset[i], 500));
                pInf[i] = 1.0 / (1.0 + Math.Exp(-etaLogit[i]));
                pInf[i] = Math.Max(Math.Min(pInf[i], 1.0 - 1e-10), 1e-10);
            }

            // E-step: probability of being in zero-inflated state given y_i == 0
            for (int i = 0; i < n; i++)
            {
                if (y[i] == 0.0)
                {
                    double pois0 = Math.Exp(-mu[i]);
                    double num = pInf[i];
                    double den = pInf[i] + (1.0 - pInf[i]) * pois0;
                    // Bayes rule on a zero count. Example: pInf 0.2 and mu 1 give Poisson zero
                    // 0.368, denominator 0.2 + 0.8·0.368 = 0.494, so the posterior is 0.405.
                    probZByZero[i] = den > 0 ? num / den : 0.5;
                }
                else
                {
                    probZByZero[i] = 0.0; // nonzero obs are always count process
                }
            }

            // M-step for count model (Poisson) using weighted IRLS
            for (int innerIter = 0; innerIter < 20; innerIter++)
            {
                var etaPois2 = X.Multiply(beta);
                var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
                var score = Vector<double>.Build.Dense(pFull);

                for (int i = 0; i < n; i++)
                {
                    var muI = Math.Exp(Math.Min(etaPois2[i] + offset[i], 500));
                    // Rows are weighted by their posterior chance of coming from the count
                    // process. A zero judged fully inflated contributes almost nothing, since the
                    // floor is 1e-10.
                    double wI = (1.0 - probZByZero[i]) * muI;
                    wI = Math.Max(wI, 1e-10);

                    // Score residual weighted by P(count model | y_i)
                    double countResid = y[i] - muI;
                    double wIForScore = 1.0 - probZByZero[i];

                    for (int j = 0; j < pFull; j++)
                    {
                        score[j] += X[i, j] * countResid * wIForScore;
                        for (int k = 0; k < pFull; k++)
                            XtWX[j, k] += X[i, j] * wI * X[i, k];
                    }
                }

                Vector<double> deltaBeta;
                try
                {
                    deltaBeta = XtWX.Solve(score.ToColumnMatrix()).Column(0);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Matrix solve failed during ZIP count model IRLS iteration");
                    break;
                }

                beta += deltaBeta;
                if (deltaBeta.AbsoluteMaximum() < 1e-8) break;
            }

            // M-step for inflation model (logit) using IRLS
            for (int innerIter = 0; innerIter < 20; innerIter++)
            {
                var etaLogit2 = X.Multiply(gamma);
                var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
                var score = Vector<double>.Build.Dense(pFull);

                for (int i = 0; i < n; i++)
                {
                    double pinfI = 1.0 / (1.0 + Math.Exp(-etaLogit2[i]));
                    pinfI = Math.Max(Math.Min(pinfI, 1.0 - 1e-10), 1e-10);
                    // Logistic regression with the fractional posteriors as responses: the weight
                    // is p(1 − p) and the score is posterior − p.
                    double wI = pinfI * (1.0 - pinfI);
                    wI = Math.Max(wI, 1e-10);

                    // Score: P(Z_i|y_i) - p_i
                    double sResid = probZByZero[i] - pinfI;

                    for (int j = 0; j < pFull; j++)
                    {
                        score[j] += X[i, j] * sResid;
                        for (int k = 0; k < pFull; k++)
                            XtWX[j, k] += X[i, j] * wI * X[i, k];
                    }
                }

                Vector<double> deltaGamma;
                try
                {
                    deltaGamma = XtWX.Solve(score.ToColumnMatrix()).Column(0);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Matrix solve failed during ZIP inflation model IRLS iteration");
                    break;
                }

                gamma += deltaGamma;
                if (deltaGamma.AbsoluteMaximum() < 1e-8) break;
            }

            // Convergence check
            double llCurrent = 0.0;
            for (int i = 0; i < n; i++)
            {
                // This recomputes the observed-data log-likelihood with the updated coefficients
                // of both parts.
                double muI = Math.Exp(Math.Min(X.Row(i).DotProduct(beta) + offset[i], 500));
                double pInfI = 1.0 / (1.0 + Math.Exp(-X.Row(i).DotProduct(gamma)));
                pInfI = Math.Max(Math.Min(pInfI, 1.0 - 1e-10), 1e-10);

                if (y[i] == 0.0)
                {
                    llCurrent += Math.Log(pInfI + (1.0 - pInfI) * Math.Exp(-muI));
                }
                else
                {
                    llCurrent += Math.Log(1.0 - pInfI) + y[i] * Math.Log(muI) - muI - LogFactorial(y[i]);
                }
            }

            // On convergence the loop exits before the assignment. The stored ll is then the
            // previous pass's value, within 1e-6 of the final one.
            if (Math.Abs(llCurrent - ll) < 1e-6)
                break;
            ll = llCurrent;
        }

        result.ZIPLogLikelihood = ll;
        // The AIC counts 2·pFull parameters: one full coefficient set for the count part and one
        // for the inflation part.
        result.ZIPAIC = -2.0 * ll + 2 * (2 * pFull);

        var countCoeffs = new List<PoissonCoefficient>();
        var inflCoeffs = new List<PoissonCoefficient>();
        for (int j = 0; j < pFull; j++)
        {
            string pname = j < names.Count ? names[j] : $"X{j}";
            // No SEs are computed for ZIP. For the inflation part, exp(gamma) is an odds ratio
            // stored in the IRR field.
            countCoeffs.Add(new PoissonCoefficient { Name = pname, Beta = beta[j], IRR = Math.Exp(beta[j]) });
            inflCoeffs.Add(new PoissonCoefficient { Name = pname, Beta = gamma[j], IRR = Math.Exp(gamma[j]) });
        }

        result.ZIPCountCoefficients = countCoeffs;
        result.ZIPInflationCoefficients = inflCoeffs;
    }

    /// <summary>
    /// K-fold cross-validation for deviance and MAE.
    /// </summary>
    private void KFoldCrossValidation(
        Matrix<double> X, double[] y, double[] offset,
        int n, int pFull, int k, PoissonRegressionResult result)
    {
        // Cross-validation is skipped when there are fewer than two folds or fewer observations
        // than folds.
        if (k < 2 || n < k) return;

        int[] indices = Enumerable.Range(0, n).ToArray();
        // The fixed seed makes the Fisher-Yates shuffle, and therefore the folds, the same on
        // every run.
        var rng = new Random(42);
        for (int i = n - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (indices[i], indices[j]) = (indices[j], indices[i]);
        }

        double cvDev = 0.0;
        double cvMAE = 0.0;
        int cvN = 0;

        // The fold size is rounded down and the last fold takes the remainder. Example: n 23 with
        // k 5 gives folds of 4, 4, 4, 4 and 7.
        int foldSize = n / k;
        for (int fold = 0; fold < k; fold++)
        {
            int testStart = fold * foldSize;
            int testEnd = fold == k - 1 ? n : testStart + foldSize;
            var testIdx = indices.Skip(testStart).Take(testEnd - testStart).ToArray();
            var trainIdx = indices.Take(testStart).Concat(indices.Skip(testEnd)).ToArray();

            int nTrain = trainIdx.Length;
            int nTest = testIdx.Length;
            // A fold whose training part has fewer rows than coefficients is skipped, and its test
            // rows add nothing to the averages.
            if (nTrain < pFull || nTest == 0) continue;

            // Build training matrices
            var XTrain = Matrix<double>.Build.Dense(nTrain, pFull);
            var yTrain = new double[nTrain];
            var offTrain = new double[nTrain];
            for (int i = 0; i < nTrain; i++)
            {
                for (int j = 0; j < pFull; j++)
                    XTrain[i, j] = X[trainIdx[i], j];
                yTrain[i] = y[trainIdx[i]];
                offTrain[i] = offset[trainIdx[i]];
            }

            // Fit Poisson to training data
            var betaTrain = Vector<double>.Build.Dense(pFull, 0.0);
            double meanYTrain = yTrain.Average();
            if (meanYTrain > 0.0)
                betaTrain[0] = Math.Log(meanYTrain);

            // Same Newton update as the main fit, limited to 30 steps, with the training offsets
            // included in the means.
            for (int iter = 0; iter < 30; iter++)
            {
                var etaT = XTrain.Multiply(betaTrain);
                var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
                var score = Vector<double>.Build.Dense(pFull);

                for (int i = 0; i < nTrain; i++)
                {
                    double muI = Math.Exp(Math.Min(etaT[i] + offTrain[i], 500));
                    muI = Math.Max(muI, 1e-10);
                    double r = yTrain[i] - muI;
                    for (int j = 0; j < pFull; j++)
                    {
                        score[j] += XTrain[i, j] * r;
                        for (int l = 0; l < pFull; l++)
                            XtWX[j, l] += XTrain[i, j] * muI * XTrain[i, l];
                    }
                }

                Vector<double> dBeta;
                try { dBeta = XtWX.Solve(score.ToColumnMatrix()).Column(0); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Matrix solve failed during cross-validation IRLS iteration");
                    break;
                }

                betaTrain += dBeta;
                if (dBeta.AbsoluteMaximum() < 1e-8) break;
            }

            // Predict on test set
            for (int i = 0; i < nTest; i++)
            {
                // Test predictions add each test row's own offset.
                double eta = offset[testIdx[i]];
                for (int j = 0; j < pFull; j++)
                    eta += X[testIdx[i], j] * betaTrain[j];

                double muTest = Math.Exp(Math.Min(eta, 500));
                muTest = Math.Max(muTest, 1e-15);

                double yTest = y[testIdx[i]];

                // Poisson deviance for this observation
                double devI = 0.0;
                if (yTest > 0)
                    devI += yTest * Math.Log(yTest / muTest);
                devI -= yTest - muTest;
                // Poisson deviance on held-out rows, using the same zero-count limit as the
                // in-sample deviance.
                cvDev += 2.0 * devI;

                // Absolute error
                cvMAE += Math.Abs(yTest - muTest);
                cvN++;
            }
        }

        if (cvN > 0)
        {
            // Both deviance and absolute error are averaged per scored test observation, not per
            // fold.
            result.CVDeviance = cvDev / cvN;
            result.CVMAE = cvMAE / cvN;
        }
    }

    /// <summary>
    /// Fit a reduced model (drop specified predictors) and return log-likelihood.
    /// </summary>
    private double FitPoissonLL(Matrix<double> Xred, double[] y, double[] offset, int n, int pRed)
    {
        // Column 0 is assumed to be the intercept for the log(mean) start. The drop-one caller
        // never removes column 0.
        var beta = Vector<double>.Build.Dense(pRed, 0.0);
        double meanY = y.Average();
        if (meanY > 0.0)
            beta[0] = Math.Log(meanY);

        for (int iter = 0; iter < 30; iter++)
        {
            var eta = Xred.Multiply(beta);
            var XtWX = Matrix<double>.Build.Dense(pRed, pRed);
            var score = Vector<double>.Build.Dense(pRed);

            for (int i = 0; i < n; i++)
            {
                double muI = Math.Exp(Math.Min(eta[i] + offset[i], 500));
                muI = Math.Max(muI, 1e-10);
                double r = y[i] - muI;
                for (int j = 0; j < pRed; j++)
                {
                    score[j] += Xred[i, j] * r;
                    for (int l = 0; l < pRed; l++)
                        XtWX[j, l] += Xred[i, j] * muI * Xred[i, l];
                }
            }

            Vector<double> dBeta;
            try { dBeta = XtWX.Solve(score.ToColumnMatrix()).Column(0); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Matrix solve failed during reduced model Poisson IRLS iteration");
                break;
            }

            beta += dBeta;
            if (dBeta.AbsoluteMaximum() < 1e-8) break;
        }

        double ll = 0.0;
        var etaF = Xred.Multiply(beta);
        // Same log-likelihood formula as the full model, so the LR difference compares like with
        // like.
        for (int i = 0; i < n; i++)
        {
            double muI = Math.Exp(Math.Min(etaF[i] + offset[i], 500));
            muI = Math.Max(muI, 1e-15);
            ll += y[i] * Math.Log(muI) - muI - LogFactorial(y[i]);
        }
        return ll;
    }

    /// <summary>
    /// Compute post-hoc power of a chi-squared test (df, non-central chi2 with given ncp).
    /// </summary>
    private static double ChiSquaredPower(int df, double ncp, double alpha)
    {
        // The rejection cutoff is the central chi-square quantile at 1 − alpha.
        double cv = new ChiSquared(df).InverseCumulativeDistribution(1.0 - alpha);
        double total = 0.0;
        // The noncentral chi-square is a Poisson(ncp/2) mixture of central chi-squares with df +
        // 2i degrees of freedom. Weights are updated in log space to avoid overflow.
        double logProb = -ncp / 2.0;
        double prob;
        double cumProb = 0.0;
        // At least 200 terms are summed, and at least ncp of them for large ncp.
        for (int i = 0; i < 200 || i <= ncp; i++)
        {
            if (i > 0)
                logProb += Math.Log((ncp / 2.0) / i);
            prob = Math.Exp(logProb);
            cumProb += prob;
            double upper = 1.0 - new ChiSquared(df + 2 * i).CumulativeDistribution(cv);
            // Example: ncp 0 puts all weight on i = 0, so the result is 1 − F(cv) = alpha, and the
            // loop stops at i = 1.
            total += prob * upper;
            // Stops once the mixture weights sum to 1 within 1e-12 and the current term is
            // negligible, or after 200 terms or ncp terms, whichever is more.
            if (cumProb > 0.999999999999 && prob < 1e-15)
                break;
        }
        // Rounding in the sum is clamped to the range [0, 1].
        return Math.Min(Math.Max(total, 0.0), 1.0);
    }

    /// <summary>
    /// Log of factorial: ln(n!) = ln Gamma(n+1).
    /// </summary>
    private static double LogFactorial(double n)
    {
        // Any value at or below 1, including 0, returns 0. Larger values use lnΓ(n+1); for
        // example, ln 5! = ln 120 = 4.787.
        if (n <= 1.0)
            return 0.0;
        return SpecialFunctions.GammaLn(n + 1.0);
    }
}
