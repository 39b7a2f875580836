/*
 * Fits a binary logistic regression by Newton-style iteratively reweighted least squares (IRLS)
 * and turns the fit into a large result object of coefficients, fit statistics, classification
 * metrics and diagnostics. PerformLogisticRegression runs in a fixed order. It binarizes Y and
 * builds an intercept-plus-predictor design matrix, optionally appending interaction products. It
 * then runs the main IRLS loop with the chosen penalty or Firth adjustment, optionally runs
 * AIC-driven predictor selection and a refit, and derives the downstream statistics from the final
 * X, beta and inverse information matrix. Several private helpers rerun a plain, unpenalised IRLS
 * on a derived design matrix, while others score fixed predictions. Later steps read result fields
 * that earlier helpers set, so the call order matters.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.Regression;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System.Linq;
using System.Text;

namespace Dortetro.Analysis.LogisticRegression;

/// <summary>
/// Performs binary logistic regression via Iteratively Reweighted Least Squares (IRLS),
/// with optional interaction terms, stepwise selection, Firth correction, and full
/// diagnostics including ROC/AUC, confusion matrix, Hosmer-Lemeshow, etc.
/// </summary>
public class LogisticRegressionManager
{
    /// <summary>
    /// One logger shared by every instance and by the static helpers. This class writes only
    /// debug-level messages to it, each one where an inversion or distribution call throws and the
    /// code falls back or skips a statistic.
    /// </summary>
    private static readonly ILogger<LogisticRegressionManager> _logger = LogHost.For<LogisticRegressionManager>();

    /// <summary>
    /// Performs logistic regression analysis on binary response data.
    /// </summary>
    /// <param name="parameter">Validated parameters containing X/Y tuples, options (e.g., auto selection, Firth correction).</param>
    /// <param name="cancellationToken">Token to cancel the computation.</param>
    /// <returns>Result object with coefficients, fit statistics, residuals, ROC, confusion matrix, etc.</returns>
    public LogisticRegressionResult PerformLogisticRegression(LogisticRegressionParameter parameter, CancellationToken cancellationToken = default)
    {
        // The token is checked only here. None of the IRLS loops or diagnostics below consult it,
        // so once fitting starts it runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        var result = new LogisticRegressionResult();
        var data = parameter.XYTuples;
        // Null or empty input returns the default-constructed result rather than throwing.
        if (data == null || data.Count == 0) return result;

        int n = data.Count;

        // Build predictor matrix (intercept + predictors)
        var expandedNames = parameter.ExpandedXNames ?? parameter.XNames;
        // When ExpandedXNames is present it takes precedence over XNames. The number of names, not
        // the width of each row, fixes how many predictor columns the model gets.
        int pRaw = expandedNames?.Count ?? 0;
        if (pRaw == 0) return result;

        // Each row supplies its own predictor vector. Rows without XValues fall back to a
        // one-element vector holding the scalar X, so single-predictor data need not fill XValues.
        var xColumns = data.Select(t => t.XValues ?? new double[] { t.X }).ToArray();
        double[] y = data.Select(t => t.Y).ToArray();

        // Ensure binary Y
        var uniqueY = y.Distinct().OrderBy(v => v).ToArray();
        // Anything other than exactly the two values 0 and 1 is recoded: the smallest value
        // becomes 0 and every larger value becomes 1. For Y = {1, 2, 3} this gives 0, 1, 1. For
        // {0, 1} nothing changes.
        if (uniqueY.Length != 2 || uniqueY[0] != 0 || uniqueY[1] != 1)
        {
            // Try to binarize: values at the minimum => 0, else 1
            double yMin = y.Min(), yMax = y.Max();
            // A constant Y has no second class to model, so the blank result is returned.
            if (yMin == yMax) return result; // No variance
            for (int i = 0; i < n; i++) y[i] = y[i] <= yMin ? 0.0 : 1.0;
        }

        // Build X matrix with intercept
        int p = pRaw + 1; // intercept + predictors
        // Column 0 holds the constant 1 for the intercept, and predictor j sits in column j+1;
        // every later loop relies on this offset. A row shorter than pRaw leaves its trailing
        // cells at the dense matrix's zero, and values beyond pRaw are ignored.
        var X = Matrix<double>.Build.Dense(n, p);
        for (int i = 0; i < n; i++)
        {
            X[i, 0] = 1; // intercept
            for (int j = 0; j < pRaw && j < xColumns[i].Length; j++)
                X[i, j + 1] = xColumns[i][j];
        }

        // === INTERACTION TERMS ===
        // Build interaction columns from raw X (before stepwise selection)
        var interactionNames = new List<string>();
        // Interactions are products of the raw predictor columns. They are built before any
        // selection, so stepwise can later keep or drop them like ordinary predictors. With pRaw =
        // 4, order 2 adds C(4,2) = 6 columns, and order 3 adds C(4,3) = 4 more.
        if (parameter.InteractionOrder >= 2 && pRaw >= 2)
        {
            var interactionCols = new List<double[]>();

            // 2-way interactions
            for (int a = 0; a < pRaw - 1; a++)
            {
                for (int c = a + 1; c < pRaw; c++)
                {
                    var col = new double[n];
                    for (int i = 0; i < n; i++)
                        col[i] = X[i, a + 1] * X[i, c + 1];
                    interactionCols.Add(col);
                    // Names fall back to X{index+1} when expandedNames is shorter than pRaw. The
                    // product's name joins the factor names with '*'.
                    string name_a = a < expandedNames.Count ? expandedNames[a] : $"X{a + 1}";
                    string name_b = c < expandedNames.Count ? expandedNames[c] : $"X{c + 1}";
                    interactionNames.Add($"{name_a}*{name_b}");
                }
            }

            // 3-way interactions
            if (parameter.InteractionOrder >= 3 && pRaw >= 3)
            {
                // Indices a < b2 < c enumerate each unordered triple exactly once, in the same
                // lexicographic order in which the names are appended.
                for (int a = 0; a < pRaw - 2; a++)
                    for (int b2 = a + 1; b2 < pRaw - 1; b2++)
                        for (int c = b2 + 1; c < pRaw; c++)
                        {
                            var col = new double[n];
                            for (int i = 0; i < n; i++)
                                col[i] = X[i, a + 1] * X[i, b2 + 1] * X[i, c + 1];
                            interactionCols.Add(col);
                            string n1 = a < expandedNames.Count ? expandedNames[a] : $"X{a + 1}";
                            string n2 = b2 < expandedNames.Count ? expandedNames[b2] : $"X{b2 + 1}";
                            string n3 = c < expandedNames.Count ? expandedNames[c] : $"X{c + 1}";
                            interactionNames.Add($"{n1}*{n2}*{n3}");
                        }
            }

            // The widened matrix keeps the intercept and raw columns in place and appends
            // interactions after them. Predictor index j therefore still maps to column j+1, and
            // names stay aligned with columns.
            if (interactionCols.Count > 0)
            {
                // Rebuild X matrix to include interaction columns
                int pTotal = p + interactionCols.Count;
                var XInt = Matrix<double>.Build.Dense(n, pTotal);
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < p; j++)
                        XInt[i, j] = X[i, j];
                    for (int it = 0; it < interactionCols.Count; it++)
                        XInt[i, p + it] = interactionCols[it][i];
                }
                X = XInt;
                // A new list is built before AddRange, so the list held by the parameter object
                // does not grow.
                expandedNames = new List<string>(expandedNames);
                expandedNames.AddRange(interactionNames);
                // From here on pRaw counts raw plus interaction predictors, and p adds the
                // intercept. Selection, VIF, the LR tests and the overall LR degrees of freedom
                // all use these enlarged counts.
                pRaw = expandedNames.Count;
                p = pRaw + 1;
            }
        }

        var yVec = Vector<double>.Build.DenseOfArray(y);

        // === LOGISTIC METHOD SELECTION ===
        string logisticMethod = parameter.LogisticMethod ?? "Standard";
        // IRLS starts from all-zero coefficients, so every fitted probability is 0.5 on the first
        // pass. XtWX_inv stays null until an inversion succeeds, which is how a total failure is
        // detected after the loop.
        var beta = Vector<double>.Build.Dense(p, 0);
        Matrix<double> XtWX_inv = null;
        // Firth can be requested either by method name or by the separate flag, so it can combine
        // with the Ridge or ElasticNet diagonal terms.
        bool useFirth = logisticMethod == "Firth" || parameter.UseFirthCorrection;
        // A positive Lambda is used as given. Otherwise LASSO defaults to 0.1 and every other
        // method to 1.0. Only Ridge, ElasticNet and LASSO read this value.
        double lambdaReg = parameter.Lambda > 0 ? parameter.Lambda : (logisticMethod == "LASSO" ? 0.1 : 1.0);
        double elasticNetAlpha = parameter.ElasticNetAlpha;

        // IRLS algorithm with method-specific modifications
        for (int iter = 0; iter < 50; iter++)
        {
            // Each pass is one Newton step: eta = X·beta, mu = logistic(eta), weights mu(1 - mu),
            // then delta = (X'WX)^-1 X'(y - mu). At most 50 passes run.
            var eta = X.Multiply(beta);
            var mu = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++) mu[i] = Logistic(eta[i]);

            // W = diag(mu*(1-mu))
            var W = Vector<double>.Build.Dense(n);
            // Weights are floored at 1e-10. Rows whose probability saturates at 0 or 1 thus keep a
            // tiny positive weight, and X'WX does not lose rank from zero weights alone.
            for (int i = 0; i < n; i++)
                W[i] = Math.Max(mu[i] * (1 - mu[i]), 1e-10);

            // Build X^T W X
            var XtWX = Matrix<double>.Build.Dense(p, p);
            // X'WX is accumulated cell by cell at n·p² multiplications per pass. Interaction
            // columns can make p, and so this cost, grow quickly.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    for (int k = 0; k < p; k++)
                        XtWX[j, k] += X[i, j] * W[i] * X[i, k];

            // RIDGE: XtWX + λ*I (no penalty on intercept)
            if (logisticMethod == "Ridge")
                for (int k = 1; k < p; k++) XtWX[k, k] += lambdaReg;

            // ELASTIC NET: XtWX + (1-α)*λ*I (simplified ridge component)
            if (logisticMethod == "ElasticNet")
                for (int k = 1; k < p; k++) XtWX[k, k] += (1 - elasticNetAlpha) * lambdaReg;

            // Score: X^T(y - mu)
            var residual = yVec - mu;

            // Firth correction: modify the score function
            if (useFirth)
            {
                // Compute hat matrix diagonal approximation for Firth penalty
                try
                {
                    // The Firth step computes each row's leverage h_ii = W_i·x_i'(X'WX)^-1 x_i,
                    // capped at 0.999. W_i and the divisor are the same floored product and
                    // cancel, so each residual gains h_ii·(0.5 - mu_i). Example: h = 0.2 and mu =
                    // 0.9 add -0.08. The inverse here includes any Ridge or ElasticNet diagonal
                    // term already added.
                    var XtWX_invTemp = XtWX.Inverse();
                    for (int i = 0; i < n; i++)
                    {
                        var xi = X.Row(i);
                        double hii = Math.Min(W[i] * xi.DotProduct(XtWX_invTemp.Multiply(xi)), 0.999);
                        double pi = mu[i];
                        double firthAdj = hii * (0.5 - pi) / Math.Max(pi * (1 - pi), 1e-10);
                        residual[i] += W[i] * firthAdj;
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Hat matrix inverse failed during Firth adjustment, proceeding without adjustment"); }
            }

            // The score X'(y - mu) is the log-likelihood gradient. With Firth it is built from the
            // adjusted residuals.
            var score = X.TransposeThisAndMultiply(residual.ToColumnMatrix()).Column(0);

            try
            {
                // This inverse serves both as the Newton step matrix and, after the loop, as the
                // covariance used for standard errors. It is formed before the update, so final
                // standard errors come from X'WX at the beta before the last step. Under Ridge or
                // ElasticNet they include the penalty diagonal.
                XtWX_inv = XtWX.Inverse();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "XtWX matrix inverse failed during IRLS iteration");
                // A failed inversion ends the loop. On the first pass XtWX_inv is still null and
                // the blank result is returned. Later, the previous pass's inverse and beta are
                // kept.
                break;
            }

            var delta = XtWX_inv.Multiply(score);
            // Convergence is judged on the raw Newton step, measured before any LASSO or
            // ElasticNet shrinkage changes beta.
            double maxChange = delta.AbsoluteMaximum();
            beta = beta + delta;

            // LASSO: soft thresholding (proximal gradient) on coefficient updates
            if (logisticMethod == "LASSO")
                for (int k = 1; k < p; k++)
                {
                    // Soft thresholding moves each non-intercept coefficient toward zero by lambda
                    // and sets it to exactly zero if it would cross. With lambda 0.1, 0.35 becomes
                    // 0.25 and -0.05 becomes 0. It runs after every Newton step, so shrinkage is
                    // reapplied on each pass.
                    double sign = Math.Sign(beta[k]);
                    beta[k] = sign * Math.Max(0, Math.Abs(beta[k]) - lambdaReg);
                }

            // ELASTIC NET: soft-threshold with weighted L1 component
            if (logisticMethod == "ElasticNet")
                for (int k = 1; k < p; k++)
                {
                    // ElasticNet splits lambda between two places. The alpha·lambda share is
                    // applied here as soft thresholding, while (1 - alpha)·lambda went onto the
                    // X'WX diagonal earlier. With alpha 0.5 and lambda 1.0, each shrink is 0.5.
                    double sign = Math.Sign(beta[k]);
                    beta[k] = sign * Math.Max(0, Math.Abs(beta[k]) - elasticNetAlpha * lambdaReg);
                }

            // A largest absolute step below 1e-8 ends the loop early. Otherwise it stops after 50
            // passes without recording non-convergence.
            if (maxChange < 1e-8) break;
        }

        // A null inverse here means the very first inversion failed, so no coefficients or
        // standard errors exist.
        if (XtWX_inv == null) return result;

        result.MethodUsed = logisticMethod;
        // InteractionNames stays null rather than empty when no interaction columns were built.
        result.InteractionNames = interactionNames.Count > 0 ? interactionNames : null;

        // === AUTO-SELECTION (Forward/Backward/Stepwise) ===
        string autoSelection = parameter.AutoSelection ?? "None";
        // Selection indices are 0-based positions in expandedNames, so interaction columns are
        // candidates too. At least two predictors are required.
        if (autoSelection != "None" && pRaw >= 2)
        {
            // Track which predictors are active (0-based predictor indices)
            var activeSet = new List<int>();
            if (autoSelection == "Forward" || autoSelection == "Stepwise")
                activeSet = new List<int>(); // Start empty for forward
            else
                activeSet = Enumerable.Range(0, pRaw).ToList(); // Start full for backward

            var stepLog = new List<string>();
            // The starting AIC depends on the mode. Forward starts from the intercept-only model.
            // Backward and Stepwise start from the full model; for Stepwise activeSet is still
            // empty here, so the full range is passed explicitly.
            double currentAIC = autoSelection == "Backward" || autoSelection == "Stepwise"
                ? ComputeAICForSubset(activeSet.Count > 0 ? activeSet : Enumerable.Range(0, pRaw).ToList(), X, y, n)
                : ComputeAICForSubset(new List<int>(), X, y, n);

            // Stepwise therefore begins with every predictor active, matching the full-model AIC.
            // Its forward half can only re-add predictors that a backward move removed.
            if (autoSelection == "Stepwise")
                activeSet = Enumerable.Range(0, pRaw).ToList();

            stepLog.Add($"Initial AIC = {currentAIC:F2} with {activeSet.Count} predictors");

            bool improved = true;
            // Each pass makes at most one add and one remove. The loop ends when a pass improves
            // nothing or after 3·pRaw passes, which bounds add/remove cycling.
            int maxSteps = pRaw * 3; // prevent infinite loops
            while (improved && maxSteps-- > 0)
            {
                improved = false;

                // FORWARD: try adding each non-active predictor
                if (autoSelection == "Forward" || autoSelection == "Stepwise")
                {
                    // Every excluded predictor is tried, and only a strict AIC decrease counts; on
                    // equal AIC the lowest index wins. Each trial is a full IRLS fit in
                    // ComputeAICForSubset, so one pass can cost up to pRaw fits.
                    double bestAIC = currentAIC;
                    int bestAdd = -1;
                    for (int j = 0; j < pRaw; j++)
                    {
                        if (activeSet.Contains(j)) continue;
                        var trySet = new List<int>(activeSet) { j };
                        double aic = ComputeAICForSubset(trySet, X, y, n);
                        if (aic < bestAIC) { bestAIC = aic; bestAdd = j; }
                    }
                    if (bestAdd >= 0)
                    {
                        string predName = bestAdd < expandedNames.Count ? expandedNames[bestAdd] : $"X{bestAdd + 1}";
                        // Accepted predictors are appended to the end of activeSet. The refit's
                        // column order, coefficient order and names therefore follow the order of
                        // acceptance, not the original column order.
                        activeSet.Add(bestAdd);
                        currentAIC = bestAIC;
                        stepLog.Add($"+ Add {predName}, AIC = {bestAIC:F2}");
                        improved = true;
                    }
                }

                // BACKWARD: try removing each active predictor
                if (autoSelection == "Backward" || autoSelection == "Stepwise")
                {
                    if (activeSet.Count > 0)
                    {
                        double bestAIC = currentAIC;
                        int bestRemove = -1;
                        // Each active predictor is tried for removal. Removing the last one yields
                        // an intercept-only trial, which ComputeAICForSubset handles with pTotal =
                        // 1.
                        foreach (int j in activeSet)
                        {
                            var trySet = activeSet.Where(k => k != j).ToList();
                            double aic = ComputeAICForSubset(trySet, X, y, n);
                            if (aic < bestAIC) { bestAIC = aic; bestRemove = j; }
                        }
                        if (bestRemove >= 0)
                        {
                            string predName = bestRemove < expandedNames.Count ? expandedNames[bestRemove] : $"X{bestRemove + 1}";
                            activeSet.Remove(bestRemove);
                            currentAIC = bestAIC;
                            stepLog.Add($"- Remove {predName}, AIC = {bestAIC:F2}");
                            improved = true;
                        }
                    }
                }
            }
            // The log holds the start state, each accepted move with its AIC to two decimals, and
            // the final state.
            stepLog.Add($"Final AIC = {currentAIC:F2} with {activeSet.Count} predictors");
            result.StepwiseLog = stepLog;

            // Refit with only selected predictors if stepwise removed some
            if (activeSet.Count < pRaw)
            {
                // When any predictor was dropped, the design is rebuilt from the chosen columns of
                // X (intercept first, then activeSet order) and refitted. The refit is a plain
                // IRLS with no penalty, Firth term or soft thresholding, even if another method
                // was selected above; MethodUsed still reports that method.
                int pReduced = activeSet.Count;
                int pTotal = pReduced + 1; // +1 for intercept
                var XSel = Matrix<double>.Build.Dense(n, pTotal);
                for (int i = 0; i < n; i++)
                {
                    XSel[i, 0] = 1;
                    for (int j = 0; j < pReduced; j++)
                        XSel[i, j + 1] = X[i, activeSet[j] + 1];
                }
                var selectedNames = new List<string>();
                foreach (int j in activeSet)
                    selectedNames.Add(j < expandedNames.Count ? expandedNames[j] : $"X{j + 1}");

                // FinalPredictorNames is filled here when selection dropped at least one
                // predictor.
                result.FinalPredictorNames = selectedNames;

                // Re-run IRLS with reduced X
                beta = Vector<double>.Build.Dense(pTotal, 0);
                // The inverse is reset so that a failure on the first refit pass can be detected.
                // Each successful pass stores the inverse evaluated at the beta before that pass's
                // update.
                XtWX_inv = null;
                for (int iter = 0; iter < 50; iter++)
                {
                    var eta2 = XSel.Multiply(beta);
                    var mu2 = Vector<double>.Build.Dense(n);
                    for (int i = 0; i < n; i++) mu2[i] = Logistic(eta2[i]);
                    var W2 = Vector<double>.Build.Dense(n);
                    for (int i = 0; i < n; i++)
                        W2[i] = Math.Max(mu2[i] * (1 - mu2[i]), 1e-10);
                    var XtWX2 = Matrix<double>.Build.Dense(pTotal, pTotal);
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < pTotal; j++)
                            for (int k = 0; k < pTotal; k++)
                                XtWX2[j, k] += XSel[i, j] * W2[i] * XSel[i, k];
                    var residual2 = yVec - mu2;
                    var score2 = XSel.TransposeThisAndMultiply(residual2.ToColumnMatrix()).Column(0);
                    try
                    {
                        var XtWX_inv2 = XtWX2.Inverse();
                        var delta2 = XtWX_inv2.Multiply(score2);
                        beta += delta2;
                        XtWX_inv = XtWX_inv2;
                        if (delta2.AbsoluteMaximum() < 1e-8) break;
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Matrix inverse failed during Firth logistic iteration"); break; }
                }

                // If the refit never inverted, the partly filled result (method, step log,
                // selected names) is returned without coefficients.
                if (XtWX_inv == null) return result;
                // X, names, pRaw and p are swapped together so that column j+1 still matches
                // expandedNames[j]. Every statistic below uses the reduced design.
                X = XSel;
                expandedNames = selectedNames;
                pRaw = pReduced;
                p = pTotal;
            }
            else if (activeSet.Count == 0)
            {
                result.FinalPredictorNames = new List<string>();
            }
        }

        // Compute fitted probabilities
        var predProb = new double[n];
        // Fitted probabilities are recomputed from the final beta, which after a failed inversion
        // is the last successfully updated one.
        for (int i = 0; i < n; i++)
        {
            double eta = 0;
            for (int j = 0; j < p; j++) eta += X[i, j] * beta[j];
            predProb[i] = Logistic(eta);
        }

        // Log-likelihood
        double ll = 0;
        for (int i = 0; i < n; i++)
        {
            // Probabilities are clamped to [1e-15, 1 - 1e-15] so Math.Log never sees 0; a badly
            // misfitted point contributes about -34.5 instead of -infinity.
            double pi = Math.Max(Math.Min(predProb[i], 1 - 1e-15), 1e-15);
            ll += y[i] * Math.Log(pi) + (1 - y[i]) * Math.Log(1 - pi);
        }

        // Null model log-likelihood
        double meanY = y.Average();
        // The intercept-only model's maximum-likelihood probability is the event rate, so its
        // log-likelihood has a closed form. Example: n = 10 with 3 events gives 10·(0.3·ln 0.3 +
        // 0.7·ln 0.7) ≈ -6.11.
        double nullLL = n * (meanY * Math.Log(Math.Max(meanY, 1e-15)) + (1 - meanY) * Math.Log(Math.Max(1 - meanY, 1e-15)));

        // ConfidenceLevel is in percent. A value of 95 gives alpha 0.05 and a two-sided critical
        // value zCrit ≈ 1.96.
        double alpha = 1 - parameter.ConfidenceLevel / 100.0;
        double zCrit = Normal.InvCDF(0, 1, 1 - alpha / 2);

        var coefficients = new List<LogRegCoefficient>();
        // Names line up with X columns: position 0 is the intercept and position j+1 is
        // expandedNames[j].
        var names = new List<string> { "(Intercept)" };
        if (expandedNames != null) names.AddRange(expandedNames);

        for (int j = 0; j < p; j++)
        {
            // Standard errors are square roots of the stored inverse's diagonal, clamped at zero
            // against tiny negative round-off. A zero SE yields z = 0 and p = 1 instead of a
            // division by zero.
            double se = Math.Sqrt(Math.Max(XtWX_inv[j, j], 0));
            double z = se > 0 ? beta[j] / se : 0;
            double pVal = se > 0 ? PValueHelpers.TwoSidedNormal(z) : 1;

            // Odds-ratio limits exponentiate the Wald interval on the log-odds scale, so they are
            // asymmetric around the odds ratio. Example: beta 0.5, SE 0.2 and zCrit 1.96 give OR
            // 1.65 with limits 1.11 and 2.44.
            coefficients.Add(new LogRegCoefficient
            {
                Name = j < names.Count ? names[j] : $"X{j}",
                Beta = beta[j],
                SE = se,
                Z = z,
                PValue = pVal,
                OddsRatio = Math.Exp(beta[j]),
                ORLowerCI = Math.Exp(beta[j] - zCrit * se),
                ORUpperCI = Math.Exp(beta[j] + zCrit * se)
            });
        }

        result.Coefficients = coefficients;
        result.N = n;
        result.NParameters = p;
        result.LogLikelihood = ll;
        result.NullLogLikelihood = nullLL;
        result.NullDeviance = -2 * nullLL;
        result.ResidualDeviance = -2 * ll;
        // AIC and BIC count p, which includes the intercept and any interaction columns. Example:
        // ll = -50, p = 3 and n = 100 give AIC 106 and BIC 100 + 3·ln 100 ≈ 113.8.
        result.AIC = -2 * ll + 2 * p;
        result.BIC = -2 * ll + p * Math.Log(n);

        // McFadden R²
        result.McFaddenR2 = nullLL != 0 ? 1 - ll / nullLL : 0;

        // Cox-Snell R²
        result.CoxSnellR2 = 1 - Math.Exp((nullLL - ll) * 2.0 / n);

        // Nagelkerke R²
        double maxR2 = 1 - Math.Exp(nullLL * 2.0 / n);
        // Nagelkerke rescales Cox-Snell by its attainable maximum 1 - exp(2·nullLL/n), so a
        // perfect fit can reach 1. With nullLL = -6.11 and n = 10, that maximum is about 0.705.
        result.NagelkerkeR2 = maxR2 > 0 ? result.CoxSnellR2 / maxR2 : 0;

        // Separation detection: check for very large coefficients or extreme predicted probabilities
        {
            // Separation is flagged in two cases. One is when any coefficient, intercept included,
            // exceeds 20 in absolute value; only the first one is named. The other is when more
            // than 10% of fitted probabilities lie below 0.001 or above 0.999. That second message
            // is appended to the first.
            bool hasSep = false;
            string sepWarning = "";
            for (int j = 0; j < p; j++)
            {
                if (Math.Abs(beta[j]) > 20)
                {
                    string pName = j < names.Count ? names[j] : $"X{j}";
                    hasSep = true;
                    sepWarning = $"Warning: Coefficient {pName} = {beta[j]:F2} is very large, suggesting possible separation. Consider Firth correction.";
                    break;
                }
            }
            // Also check for extreme predicted probabilities (near 0 or 1)
            if (predProb.Count(pp => pp < 0.001 || pp > 0.999) > n * 0.1)
            {
                hasSep = true;
                sepWarning += " Many predicted probabilities near 0 or 1.";
            }
            result.HasSeparation = hasSep;
            result.SeparationWarning = sepWarning;
            if (hasSep)
                result.ValidationWarnings.Add(sepWarning);
        }

        // Overdispersion check: residual deviance / residual df
        {
            // Residual degrees of freedom are n - p, and when n ≤ p the dispersion fields are not
            // assigned. The p-value is the upper tail of a chi-square with (int)residDf degrees at
            // the residual deviance. A ratio above 1.5 adds a warning.
            double residDf = n - p;
            if (residDf > 0)
            {
                double dispersionRatio = result.ResidualDeviance / residDf;
                result.OverdispersionRatio = dispersionRatio;
                try
                {
                    var chiSqDist = new ChiSquared((int)residDf);
                    result.OverdispersionPValue = 1.0 - chiSqDist.CumulativeDistribution(result.ResidualDeviance);
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Chi-squared CDF computation failed for overdispersion test"); result.OverdispersionPValue = double.NaN; }
                result.IsOverdispersed = dispersionRatio > 1.5;
                if (result.IsOverdispersed)
                    result.ValidationWarnings.Add($"Overdispersion detected (deviance/df = {dispersionRatio:F2}). Consider quasi-binomial model.");
            }
        }

        // Standardized coefficients: β_j * SD(X_j)
        result.StandardizedCoefficients = new double[p];
        // Standardized coefficients are beta_j times the population standard deviation of column
        // j. It divides by n, uses E[x²] - E[x]² and is clamped at zero. The intercept slot is
        // fixed at 0.
        result.StandardizedCoefficients[0] = 0; // intercept
        for (int j = 1; j < p; j++)
        {
            double xMean = 0, xVar = 0;
            for (int i = 0; i < n; i++)
            {
                xMean += X[i, j];
                xVar += X[i, j] * X[i, j];
            }
            xMean /= n;
            double xSD = Math.Sqrt(Math.Max(xVar / n - xMean * xMean, 0));
            result.StandardizedCoefficients[j] = beta[j] * xSD;
        }

        // Average marginal effects: dP/dX_j = β_j * P_i * (1-P_i), averaged over observations
        result.MarginalEffects = new List<(string, double, double, double, double)>();
        // Each predictor's average marginal effect is beta_j·p_i(1 - p_i) averaged over rows. The
        // variable etai holds the fitted probability p_i.
        var mCoefBeta = beta.ToArray();
        var seMarg = new double[p];
        for (int jj = 0; jj < p; jj++) seMarg[jj] = Math.Sqrt(Math.Max(XtWX_inv[jj, jj], 0));
        for (int jj = 1; jj < p; jj++)
        {
            double meDydx = 0;
            for (int i = 0; i < n; i++)
            {
                double etai = predProb[i];
                meDydx += mCoefBeta[jj] * etai * (1 - etai);
            }
            meDydx /= n;
            // This SE scales the coefficient's SE by |ME|/|beta_j|, so se_me = mean(p(1 - p))·SE_j
            // and z_me equals beta_j/SE_j. The marginal-effect test thus reproduces the
            // coefficient's Wald test. The 1e-10 floor only matters when beta_j is zero.
            double se_me = Math.Abs(meDydx) * (seMarg[jj] / Math.Max(Math.Abs(mCoefBeta[jj]), 1e-10));
            double z_me = se_me > 0 ? meDydx / se_me : 0;
            double p_me = PValueHelpers.TwoSidedNormal(z_me);
            string pName = jj < names.Count ? names[jj] : $"X{jj}";
            result.MarginalEffects.Add((pName, meDydx, se_me, z_me, p_me));
        }

        // WaldChi2: quadratic form of beta (excluding intercept) weighted by XtWX_inv
        if (p > 1)
        {
            try
            {
                // This is the joint Wald test that all slopes are zero: b'V⁻¹b, where b holds the
                // non-intercept coefficients and V is the matching block of the stored inverse.
                // That block is inverted again, and df is p - 1. Any exception leaves the Wald
                // fields unchanged.
                var betaNoInt = Vector<double>.Build.Dense(p - 1);
                var XtWX_inv_sub = Matrix<double>.Build.Dense(p - 1, p - 1);
                for (int j = 0; j < p - 1; j++)
                {
                    betaNoInt[j] = beta[j + 1];
                    for (int k = 0; k < p - 1; k++)
                        XtWX_inv_sub[j, k] = XtWX_inv[j + 1, k + 1];
                }
                var wRow = betaNoInt.ToRowMatrix();
                var wCol = betaNoInt.ToColumnMatrix();
                var wChi2Mat = wRow.Multiply(XtWX_inv_sub.Inverse()).Multiply(wCol);
                result.WaldChi2 = wChi2Mat[0, 0];
                result.WaldDf = p - 1;
                result.WaldPValue = 1.0 - (new ChiSquared(p - 1)).CumulativeDistribution(result.WaldChi2);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Wald chi-squared computation failed"); }
        }

        // LRChi2 = -2*(logLik_null - logLik_full)
        result.LRChi2 = -2.0 * (nullLL - ll);
        // The overall LR test uses pRaw degrees of freedom (predictors only). It reports p = 1
        // when the statistic is not positive.
        result.LRPValue = result.LRChi2 > 0 && pRaw > 0 ? 1.0 - new ChiSquared(pRaw).CumulativeDistribution(result.LRChi2) : 1.0;

        // ROC/AUC computation
        ComputeROC(y, predProb, result);

        // Confusion matrix
        double cutoff = parameter.ClassificationCutoff > 0 ? parameter.ClassificationCutoff : 0;
        // A cutoff of 0, or any value outside (0, 1), makes ComputeConfusionMatrix search for the
        // Youden-optimal threshold. The counts, Sensitivity and OptimalCutoff it sets are read by
        // the steps that follow.
        ComputeConfusionMatrix(y, predProb, result, cutoff);

        // Operating points at the default threshold (0.5) and at the selected cutoff,
        // plus a threshold-sensitivity sweep.
        if (predProb != null && predProb.Length > 0 && y != null && y.Length > 0
            && predProb.Length == y.Length)
        {
            // OperatingPointAtYouden reads OptimalCutoff, so it must follow
            // ComputeConfusionMatrix. When a custom cutoff was given, that cutoff is what it
            // receives.
            result.OperatingPointAtDefault = Dortetro.Analysis.ClusterValidation.OperatingPointComputation.Compute(predProb, y, 0.5);
            result.OperatingPointAtYouden = Dortetro.Analysis.ClusterValidation.OperatingPointComputation.Compute(predProb, y, result.OptimalCutoff);

            // 5% grid from 0.05 to 0.95 for a threshold-sensitivity sweep
            var sweep = new List<Dortetro.Analysis.ClusterValidation.OperatingPointResult>(19);
            // t = ti·0.05 covers 0.05, 0.10, …, 0.95 in 19 steps. Multiplying instead of
            // repeatedly adding keeps the grid values from drifting.
            for (int ti = 1; ti <= 19; ti++)
            {
                double t = ti * 0.05;
                sweep.Add(Dortetro.Analysis.ClusterValidation.OperatingPointComputation.Compute(predProb, y, t));
            }
            result.ThresholdSweep = sweep;
        }

        // Precision, Recall, F1
        result.Precision = (result.TP + result.FP) > 0 ? (double)result.TP / (result.TP + result.FP) : 0;
        // Recall is the confusion-matrix sensitivity at the chosen cutoff, so precision, recall
        // and F1 all describe the same operating point.
        result.Recall = result.Sensitivity;
        result.F1Score = (result.Precision + result.Recall) > 0 ? 2.0 * result.Precision * result.Recall / (result.Precision + result.Recall) : 0;

        // Matthews Correlation Coefficient
        double mccDen = Math.Sqrt((double)(result.TP + result.FP) * (result.TP + result.FN) * (result.TN + result.FP) * (result.TN + result.FN));
        // The four counts are multiplied as doubles, so the product cannot overflow int. Example:
        // TP 40, FP 10, TN 45 and FN 5 give 1750/sqrt(6,187,500) ≈ 0.70.
        result.MCC = mccDen > 0 ? ((double)result.TP * result.TN - (double)result.FP * result.FN) / mccDen : 0;

        // Brier Score and Log-Loss
        double brier = 0, logLoss = 0;
        for (int i = 0; i < n; i++)
        {
            // The clamp matches the log-likelihood's, so LogLoss equals -ll/n of the final model.
            // The Brier score is the mean squared gap between y and the clamped probability.
            double pi = Math.Max(Math.Min(predProb[i], 1 - 1e-15), 1e-15);
            brier += (y[i] - pi) * (y[i] - pi);
            logLoss += y[i] * Math.Log(pi) + (1 - y[i]) * Math.Log(1 - pi);
        }
        result.BrierScore = brier / n;
        result.LogLoss = -logLoss / n;

        // Hosmer-Lemeshow test
        if (parameter.PerformHosmerLemeshow)
            ComputeHosmerLemeshow(y, predProb, result);

        // Store predicted probabilities and observed Y
        result.PredictedProbabilities = predProb;
        // The recoded 0/1 values are rounded to int, and the residual loop below reads these ints
        // rather than y.
        result.ObservedY = y.Select(v => (int)Math.Round(v)).ToArray();

        // Store first predictor X values for scatter plot
        if (X.ColumnCount > 1)
        {
            // Column 1 is the first predictor of the final design, which after selection is the
            // first one accepted. Its label comes from the first entry of parameter.XNames.
            result.FirstXValues = new double[n];
            for (int i = 0; i < n; i++) result.FirstXValues[i] = X[i, 1];
            result.FirstXName = parameter.XNames?.Count > 0 ? parameter.XNames[0] : "X1";
        }

        // Compute residuals
        result.DevianceResiduals = new double[n];
        result.PearsonResiduals = new double[n];
        for (int i = 0; i < n; i++)
        {
            double pi = Math.Max(Math.Min(predProb[i], 1 - 1e-15), 1e-15);
            int yi = result.ObservedY[i];
            // A deviance residual is sqrt(-2 ln p) for an event and -sqrt(-2 ln(1 - p)) for a
            // non-event. A Pearson residual is (y - p)/sqrt(p(1 - p)). Example: y = 1 and p = 0.8
            // give 0.668 and 0.5.
            double devResid = yi == 1 ? -2 * Math.Log(pi) : -2 * Math.Log(1 - pi);
            result.DevianceResiduals[i] = Math.Sign(yi - pi) * Math.Sqrt(Math.Abs(devResid));
            result.PearsonResiduals[i] = (yi - pi) / Math.Sqrt(pi * (1 - pi));
        }

        // Hat matrix diagonal (leverage) approximation: H_ii = W_i * x_i' * (X'WX)^-1 * x_i
        result.Leverage = new double[n];
        result.CooksDistance = new double[n];
        try
        {
            // Leverage rebuilds W from the final probabilities as a dense n×n matrix, so memory
            // grows with n². Cook's distance is r_i²·h_i/(p·(1 - h_i)²); it is skipped, staying 0,
            // when 1 - h_i ≤ 1e-10. An exception leaves any cells not yet written at zero.
            var diagW = Matrix<double>.Build.DenseIdentity(n);
            for (int i = 0; i < n; i++)
            {
                double pi = Math.Max(Math.Min(predProb[i], 1 - 1e-15), 1e-15);
                diagW[i, i] = pi * (1 - pi);
            }
            var hatMat = X.TransposeThisAndMultiply(diagW.Multiply(X)).Inverse();
            for (int i = 0; i < n; i++)
            {
                var xi = X.Row(i);
                double wi = diagW[i, i];
                result.Leverage[i] = wi * xi.DotProduct(hatMat.Multiply(xi));
            }
            for (int i = 0; i < n; i++)
            {
                double leverage_i = result.Leverage[i];
                double one_minus_h = 1.0 - leverage_i;
                if (one_minus_h > 1e-10)
                    result.CooksDistance[i] = result.PearsonResiduals[i] * result.PearsonResiduals[i] * leverage_i / (p * one_minus_h * one_minus_h);
            }
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Influence diagnostics (leverage / Pearson / Cook's distance) failed"); }

        // VIF for each predictor (only if multiple predictors)
        if (parameter.ComputeVIF && pRaw >= 2)
        {
            // VIF_j = 1/(1 - R²_j), where R²_j comes from a least-squares fit of predictor j on an
            // intercept and the other predictors. Example: R² = 0.8 gives 5. A constant predictor
            // has zero total sum of squares, so its R² is taken as 0 and its VIF as 1. R² of 1
            // gives infinity, and an exception gives NaN.
            result.VIF = new double[pRaw];
            for (int j = 0; j < pRaw; j++)
            {
                // Compute VIF by regressing X_j on the other predictors (using least squares)
                try
                {
                    double[] yj_target = new double[n];
                    var otherCols = new List<double[]>();
                    otherCols.Add(Enumerable.Repeat(1.0, n).ToArray()); // intercept
                    for (int i = 0; i < n; i++) yj_target[i] = X[i, j + 1]; // X_j (j+1 because X includes intercept at col 0)
                    for (int k = 0; k < pRaw; k++)
                    {
                        if (k == j) continue;
                        var col = new double[n];
                        for (int i = 0; i < n; i++) col[i] = X[i, k + 1];
                        otherCols.Add(col);
                    }
                    // Build design matrix for auxiliary regression
                    var auxX = Matrix<double>.Build.Dense(n, otherCols.Count);
                    for (int k = 0; k < otherCols.Count; k++)
                        for (int i = 0; i < n; i++)
                            auxX[i, k] = otherCols[k][i];
                    // Simple OLS: beta = (X'X)^-1 X'y
                    var auxY = Vector<double>.Build.DenseOfArray(yj_target);
                    // The normal equations (X'X)⁻¹X'y are solved with an explicit inverse.
                    var auxXtX_inv = auxX.TransposeThisAndMultiply(auxX).Inverse();
                    var auxBeta = auxXtX_inv.Multiply(auxX.Transpose()).Multiply(auxY);
                    var auxFitted = auxX.Multiply(auxBeta);
                    // R² for auxiliary regression
                    double meanYj = yj_target.Average();
                    double ssTotal = yj_target.Sum(v => (v - meanYj) * (v - meanYj));
                    double ssResid = 0;
                    for (int i = 0; i < n; i++)
                        ssResid += (yj_target[i] - auxFitted[i]) * (yj_target[i] - auxFitted[i]);
                    double r2_aux = ssTotal > 0 ? 1 - ssResid / ssTotal : 0;
                    result.VIF[j] = r2_aux < 1 ? 1.0 / (1 - r2_aux) : double.PositiveInfinity;
                }
                catch (Exception ex) { _logger.LogDebug(ex, "VIF computation failed for predictor {Index}", j); result.VIF[j] = double.NaN; }
            }

            // Condition number: ratio of max to min eigenvalue of X'X (using X without intercept, the raw predictors)
            try
            {
                // Build sub-matrix of raw predictors only (X columns 1..pRaw)
                var XraWMat = Matrix<double>.Build.Dense(n, pRaw);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < pRaw; j++)
                        XraWMat[i, j] = X[i, j + 1];
                // The condition number is sqrt(largest/smallest eigenvalue) of X'X over the
                // predictor columns only, which equals the ratio of that block's extreme singular
                // values. A non-positive smallest eigenvalue gives NaN.
                var XtX = XraWMat.TransposeThisAndMultiply(XraWMat);
                var evd = XtX.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Unknown);
                var eigenvals = evd.EigenValues.Select(c => c.Real).OrderByDescending(v => v).ToArray();
                result.ConditionNumber = eigenvals[0] > 0 && eigenvals.Last() > 0
                    ? Math.Sqrt(eigenvals[0] / eigenvals.Last())
                    : double.NaN;
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Condition number computation (XᵀX eigenvalue decomposition) failed"); }
        }

        // Box-Tidwell linearity test (for predictors with strictly positive values only)
        if (parameter.PerformBoxTidwell && pRaw >= 1)
        {
            // Box-Tidwell adds x·ln(x) for one predictor at a time and refits the model.
            // Predictors with any value ≤ 0 are skipped, since the log is undefined there, and get
            // no entry.
            result.BoxTidwellResults = new List<(string PredictorName, double TStatistic, double PValue)>();
            for (int j = 0; j < pRaw; j++)
            {
                try
                {
                    // Box-Tidwell: add X_j * ln(X_j) as additional predictor (only valid if X_j > 0)
                    string predName = j < expandedNames.Count ? expandedNames[j] : $"X{j + 1}";
                    // Check all X values are positive for this predictor
                    bool allPositive = true;
                    for (int i = 0; i < n; i++)
                    {
                        if (X[i, j + 1] <= 0) { allPositive = false; break; }
                    }
                    if (!allPositive) continue; // skip predictors with zero/negative values

                    // Build augmented X: original predictors + X_j*ln(X_j)
                    var auxX = Matrix<double>.Build.Dense(n, p + 1);
                    for (int i = 0; i < n; i++)
                    {
                        for (int k = 0; k < p; k++)
                            auxX[i, k] = X[i, k];
                        auxX[i, p] = X[i, j + 1] * Math.Log(X[i, j + 1]);
                    }

                    // Quick IRLS for the augmented model (full model with the extra term)
                    var auxBeta = Vector<double>.Build.Dense(p + 1, 0);
                    // The existing coefficients warm-start the first p slots and the new term
                    // starts at 0, so the 25-pass IRLS begins near a solution.
                    for (int k = 0; k < p; k++) auxBeta[k] = beta[k]; // warm start

                    Matrix<double> auxXtWX_inv = null;
                    for (int iter = 0; iter < 25; iter++)
                    {
                        var auxEta = auxX.Multiply(auxBeta);
                        var auxMu = Vector<double>.Build.Dense(n);
                        for (int i = 0; i < n; i++) auxMu[i] = Logistic(auxEta[i]);
                        var auxW = Vector<double>.Build.Dense(n);
                        for (int i = 0; i < n; i++) auxW[i] = Math.Max(auxMu[i] * (1 - auxMu[i]), 1e-10);
                        var auxXtWX = Matrix<double>.Build.Dense(p + 1, p + 1);
                        for (int i = 0; i < n; i++)
                            for (int a = 0; a < p + 1; a++)
                                for (int b2 = 0; b2 < p + 1; b2++)
                                    auxXtWX[a, b2] += auxX[i, a] * auxW[i] * auxX[i, b2];
                        var auxRes = yVec - auxMu;
                        var auxScore = auxX.TransposeThisAndMultiply(auxRes.ToColumnMatrix()).Column(0);
                        try
                        {
                            var auxInv = auxXtWX.Inverse();
                            var auxDelta = auxInv.Multiply(auxScore);
                            auxBeta += auxDelta;
                            auxXtWX_inv = auxInv;
                            if (auxDelta.AbsoluteMaximum() < 1e-8) break;
                        }
                        catch (Exception ex) { _logger.LogDebug(ex, "Matrix inverse failed during augmented Box-Tidwell iteration"); break; }
                    }

                    if (auxXtWX_inv != null && auxBeta.Count == p + 1)
                    {
                        // The value stored as TStatistic is the raw coefficient of the added term.
                        // The p-value comes from its Wald z, the coefficient divided by its SE.
                        double tBT = auxBeta[p]; // coefficient of the X_j*ln(X_j) term
                        double seBT = Math.Sqrt(Math.Max(auxXtWX_inv[p, p], 0));
                        double zBT = seBT > 0 ? tBT / seBT : 0;
                        double pBT = seBT > 0 ? PValueHelpers.TwoSidedNormal(zBT) : 1;

                        result.BoxTidwellResults.Add((predName, tBT, pBT));
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Box-Tidwell linearity test failed for predictor index {PredictorIndex}", j); }
            }
        }

        // Post-hoc power from -2LL ratio
        if (parameter.PerformPowerAnalysis)
        {
            // If LR chi-squared is available, post-hoc power = P(chi2 > chi2_crit | ncp = LRChi2)
            try
            {
                // Post-hoc power treats the observed LR statistic as the noncentrality of a
                // chi-square with pRaw degrees. It returns the probability of exceeding the
                // central critical value at parameter.Alpha; for example, df 1 and alpha 0.05 give
                // a critical value of 3.84.
                double ncp = result.LRChi2;
                if (ncp > 0 && pRaw > 0)
                {
                    var pChi2 = new ChiSquared(pRaw);
                    double chi2Crit = pChi2.InverseCumulativeDistribution(1 - parameter.Alpha);
                    // Approximate power for non-central chi-squared
                    double power = 1.0 - ChiSquaredNonCentralCDF(chi2Crit, pRaw, ncp);
                    result.PostHocPower = power;
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Post-hoc power computation (non-central chi-squared) failed"); }
        }

        // Likelihood-Ratio Tests (LRT) per predictor: drop each predictor and compute LR chi-square
        result.LRTests = new List<(string PredictorName, double LRChi2, int Df, double PValue)>();
        // Each per-predictor LR test drops column j+1, refits from zeros with a plain 25-pass IRLS
        // and computes -2(llReduced - ll), floored at 0. With a single predictor, the reduced
        // model is intercept-only.
        for (int j = 0; j < pRaw; j++)
        {
            try
            {
                string predName = j < expandedNames.Count ? expandedNames[j] : $"X{j + 1}";

                // Build reduced X matrix without column j (j is 0-indexed predictor; +1 for intercept = column index j+1)
                var XReduced = Matrix<double>.Build.Dense(n, p - 1);
                int colIdx = 0;
                for (int k = 0; k < p; k++)
                {
                    if (k == j + 1) continue; // skip predictor column j+1
                    for (int i = 0; i < n; i++)
                        XReduced[i, colIdx] = X[i, k];
                    colIdx++;
                }

                // IRLS for reduced model
                var betaRed = Vector<double>.Build.Dense(p - 1, 0);
                for (int iter = 0; iter < 25; iter++)
                {
                    var etaRed = XReduced.Multiply(betaRed);
                    var muRed = Vector<double>.Build.Dense(n);
                    for (int i = 0; i < n; i++) muRed[i] = Logistic(etaRed[i]);
                    var WRed = Vector<double>.Build.Dense(n);
                    for (int i = 0; i < n; i++) WRed[i] = Math.Max(muRed[i] * (1 - muRed[i]), 1e-10);
                    var XtWXRed = Matrix<double>.Build.Dense(p - 1, p - 1);
                    for (int i = 0; i < n; i++)
                        for (int a = 0; a < p - 1; a++)
                            for (int b2 = 0; b2 < p - 1; b2++)
                                XtWXRed[a, b2] += XReduced[i, a] * WRed[i] * XReduced[i, b2];
                    var resRed = yVec - muRed;
                    var scoreRed = XReduced.TransposeThisAndMultiply(resRed.ToColumnMatrix()).Column(0);
                    try
                    {
                        // A failed inversion keeps the coefficients reached so far, so the reduced
                        // log-likelihood then comes from an unfinished fit.
                        var deltaRed = XtWXRed.Inverse().Multiply(scoreRed);
                        betaRed += deltaRed;
                        if (deltaRed.AbsoluteMaximum() < 1e-8) break;
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Matrix inverse failed during reduced model LR test iteration"); break; }
                }

                // Compute log-likelihood for reduced model
                double llRedFull = 0;
                for (int i = 0; i < n; i++)
                {
                    double etaR = 0;
                    for (int k = 0; k < p - 1; k++) etaR += XReduced[i, k] * betaRed[k];
                    double muR = Logistic(etaR);
                    muR = Math.Max(Math.Min(muR, 1 - 1e-15), 1e-15);
                    llRedFull += y[i] * Math.Log(muR) + (1 - y[i]) * Math.Log(1 - muR);
                }

                double lrChi2 = -2.0 * (llRedFull - ll);
                lrChi2 = Math.Max(lrChi2, 0); // LR chi-sq for dropping one predictor always has df=1
                double lrP = lrChi2 > 0 ? 1.0 - new ChiSquared(1).CumulativeDistribution(lrChi2) : 1.0;
                result.LRTests.Add((predName, lrChi2, 1, lrP));
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Likelihood-ratio test failed for predictor index {PredictorIndex}", j); }
        }

        // K-fold Cross-Validation AUC
        if (parameter.PerformCrossValidation)
        {
            try
            {
                // Cross-validation runs on the final design after selection and uses unpenalised
                // fits. KFolds is passed through as given.
                result.CVAUC = KFoldCrossValidation(X, y, n, p, parameter.KFolds);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "K-fold cross-validation failed (KFolds={KFolds})", parameter.KFolds); }
        }

        // Normal Distribution Tests on deviance residuals
        if (parameter.PerformNormalDistributionTests && result.DevianceResiduals != null)
        {
            // The normality tests read the deviance residuals and use parameter.Alpha.
            var ndtParam = new NormalDistributionTests.NormalDistributionTestParameter { Alpha = parameter.Alpha, Residuals = result.DevianceResiduals };
            var ndtResult = new NormalDistributionTests.NormalDistributionTestResult();
            NormalDistributionTests.NormalDistributionTestComputation.Compute(ndtParam, ndtResult, _logger);
            result.NormalDistributionTestResult = ndtResult;
        }

        // === APA FORMAT OUTPUT ===
        if (parameter.ShowAPAFormat)
        {
            var apaSb = new System.Text.StringBuilder();
            string pStr = result.LRPValue < 0.001 ? "< .001" : $"= {Math.Round(result.LRPValue, 3)}";
            // Numbers inside the appended interpolations use the invariant culture. The LR p-value
            // prints as '< .001' below 0.001 and otherwise to three decimals.
            apaSb.Append(System.Globalization.CultureInfo.InvariantCulture, $"χ²({pRaw}, N = {n}) = {Math.Round(result.LRChi2, 2)}, p {pStr}");
            apaSb.Append(System.Globalization.CultureInfo.InvariantCulture, $", Nagelkerke R² = {Math.Round(result.NagelkerkeR2, 3)}");
            // Significance here uses parameter.Alpha, while the odds-ratio intervals use
            // ConfidenceLevel. The two settings are independent.
            var significantPredictors = coefficients.Where(c => c.Name != "(Intercept)" && c.PValue < parameter.Alpha).ToList();
            if (significantPredictors.Count > 0)
            {
                apaSb.Append(". Significant predictors: ");
                foreach (var sp in significantPredictors)
                {
                    string spP = sp.PValue < 0.001 ? "< .001" : $"= {Math.Round(sp.PValue, 3)}";
                    apaSb.Append(System.Globalization.CultureInfo.InvariantCulture, $"{sp.Name} (OR = {Math.Round(sp.OddsRatio, 2)}, {Math.Round(parameter.ConfidenceLevel, 0)}% CI [{Math.Round(sp.ORLowerCI, 2)}, {Math.Round(sp.ORUpperCI, 2)}], p {spP}); ");
                }
            }
            // TrimEnd strips the trailing '; ' left after the last predictor.
            result.APAText = apaSb.ToString().TrimEnd(' ', ';');
        }

        // === ASSUMPTION SUMMARY ===
        if (parameter.ShowAssumptionSummary)
        {
            result.AssumptionSummary = new List<(string, string, string)>();

            // Sample size: at least 10 events per variable (EPV >= 10)
            int eventsCount = (int)y.Sum();
            int nonEvents = n - eventsCount;
            int minEvents = Math.Min(eventsCount, nonEvents);
            bool epvOk = minEvents >= 10 * pRaw;
            result.AssumptionSummary.Add(("Sample Size", epvOk ? "OK" : "Warning",
                $"Min(events, non-events) = {minEvents}, need ≥ {10 * pRaw} (10 × p)"));

            // Goodness of fit (Hosmer-Lemeshow)
            if (!double.IsNaN(result.HosmerLemeshowP))
            {
                result.AssumptionSummary.Add(("Goodness of Fit", result.HosmerLemeshowP >= 0.05 ? "OK" : "Warning",
                    $"Hosmer-Lemeshow p = {Math.Round(result.HosmerLemeshowP, 4)}"));
            }

            // Multicollinearity (VIF)
            if (result.VIF != null && result.VIF.Length > 0)
            {
                // NaN VIFs are ignored, and if every VIF is NaN the maximum defaults to 1. Below 5
                // is OK, below 10 a Warning, and anything else Violated.
                double maxVif = result.VIF.Where(v => !double.IsNaN(v)).DefaultIfEmpty(1).Max();
                result.AssumptionSummary.Add(("No Multicollinearity", maxVif < 5 ? "OK" : maxVif < 10 ? "Warning" : "Violated",
                    $"Max VIF = {Math.Round(maxVif, 1)}"));
            }

            // Linearity in logit (Box-Tidwell)
            if (result.BoxTidwellResults != null && result.BoxTidwellResults.Count > 0)
            {
                // When any predictor falls below 0.05, only the one with the smallest Box-Tidwell
                // p-value is named.
                bool allLinear = result.BoxTidwellResults.All(bt => bt.PValue >= 0.05);
                var nonLinear = result.BoxTidwellResults.OrderBy(bt => bt.PValue).First();
                result.AssumptionSummary.Add(("Linearity in Logit", allLinear ? "OK" : "Warning",
                    allLinear ? "All predictors linear" : $"Non-linear: {nonLinear.PredictorName} (p = {Math.Round(nonLinear.PValue, 4)})"));
            }

            // No separation
            result.AssumptionSummary.Add(("No Separation", result.HasSeparation ? "Warning" : "OK",
                result.HasSeparation ? result.SeparationWarning : "No separation detected"));

            // No overdispersion
            if (!double.IsNaN(result.OverdispersionRatio))
            {
                result.AssumptionSummary.Add(("No Overdispersion", result.IsOverdispersed ? "Warning" : "OK",
                    $"Deviance/df = {Math.Round(result.OverdispersionRatio, 2)}"));
            }
        }

        // === OMNIBUS TESTS SUMMARY ===
        if (parameter.ShowOmnibusSummary)
        {
            // Each entry is (test, statistic symbol, value, p-value, verdict). The LR and Wald
            // verdicts use parameter.Alpha, while Hosmer-Lemeshow uses a fixed 0.05.
            result.OmnibusSummary = new List<(string, string, double, double, string)>();

            // Likelihood Ratio test
            result.OmnibusSummary.Add(("LR Test (overall)", "χ²", result.LRChi2, result.LRPValue,
                result.LRPValue < parameter.Alpha ? "Significant" : "Not significant"));

            // Wald test
            if (!double.IsNaN(result.WaldChi2))
            {
                result.OmnibusSummary.Add(("Wald Test (overall)", "χ²", result.WaldChi2, result.WaldPValue,
                    result.WaldPValue < parameter.Alpha ? "Significant" : "Not significant"));
            }

            // Hosmer-Lemeshow
            if (!double.IsNaN(result.HosmerLemeshowChi2))
            {
                result.OmnibusSummary.Add(("Hosmer-Lemeshow", "χ²", result.HosmerLemeshowChi2, result.HosmerLemeshowP,
                    result.HosmerLemeshowP >= 0.05 ? "Good fit" : "Poor fit"));
            }

            // Overdispersion
            if (!double.IsNaN(result.OverdispersionRatio))
            {
                result.OmnibusSummary.Add(("Overdispersion", "Dev/df", result.OverdispersionRatio, result.OverdispersionPValue,
                    result.IsOverdispersed ? "Overdispersed" : "OK"));
            }

            // Separation
            if (result.HasSeparation)
            {
                result.OmnibusSummary.Add(("Separation Check", "—", double.NaN, double.NaN, "Separation detected"));
            }
        }

        // === RESIDUAL PLOT DATA ===
        if (parameter.ShowResidualPlotData)
        {
            result.DevianceResidualVsFitted = new List<(double, double)>();
            result.LeveragePlotData = new List<(double, double)>();
            for (int i = 0; i < n; i++)
            {
                result.DevianceResidualVsFitted.Add((predProb[i], result.DevianceResiduals[i]));
                // Leverage points use 1-based observation numbers as the x coordinate.
                result.LeveragePlotData.Add((i + 1, result.Leverage[i]));
            }
        }

        // === REPRODUCTION CODE ===
        if (parameter.ShowReproductionCode)
        {
            string yName = parameter.YName ?? "Y";
            string xList = string.Join(" + ", parameter.XNames ?? new List<string>());
            // The R and Python snippets list parameter.XNames, so they leave out interactions,
            // expanded names and selection, and they assume a data frame named df.
            result.RCode = $"# R code\n" +
                $"model <- glm({yName} ~ {xList}, data=df, family=binomial)\n" +
                $"summary(model)\n" +
                $"exp(coef(model))  # Odds ratios\n" +
                $"exp(confint(model, level={parameter.ConfidenceLevel / 100.0}))\n" +
                $"library(ResourceSelection)\nhoslem.test(model$y, fitted(model), g=10)\n" +
                $"library(pROC)\nroc(response={yName}, predictor=fitted(model), data=df)\n";
            result.PythonCode = $"# Python code\n" +
                $"import numpy as np\nimport statsmodels.api as sm\nfrom sklearn.metrics import roc_auc_score, classification_report\n\n" +
                $"X = sm.add_constant(df[[{string.Join(", ", (parameter.XNames ?? new List<string>()).Select(x => "\"" + x + "\""))}]])\n" +
                $"model = sm.Logit(df[\"{yName}\"], X).fit()\n" +
                $"print(model.summary())\n" +
                $"print('Odds Ratios:', np.exp(model.params))\n" +
                $"print('AUC:', roc_auc_score(df[\"{yName}\"], model.predict(X)))\n";
        }

        return result;
    }

    /// <summary>
    /// Inputs beyond ±500 return exactly 1 or 0. Other inputs use 1/(1 + e^-x); for example, 0
    /// gives 0.5 and 2 gives about 0.881.
    /// </summary>
    private static double Logistic(double x)
    {
        if (x > 500) return 1;
        if (x < -500) return 0;
        return 1.0 / (1.0 + Math.Exp(-x));
    }

    /// <summary>
    /// Builds the ROC staircase by walking observations from highest to lowest probability, one at
    /// a time. The area adds the FPR width times the current TPR at each step. Tied probabilities
    /// are taken in stable sort order rather than averaged. Example: positives at 0.9 and 0.6 with
    /// negatives at 0.7 and 0.2 give AUC 0.75. Labels ≥ 0.5 count as positive, and with only one
    /// class the result is left untouched.
    /// </summary>
    private static void ComputeROC(double[] y, double[] predProb, LogisticRegressionResult result)
    {
        int n = y.Length;
        int nPos = y.Count(v => v >= 0.5);
        int nNeg = n - nPos;
        if (nPos == 0 || nNeg == 0) return;

        // Sort by predicted probability descending
        var sorted = Enumerable.Range(0, n).OrderByDescending(i => predProb[i]).ToArray();

        var roc = new List<ROCPoint>();
        roc.Add(new ROCPoint { FPR = 0, TPR = 0 });

        int tp = 0, fp = 0;
        double auc = 0;
        double prevFPR = 0;

        for (int i = 0; i < n; i++)
        {
            if (y[sorted[i]] >= 0.5) tp++;
            else fp++;

            double tpr = (double)tp / nPos;
            double fpr = (double)fp / nNeg;

            auc += (fpr - prevFPR) * tpr; // step-wise area
            prevFPR = fpr;

            roc.Add(new ROCPoint { FPR = fpr, TPR = tpr });
        }

        result.ROCCurve = roc;
        result.AUC = auc;
    }

    /// <summary>
    /// Sets the cutoff and fills the confusion matrix. A custom cutoff strictly inside (0, 1) is
    /// used as given. Otherwise cutoffs from 0.05 upward in steps of 0.01 are scanned for the
    /// largest Youden J, and the strict &gt; keeps the lowest cutoff among ties. A case is
    /// predicted positive when p ≥ cutoff.
    /// </summary>
    private static void ComputeConfusionMatrix(double[] y, double[] predProb, LogisticRegressionResult result, double customCutoff)
    {
        int n = y.Length;

        // Optimal cutoff: maximize Youden's J = sensitivity + specificity - 1
        double bestCutoff;
        if (customCutoff > 0 && customCutoff < 1)
        {
            bestCutoff = customCutoff;
        }
        else
        {
            double bestJ = -1;
            bestCutoff = 0.5;
            for (double cutoff = 0.05; cutoff <= 0.95; cutoff += 0.01)
            {
                int tp2 = 0, fp2 = 0, tn2 = 0, fn2 = 0;
                for (int i = 0; i < n; i++)
                {
                    bool pred = predProb[i] >= cutoff;
                    bool actual = y[i] >= 0.5;
                    if (pred && actual) tp2++;
                    else if (pred && !actual) fp2++;
                    else if (!pred && actual) fn2++;
                    else tn2++;
                }
                double sens = (tp2 + fn2) > 0 ? (double)tp2 / (tp2 + fn2) : 0;
                double spec = (tn2 + fp2) > 0 ? (double)tn2 / (tn2 + fp2) : 0;
                double j = sens + spec - 1;
                if (j > bestJ) { bestJ = j; bestCutoff = cutoff; }
            }
        }
        result.OptimalCutoff = bestCutoff;

        // Compute confusion matrix at optimal cutoff
        int tp = 0, fp = 0, tn = 0, fn = 0;
        for (int i = 0; i < n; i++)
        {
            bool pred = predProb[i] >= bestCutoff;
            bool actual = y[i] >= 0.5;
            if (pred && actual) tp++;
            else if (pred && !actual) fp++;
            else if (!pred && actual) fn++;
            else tn++;
        }

        result.TP = tp; result.FP = fp; result.TN = tn; result.FN = fn;
        // n is at least 1 here because the caller returns early on empty data.
        result.Accuracy = (double)(tp + tn) / n;
        result.Sensitivity = (tp + fn) > 0 ? (double)tp / (tp + fn) : 0;
        result.Specificity = (tn + fp) > 0 ? (double)tn / (tn + fp) : 0;
    }

    /// <summary>
    /// Rows sorted by probability are cut into 10 groups of n/10 rows by integer division, and the
    /// last group takes the remainder. For n = 95 that gives nine groups of 9 and one of 14, and
    /// with n &lt; 10 every row lands in the last group. Groups with zero expected events or
    /// non-events are skipped, and the test uses 8 degrees of freedom.
    /// </summary>
    private static void ComputeHosmerLemeshow(double[] y, double[] predProb, LogisticRegressionResult result)
    {
        try
        {
            int n = y.Length;
            int nBins = 10;

            // Sort by predicted probability
            var idx = Enumerable.Range(0, n).OrderBy(i => predProb[i]).ToArray();
            int binSize = n / nBins;

            double hlChi2 = 0;
            for (int g = 0; g < nBins; g++)
            {
                int start = g * binSize;
                int end = (g == nBins - 1) ? n : (g + 1) * binSize;
                int count = end - start;

                double obsEvents = 0, expEvents = 0;
                for (int i = start; i < end; i++)
                {
                    obsEvents += y[idx[i]];
                    expEvents += predProb[idx[i]];
                }
                double expNonEvents = count - expEvents;
                double obsNonEvents = count - obsEvents;

                if (expEvents > 0 && expNonEvents > 0)
                {
                    hlChi2 += (obsEvents - expEvents) * (obsEvents - expEvents) / expEvents;
                    hlChi2 += (obsNonEvents - expNonEvents) * (obsNonEvents - expNonEvents) / expNonEvents;
                }
            }

            result.HosmerLemeshowChi2 = hlChi2;
            result.HosmerLemeshowDf = nBins - 2;

            var chiDist = new ChiSquared(nBins - 2);
            result.HosmerLemeshowP = 1.0 - chiDist.CumulativeDistribution(hlChi2);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Hosmer-Lemeshow goodness-of-fit computation failed"); }
    }

    /// <summary>
    /// Rows are shuffled with a fixed seed of 42, so the folds repeat on every run. They are split
    /// into k contiguous blocks at fold·n/k; for example, n = 10 and k = 3 give 3, 3 and 4 test
    /// rows. Each block is predicted from an unpenalised fit on the rest, and ComputeROC scores the
    /// pooled predictions once.
    /// </summary>
    private double KFoldCrossValidation(Matrix<double> X, double[] y, int n, int pFull, int kFolds)
    {
        int k = Math.Min(kFolds, n);
        // Minimum folds: need at least 2
        if (k < 2) return double.NaN;

        // Simple deterministic fold assignment
        var rng = new Random(42);
        var foldIndex = Enumerable.Range(0, n).OrderBy(_ => rng.Next()).ToArray();

        var allPred = new double[n];
        var allObs = new double[n];

        for (int fold = 0; fold < k; fold++)
        {
            int testStart = fold * n / k;
            int testEnd = (fold + 1) * n / k;

            var testIdx = new List<int>();
            var trainIdx = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (i >= testStart && i < testEnd) testIdx.Add(foldIndex[i]);
                else trainIdx.Add(foldIndex[i]);
            }

            // A fold is skipped when it has fewer than pFull + 2 training rows. Its rows then keep
            // prediction 0 and observation 0 in the pooled arrays, so they enter the AUC as
            // negatives.
            if (trainIdx.Count < pFull + 2 || testIdx.Count == 0) continue;

            // Build training matrices
            int nTrain = trainIdx.Count;
            var XTrain = Matrix<double>.Build.Dense(nTrain, pFull);
            var yTrain = new double[nTrain];
            for (int i = 0; i < nTrain; i++)
            {
                yTrain[i] = y[trainIdx[i]];
                for (int j = 0; j < pFull; j++) XTrain[i, j] = X[trainIdx[i], j];
            }

            // Quick IRLS for training fold
            var betaTrain = Vector<double>.Build.Dense(pFull, 0);
            var yTrainVec = Vector<double>.Build.DenseOfArray(yTrain);
            for (int iter = 0; iter < 25; iter++)
            {
                var eta = XTrain.Multiply(betaTrain);
                var mu = Vector<double>.Build.Dense(nTrain);
                for (int i = 0; i < nTrain; i++) mu[i] = Logistic(eta[i]);
                var W = Vector<double>.Build.Dense(nTrain);
                for (int i = 0; i < nTrain; i++) W[i] = Math.Max(mu[i] * (1 - mu[i]), 1e-10);
                var XtWX = Matrix<double>.Build.Dense(pFull, pFull);
                for (int i = 0; i < nTrain; i++)
                    for (int a = 0; a < pFull; a++)
                        for (int b = 0; b < pFull; b++)
                            XtWX[a, b] += XTrain[i, a] * W[i] * XTrain[i, b];
                var resid = yTrainVec - mu;
                var score = XTrain.TransposeThisAndMultiply(resid.ToColumnMatrix()).Column(0);
                try
                {
                    var inv = XtWX.Inverse();
                    var delta = inv.Multiply(score);
                    betaTrain += delta;
                    if (delta.AbsoluteMaximum() < 1e-8) break;
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Matrix inverse failed during cross-validation IRLS iteration"); break; }
            }

            // Predict on test fold
            foreach (int ti in testIdx)
            {
                double eta = 0;
                for (int j = 0; j < pFull; j++) eta += X[ti, j] * betaTrain[j];
                // Each row falls in exactly one test block, so each pooled slot is written at most
                // once.
                allPred[ti] = Logistic(eta);
                allObs[ti] = y[ti];
            }
        }

        // Compute AUC on pooled predictions
        var cvResult = new LogisticRegressionResult();
        ComputeROC(allObs, allPred, cvResult);
        return cvResult.AUC;
    }

    /// <summary>
    /// Computes the noncentral chi-square CDF as a sum of Poisson(j; lambda/2) weights times the
    /// central CDF with df + 2j degrees. The weight starts at e^(-lambda/2) and each step
    /// multiplies it by (lambda/2)/(j + 1). The series stops after 200 terms, or once the weight
    /// falls below 1e-20 past j = 5. The sum is clamped to [0, 1].
    /// </summary>
    private static double ChiSquaredNonCentralCDF(double x, int df, double lambda)
    {
        // Non-central chi-squared CDF as a Poisson-weighted mixture of central chi-squared CDFs
        double term = Math.Exp(-lambda / 2.0);
        double sumFactor = 0;
        for (int j = 0; j < 200; j++)
        {
            if (term < 1e-20 && j > 5) break;
            try
            {
                // F(x; k) term with df + 2*j degrees
                double fterm = term * new ChiSquared(df + 2 * j).CumulativeDistribution(x);
                sumFactor += fterm;
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Non-central chi-squared series term failed (df={Df}, j={J})", df + 2 * j, j); }
            term *= lambda / 2.0 / (j + 1);
        }
        return Math.Min(Math.Max(sumFactor, 0), 1.0);
    }

    /// <summary>
    /// Scores a predictor subset by AIC = -2·ll + 2·(subset size + 1), refitting from zero with a
    /// plain 25-pass IRLS that has no penalty or Firth term. Example: ll = -50 with two predictors
    /// gives 106. An empty subset fits the intercept-only model, and after a failed inversion the
    /// coefficients reached so far are used.
    /// </summary>
    private double ComputeAICForSubset(List<int> predictorIndices, Matrix<double> fullX, double[] y, int n)
    {
        int pSub = predictorIndices.Count;
        int pTotal = pSub + 1; // intercept + subset predictors
        // Build sub-X matrix
        var XSub = Matrix<double>.Build.Dense(n, pTotal);
        for (int i = 0; i < n; i++)
        {
            XSub[i, 0] = 1; // intercept
            for (int j = 0; j < pSub; j++)
                XSub[i, j + 1] = fullX[i, predictorIndices[j] + 1]; // +1 for intercept offset in fullX
        }
        var yVec = Vector<double>.Build.DenseOfArray(y);

        // IRLS for subset model
        var beta = Vector<double>.Build.Dense(pTotal, 0);
        Matrix<double> XtWX_inv = null;

        for (int iter = 0; iter < 25; iter++)
        {
            var eta = XSub.Multiply(beta);
            var mu = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++) mu[i] = Logistic(eta[i]);

            var W = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++) W[i] = Math.Max(mu[i] * (1 - mu[i]), 1e-10);

            var XtWX = Matrix<double>.Build.Dense(pTotal, pTotal);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < pTotal; j++)
                    for (int k = 0; k < pTotal; k++)
                        XtWX[j, k] += XSub[i, j] * W[i] * XSub[i, k];

            var residual = yVec - mu;
            var score = XSub.TransposeThisAndMultiply(residual.ToColumnMatrix()).Column(0);

            try
            {
                XtWX_inv = XtWX.Inverse();
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Matrix inverse failed during propensity score IRLS iteration"); break; }

            var delta = XtWX_inv.Multiply(score);
            beta = beta + delta;
            if (delta.AbsoluteMaximum() < 1e-8) break;
        }

        // Compute log-likelihood
        double ll = 0;
        for (int i = 0; i < n; i++)
        {
            double eta = 0;
            for (int j = 0; j < pTotal; j++) eta += XSub[i, j] * beta[j];
            double pi = Logistic(eta);
            pi = Math.Max(Math.Min(pi, 1 - 1e-15), 1e-15);
            ll += y[i] * Math.Log(pi) + (1 - y[i]) * Math.Log(1 - pi);
        }

        // AIC = -2*LL + 2*p
        return -2.0 * ll + 2.0 * pTotal;
    }
}
