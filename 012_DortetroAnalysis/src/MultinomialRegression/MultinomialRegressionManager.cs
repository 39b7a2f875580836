/*
 * Fits a multinomial logit model by Newton-Raphson on a design matrix with an intercept column,
 * treating one outcome category as the reference and placing it last, then returns a result object
 * holding coefficients, fit statistics and optional diagnostics. PerformMultinomialRegression
 * drives everything: it builds category indices and X, iterates to the estimate, and keeps the
 * negated inverse Hessian as the covariance matrix. Later blocks share that state: beta,
 * hessianInv, yIndex, the confusion matrix and the final probability matrix. The private helpers
 * repeat the same softmax, gradient and Hessian arithmetic, to score a fixed beta, refit with one
 * predictor removed, refit on training folds, or give post-hoc power from a noncentral
 * chi-squared. Many later blocks run only when a flag on the parameter object is set, and several
 * sit in try/catch blocks that log at debug level and leave their result fields unset.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;
using Dortetro.Analysis.Regression;

namespace Dortetro.Analysis.MultinomialRegression
{
    /// <summary>
    /// Multinomial logistic regression model-fitting core.
    /// </summary>
    public class MultinomialRegressionManager
    {
        /// <summary>
        /// Static, so every instance shares one logger. It is also handed to the
        /// normal-distribution test computation further down.
        /// </summary>
        private static readonly ILogger<MultinomialRegressionManager> _logger = Analysis.Logging.LogHost.For<MultinomialRegressionManager>();
        /// <summary>
        /// Fits the multinomial logistic regression model.
        /// </summary>
        public MultinomialRegressionResult PerformMultinomialRegression(
            MultinomialRegressionParameter parameter,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation is checked here and once per main Newton iteration only. The
            // diagnostics after the fit, including the refits for LR tests and cross-validation,
            // do not observe the token.
            cancellationToken.ThrowIfCancellationRequested();

            var parameterYCategories = parameter.YCategories;
            int n = parameterYCategories.Count;
            // The distinct labels are sorted with the default string comparer, so the category
            // order, and with it the coefficient layout, depends only on the label values and not
            // on the input order.
            var yCat = parameterYCategories.Distinct().OrderBy(c => c).ToList();
            int k = yCat.Count; // number of categories
            // Example: labels {"a","b","c"} with no reference given pick "a". A reference not
            // among the labels, such as "z", falls back to "c", the last label in sorted order.
            string refCat = parameter.ReferenceCategory ?? yCat.First();
            if (!yCat.Contains(refCat)) refCat = yCat.Last(); // unknown category: fall back to last
            // Reorder: reference last
            yCat.Remove(refCat);
            // The reference moves to index Km1. Its linear predictor is fixed at zero, which the
            // probability helpers rely on by starting sumExp at 1. Example: sorted a,b,c with
            // reference "a" become b=0, c=1, a=2.
            yCat.Add(refCat);
            int Km1 = k - 1; // number of coefficient sets = K - 1

            // Map Y to category indices
            var yIndex = new int[n];
            // IndexOf always finds a match, because yCat was built from these same labels. The row
            // order of yIndex has to match XYTuples row for row.
            for (int i = 0; i < n; i++)
                yIndex[i] = yCat.IndexOf(parameterYCategories[i]);

            // X matrix with intercept
            var xyTuples = parameter.XYTuples;
            // The predictor count comes from the first row, so XYTuples must hold at least n rows
            // of equal width. An empty list throws here.
            int xCols = xyTuples[0].XValues.Length;
            int p = xCols + 1; // intercept + X
            var X = Matrix<double>.Build.Dense(n, p);
            for (int i = 0; i < n; i++)
            {
                // Column 0 is the constant intercept, and predictor j sits at column j+1. The
                // per-predictor LR and VIF code below relies on this offset.
                X[i, 0] = 1.0;
                for (int j = 0; j < xCols; j++)
                    X[i, j + 1] = xyTuples[i].XValues[j];
            }

            // Beta is laid out in K-1 blocks of p, with coefficient m for category yCat[j] at
            // index j*p+m. Example: K=3 and two predictors give p=3 and 6 parameters, and the
            // second predictor of category 1 is at 1*3+2=5.
            int totalParams = Km1 * p;
            // A zero start gives every category probability 1/K on the first iteration.
            var beta = Vector<double>.Build.Dense(totalParams, 0.0);

            // Fit via Newton-Raphson (full multivariate)
            Matrix<double>? hessianInv = null;
            // The loop runs at most 50 Newton steps. It ends early on convergence or when the
            // Hessian cannot be inverted, and beta then keeps its last value.
            for (int iter = 0; iter < 50; iter++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var pi = ComputeProbabilities(X, beta, n, k, Km1, p);

                // Gradient: dL/db_j = sum_i x_ik * (I(y_i=j) - pi_ij)
                var grad = Vector<double>.Build.Dense(totalParams);
                for (int j = 0; j < Km1; j++)
                    for (int m = 0; m < p; m++)
                    {
                        double g = 0;
                        for (int i = 0; i < n; i++)
                            g += X[i, m] * ((yIndex[i] == j ? 1.0 : 0.0) - pi[i, j]);
                        grad[j * p + m] = g;
                    }

                // Hessian
                var hess = Matrix<double>.Build.Dense(totalParams, totalParams);
                // Only blocks with j2<=j are built, and each off-diagonal block is mirrored into
                // its transposed position, so the full symmetric matrix costs about half the work.
                for (int j = 0; j < Km1; j++)
                    for (int j2 = 0; j2 <= j; j2++)
                    {
                        var hBlock = Matrix<double>.Build.Dense(p, p);
                        for (int i = 0; i < n; i++)
                        {
                            // The diagonal weight is -pi_j(1-pi_j) and the cross-category weight
                            // is +pi_j*pi_j2. This is the Hessian of the log-likelihood itself,
                            // which is negative definite, so subtracting H^-1*g below moves uphill
                            // on the likelihood.
                            double prod = (j == j2) ? -pi[i, j] * (1 - pi[i, j]) : pi[i, j] * pi[i, j2];
                            for (int a = 0; a < p; a++)
                                for (int b = 0; b < p; b++)
                                    hBlock[a, b] += prod * X[i, a] * X[i, b];
                        }
                        for (int a = 0; a < p; a++)
                            for (int b = 0; b < p; b++)
                            {
                                hess[j * p + a, j2 * p + b] = hBlock[a, b];
                                // The (j2,j) block is the transpose of the (j,j2) block, hence the
                                // swapped a and b indices.
                                if (j != j2)
                                    hess[j2 * p + b, j * p + a] = hBlock[a, b];
                            }
                    }

                Vector<double> delta;
                Matrix<double> inverse;
                // If inversion throws, the loop stops. beta keeps the estimate from the previous
                // iteration, and hessianInv keeps its last successful value, or stays null if the
                // very first inversion failed.
                try
                {
                    inverse = hess.Inverse();
                    delta = inverse.Multiply(grad);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Hessian inverse failed during multinomial Newton-Raphson iteration");
                    break;
                }

                var newBeta = beta - delta;
                // Convergence uses the largest absolute change of any coefficient, which here
                // equals the largest entry of delta.
                double diff = (newBeta - beta).InfinityNorm();
                beta = newBeta;
                // Covariance matrix = negated inverse Hessian
                hessianInv = inverse.Negate();
                if (diff < 1e-8) break;
            }

            // Build result
            double alpha = (100 - parameter.ConfidenceLevel) / 100.0;
            double zCrit = Normal.InvCDF(0, 1, 1 - alpha / 2);

            var mvResult = new MultinomialRegressionResult
            {
                ReferenceCategory = refCat,
                CategoryLevels = yCat,
                N = n,
                NParameters = totalParams
            };

            // Position 0 is the intercept. Expanded names are preferred over raw XNames, and
            // positions beyond the supplied names get "X{m}".
            var predNames = new List<string> { "(Intercept)" };
            if (parameter.ExpandedXNames != null && parameter.ExpandedXNames.Count > 0)
                predNames.AddRange(parameter.ExpandedXNames);
            else if (parameter.XNames != null)
                predNames.AddRange(parameter.XNames);

            for (int j = 0; j < Km1; j++)
            {
                var group = new MultinomialCoeffGroup { CategoryName = yCat[j] };
                for (int m = 0; m < p; m++)
                {
                    int coefIdx = j * p + m;
                    double b = beta[coefIdx];
                    // A missing covariance or a non-positive variance yields SE 0. Then z is
                    // reported as 0 and p as 1, instead of dividing by zero.
                    double se = hessianInv != null && hessianInv[coefIdx, coefIdx] > 0
                        ? Math.Sqrt(hessianInv[coefIdx, coefIdx]) : 0;
                    double z = se > 0 ? b / se : 0;
                    double pVal = se > 0 ? PValueHelpers.TwoSidedNormal(z) : 1.0;
                    // RRR is exp(b), and its interval exponentiates b±zCrit*SE. Example: b=0.5,
                    // SE=0.2, z=1.96 give RRR about 1.65 with CI about [1.11, 2.44].
                    group.Coefficients.Add(new MultinomialCoefficient
                    {
                        Name = m < predNames.Count ? predNames[m] : $"X{m}",
                        Beta = b,
                        SE = se,
                        Z = z,
                        PValue = pVal,
                        RRR = Math.Exp(b),
                        RRRLowerCI = Math.Exp(b - zCrit * se),
                        RRRUpperCI = Math.Exp(b + zCrit * se)
                    });
                }
                mvResult.CoeffGroups.Add(group);
            }

            // Model fit statistics
            double ll = ComputeLogLikelihood(X, beta, yIndex, n, k, Km1, p);
            // Intercept-only log-likelihood from the category shares: the sum of cnt*log(cnt/n).
            // Example: counts 50, 30, 20 of 100 give 50ln0.5+30ln0.3+20ln0.2, about -103.0.
            double ll0 = 0;
            for (int i = 0; i < k; i++)
            {
                int cnt = yIndex.Count(yi => yi == i);
                if (cnt > 0) ll0 += cnt * Math.Log((double)cnt / n);
            }

            mvResult.LogLikelihood = ll;
            mvResult.NullLogLikelihood = ll0;
            // Both criteria count all K-1 blocks of p coefficients, intercepts included.
            mvResult.AIC = -2 * ll + 2 * totalParams;
            mvResult.BIC = -2 * ll + Math.Log(n) * totalParams;
            mvResult.McFaddenR2 = 1 - ll / ll0;
            // Cox-Snell R2 is 1-exp(-2(LL-LL0)/n). It is divided by its maximum, 1-exp(2*LL0/n),
            // to get Nagelkerke, which falls back to 0 when that maximum is zero.
            mvResult.CoxSnellR2 = 1 - Math.Exp(-2.0 / n * (ll - ll0));
            double maxR2cs = 1 - Math.Exp(2.0 / n * ll0);
            mvResult.NagelkerkeR2 = maxR2cs != 0 ? mvResult.CoxSnellR2 / maxR2cs : 0;

            // Confusion matrix (predicted = argmax of pi)
            var piFinal = ComputeProbabilities(X, beta, n, k, Km1, p);
            // Rows are observed category indices and columns predicted ones, both in yCat order
            // with the reference last.
            var confusion = new int[k, k];
            int correct = 0;
            var predicted = new int[n];
            for (int i = 0; i < n; i++)
            {
                int bestK = 0;
                // Strict '>' keeps the lower index on ties, so a tie never predicts a later
                // category over an earlier one.
                for (int kk = 1; kk < k; kk++)
                    if (piFinal[i, kk] > piFinal[i, bestK]) bestK = kk;
                predicted[i] = bestK;
                confusion[yIndex[i], bestK]++;
                if (yIndex[i] == bestK) correct++;
            }
            mvResult.ConfusionMatrix = confusion;
            mvResult.Accuracy = (double)correct / n;
            mvResult.CountR2 = mvResult.Accuracy;

            // Adjusted Count R2: (Accuracy - null) / (1 - null), where null = max marginal share
            double nullShare = Enumerable.Range(0, k)
                .Select(kk => (double)yIndex.Count(yi => yi == kk)).Max() / n;
            // Example: 100 cases, largest category 60, accuracy 0.8 give (0.8-0.6)/(1-0.6) = 0.5.
            // If every case is in one category, the share is 1 and the result is 0.
            mvResult.AdjustedCountR2 = nullShare < 1.0 ? (mvResult.Accuracy - nullShare) / (1.0 - nullShare) : 0;

            if (parameter.ShowPredictedProbabilities)
            {
                var predProbs = new double[n, k];
                for (int i = 0; i < n; i++)
                    for (int kk = 0; kk < k; kk++)
                        predProbs[i, kk] = piFinal[i, kk];
                mvResult.PredictedProbabilities = predProbs;
            }

            // ==================== Model fit tests ====================
            // Global LR test: -2*(LL0 - LL_full), df = (K-1) * number of predictors (intercepts excluded)
            double lrStat = -2 * (ll0 - ll);
            // Example: K=3 and 2 predictors give df 4. Intercepts are excluded, because the null
            // model fits them too.
            int lrDf = Km1 * xCols;
            // A slightly negative statistic from rounding is clamped to 0 before the CDF. With no
            // predictors, df is 0 and p is set to 1.
            double lrPValue = lrDf > 0
                ? 1 - new ChiSquared(lrDf).CumulativeDistribution(Math.Max(lrStat, 0))
                : 1.0;
            mvResult.LRChi2 = lrStat;
            mvResult.LRDf = lrDf;
            mvResult.LRPValue = lrPValue;

            // Per-predictor LR tests: refit model dropping each predictor, compute LL_i - LL_full, chi2(K-1)
        if (xCols > 0)
        {
            try
            {
                var perPredLRTests = new List<(string Name, double ChiSq, int Df, double PValue)>();
                for (int col = 0; col < xCols; col++)
                {
                    // The reduced design keeps the intercept and drops exactly one predictor
                    // column.
                    int pRed = p - 1; // p includes intercept column
                    var XRed = Matrix<double>.Build.Dense(n, pRed);
                    for (int i = 0; i < n; i++)
                    {
                        int ci = 0;
                        for (int j = 0; j < p; j++)
                        {
                            // Predictor col lives at design column col+1 because of the intercept.
                            if (j == col + 1) continue;
                            XRed[i, ci++] = X[i, j];
                        }
                    }
                    // Each predictor costs a full refit of up to 30 Newton steps, so run time
                    // grows with the number of predictors.
                    double llRed = FitReducedModel(XRed, yIndex, n, k, Km1, pRed);
                    double chi2 = -2 * (llRed - ll);
                    int df = Km1;
                    // Dropping a predictor removes one coefficient from each of the K-1 equations,
                    // hence df=K-1. A non-positive statistic gets p=1.
                    double pVal = (chi2 > 0 && df > 0)
                        ? 1 - new ChiSquared(df).CumulativeDistribution(chi2)
                        : 1.0;
                    // Naming follows the same preference as the coefficient table, but the
                    // fallback is X{col+1}, counting from 1.
                    string predName = col < (parameter.ExpandedXNames?.Count ?? 0)
                        ? parameter.ExpandedXNames![col]
                        : (col < (parameter.XNames?.Count ?? 0) ? parameter.XNames![col] : $"X{col + 1}");
                    perPredLRTests.Add((predName, chi2, df, pVal));
                }
                // The list is stored only after every predictor succeeds. One exception discards
                // all per-predictor tests.
                mvResult.PredictorLRTests = perPredLRTests;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Per-predictor likelihood-ratio tests failed");
            }
        }

            // VIF: R_j^2 from regressing X_j on all other X_k
            if (parameter.ComputeVIF && xCols > 1)
            {
                try
                {
                    // Each VIF is 1/(1-R2) from an OLS regression of one predictor on an intercept
                    // plus all the others. It uses only X and ignores the outcome.
                    var vifs = new double[xCols];
                    for (int j = 0; j < xCols; j++)
                    {
                        // Regress X_j on all other X
                        var xj = new double[n];
                        for (int i = 0; i < n; i++) xj[i] = X[i, j + 1];
                        double meanJ = xj.Average();
                        double ssTotal = xj.Sum(v => (v - meanJ) * (v - meanJ));
                        // A column with essentially no variance cannot be regressed, so it gets
                        // VIF 1.
                        if (ssTotal < 1e-15) { vifs[j] = 1.0; continue; }

                        // xCols columns hold the intercept plus the xCols-1 remaining predictors,
                        // which is why the width equals xCols.
                        var xOther = Matrix<double>.Build.Dense(n, xCols); // intercept + (xCols-1)
                        for (int i = 0; i < n; i++)
                        {
                            xOther[i, 0] = 1.0;
                            int cIdx = 1;
                            for (int m = 0; m < xCols; m++)
                            {
                                if (m == j) continue;
                                xOther[i, cIdx++] = X[i, m + 1];
                            }
                        }

                        var xjVec = Vector<double>.Build.DenseOfArray(xj).ToColumnMatrix();
                        var xtx = xOther.TransposeThisAndMultiply(xOther);
                        var xty = xOther.TransposeThisAndMultiply(xjVec);
                        // Solves the normal equations (X'X)c = X'x_j. A singular X'X throws into
                        // the catch, which also skips the condition number below.
                        var coef = xtx.Solve(xty).Column(0);

                        double ssResid = 0;
                        for (int i = 0; i < n; i++)
                        {
                            double pred = 0;
                            for (int m = 0; m < xCols; m++)
                                pred += xOther[i, m] * coef[m];
                            ssResid += (xj[i] - pred) * (xj[i] - pred);
                        }
                        var r2 = 1.0 - ssResid / ssTotal;
                        // Example: R2=0.8 gives VIF 5. An R2 of 1 or more, meaning perfect
                        // collinearity, is reported as 999.
                        vifs[j] = r2 < 1.0 ? 1.0 / (1.0 - r2) : 999.0;
                    }
                    mvResult.VIF = vifs;

                    // Condition number via SVD of the predictor columns (without intercept)
                    var xFull = X.SubMatrix(0, n, 1, xCols);
                    var svd = xFull.Svd(true);
                    var singularValues = svd.S;
                    double maxSV = singularValues.Maximum();
                    double minSV = singularValues.Minimum();
                    // Ratio of largest to smallest singular value. A smallest value at or below
                    // 1e-15 yields infinity.
                    mvResult.ConditionNumber = minSV > 1e-15 ? maxSV / minSV : double.PositiveInfinity;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Condition number computation (XᵀX SVD) failed");
                }
            }

            // Post-hoc power: df = LR test df (intercepts excluded)
            if (parameter.PerformPowerAnalysis && !double.IsNaN(mvResult.LRChi2))
            {
                try
                {
                    int dfPow = mvResult.LRDf;
                    if (dfPow > 0)
                    {
                        // The observed LR statistic is used as the noncentrality parameter at
                        // significance level parameter.Alpha, with the same df as the LR test.
                        double power = ChiSquaredPower(dfPow, mvResult.LRChi2, parameter.Alpha);
                        mvResult.PostHocPower = power;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Post-hoc power computation failed");
                }
            }

            // Per-category metrics (one-vs-rest) computed from the confusion matrix
            if (parameter.ShowPerCategoryMetrics)
            {
                var metrics = new List<CategoryMetrics>();
                double sumF1 = 0;
                for (int kk = 0; kk < k; kk++)
                {
                    // fp here sums row kk off the diagonal (observed kk, predicted other), fn sums
                    // column kk off the diagonal (predicted kk, observed other), and tn is
                    // everything outside row and column kk.
                    int tp = confusion[kk, kk];
                    int fp = 0, fn = 0, tn = 0;
                    for (int j = 0; j < k; j++)
                    {
                        if (j != kk) fp += confusion[kk, j];
                    }
                    for (int j = 0; j < k; j++)
                    {
                        if (j != kk) fn += confusion[j, kk];
                    }
                    for (int a = 0; a < k; a++)
                        for (int b = 0; b < k; b++)
                            if (a != kk && b != kk) tn += confusion[a, b];

                    // tp/(tp+fp) divides by the row total, giving the share of observed kk cases
                    // predicted as kk. precision below divides by the column total, and
                    // specificity by all cases not observed as kk.
                    double recall = (tp + fp) > 0 ? (double)tp / (tp + fp) : 0;
                    double specificity = (tn + fn) > 0 ? (double)tn / (tn + fn) : 0;
                    double precision = (tp + fn) > 0 ? (double)tp / (tp + fn) : 0;
                    double f1 = (precision + recall) > 0 ? 2 * precision * recall / (precision + recall) : 0;
                    sumF1 += f1;
                    metrics.Add(new CategoryMetrics
                    {
                        CategoryName = yCat[kk],
                        Sensitivity = recall,
                        Specificity = specificity,
                        Precision = precision,
                        F1Score = f1,
                        Support = tp + fp
                    });
                }
                mvResult.PerCategoryMetrics = metrics;
                // The mean covers all K categories, so a category that is never predicted
                // correctly pulls it down with an F1 of 0.
                mvResult.MacroF1 = sumF1 / k;

                // Cohen's kappa from confusion matrix
                double pe = 0;
                for (int kk = 0; kk < k; kk++)
                {
                    double rowSum = 0, colSum = 0;
                    for (int j = 0; j < k; j++)
                    {
                        rowSum += confusion[kk, j];
                        colSum += confusion[j, kk];
                    }
                    // Chance agreement is the sum over categories of (observed share × predicted
                    // share).
                    pe += (rowSum / n) * (colSum / n);
                }
                // Example: accuracy 0.8 and pe 0.5 give kappa 0.6. When pe reaches 1, kappa is set
                // to 0 instead of dividing by zero.
                mvResult.CohensKappa = pe < 1.0 ? (mvResult.Accuracy - pe) / (1.0 - pe) : 0;
            }

            // K-fold cross-validation
            if (parameter.PerformCrossValidation)
            {
                try
                {
                    // The helper writes CVAccuracy and CVLogLoss straight into mvResult and leaves
                    // them unset when it cannot run.
                    KFoldCrossValidation(X, yIndex, n, k, Km1, p, parameter.KFolds, mvResult);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "K-fold cross-validation failed (KFolds={KFolds})", parameter.KFolds);
                }
            }

            // ==================== Wald chi-squared test ====================
            // Joint test that all coefficients (excluding intercepts) are zero:
            // W = beta' * VCV^{-1} * beta for the (K-1)*(p-1) non-intercept params
            if (hessianInv != null && xCols > 0)
            {
                try
                {
                    var idxList = new List<int>();
                    // Indices j*p+m with m>=1 pick every non-intercept coefficient from each
                    // block, so there are (K-1)*xCols of them.
                    for (int j = 0; j < Km1; j++)
                        for (int mj = 1; mj < p; mj++)
                            idxList.Add(j * p + mj);
                    int kWald = idxList.Count;
                    var betaSub = Vector<double>.Build.Dense(kWald);
                    var vcvSub = Matrix<double>.Build.Dense(kWald, kWald);
                    for (int a2 = 0; a2 < kWald; a2++)
                    {
                        betaSub[a2] = beta[idxList[a2]];
                        for (int b2 = 0; b2 < kWald; b2++)
                            vcvSub[a2, b2] = hessianInv[idxList[a2], idxList[b2]];
                    }
                    // The statistic is b'V^-1 b for the sub-block of the covariance. A singular
                    // sub-block throws into the catch, and the Wald fields are then left unset.
                    var vcvInv = vcvSub.Inverse();
                    double wald = (betaSub.ToRowMatrix().Multiply(vcvInv).Multiply(betaSub.ToColumnMatrix()))[0, 0];
                    mvResult.WaldChi2 = wald;
                    mvResult.WaldDf = kWald;
                    mvResult.WaldPValue = 1.0 - new ChiSquared(kWald).CumulativeDistribution(Math.Max(wald, 0));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Wald chi-squared computation failed");
                }
            }

            // ==================== Normal distribution tests on Pearson residuals ====================
            if (parameter.PerformNormalDistributionTests && n > 7)
            {
                try
                {
                    // A combined Pearson residual per case: the square root of the sum over
                    // categories of (y-p)^2/p, with p floored at 1e-15 to avoid division by zero.
                    // It runs only when n exceeds 7.
                    var pearsonResiduals = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        double r2 = 0;
                        for (int kk = 0; kk < k; kk++)
                        {
                            double yBin = yIndex[i] == kk ? 1.0 : 0.0;
                            double pHat = piFinal[i, kk];
                            pHat = Math.Max(pHat, 1e-15);
                            r2 += (yBin - pHat) * (yBin - pHat) / pHat;
                        }
                        // The sign is + when the case was classified correctly and - otherwise,
                        // since the combined residual is non-negative.
                        pearsonResiduals[i] = Math.Sqrt(r2) * (yIndex[i] == predicted[i] ? 1 : -1);
                    }
                    var normParam = new Analysis.NormalDistributionTests.NormalDistributionTestParameter
                    {
                        Alpha = parameter.Alpha,
                        Residuals = pearsonResiduals
                    };
                    var normResult = new Analysis.NormalDistributionTests.NormalDistributionTestResult();
                    // The normality tests run on these residuals with the parameter's alpha, and
                    // fill normResult in place.
                    Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(normParam, normResult, _logger);
                    mvResult.NormalDistributionTestResult = normResult;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Normal-distribution tests on Pearson residuals failed");
                }
            }

            // ==================== Hosmer-Lemeshow Goodness of Fit ====================
            if (parameter.PerformHosmerLemeshow && n >= 20)
            {
                try
                {
                    // Compute max probabilities for grouping
                    var maxProb = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        double mp = 0;
                        for (int kk = 0; kk < k; kk++) mp = Math.Max(mp, piFinal[i, kk]);
                        maxProb[i] = mp;
                    }

                    // At most 10 groups, and at least 5 cases per group on average. n>=20
                    // guarantees at least 4 groups. Example: n=23 gives 4 groups of 5, with the
                    // last taking the remaining 8.
                    int numGroups = Math.Min(10, n / 5);
                    var sortedIndices = Enumerable.Range(0, n).OrderBy(i => maxProb[i]).ToArray();
                    int groupSize = n / numGroups;
                    double hlChi2 = 0;
                    int hlDf = 0;

                    for (int g = 0; g < numGroups; g++)
                    {
                        int start = g * groupSize;
                        int end = g == numGroups - 1 ? n : start + groupSize;
                        var groupIdx = sortedIndices.Skip(start).Take(end - start).ToArray();
                        if (groupIdx.Length == 0) continue;

                        for (int kk = 0; kk < k; kk++)
                        {
                            int obs = groupIdx.Count(idx => yIndex[idx] == kk);
                            double exp = groupIdx.Sum(idx => piFinal[idx, kk]);
                            // Expected counts below 0.01 are raised to 0.01 so a near-empty cell
                            // does not divide by zero.
                            exp = Math.Max(exp, 0.01);
                            hlChi2 += (obs - exp) * (obs - exp) / exp;
                        }
                        hlDf += (k - 1);
                    }

                    // Each group adds K-1 df, minus all fitted parameters, with a floor of 1.
                    // Example: 10 groups, K=3, p=3 give 20-6 = 14.
                    hlDf -= totalParams; // adjust for fitted parameters
                    hlDf = Math.Max(hlDf, 1);

                    mvResult.HLChi2 = hlChi2;
                    mvResult.HLDf = hlDf;
                    mvResult.HLPValue = 1.0 - new ChiSquared(hlDf).CumulativeDistribution(Math.Max(hlChi2, 0));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Hosmer-Lemeshow goodness-of-fit computation failed");
                }
            }

            // ==================== Robust (Sandwich) Standard Errors ====================
            if (hessianInv != null)
            {
                try
                {
                    // The middle matrix is the sum over cases of the outer product of each case's
                    // score vector, computed at the final beta.
                    var meat = Matrix<double>.Build.Dense(totalParams, totalParams);
                    for (int i = 0; i < n; i++)
                    {
                        // Subject-level gradient contribution
                        var grad_i = Vector<double>.Build.Dense(totalParams);
                        for (int j = 0; j < Km1; j++)
                            for (int m = 0; m < p; m++)
                                grad_i[j * p + m] = X[i, m] * ((yIndex[i] == j ? 1.0 : 0.0) - piFinal[i, j]);
                        // Outer product
                        for (int a = 0; a < totalParams; a++)
                            for (int b = 0; b < totalParams; b++)
                                meat[a, b] += grad_i[a] * grad_i[b];
                    }

                    // Covariance × meat × covariance. Because hessianInv is already the negated
                    // inverse Hessian, the result is the usual sandwich estimator.
                    var sandwich = hessianInv * meat * hessianInv;

                    var robustGroups = new List<MultinomialCoeffGroup>();
                    for (int j = 0; j < Km1; j++)
                    {
                        var robGroup = new MultinomialCoeffGroup { CategoryName = yCat[j] };
                        for (int m = 0; m < p; m++)
                        {
                            int coefIdx = j * p + m;
                            // Negative diagonal entries from rounding are clamped to 0 before the
                            // square root, and then z and p use the same zero-SE fallback as the
                            // model-based table.
                            double robSE = Math.Sqrt(Math.Max(sandwich[coefIdx, coefIdx], 0));
                            double robZ = robSE > 0 ? beta[coefIdx] / robSE : 0;
                            double robP = robSE > 0 ? PValueHelpers.TwoSidedNormal(robZ) : 1.0;
                            robGroup.Coefficients.Add(new MultinomialCoefficient
                            {
                                Name = m < predNames.Count ? predNames[m] : $"X{m}",
                                Beta = beta[coefIdx],
                                SE = robSE,
                                Z = robZ,
                                PValue = robP,
                                RRR = Math.Exp(beta[coefIdx]),
                                RRRLowerCI = Math.Exp(beta[coefIdx] - zCrit * robSE),
                                RRRUpperCI = Math.Exp(beta[coefIdx] + zCrit * robSE)
                            });
                        }
                        robustGroups.Add(robGroup);
                    }
                    mvResult.RobustCoeffGroups = robustGroups;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Robust (sandwich) standard error computation failed");
                }
            }

            // ==================== Publication Exports ====================
            if (parameter.ShowAPAFormat)
            {
                var apa = new System.Text.StringBuilder();
                // APA-style LR test line.
                double lr = mvResult.LRPValue;
                // p-values below .001 print as "p < .001". Other values are rounded to three
                // decimals, and the invariant culture fixes the decimal point.
                string lrP = double.IsNaN(lr) ? "" : (lr < 0.001 ? "p < .001" : $"p = {Math.Round(lr, 3)}");
                if (!double.IsNaN(mvResult.LRChi2))
                    apa.AppendLine(CultureInfo.InvariantCulture, $"Model: LR chi2({mvResult.LRDf}) = {Math.Round(mvResult.LRChi2, 2)}, {lrP}");
                double confPct = parameter.ConfidenceLevel;
                foreach (var group in mvResult.CoeffGroups)
                {
                    apa.AppendLine(CultureInfo.InvariantCulture, $"--- {group.CategoryName} vs {refCat} ---");
                    foreach (var coef in group.Coefficients)
                    {
                        // The intercept row is recognised by its display name and left out of the
                        // text.
                        if (coef.Name == "(Intercept)") continue;
                        string pStr = coef.PValue < 0.001 ? "p < .001" : $"p = {Math.Round(coef.PValue, 3)}";
                        apa.AppendLine(CultureInfo.InvariantCulture, $"{coef.Name}: RRR = {Math.Round(coef.RRR, 2)}, {confPct}% CI [{Math.Round(coef.RRRLowerCI, 2)}, {Math.Round(coef.RRRUpperCI, 2)}], " +
                                       $"z = {Math.Round(coef.Z, 2)}, {pStr}");
                    }
                }
                mvResult.APAText = apa.ToString().TrimEnd();
            }

            if (parameter.ShowAssumptionSummary)
            {
                var summary = new List<(string, string, string)>();
                // EPV rule: at least 10-15 events per variable
                double epv = (double)n / Math.Max(totalParams, 1);
                string epvStatus = epv >= 15 ? "Pass" : (epv >= 10 ? "Warning" : "Fail");
                summary.Add(("Sample Size (EPV)", epvStatus, $"EPV = {Math.Round(epv, 1)}"));

                // Multicollinearity
                if (mvResult.VIF != null && mvResult.VIF.Length > 0)
                {
                    double maxVif = mvResult.VIF.Max();
                    // Max VIF under 5 passes, 5 to under 10 warns, and 10 or more fails. This line
                    // appears only when VIFs were computed.
                    string vifStatus = maxVif < 5 ? "Pass" : (maxVif < 10 ? "Warning" : "Fail");
                    summary.Add(("Multicollinearity", vifStatus, $"Max VIF = {Math.Round(maxVif, 2)}"));
                }

                // Independence of irrelevant alternatives (IIA)
                summary.Add(("IIA Assumption", "Info", "Multinomial logit assumes IIA. Consider Hausman-McFadden test or mixed logit if suspect."));

                // Model adequacy
                if (!double.IsNaN(mvResult.LRPValue))
                {
                    string modelStatus = mvResult.LRPValue < parameter.Alpha ? "Pass" : "Fail";
                    summary.Add(("Model Significance", modelStatus, $"LR p = {Math.Round(mvResult.LRPValue, 4)}"));
                }
                if (!double.IsNaN(mvResult.HLPValue))
                {
                    // The Hosmer-Lemeshow check uses a fixed 0.05 threshold, while model
                    // significance above uses parameter.Alpha.
                    string hlStatus = mvResult.HLPValue >= 0.05 ? "Pass" : "Fail";
                    summary.Add(("Hosmer-Lemeshow GOF", hlStatus, $"p = {Math.Round(mvResult.HLPValue, 4)}"));
                }
                mvResult.AssumptionSummary = summary;
            }

            if (parameter.ShowOmnibusSummary)
            {
                // Each row is name, statistic label, value, p-value (NaN where none applies) and
                // verdict. Any statistic still NaN is skipped.
                var summary = new List<(string, string, double, double, string)>();
                if (!double.IsNaN(mvResult.LRChi2))
                    summary.Add(("Likelihood Ratio", "chi2", mvResult.LRChi2, mvResult.LRPValue,
                        mvResult.LRPValue < parameter.Alpha ? "Significant" : "Not significant"));
                if (!double.IsNaN(mvResult.WaldChi2))
                    summary.Add(("Wald", "chi2", mvResult.WaldChi2, mvResult.WaldPValue,
                        mvResult.WaldPValue < parameter.Alpha ? "Significant" : "Not significant"));
                if (!double.IsNaN(mvResult.HLPValue))
                    summary.Add(("Hosmer-Lemeshow", "chi2", mvResult.HLChi2, mvResult.HLPValue,
                        mvResult.HLPValue >= 0.05 ? "Good fit" : "Poor fit"));
                if (!double.IsNaN(mvResult.PostHocPower))
                    summary.Add(("Post-hoc Power", "1-beta", mvResult.PostHocPower, double.NaN,
                        mvResult.PostHocPower >= 0.8 ? "Adequate" : "Low power"));
                if (!double.IsNaN(mvResult.MacroF1))
                    summary.Add(("Macro F1", "F1", mvResult.MacroF1, double.NaN,
                        mvResult.MacroF1 >= 0.7 ? "Good" : (mvResult.MacroF1 >= 0.5 ? "Moderate" : "Poor")));
                if (!double.IsNaN(mvResult.CohensKappa))
                    summary.Add(("Cohen's Kappa", "kappa", mvResult.CohensKappa, double.NaN,
                        mvResult.CohensKappa >= 0.6 ? "Substantial" : (mvResult.CohensKappa >= 0.4 ? "Moderate" : "Fair")));
                mvResult.OmnibusSummary = summary;
            }

            if (parameter.ShowResidualPlotData)
            {
                // Pearson residuals per category as plot data
                var residPlotData = new List<(string, List<(double X, double Y)>)>();
                // Loops over all K categories, the reference included. Each point pairs the fitted
                // probability (X) with that category's Pearson residual (Y).
                for (int j = 0; j < k; j++)
                {
                    var pts = new List<(double, double)>();
                    for (int i = 0; i < n; i++)
                    {
                        double yObs = (yIndex[i] == j) ? 1.0 : 0.0;
                        double pHat = piFinal[i, j];
                        // The binomial variance p(1-p) is floored at 1e-10 so fitted probabilities
                        // of 0 or 1 do not divide by zero.
                        double pearson = (yObs - pHat) / Math.Sqrt(Math.Max(pHat * (1 - pHat), 1e-10));
                        pts.Add((pHat, pearson));
                    }
                    residPlotData.Add((yCat[j], pts));
                }
                mvResult.ResidualPlotData = residPlotData;
            }

            if (parameter.ShowReproductionCode)
            {
                string yN = parameter.YName ?? "Y";
                // The scripts use the raw XNames, not the expanded names, and insert every name
                // into the code text unchanged.
                string xJoined = string.Join(" + ", parameter.XNames ?? new List<string>());

                mvResult.RCode = $"library(nnet)\nmodel <- multinom({yN} ~ {xJoined}, data=df)\nsummary(model)\n" +
                    $"# RRR and CI\nexp(coef(model))\nexp(confint(model))";

                mvResult.PythonCode = $"from sklearn.linear_model import LogisticRegression\nimport pandas as pd\n" +
                    $"model = LogisticRegression(multi_class='multinomial', solver='lbfgs', max_iter=1000)\n" +
                    $"X = df[[{string.Join(", ", (parameter.XNames ?? new List<string>()).Select(x => "'" + x + "'"))}]]\n" +
                    $"model.fit(X, df['{yN}'])\nprint('Coefficients:', model.coef_)\nprint('Accuracy:', model.score(X, df['{yN}']))";
            }

            return mvResult;
        }

        // ==================== Helpers ====================

        private Matrix<double> ComputeProbabilities(Matrix<double> X, Vector<double> beta, int n, int K, int Km1, int pp1)
        {
            // Row i holds the softmax probabilities of the K categories in yCat order. The
            // reference column Km1 has a fixed linear predictor of 0, so exp(0)=1 is the starting
            // value of the denominator.
            var pi = Matrix<double>.Build.Dense(n, K);
            for (int i = 0; i < n; i++)
            {
                double sumExp = 1.0;
                for (int j = 0; j < Km1; j++)
                {
                    double lp = 0;
                    for (int m = 0; m < pp1; m++) lp += X[i, m] * beta[j * pp1 + m];
                    // Capping the linear predictor at 500 keeps Math.Exp finite, since exp(500) is
                    // about 1.4e217, so the division below never sees infinity.
                    double e = Math.Exp(Math.Min(lp, 500));
                    pi[i, j] = e;
                    sumExp += e;
                }
                for (int j = 0; j < Km1; j++) pi[i, j] /= sumExp;
                pi[i, Km1] = 1.0 / sumExp; // reference
            }
            return pi;
        }

        /// <summary>
        /// Returns the sum over cases of (linear predictor of the observed category) minus log(1 +
        /// sum of exp(linear predictors)), using the same 500 cap as ComputeProbabilities. At
        /// beta=0 this is n*(-ln K), e.g. about -1.0986 per case for K=3.
        /// </summary>
        private double ComputeLogLikelihood(Matrix<double> X, Vector<double> beta, int[] yIndex, int n, int K, int Km1, int pp1)
        {
            double ll = 0;
            for (int i = 0; i < n; i++)
            {
                double sumExp = 1.0;
                for (int j = 0; j < Km1; j++)
                {
                    double lp = 0;
                    for (int m = 0; m < pp1; m++) lp += X[i, m] * beta[j * pp1 + m];
                    sumExp += Math.Exp(Math.Min(lp, 500));
                }
                double lpY = 0;
                // A case in the reference category contributes only -log(sumExp), because its own
                // linear predictor is 0.
                if (yIndex[i] < Km1)
                    for (int m = 0; m < pp1; m++) lpY += X[i, m] * beta[yIndex[i] * pp1 + m];
                ll += lpY - Math.Log(sumExp);
            }
            return ll;
        }

        /// <summary>
        /// Fit a multinomial logistic model with a subset of columns dropped, return LL only.
        /// Used for per-predictor LR tests.
        /// </summary>
        private double FitReducedModel(Matrix<double> Xred, int[] yIndex, int n, int K, int Km1, int pRed)
        {
            // The same Newton-Raphson as the main fit on the reduced design, capped at 30
            // iterations, with no covariance kept. It returns only the log-likelihood at the final
            // beta.
            int totalParams = Km1 * pRed;
            var beta = Vector<double>.Build.Dense(totalParams, 0.0);

            for (int iter = 0; iter < 30; iter++)
            {
                // Probabilities
                var pi = Matrix<double>.Build.Dense(n, K);
                for (int i = 0; i < n; i++)
                {
                    double sumExp = 1.0;
                    for (int j = 0; j < Km1; j++)
                    {
                        double lp = 0;
                        for (int m = 0; m < pRed; m++) lp += Xred[i, m] * beta[j * pRed + m];
                        double e = Math.Exp(Math.Min(lp, 500));
                        pi[i, j] = e;
                        sumExp += e;
                    }
                    for (int j = 0; j < Km1; j++) pi[i, j] /= sumExp;
                    pi[i, Km1] = 1.0 / sumExp;
                }

                // Gradient
                var grad = Vector<double>.Build.Dense(totalParams);
                for (int j = 0; j < Km1; j++)
                    for (int m = 0; m < pRed; m++)
                    {
                        double g = 0;
                        for (int i = 0; i < n; i++)
                            g += Xred[i, m] * ((yIndex[i] == j ? 1.0 : 0.0) - pi[i, j]);
                        grad[j * pRed + m] = g;
                    }

                // Hessian
                var hess = Matrix<double>.Build.Dense(totalParams, totalParams);
                for (int j = 0; j < Km1; j++)
                    for (int j2 = 0; j2 <= j; j2++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            double prod = (j == j2) ? -pi[i, j] * (1 - pi[i, j]) : pi[i, j] * pi[i, j2];
                            for (int a = 0; a < pRed; a++)
                                for (int b = 0; b < pRed; b++)
                                {
                                    // Products are added straight into the full Hessian, with the
                                    // mirror write filling the transposed cell of off-diagonal
                                    // blocks, instead of building a separate block first.
                                    hess[j * pRed + a, j2 * pRed + b] += prod * Xred[i, a] * Xred[i, b];
                                    if (j != j2)
                                        hess[j2 * pRed + b, j * pRed + a] += prod * Xred[i, a] * Xred[i, b];
                                }
                        }
                    }

                Vector<double> delta;
                // If the first inversion fails, beta stays zero, and the returned log-likelihood
                // is that of equal probabilities, n*(-ln K).
                try { delta = hess.Inverse().Multiply(grad); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Hessian inverse failed during reduced model Newton-Raphson iteration");
                    break;
                }

                var newBeta = beta - delta;
                double diff = (newBeta - beta).InfinityNorm();
                beta = newBeta;
                if (diff < 1e-8) break;
            }

            // Compute log-likelihood at final beta
            double ll = 0;
            for (int i = 0; i < n; i++)
            {
                double sumExp = 1.0;
                for (int j = 0; j < Km1; j++)
                {
                    double lp = 0;
                    for (int m = 0; m < pRed; m++) lp += Xred[i, m] * beta[j * pRed + m];
                    sumExp += Math.Exp(Math.Min(lp, 500));
                }
                double lpY = 0;
                // Same per-case formula as ComputeLogLikelihood, evaluated on the reduced columns.
                if (yIndex[i] < Km1)
                    for (int m = 0; m < pRed; m++) lpY += Xred[i, m] * beta[yIndex[i] * pRed + m];
                ll += lpY - Math.Log(sumExp);
            }
            return ll;
        }

        /// <summary>
        /// Estimates out-of-sample accuracy and mean log loss by fitting on K-1 folds and scoring
        /// the held-out fold, pooled over all folds. Results go into the result object only.
        /// </summary>
        private void KFoldCrossValidation(Matrix<double> X, int[] yIndex, int n, int K, int Km1, int pp1,
            int kFolds, MultinomialRegressionResult result)
        {
            // Fewer than 2 folds, or more folds than cases, returns without touching the result.
            if (kFolds < 2 || n < kFolds) return;

            var indices = Enumerable.Range(0, n).ToArray();
            // Shuffle with fixed seed for reproducibility
            var rng = new Random(42);
            // A Fisher-Yates shuffle with seed 42, so the same data always give the same folds.
            for (int a = n - 1; a > 0; a--)
            {
                int b = rng.Next(a + 1);
                (indices[a], indices[b]) = (indices[b], indices[a]);
            }

            int correct = 0;
            double logLoss = 0;
            int totalPreds = 0;
            // Integer division, with the last fold taking the remainder. Example: n=10 and 3 folds
            // give folds of 3, 3 and 4.
            int foldSize = n / kFolds;

            for (int fold = 0; fold < kFolds; fold++)
            {
                int valStart = fold * foldSize;
                int valEnd = fold == kFolds - 1 ? n : valStart + foldSize;
                var valIdx = indices.Skip(valStart).Take(valEnd - valStart).ToArray();
                var trainIdx = indices.Take(valStart).Concat(indices.Skip(valEnd)).ToArray();

                int nTrain = trainIdx.Length;
                int nVal = valIdx.Length;
                int totalParams = Km1 * pp1;

                // A fold is skipped when the training rows are fewer than the parameter count. Its
                // cases then count toward neither accuracy nor log loss.
                if (nTrain < totalParams || nVal == 0) continue;

                // Build training X and yIndex
                var XTrain = Matrix<double>.Build.Dense(nTrain, pp1);
                var yTrain = new int[nTrain];
                for (int i = 0; i < nTrain; i++)
                {
                    for (int j = 0; j < pp1; j++)
                        XTrain[i, j] = X[trainIdx[i], j];
                    yTrain[i] = yIndex[trainIdx[i]];
                }

                // Fit on training fold
                var beta = Vector<double>.Build.Dense(totalParams, 0.0);
                // The same Newton-Raphson as FitReducedModel, on the training rows only. An
                // inversion failure leaves beta at its last value, which is still used for
                // scoring.
                for (int iter = 0; iter < 30; iter++)
                {
                    var pi = Matrix<double>.Build.Dense(nTrain, K);
                    for (int i = 0; i < nTrain; i++)
                    {
                        double sumExp = 1.0;
                        for (int j = 0; j < Km1; j++)
                        {
                            double lp = 0;
                            for (int m = 0; m < pp1; m++) lp += XTrain[i, m] * beta[j * pp1 + m];
                            double e = Math.Exp(Math.Min(lp, 500));
                            pi[i, j] = e;
                            sumExp += e;
                        }
                        for (int j = 0; j < Km1; j++) pi[i, j] /= sumExp;
                        pi[i, Km1] = 1.0 / sumExp;
                    }

                    var grad = Vector<double>.Build.Dense(totalParams);
                    for (int j = 0; j < Km1; j++)
                        for (int m = 0; m < pp1; m++)
                        {
                            double g = 0;
                            for (int i = 0; i < nTrain; i++)
                                g += XTrain[i, m] * ((yTrain[i] == j ? 1.0 : 0.0) - pi[i, j]);
                            grad[j * pp1 + m] = g;
                        }

                    var hess = Matrix<double>.Build.Dense(totalParams, totalParams);
                    for (int j = 0; j < Km1; j++)
                        for (int j2 = 0; j2 <= j; j2++)
                        {
                            for (int i = 0; i < nTrain; i++)
                            {
                                double prod = (j == j2) ? -pi[i, j] * (1 - pi[i, j]) : pi[i, j] * pi[i, j2];
                                for (int a = 0; a < pp1; a++)
                                    for (int b = 0; b < pp1; b++)
                                    {
                                        hess[j * pp1 + a, j2 * pp1 + b] += prod * XTrain[i, a] * XTrain[i, b];
                                        if (j != j2)
                                            hess[j2 * pp1 + b, j * pp1 + a] += prod * XTrain[i, a] * XTrain[i, b];
                                    }
                            }
                        }

                    Vector<double> delta;
                    try { delta = hess.Inverse().Multiply(grad); }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Hessian inverse failed during cross-validation Newton-Raphson iteration");
                        break;
                    }

                    var newBeta = beta - delta;
                    double diff = (newBeta - beta).InfinityNorm();
                    beta = newBeta;
                    if (diff < 1e-8) break;
                }

                // Predict on validation using beta
                for (int idx = 0; idx < nVal; idx++)
                {
                    // Validation cases are read from the full X by original row index, so no copy
                    // of the held-out rows is needed.
                    int i = valIdx[idx];
                    double sumExp = 1.0;
                    var probs = new double[K];
                    for (int j = 0; j < Km1; j++)
                    {
                        double lp = 0;
                        for (int m = 0; m < pp1; m++) lp += X[i, m] * beta[j * pp1 + m];
                        probs[j] = Math.Exp(Math.Min(lp, 500));
                        sumExp += probs[j];
                    }
                    for (int j = 0; j < Km1; j++) probs[j] /= sumExp;
                    probs[Km1] = 1.0 / sumExp;

                    int predIdx = 0;
                    for (int kk = 1; kk < K; kk++)
                        if (probs[kk] > probs[predIdx]) predIdx = kk;

                    if (predIdx == yIndex[i]) correct++;
                    // The probability of the true category is floored at 1e-15, so a confident
                    // miss adds at most about 34.5 to the log loss.
                    double pTrue = Math.Max(probs[yIndex[i]], 1e-15);
                    logLoss += -Math.Log(pTrue);
                    totalPreds++;
                }
            }

            // If every fold was skipped, no predictions exist and CVAccuracy and CVLogLoss are
            // left as they were.
            if (totalPreds > 0)
            {
                result.CVAccuracy = (double)correct / totalPreds;
                result.CVLogLoss = logLoss / totalPreds;
            }
        }

        /// <summary>
        /// Power is the probability that a noncentral chi-squared with this df and noncentrality
        /// exceeds the central (1-alpha) critical value. It is computed as a
        /// Poisson(ncp/2)-weighted mixture of central chi-squared tails with df+2i.
        /// </summary>
        private static double ChiSquaredPower(int df, double ncp, double alpha)
        {
            // P(reject H0) = 1 - CDF_noncentral_chi2(alpha_quantile, df, ncp)
            double criticalValue = new ChiSquared(df).InverseCumulativeDistribution(1 - alpha);
            double power = 0;
            // Example: ncp=0 gives lambda 0. The i=0 term has weight 1 and tail alpha, the i=1
            // weight is exp(log 0)=0, so the loop stops and power equals alpha.
            double lambda = Math.Max(ncp, 0.0) / 2.0;
            double logTerm = -lambda;
            double sumAll = 0;
            for (int i = 0; ; i++)
            {
                if (i > 0)
                    logTerm += Math.Log(lambda / i);
                double term = Math.Exp(logTerm);
                sumAll += term;
                // A fresh central distribution with df+2i is built for every term, and its upper
                // tail at the fixed critical value is weighted and accumulated.
                double tailProb = 1 - new ChiSquared(df + 2 * i).CumulativeDistribution(criticalValue);
                power += term * tailProb;
                // The weights are computed in log space so they do not underflow for a large ncp.
                // The sum stops once past the Poisson mode and the current weight is negligible.
                if (i > lambda && !(term >= 1e-15)) break;
            }
            // The sum is clamped to [0,1] to absorb rounding in the truncated series.
            return Math.Min(Math.Max(power, 0.0), 1.0);
        }

    }
}
