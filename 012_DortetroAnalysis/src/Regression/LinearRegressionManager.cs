/*
 * Fits a linear regression separately for each group of (X, Y) tuples and collects, per group,
 * coefficients, ANOVA tables, residual diagnostics, assumption tests, resampling results and
 * report text into one result entry. PerformLinearRegression drives everything. For each group it
 * can code numeric predictors and rebuild the design from custom terms, then fits OLS; an
 * alternative solver's fit replaces OLS when that solver succeeds. Every later statistic comes
 * from the fitted values, the residuals and the shared XᵀX matrix. Most diagnostic blocks sit in
 * their own try/catch, so a failing block logs at debug level and keeps its default (NaN, null,
 * zero or empty list) instead of aborting the group. After all groups are done it adds fitted-line
 * and band points, optional pairwise group comparisons and a pooled cluster-robust fit over all
 * tuples, using the private helpers at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Computes regression for a given parameter.
    /// </summary>
    public class LinearRegressionManager
    {
        /// <summary>
        /// One static logger shared by the instance and static helpers, including the lambdas run
        /// by Parallel.For; every caught diagnostic failure is written here at debug level only.
        /// </summary>
        private static readonly ILogger<LinearRegressionManager> _logger = LogHost.For<LinearRegressionManager>();

        /// <summary>Performs a full OLS ANOVA + coefficients + residuals + all diagnostics.</summary>
        public LinearRegressionResult PerformLinearRegression(
    LinearRegressionParameter parameter,
    CancellationToken cancellationToken = default)
        {
            // The token is checked here once and is otherwise observed only by the bootstrap's
            // Parallel.For, so cancellation takes effect only at these two points.
            cancellationToken.ThrowIfCancellationRequested();
            // One entry per group is appended to GroupResults, in the order of parameter.Groups.
            LinearRegressionResult result = new LinearRegressionResult();

            // Each group gets an independent fit. A group label with no matching tuples leaves
            // inputs empty, and reading inputs[0] further down then throws out of the whole call.
            foreach (var group in parameter.Groups)
            {
                // Tuples keep their original order inside the group; Durbin-Watson and the
                // first/last split in Goldfeld-Quandt depend on that order and on the fitted
                // values.
                var groupTuples = parameter.XYTuples.Where(t => t.Group == group).ToList();
                // A tuple with null or empty XValues falls back to a one-element row holding its
                // single X.
                var inputs = groupTuples.Select(t => t.XValues is { Length: > 0 } ? t.XValues : new[] { t.X }).ToArray();
                var outputs = groupTuples.Select(t => t.Y).ToArray();
                // n is the group's row count and sizes every per-observation array below
                // (residuals, leverage, intervals, plot data).
                int n = inputs.Length;

                // Expanded column names for predictor-dependent output (ANOVA, coefficients)
                var expandedNames = parameter.ExpandedXNames ?? new List<string>();

                // ─── Predictor coding (center/scale numeric columns) ───
                Dictionary<string, (double Mean, double Half)>? codingLocal = null;
                // Coding replaces inputs before custom terms are built, so product terms are
                // formed from the coded columns, not the raw ones.
                if (parameter.CodePredictors)
                {
                    // codingLocal receives the mean and half-range of each coded column by name
                    // and is later stored in the entry as PredictorCoding.
                    inputs = CodeNumericPredictors(inputs, expandedNames, out codingLocal);
                }

                // ─── Custom model terms — rebuild the design matrix from the expanded
                // base columns: each requested term is the product of its component columns.
                List<string>? effectiveExpandedNames = null;
                // Custom terms only take effect when the list is non-empty; otherwise the expanded
                // base columns form the design unchanged.
                if (parameter.CustomModelTerms != null && parameter.CustomModelTerms.Count > 0)
                {
                    // ExpandForDesign turns the requested terms into design names. These names are
                    // kept so the ANOVA and categorical outputs can label columns by them, minus
                    // any "Intercept" entry.
                    effectiveExpandedNames = LinRegTermExpansion.ExpandForDesign(parameter.CustomModelTerms, expandedNames);
                    // Each non-Intercept name becomes one column built as the product of its
                    // component base columns. For example, "A·B" on a row with A = 2 and B = 3
                    // gives 6.
                    inputs = BuildInputsFromCustomTerms(inputs, expandedNames, effectiveExpandedNames, n);
                }

                // l counts the predictor columns without the intercept. effK, dfModel and the l +
                // 1 coefficient layout all follow from it, so any later change to inputs must keep
                // this width.
                int l = inputs[0].Length; // effective design width (after any expansion / coding)

                MultipleLinearRegression regression;
                double[] predicted;
                double yMean, tValue;
                double[] stdErrors, coefficients;

                // All six listed methods start from an ordinary least-squares fit. The five
                // non-OLS ones then try to replace it with their own solver.
                if (parameter.Method == RegressionMethod.OLS || parameter.Method == RegressionMethod.WLS ||
                    parameter.Method == RegressionMethod.Robust || parameter.Method == RegressionMethod.Ridge ||
                    parameter.Method == RegressionMethod.LASSO || parameter.Method == RegressionMethod.ElasticNet)
                {
                    // UseIntercept is switched off when the intercept is constrained, so the
                    // solver fits through the origin of the shifted response.
                    OrdinaryLeastSquares ols = new OrdinaryLeastSquares()
                    { UseIntercept = !parameter.ConstrainIntercept };
                    // For a fixed nonzero intercept c, fitting y − c without an intercept and then
                    // setting Intercept = c gives predictions c + Xb. With c = 0 the outputs are
                    // used as they are. Example: c = 2 and y = 5 give a fitted target of 3.
                    double[] adjustedOutputs = parameter.ConstrainIntercept && parameter.ConstrainedInterceptValue != 0.0
                        ? outputs.Select(v => v - parameter.ConstrainedInterceptValue).ToArray()
                        : outputs;
                    regression = ols.Learn(inputs, adjustedOutputs);
                    // The intercept is overwritten before Transform, so the predictions below
                    // include the fixed value.
                    if (parameter.ConstrainIntercept) regression.Intercept = parameter.ConstrainedInterceptValue;
                    predicted = regression.Transform(inputs);
                    // The alternative solvers get the unshifted outputs and no intercept setting,
                    // so they do not follow ConstrainIntercept.
                    if (parameter.Method != RegressionMethod.OLS)
                    {
                        RegressionFitResult? altFit = null;
                        // Any exception from a solver is caught below, and the OLS regression and
                        // predictions set above stay in effect.
                        try
                        {
                            switch (parameter.Method)
                            {
                                case RegressionMethod.WLS:
                                    altFit = RegressionSolvers.FitWLS(inputs, outputs);
                                    break;
                                case RegressionMethod.Robust:
                                    altFit = RegressionSolvers.FitRobust(inputs, outputs, 200);
                                    break;
                                case RegressionMethod.Ridge:
                                    altFit = RegressionSolvers.FitRidge(inputs, outputs, parameter.Lambda);
                                    break;
                                case RegressionMethod.LASSO:
                                    altFit = RegressionSolvers.FitLASSO(inputs, outputs, parameter.Lambda);
                                    break;
                                case RegressionMethod.ElasticNet:
                                    altFit = RegressionSolvers.FitElasticNet(inputs, outputs, parameter.Lambda, parameter.ElasticNetAlpha);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // altFit remains null after a failure, so the replacement step below
                            // is skipped.
                            _logger.LogDebug(ex, "Failed to fit alternative regression method, falling back to OLS");
                        }
                        // On success the alternative fit replaces both the predictions and the
                        // regression object. Residuals, coefficients, SEs and every diagnostic
                        // further down then use its weights, intercept and Predicted values.
                        if (altFit != null)
                        {
                            predicted = altFit.Predicted;
                            double[] altW = altFit.Weights;
                            double altI = altFit.Intercept;
                            regression = new MultipleLinearRegression { Weights = altW, Intercept = altI };
                        }
                    }
                }
                else
                {
                    // Method values outside the list get the same plain or intercept-constrained
                    // OLS fit as above, with no alternative solver.
                    OrdinaryLeastSquares ols = new OrdinaryLeastSquares()
                    { UseIntercept = !parameter.ConstrainIntercept };
                    double[] adjustedOutputs = parameter.ConstrainIntercept && parameter.ConstrainedInterceptValue != 0.0
                        ? outputs.Select(v => v - parameter.ConstrainedInterceptValue).ToArray()
                        : outputs;
                    regression = ols.Learn(inputs, adjustedOutputs);
                    if (parameter.ConstrainIntercept) regression.Intercept = parameter.ConstrainedInterceptValue;
                    predicted = regression.Transform(inputs);
                }

                // ─── Core statistics ───
                // Regression through the origin: no intercept column in the design.
                bool constrainActive = parameter.ConstrainIntercept && parameter.ConstrainedInterceptValue == 0.0;
                // effK is the design width including the intercept column. constrainActive holds
                // only for a fixed intercept of exactly 0, so a nonzero fixed intercept still gets
                // an intercept column in the matrices below, although it was not estimated.
                int effK = constrainActive ? l : l + 1;
                // sse sums the squared residuals of the chosen fit; for a perfect fit it is 0.
                double sse = 0; for (int i = 0; i < n; i++) sse += Math.Pow(outputs[i] - predicted[i], 2.0);
                double sst;
                // Through the origin the total sum of squares is uncentered (Σy²), the usual total
                // for a no-intercept R²; otherwise it is centered on the mean.
                if (constrainActive)
                {
                    // Example: y = [1, 2, 3] gives an uncentered total of 14, against a centered
                    // total of 2.
                    sst = outputs.Sum(v => v * v);
                }
                else
                {
                    double yMeanForR2 = outputs.Average();
                    sst = outputs.Sum(v => Math.Pow(v - yMeanForR2, 2.0));
                }
                // R² = 1 − SSE/SST, for example SSE = 2 and SST = 10 give 0.8. A constant response
                // (SST = 0) yields 0 rather than dividing by zero.
                double r2 = sst > 0 ? 1.0 - sse / sst : 0.0;
                // Penalises R² for the number of predictors: with an intercept 1 − (1 − R²)(n −
                // 1)/(n − l − 1), through the origin 1 − (1 − R²)·n/(n − l). Example: R² = 0.8, n
                // = 11, l = 2 gives 1 − 0.2·10/8 = 0.75. With too few rows the plain R² is
                // returned. This value is stored as AdjustedR2 and printed as "Adj. R²".
                double predR2 = constrainActive
                    ? (n > l ? 1.0 - (1.0 - r2) * n / (n - l) : r2)
                    : (n > l + 1 ? 1.0 - (1.0 - r2) * (n - 1.0) / (n - l - 1.0) : r2);

                // ─── Design matrix (includes intercept column when present) ───
                var X = new double[n][];
                // Row i becomes [1, x_i1 … x_il] with an intercept column, or [x_i1 … x_il]
                // without one.
                for (int i = 0; i < n; i++)
                {
                    X[i] = new double[effK];
                    int off = 0;
                    // off shifts the predictor positions by one when the intercept column is
                    // present, so XtX index j then lines up with coefficient index j.
                    if (!constrainActive) { X[i][0] = 1.0; off = 1; }
                    for (int j = 0; j < l; j++) X[i][off + j] = inputs[i][j];
                }
                // Xmat, and the XtX built from it, are shared by the PRESS, SE, leverage, DFBETAS,
                // ANOVA, contrast, LS-mean, permutation, robust-SE and eigenvalue blocks.
                var Xmat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfRowArrays(X);
                var Y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(outputs);
                var YHat = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(predicted);
                // Residuals are taken against the predictions of the chosen fit, which may come
                // from an alternative solver, not from the OLS fit.
                var residualsV = Y - YHat;

                // Residual degrees of freedom are n − l through the origin and n − l − 1
                // otherwise. They are floored at 1 so MSE and the t and F distributions stay
                // defined; for example n = 3 and l = 2 give 0, which becomes 1.
                int dfError = constrainActive ? n - l : n - (l + 1);
                // Model degrees of freedom always equal the predictor count, whether or not an
                // intercept is fitted.
                int dfModel = l;
                if (dfError < 1) dfError = 1;

                // ȳ here is the same mean used for the centered totals in the R² step.
                yMean = Y.Average();
                double ssTotal = constrainActive ? outputs.Sum(v => v * v)
                                                  : outputs.Sum(v => Math.Pow(v - yMean, 2.0));
                // ssModel is the spread of the fitted values around ȳ (or Σŷ² through the origin).
                // It equals ssTotal − ssError only for an intercept OLS fit.
                double ssModel = constrainActive ? predicted.Sum(v => v * v)
                                                  : predicted.Sum(v => Math.Pow(v - yMean, 2.0));
                // ssError equals sse from above, recomputed as the residual vector's dot product
                // with itself.
                double ssError = residualsV.DotProduct(residualsV);
                // Because dfError is at least 1, MSE is always SSE/dfError; the zero branch is
                // never reached.
                double mse = dfError > 0 ? ssError / dfError : 0.0;
                double msModel = dfModel > 0 ? ssModel / dfModel : 0.0;
                // The residual SD is √MSE. It is also stored as StandardErrorEstimate and used for
                // the prediction intervals and for the bands in CalculateFunctionPoints.
                double residualSD = Math.Sqrt(mse);
                double stdErrorEstimate = residualSD;
                // predictedR2 stays NaN if the inversion throws or the total sum of squares is 0.
                double predictedR2 = double.NaN;
                // PRESS-based predicted R²
                try
                {
                    // (XᵀX)⁻¹ gives the hat diagonal. An exception from the inversion is caught
                    // below.
                    var XtXi = Xmat.TransposeThisAndMultiply(Xmat).Inverse();
                    int k = Xmat.ColumnCount;
                    // The inverse is copied into a plain 2-D array for the element loops that
                    // follow.
                    var pi = new double[k, k];
                    for (int a = 0; a < k; a++)
                        for (int b = 0; b < k; b++)
                            pi[a, b] = XtXi[a, b];
                    // ssTotal2 repeats ssTotal under the same rule: uncentered through the origin,
                    // centered otherwise.
                    double press = 0, ssTotal2 = constrainActive ? outputs.Sum(v => v * v) : outputs.Sum(v => Math.Pow(v - yMean, 2.0));
                    for (int i = 0; i < n; i++)
                    {
                        // h is the hat diagonal h_i = x_iᵀ(XᵀX)⁻¹x_i, built as the sum over a of
                        // x_ia times row a of the inverse applied to x_i.
                        double h = 0;
                        for (int a = 0; a < k; a++)
                        {
                            double tmp = 0;
                            for (int b = 0; b < k; b++) tmp += pi[a, b] * Xmat[i, b];
                            h += Xmat[i, a] * tmp;
                        }
                        // e/(1 − h) is the leave-one-out prediction error of an OLS fit. Example:
                        // e = 0.5 and h = 0.5 give a PRESS term of (0.5/0.5)² = 1.
                        double e = residualsV[i], denom = 1.0 - h;
                        // Rows with h within 1e-12 of 1 are left out of PRESS instead of dividing
                        // by nearly zero.
                        if (Math.Abs(denom) > 1e-12) press += Math.Pow(e / denom, 2.0);
                    }
                    // Predicted R² = 1 − PRESS/SST. It can be negative when the leave-one-out
                    // errors exceed the total spread.
                    if (ssTotal2 > 0) predictedR2 = 1.0 - press / ssTotal2;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute predicted R-squared via PRESS");
                }

                // ─── Coefficient standard errors ───
                // Built from the actual design matrix, so origin-constrained models have no intercept column.
                var XtX = Xmat.TransposeThisAndMultiply(Xmat);
                try
                {
                    // Var(b) = MSE·(XᵀX)⁻¹. Each diagonal entry gives one variance per design
                    // column, and non-positive entries map to an SE of 0, so their t later becomes
                    // 0 and their p NaN.
                    var varXp1 = XtX.Inverse().Multiply(mse).Diagonal();
                    var seRaw = varXp1.Select(v => v > 0 ? Math.Sqrt(v) : 0.0).ToArray();
                    // Without an intercept column a zero SE is prepended for the fixed intercept.
                    stdErrors = constrainActive ? new double[1].Concat(seRaw).ToArray() : seRaw;
                }
                catch
                {
                    // If the inversion throws, every SE is 0, so every t-statistic becomes 0 and
                    // every p-value NaN.
                    stdErrors = new double[l + 1];
                }
                // One Student-t with dfError degrees of freedom is reused for the coefficient,
                // contrast and robust-SE p-values.
                var studentT = new MathNet.Numerics.Distributions.StudentT(0, 1, Math.Max(dfError, 1));
                // Two-sided critical value; for example Alpha = 0.05 with dfError = 10 gives about
                // 2.228.
                tValue = studentT.InverseCumulativeDistribution(1.0 - parameter.Alpha / 2.0);
                // Coefficient layout: index 0 is the intercept and index j + 1 is design column j.
                // stdErrors, tStats, pValues, stdBetas and the bootstrap and permutation arrays
                // follow the same layout.
                coefficients = new[] { regression.Intercept }.Concat(regression.Weights).ToArray();
                // Each interval is b ± t·SE. With SE = 0 it collapses to the point estimate.
                var cis = coefficients.Select((b, i) => (Lower: b - tValue * stdErrors[i], Upper: b + tValue * stdErrors[i])).ToArray();

                // ─── t-statistics and p-values per coefficient ───
                var tStats = new double[coefficients.Length];
                var pValues = new double[coefficients.Length];
                for (int ci = 0; ci < coefficients.Length; ci++)
                {
                    // t = b/SE. For example b = 4.456 with SE = 2 gives 2.228, which with 10 df
                    // has a two-sided p of about 0.05.
                    tStats[ci] = stdErrors[ci] > 0
                        ? coefficients[ci] / stdErrors[ci]
                        : 0.0;
                    // Two-sided p = 2(1 − F_t(|t|)); a zero SE gives NaN rather than p = 1.
                    pValues[ci] = stdErrors[ci] > 0
                        ? 2.0 * (1.0 - studentT.CumulativeDistribution(Math.Abs(tStats[ci])))
                        : double.NaN;
                }

                // ─── F-statistic p-value (F-distributed with df_model, df_error) ───
                double fStatistic = mse > 0 ? msModel / mse : 0.0;
                double fTestPValue;
                try
                {
                    // Both degrees of freedom are floored at 1, so the F distribution can be built
                    // even with l = 0.
                    var fdist = new MathNet.Numerics.Distributions.FisherSnedecor(
                        Math.Max(dfModel, 1), Math.Max(dfError, 1));
                    // The upper-tail probability of the overall F statistic MS_model/MSE. F is 0
                    // when MSE is 0.
                    fTestPValue = 1.0 - fdist.CumulativeDistribution(fStatistic);
                }
                catch
                {
                    // A failure in the F distribution gives NaN, which later makes every "< Alpha"
                    // comparison false.
                    fTestPValue = double.NaN;
                }

                // ─── Diagnostics ───
                double[] fittedValues = predicted;
                // The plain array copy of the residuals is used by the per-observation loops
                // below.
                double[] residualsArr = residualsV.ToArray();

                // Leverage (hat diagonal): diag(X(XᵀX)⁻¹Xᵀ) — computed manually per-element
                var leverage = new double[n];
                // Recomputes the same hat diagonal as the PRESS step. These values feed the
                // standardized residuals, Cook's D, DFFITS, the prediction intervals, the PRESS
                // residuals and the robust SEs.
                try
                {
                    var xtxInv = XtX.Inverse();
                    int k = Xmat.ColumnCount;
                    var xtxInvArr = new double[k, k];
                    for (int a = 0; a < k; a++)
                        for (int b = 0; b < k; b++)
                            xtxInvArr[a, b] = xtxInv[a, b];
                    for (int i = 0; i < n; i++)
                    {
                        double h = 0;
                        for (int a = 0; a < k; a++)
                        {
                            double tmp = 0;
                            for (int b = 0; b < k; b++) tmp += xtxInvArr[a, b] * Xmat[i, b];
                            h += Xmat[i, a] * tmp;
                        }
                        // For an OLS fit with an intercept each h_i lies between 1/n and 1, and
                        // the h_i sum to effK.
                        leverage[i] = h;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute leverage values");
                    // With all leverages 0, standardized residuals reduce to e/√MSE, and Cook's D
                    // and DFFITS become 0.
                    leverage = new double[n]; // safe fallback
                }

                // Standardized residuals: e_i / sqrt(MSE × (1 - h_i))
                var standardizedResiduals = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // 1 − h is floored at 1e-12 so a leverage of 1 does not divide by zero.
                    // Example: e = 1, MSE = 4, h = 0.75 gives 1/√(4·0.25) = 1.
                    double denom = Math.Sqrt(mse * Math.Max(1.0 - leverage[i], 1e-12));
                    // If MSE is 0 the denominator is 0 and the residual is reported as 0.
                    standardizedResiduals[i] = denom > 0 ? residualsArr[i] / denom : 0;
                }

                // Cook's D: (e_i² × h_i) / (k × MSE × (1 - h_i)²)
                var cooksDist = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Cook's D uses effK as the parameter count, so the intercept column counts
                    // only when present.
                    double hii = leverage[i];
                    double oneMinusH = Math.Max(1.0 - hii, 1e-12);
                    // Example: e = 1, h = 0.5, effK = 3 and MSE = 1 give 1·0.5/(3·0.25) ≈ 0.667.
                    cooksDist[i] = residualsArr[i] * residualsArr[i] * hii /
                        (effK * mse * oneMinusH * oneMinusH);
                }

                // DFFITS: standardizedResidual_i × sqrt(h_i / (1 - h_i))
                var dffits = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double hii = leverage[i];
                    double oneMinusH = Math.Max(1.0 - hii, 1e-12);
                    // DFFITS scales the internally standardized residual; for example r = 2 and h
                    // = 0.5 give 2·√1 = 2.
                    dffits[i] = standardizedResiduals[i] * Math.Sqrt(hii / oneMinusH);
                }

                // DFBETAS_ij = e_i × [(XᵀX)⁻¹x_i]_j / ((1 - h_i) × s_(i) × sqrt((XᵀX)⁻¹_jj))
                double[][]? dfbetas = null;
                try
                {
                    // The inverse is computed again here because each block has its own try/catch.
                    var xtxInv2 = XtX.Inverse();
                    int k = Xmat.ColumnCount;
                    dfbetas = new double[n][];
                    for (int i = 0; i < n; i++)
                    {
                        // One value per coefficient index 0..l, each reading row j of (XᵀX)⁻¹
                        // directly.
                        dfbetas[i] = new double[l + 1];
                        double hii = leverage[i];
                        double oneMinusH = Math.Max(1.0 - hii, 1e-12);
                        // s is the leave-one-out residual SD: s²_(i) = MSE·(n − l − 1 − e²/(MSE(1
                        // − h)))/(n − l − 2). It is floored at 1e-15 before the square root so s
                        // stays positive.
                        double s = Math.Sqrt(Math.Max(
                            mse * (n - l - 1 - (residualsArr[i] * residualsArr[i]) / (mse * oneMinusH)) / (n - l - 2),
                            1e-15));
                        for (int j = 0; j < l + 1; j++)
                        {
                            double xtxInvJj = xtxInv2[j, j];
                            double xinvxInv_ij = 0;
                            // This sum is [(XᵀX)⁻¹x_i]_j, the change in coefficient j that row i
                            // drives, before scaling.
                            for (int a = 0; a < k; a++) { xinvxInv_ij += xtxInv2[j, a] * Xmat[i, a]; }
                            // A non-positive diagonal entry of the inverse gives 0 instead of a
                            // square root of a negative number.
                            dfbetas[i][j] = (s > 0 && xtxInvJj > 0)
                                ? (residualsArr[i] * xinvxInv_ij) / (oneMinusH * s * Math.Sqrt(xtxInvJj))
                                : 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute DFBETAS");
                    dfbetas = null;
                }

                // ─── Standardized Beta coefficients ───
                // β*_j = b_j × (sd_x_j / sd_y), with sd_x computed column-wise over the design.
                double yStd = n > 1 ? Math.Sqrt(outputs.Sum(v => Math.Pow(v - yMean, 2.0)) / (n - 1)) : 1.0;
                // stdBetas follows the coefficient layout; the intercept slot is always 0.
                var stdBetas = new double[l + 1]; // includes intercept = 0
                stdBetas[0] = 0;
                // β*_j = b_j·sd_x/sd_y, using sample SDs (n − 1) of the design columns as they
                // stand after coding or term expansion. Example: b = 2, sd_x = 1.5 and sd_y = 3
                // give β* = 1.
                for (int j = 0; j < l; j++)
                {
                    double xStd = 0;
                    // With n = 1, sd_x stays 0 and sd_y falls back to 1, so every standardized
                    // beta is 0.
                    if (n > 1)
                    {
                        double xMean = 0;
                        for (int i = 0; i < n; i++) xMean += inputs[i][j];
                        xMean /= n;
                        for (int i = 0; i < n; i++)
                            xStd += Math.Pow(inputs[i][j] - xMean, 2.0);
                        xStd = Math.Sqrt(xStd / (n - 1));
                    }
                    stdBetas[j + 1] = yStd > 0 ? coefficients[j + 1] * xStd / yStd : 0.0;
                }

                // ─── VIF (Variance Inflation Factor) ───
                // Computed with at least 2 predictors; a single predictor gets VIF = 1.
                double[] vif;
                // VIF needs at least two predictor columns, since each column is regressed on the
                // rest.
                if (l >= 2)
                {
                    vif = new double[l];
                    for (int j = 0; j < l; j++)
                    {
                        // Regress X_j on all other predictors → R²_j
                        try
                        {
                            // vifX holds the l − 1 other columns in their original order, and vifY
                            // holds column j.
                            double[][] vifX = new double[n][];
                            double[] vifY = new double[n];
                            for (int i = 0; i < n; i++)
                            {
                                vifY[i] = inputs[i][j];
                                vifX[i] = new double[l - 1];
                                int idx = 0;
                                for (int k = 0; k < l; k++)
                                    if (k != j) vifX[i][idx++] = inputs[i][k];
                            }
                            var vifOls = new OrdinaryLeastSquares() { UseIntercept = true };
                            var vifReg = vifOls.Learn(vifX, vifY);
                            double vifR2 = vifReg.CoefficientOfDetermination(vifX, vifY, false);
                            // VIF_j = 1/(1 − R²_j); for example R²_j = 0.9 gives 10, the threshold
                            // used by the warnings below. A column fully explained by the others
                            // (R² = 1) gives infinity.
                            vif[j] = vifR2 < 1.0 ? 1.0 / (1.0 - vifR2) : double.PositiveInfinity;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Failed to compute VIF for predictor {Index}", j);
                            // A failed auxiliary fit reports 1, so that column does not trigger
                            // the multicollinearity warnings.
                            vif[j] = 1.0;
                        }
                    }
                }
                else if (l == 1)
                {
                    // A single predictor has no other columns to explain it, so its VIF is 1 by
                    // definition.
                    vif = new[] { 1.0 };
                }
                else
                {
                    // With no predictor columns VIF is empty; vif.Max() is then guarded in the
                    // assumption table and vif.Any() is false.
                    vif = Array.Empty<double>();
                }

                // ─── Information Criteria: AIC, BIC ───
                int k2 = l + 1;
                // AIC = n·ln(SSE/n) + 2k, with k = l + 1 even through the origin. Example: n = 10,
                // SSE = 10, k = 3 give 0 + 6 = 6. SSE is floored at 1e-15 so a perfect fit keeps
                // the log finite.
                double aic = n * Math.Log(Math.Max(ssError, 1e-15) / n) + 2.0 * k2;
                // BIC replaces the penalty 2 with ln n; with the same numbers it gives 0 + 2.303·3
                // ≈ 6.91.
                double bic = n * Math.Log(Math.Max(ssError, 1e-15) / n) + Math.Log(n) * k2;

                // ─── Durbin-Watson ───
                double dwNum = 0, dwDen = 0;
                double[] resArr = residualsV.ToArray();
                // Durbin-Watson = Σ(e_i − e_{i−1})²/Σe², taken in tuple order within the group.
                // Example: residuals [1, −1, 1] give 8/3 ≈ 2.67.
                for (int i = 0; i < n; i++)
                {
                    dwDen += resArr[i] * resArr[i];
                    if (i > 0) { dwNum += Math.Pow(resArr[i] - resArr[i - 1], 2.0); }
                }
                // All-zero residuals give 2.0, the value that counts as no autocorrelation.
                double durbinWatson = dwDen > 0 ? dwNum / dwDen : 2.0;

                // ─── Breusch-Pagan (LM version: n × R²_aux) ───
                double bpStat = 0; double bpP = 1.0;
                try
                {
                    var mseArr = new double[n];
                    // sseSum is the mean squared residual SSE/n. Each squared residual is divided
                    // by it, so the auxiliary response averages 1.
                    double sseSum = ssError / n;
                    for (int i = 0; i < n; i++)
                        mseArr[i] = (resArr[i] * resArr[i]) / sseSum;
                    var auxOls = new OrdinaryLeastSquares() { UseIntercept = true };
                    // Regresses the scaled squared residuals on the same predictors, with an
                    // intercept.
                    var auxReg = auxOls.Learn(inputs, mseArr);
                    double R2aux = auxReg.CoefficientOfDetermination(inputs, mseArr, false);
                    // LM statistic n·R²_aux against χ² with l degrees of freedom; for example n =
                    // 50 and R²_aux = 0.2 give 10.
                    bpStat = n * R2aux;
                    // With l = 0, or when any step throws, bpStat stays 0 and bpP stays 1, which
                    // never triggers the heteroscedasticity warnings.
                    if (l > 0)
                        bpP = 1.0 - new MathNet.Numerics.Distributions.ChiSquared(l).CumulativeDistribution(bpStat);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute Breusch-Pagan test");
                }

                // ─── Prediction Intervals ───
                var predLower = new double[n]; var predUpper = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double h_i = leverage[i];
                    // The prediction SE is s·√(1 + h_i), so the interval widens with leverage.
                    // Example: s = 2, h = 0.25 and t = 2 give ±2·2·1.118 ≈ ±4.47.
                    double stdPred = stdErrorEstimate * Math.Sqrt(1.0 + h_i);
                    predLower[i] = predicted[i] - tValue * stdPred;
                    predUpper[i] = predicted[i] + tValue * stdPred;
                }

                // ─── Expanded names for categorical outputs ───
                var expandedNamesForOutput = effectiveExpandedNames != null && effectiveExpandedNames.Count > 0
                    ? effectiveExpandedNames.Where(t => t != "Intercept").ToList()
                    : parameter.ExpandedXNames ?? new List<string>();

                // ─── Type III ANOVA per-predictor table ───
                // For each coefficient j: SS_j = b_j² / diag((XᵀX)⁻¹)_j and F_j = SS_j / MSE with df = 1.
                var anovaEntries = new List<RegressionAnovaEntry>();
                // ANOVA rows are labelled from expandedNamesForOutput: the custom-term names
                // without "Intercept" when custom terms exist, otherwise the parameter's expanded
                // names.
                try
                {
                    // SS_j = b_j²/[(XᵀX)⁻¹]_jj, so F_j = SS_j/MSE equals the squared t-statistic
                    // of that coefficient.
                    var xtxInv = XtX.Inverse();
                    // Coefficient j maps to XtX column j when an intercept column exists, and to
                    // column j−1 through the origin.
                    for (int j = 1; j <= l; j++) // skip intercept
                    {
                        // Coefficient j maps to XtX index j with an intercept column and to j − 1
                        // without one, because coefficient 0 is then the fixed intercept.
                        int xj = constrainActive ? j - 1 : j;
                        double varJ = xtxInv[xj, xj];
                        double ssJ = varJ > 0 ? (coefficients[j] * coefficients[j]) / varJ : 0;
                        // With df = 1, MS equals SS, which is why the entry stores ssJ as MS and
                        // msJ as F.
                        double msJ = mse > 0 ? ssJ / mse : 0;
                        double pJ = 1.0;
                        if (msJ > 0 && dfError > 0)
                        {
                            try
                            {
                                // The upper tail of F(1, dfError); on failure pJ stays 1.
                                pJ = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(1.0, dfError).CumulativeDistribution(msJ);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "Failed to compute ANOVA Type III p-value for predictor");
                            }
                        }
                        // A row with no matching name is labelled "X" plus its 1-based coefficient
                        // position.
                        string name = (j - 1) < expandedNamesForOutput.Count ? expandedNamesForOutput[j - 1] : $"X{j}";
                        anovaEntries.Add(new RegressionAnovaEntry
                        {
                            Name = name,
                            SS = ssJ,
                            Df = 1,
                            MS = ssJ,
                            F = msJ,
                            PValue = pJ
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute ANOVA Type III table");
                }

                // ─── Expanded estimates with categorical factor names ───
                var expandedEstimates = new List<ExpandedEstimateEntry>();
                try
                {
                    // Level estimates are computed only when an intercept column exists; through
                    // the origin the list stays empty.
                    if (!constrainActive) // intercept exists
                    {
                        var catMap = parameter.CategoricalLevelsByBase;
                        // Only base variables listed in CategoricalLevelsByBase are processed;
                        // numeric columns never appear here.
                        if (catMap != null && catMap.Count > 0)
                        {
                            var xtxInv = XtX.Inverse();
                            // Any coding other than Effect takes the centered-contrast branch
                            // below.
                            bool isEffect = parameter.CategoricalCodingType == CategoricalCoding.Effect;

                            // For each base variable, find its dummy columns and compute level estimates.
                            // The last level serves as the reference level.
                            foreach (var kvp in parameter.CategoricalLevelsByBase)
                            {
                                string baseName = kvp.Key;
                                var levels = kvp.Value;
                                int levelCount = levels?.Count ?? 0;
                                // A factor with fewer than two levels has no dummy columns and is
                                // skipped.
                                if (levelCount < 2) continue;

                                // Find the matching dummy column indices in the model
                                // Coefficients: col0 = intercept, coef 1..l = predictors
                                var dummyModelIndices = new int[levelCount - 1];
                                bool allFound = true;
                                // Looks up "Base[level]" for every level except the last, which is
                                // the reference. A single missing name skips the whole factor.
                                for (int i = 0; i < levelCount - 1; i++)
                                {
                                    string matchName = baseName + "[" + levels[i] + "]";
                                    int idx = expandedNamesForOutput.IndexOf(matchName);
                                    if (idx < 0 || idx + 1 > l) { allFound = false; break; }
                                    // Names are 0-based over the predictor columns, and +1 moves
                                    // to the coefficient layout. Example: "G[a]" at name position
                                    // 2 is coefficient 3.
                                    dummyModelIndices[i] = idx + 1; // 1-based in coefficient matrix (0=intercept)
                                }
                                if (!allFound) continue;

                                // One contrast vector per level, including the reference level, in
                                // the order the levels are listed.
                                for (int lv = 0; lv < levelCount; lv++)
                                {
                                    double[] contrast = new double[l + 1];
                                    if (isEffect)
                                    {
                                        // Under effect coding a non-reference level is its own
                                        // coefficient, and the reference is minus the sum of the
                                        // dummy coefficients. Example: b_a = 1 and b_b = 2 give
                                        // reference −3.
                                        if (lv < levelCount - 1)
                                        {
                                            // Level 1..(k-1): 1 on that dummy, 0 elsewhere
                                            contrast[dummyModelIndices[lv]] = 1.0;
                                        }
                                        else
                                        {
                                            // Reference level: c_i = -1 for all dummies
                                            for (int di = 0; di < levelCount - 1; di++)
                                                contrast[dummyModelIndices[di]] = -1.0;
                                        }
                                    }
                                    else
                                    {
                                        // Centered contrast: -1/k on every dummy, plus 1 on the level's own dummy
                                        if (lv < levelCount - 1)
                                        {
                                            // For a non-reference level: −1/k on every dummy, then
                                            // +1 on its own. Example: k = 3, b_a = 1, b_b = 2 give
                                            // level a 1 − 3/3 = 0 and level b 2 − 1 = 1.
                                            for (int di = 0; di < levelCount - 1; di++)
                                                contrast[dummyModelIndices[di]] = -1.0 / levelCount;
                                            contrast[dummyModelIndices[lv]] += 1.0;
                                        }
                                        else
                                        {
                                            // The reference gets −1/k on every dummy. With the
                                            // same numbers that is −1, so the three level
                                            // estimates sum to 0.
                                            for (int di = 0; di < levelCount - 1; di++)
                                                contrast[dummyModelIndices[di]] = -1.0 / levelCount;
                                        }
                                    }

                                    // The estimate is cᵀb. The intercept slot of c is 0, so only
                                    // the dummy coefficients contribute.
                                    double estimate = 0;
                                    for (int j = 0; j < contrast.Length && j < coefficients.Length; j++)
                                        estimate += contrast[j] * coefficients[j];

                                    // Var(contrast'β) = sum(c_i * c_j * XᵀX^{-1}_ij) × MSE
                                    double varContrast = 0;
                                    // Var(cᵀb) is summed only over the dummy indices, because
                                    // every other entry of c is 0.
                                    for (int ci = 0; ci < levelCount - 1; ci++)
                                        for (int cj = 0; cj < levelCount - 1; cj++)
                                            varContrast += contrast[dummyModelIndices[ci]] * xtxInv[dummyModelIndices[ci], dummyModelIndices[cj]] * contrast[dummyModelIndices[cj]];
                                    double varContrastAdj = varContrast * mse;
                                    // A non-positive variance gives an SE of 0, a t of 0 and a NaN
                                    // p-value.
                                    double seContrast = varContrastAdj > 0 ? Math.Sqrt(varContrastAdj) : 0;
                                    double tContrast = seContrast > 0 ? estimate / seContrast : 0;
                                    double pContrast = seContrast > 0 ? 2.0 * (1.0 - studentT.CumulativeDistribution(Math.Abs(tContrast))) : double.NaN;
                                    // With one contrast, F = t² and SS = F·MSE, the same relation
                                    // as in the Type III rows.
                                    double fContrast = tContrast * tContrast;
                                    double ssContrast = fContrast * mse;

                                    expandedEstimates.Add(new ExpandedEstimateEntry
                                    {
                                        BaseName = baseName,
                                        Level = levels[lv],
                                        Name = baseName + "[" + levels[lv] + "]",
                                        IsReferenceLevel = lv == levelCount - 1,
                                        Estimate = estimate,
                                        StdError = seContrast,
                                        TStatistic = tContrast,
                                        PValue = pContrast,
                                        F = fContrast,
                                        SS = ssContrast
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute expanded estimates for categorical predictors");
                }

                // ─── LS Means for categorical predictors ───
                // All other design columns are fixed at their sample means; the level's
                // dummy columns are set according to the coding.
                var lsMeanEntries = new List<LsMeanEntry>();
                try
                {
                    // LS means, like the level estimates, are computed only when an intercept
                    // column exists.
                    if (!constrainActive)
                    {
                        var catMap = parameter.CategoricalLevelsByBase;
                        if (catMap != null && catMap.Count > 0)
                        {
                            var xtxInv = XtX.Inverse();
                            bool isEffect = parameter.CategoricalCodingType == CategoricalCoding.Effect;

                            // Cols 1..l are predictors (XᵀX col 0 = intercept).
                            var col_means = new double[l + 1];
                            // L is a design row at the sample means: 1 for the intercept and each
                            // predictor's mean, with the dummies then set per level.
                            col_means[0] = 1.0; // intercept
                            // Column means come from the design after coding and term expansion,
                            // so they describe the columns as they were fitted.
                            for (int d = 0; d < l; d++)
                            {
                                double sum = 0;
                                for (int i = 0; i < n; i++) sum += inputs[i][d];
                                col_means[d + 1] = n > 0 ? sum / n : 0;
                            }

                            // Assign each row to its level (dummy column == 1, otherwise the
                            // reference level) and accumulate per-level residual sums.
                            foreach (var kvp in parameter.CategoricalLevelsByBase)
                            {
                                string baseName = kvp.Key;
                                var levels = kvp.Value;
                                int levelCount = levels?.Count ?? 0;
                                if (levelCount < 2) continue;

                                var dummyColumnIndices = new int[levelCount - 1];
                                bool allDummiesFound = true;
                                // The dummy lookup repeats the one used for the level estimates,
                                // under the same rule that one missing name skips the factor.
                                for (int di = 0; di < levelCount - 1; di++)
                                {
                                    string matchName = baseName + "[" + levels[di] + "]";
                                    int ni = expandedNamesForOutput.IndexOf(matchName);
                                    if (ni < 0 || ni + 1 > l) { allDummiesFound = false; break; }
                                    dummyColumnIndices[di] = ni + 1;
                                }
                                if (!allDummiesFound) continue;

                                var counts = new int[levelCount];
                                var sumResid = new double[levelCount];
                                var sumResidSq = new double[levelCount];
                                // Counts rows and accumulates residual sums per level, for the
                                // per-group SE below.
                                for (int i = 0; i < n; i++)
                                {
                                    int assigned = -1;
                                    for (int di = 0; di < levelCount - 1; di++)
                                    {
                                        int col = dummyColumnIndices[di] - 1; // back to input column index
                                        // A row belongs to the first level whose dummy column
                                        // equals 1 (within 1e-9). A row with no dummy at 1,
                                        // including effect-coded reference rows that carry −1,
                                        // goes to the reference level.
                                        if (col >= 0 && col < l && Math.Abs(inputs[i][col] - 1.0) < 1e-9)
                                        {
                                            assigned = di; break;
                                        }
                                    }
                                    int lv = assigned >= 0 ? assigned : levelCount - 1;
                                    counts[lv]++;
                                    // This guard keeps the residual index inside resArr, which has
                                    // the same length n.
                                    if (i < resArr.Length)
                                    {
                                        sumResid[lv] += resArr[i];
                                        sumResidSq[lv] += resArr[i] * resArr[i];
                                    }
                                }

                                for (int lv = 0; lv < levelCount; lv++)
                                {
                                    // Each level starts from a fresh copy of the column-mean row,
                                    // with all of this factor's dummies cleared.
                                    var L = (double[])col_means.Clone();
                                    for (int di = 0; di < levelCount - 1; di++) L[dummyColumnIndices[di]] = 0;
                                    // Effect coding sets the level's dummy to 1, or all dummies to
                                    // −1 for the reference. The other branch sets only the level's
                                    // dummy and leaves the reference with all zeros.
                                    if (isEffect)
                                    {
                                        if (lv < levelCount - 1) L[dummyColumnIndices[lv]] = 1.0;
                                        else for (int di = 0; di < levelCount - 1; di++) L[dummyColumnIndices[di]] = -1.0;
                                    }
                                    else
                                    {
                                        if (lv < levelCount - 1) L[dummyColumnIndices[lv]] = 1.0;
                                    }

                                    // The LS mean is L·b. Example: intercept 10, a covariate with
                                    // mean 2 and coefficient 0.5, and a dummy coefficient of 3
                                    // give 10 + 1 + 3 = 14 for that level and 11 for the
                                    // reference.
                                    double estimate = 0;
                                    for (int j = 0; j < L.Length && j < coefficients.Length; j++)
                                        estimate += L[j] * coefficients[j];

                                    // The pooled variance is Lᵀ(XᵀX)⁻¹L·MSE; zero entries of L are
                                    // skipped.
                                    double varAdj = 0;
                                    for (int a = 0; a <= l; a++)
                                    {
                                        if (L[a] == 0) continue;
                                        double s = 0;
                                        for (int b = 0; b <= l; b++) s += xtxInv[a, b] * L[b];
                                        varAdj += L[a] * s;
                                    }
                                    varAdj *= mse;
                                    double seLs = varAdj > 0 ? Math.Sqrt(varAdj) : 0;

                                    // Per-level SE from the level's own residual variance: s_g / √n_g (needs n_g ≥ 2).
                                    int nGroup = counts[lv];
                                    double seLsPerGroup = double.NaN;
                                    int dfPooled = dfError;
                                    int dfPerGroup = 0;
                                    double tCritPooled = tValue;
                                    double tCritPerGroup = tValue;
                                    // The per-group SE is the SD of this level's residuals over
                                    // √n_g. Example: residuals [1, −1, 2, 0] give SS = 6 − 4/4 =
                                    // 5, variance 5/3 and SE ≈ 1.29/2 ≈ 0.645, with a t critical
                                    // value on 3 df.
                                    if (nGroup >= 2)
                                    {
                                        double groupSum = sumResid[lv];
                                        double groupSs = sumResidSq[lv] - groupSum * groupSum / nGroup;
                                        seLsPerGroup = Math.Sqrt(groupSs > 0 ? groupSs / (nGroup - 1) : 0) / Math.Sqrt(nGroup);
                                        dfPerGroup = nGroup - 1;
                                        var tGroup = new StudentT(0, 1, nGroup - 1);
                                        tCritPerGroup = tGroup.InverseCumulativeDistribution(1.0 - parameter.Alpha / 2.0);
                                    }
                                    else if (parameter.LsMeansCi == LsMeansCiMethod.PerGroup)
                                    {
                                        // A level with fewer than two rows keeps a NaN per-group
                                        // SE, and the pooled SE is used for it even when PerGroup
                                        // is requested.
                                        _logger.LogDebug("LS means PerGroup CI: level {Base}[{Level}] has n={N} < 2; falling back to pooled CI for this level.", baseName, levels[lv], nGroup);
                                    }

                                    // PerGroup is honoured only when the per-group SE is finite.
                                    // SePooled and SePerGroup are both stored either way.
                                    bool usePerGroup = parameter.LsMeansCi == LsMeansCiMethod.PerGroup && double.IsFinite(seLsPerGroup);
                                    double seEffective = usePerGroup ? seLsPerGroup : seLs;
                                    double tCritEffective = usePerGroup ? tCritPerGroup : tCritPooled;

                                    lsMeanEntries.Add(new LsMeanEntry
                                    {
                                        BaseName = baseName,
                                        Level = levels[lv],
                                        Name = baseName + "[" + levels[lv] + "]",
                                        IsReferenceLevel = lv == levelCount - 1,
                                        LsMean = estimate,
                                        StdError = seEffective,
                                        CiLower = estimate - tCritEffective * seEffective,
                                        CiUpper = estimate + tCritEffective * seEffective,
                                        N = counts[lv],
                                        SePooled = seLs,
                                        SePerGroup = seLsPerGroup,
                                        DfPooled = dfPooled,
                                        DfPerGroup = dfPerGroup
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute LS means for categorical predictors");
                }

                // ─── PRESS residuals: e_i / (1 - h_i) ───
                var pressResiduals = new double[n];
                // The PRESS residual e/(1 − h) is the leave-one-out error. When h is within 1e-12
                // of 1 the raw residual is kept.
                for (int i = 0; i < n; i++)
                {
                    double hii = leverage[i];
                    pressResiduals[i] = Math.Abs(1.0 - hii) > 1e-12
                        ? resArr[i] / (1.0 - hii)
                        : resArr[i];
                }

                // ─── K-Fold Cross-Validation ───
                int kFold = Math.Min(n >= 20 ? 10 : 5, n);
                // The CV statistics stay 0 if KFoldCV throws. kFold is 10 from 20 rows upward,
                // otherwise 5, and never more than n; for example n = 8 gives 5 and n = 3 gives 3.
                double cvRmse = 0, cvR2 = 0, cvMae = 0;
                try
                {
                    // Cross-validation refits plain OLS with an intercept on the coded or
                    // custom-term inputs, whatever Method was chosen.
                    var cvResult = KFoldCV(inputs, outputs, kFold);
                    cvRmse = cvResult.CvRmse;
                    cvR2 = cvResult.CvR2;
                    cvMae = cvResult.CvMae;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute K-fold cross-validation");
                }

                // ─── Relative Importance (LMG = Shapley decomposition) ───
                var relativeImportance = new List<RelativeImportanceEntry>();
                // LMG fits every predictor subset, 2^l of them, each with up to l extra fits, so
                // it is limited to 12 columns (4096 subsets).
                if (l >= 1 && l <= 12)
                {
                    try
                    {
                        // Labels come from the base expanded names, not the custom-term names, so
                        // with custom terms they can differ from the ANOVA labels.
                        relativeImportance = ComputeLMG(inputs, outputs, l, expandedNames);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute LMG relative importance");
                    }
                }

                // ─── Partial Regression Plots (Added-Variable Plots) ───
                var partialPlots = new List<PartialRegressionData>();
                // Added-variable data is produced for up to 20 columns.
                if (l >= 1 && l <= 20)
                {
                    try
                    {
                        // For each predictor Xk: regress Y on X_{-k}, regress Xk on X_{-k}, plot residuals.
                        for (int k = 0; k < l; k++)
                        {
                            // Matrix of all predictors except column k
                            var others = new double[n][];
                            // others is the design without column k; with l = 1 it has no columns
                            // and the plot for that column is skipped.
                            for (int i = 0; i < n; i++)
                            {
                                others[i] = new double[l - 1];
                                int idx = 0;
                                for (int j = 0; j < l; j++)
                                    if (j != k) others[i][idx++] = inputs[i][j];
                            }

                            // Regress Y on others
                            if (l - 1 >= 1)
                            {
                                var regy = new OrdinaryLeastSquares() { UseIntercept = true };
                                // The Y residuals are what remains of y after the other predictors
                                // are fitted with an intercept.
                                var modelY = regy.Learn(others, outputs);
                                var pYResid = new double[n];
                                var predY = modelY.Transform(others);
                                for (int i = 0; i < n; i++)
                                    pYResid[i] = outputs[i] - predY[i];

                                // Regress Xk on others
                                var regX = new OrdinaryLeastSquares() { UseIntercept = true };
                                var xkvec = new double[n];
                                for (int i = 0; i < n; i++) xkvec[i] = inputs[i][k];
                                // The X residuals are what remains of x_k after the same fit.
                                // Plotting Y residuals against X residuals gives a slope equal to
                                // b_k of the full OLS fit.
                                var modelX = regX.Learn(others, xkvec);
                                var pXResid = new double[n];
                                var predX = modelX.Transform(others);
                                for (int i = 0; i < n; i++)
                                    pXResid[i] = xkvec[i] - predX[i];

                                // A name index beyond the list falls back to "X" plus the 1-based
                                // column number.
                                string predName = k < expandedNames.Count ? expandedNames[k] : $"X{k + 1}";
                                partialPlots.Add(new PartialRegressionData
                                {
                                    PredictorName = predName,
                                    XResiduals = pXResid,
                                    YResiduals = pYResid
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute partial regression plots");
                    }
                }

                // ─── LaTeX equation ───
                string latex = BuildLaTeX(coefficients, expandedNames, parameter.YName);

                // ─── Diagnostic warnings ───
                var warnings = new List<string>();
                // The warning compares the requested BootstrapSamples; the bootstrap below raises
                // any count under 1000 to 1000.
                if (parameter.PerformBootstrapCI && parameter.BootstrapSamples < 500)
                    warnings.Add($"BootstrapSamples ({parameter.BootstrapSamples}) is very low — recommend ≥ 1000.");
                if (parameter.ComputeRobustSE && parameter.Method != RegressionMethod.OLS)
                    warnings.Add("Robust SE is designed for OLS — results may be misleading with other methods.");
                if (parameter.ShowLambdaCurve && parameter.Method != RegressionMethod.Ridge &&
                    parameter.Method != RegressionMethod.LASSO && parameter.Method != RegressionMethod.ElasticNet)
                    warnings.Add("Lambda Curve requires Ridge/LASSO/ElasticNet — will not be computed.");
                // Warns when there are at most two residual degrees of freedom beyond the
                // intercept, for example n = 4 with l = 2.
                if (n <= l + 2)
                    warnings.Add($"⚠ Very few observations (N={n}) relative to predictors (p={l}) — results may be unreliable.");
                // Warns when the largest VIF exceeds 10; an infinite VIF prints as ∞.
                if (vif.Any(v => v > 10.0))
                    warnings.Add($"⚠ Severe multicollinearity detected (max VIF = {Math.Round(vif.Max(), 1)}) — consider removing or combining predictors.");
                // bpP stays 1 when the Breusch-Pagan test fails or l = 0, so those cases never
                // warn here.
                if (bpP < 0.01)
                    warnings.Add("⚠ Heteroscedasticity detected (BP p < 0.01) — consider WLS or robust SE.");
                // This warning uses the 1.2–2.8 band; the omnibus and assumption tables further
                // down use 1.5–2.5.
                if (durbinWatson < 1.2 || durbinWatson > 2.8)
                    warnings.Add($"⚠ Residual autocorrelation (DW = {Math.Round(durbinWatson, 3)}) — time-series data may need lagged terms.");
                // Counts the configured groups; the pooled cluster fit itself counts the distinct
                // labels found in the tuples.
                if (parameter.ComputeClusterRobustSE && parameter.Groups.Count <= 1)
                    warnings.Add("Cluster-robust SE requires multiple groups — not computed.");

                (double, double)[]? bootstrapCIs = null;
                double[][]? bootstrapCoeffs = null;

                // ─── Parallel Bootstrap CI (with BCa bias correction + acceleration) ───
                if (parameter.PerformBootstrapCI && n > l + 2)
                {
                    // The bootstrap runs only when requested and when n exceeds l + 2.
                    try
                    {
                        // The replicate count is clamped to [1000, 100000]; for example 200
                        // becomes 1000 and 500000 becomes 100000.
                        int bCount = Math.Max(1000, Math.Min(100000, parameter.BootstrapSamples));
                        bootstrapCoeffs = new double[bCount][];
                        // A cancelled token makes Parallel.For throw; the catch below turns that
                        // into the "Bootstrap CI computation failed." warning.
                        var parallelOpts = new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken };
                        System.Threading.Tasks.Parallel.For(0, bCount, parallelOpts, b =>
                        {
                            // Seed 42 + b gives each replicate its own repeatable generator, so
                            // the results do not depend on thread scheduling, and no single Random
                            // is shared across threads.
                            var resampler = new Random(42 + b);
                            var idx2 = new int[n];
                            // Draws n row indices with replacement.
                            for (int i = 0; i < n; i++) idx2[i] = resampler.Next(n);
                            var xS = idx2.Select(ii => inputs[ii]).ToArray();
                            var yS = idx2.Select(ii => outputs[ii]).ToArray();
                            try
                            {
                                // Bootstrap refits always use OLS with an intercept, whatever
                                // Method or intercept constraint was chosen. A refit that throws
                                // stores the original coefficients for that replicate.
                                var br = new OrdinaryLeastSquares() { UseIntercept = true }.Learn(xS, yS);
                                bootstrapCoeffs[b] = new[] { br.Intercept }.Concat(br.Weights).ToArray();
                            }
                            catch { bootstrapCoeffs[b] = coefficients.ToArray(); }
                        });
                        // One interval per coefficient index, in the coefficient layout.
                        int bn = coefficients.Length;
                        bootstrapCIs = new (double, double)[bn];

                        // Two-sided alpha from the requested confidence level
                        double alpha = 1.0 - (parameter.ConfidenceLevel / 100.0);

                        // alpha comes from ConfidenceLevel in percent, for example 95 gives 0.05,
                        // not from parameter.Alpha.
                        for (int j = 0; j < bn; j++)
                        {
                            // The replicate values for coefficient j are sorted so percentile
                            // positions can be read off by index.
                            var bc = bootstrapCoeffs.Select(bc2 => bc2[j]).OrderBy(v => v).ToArray();
                            var theta = coefficients[j];

                            // Bias correction: z0 = Φ⁻¹(#[θ̂* < θ̂] / B)
                            int countLess = bc.Count(v => v < theta);
                            // z0 = Φ⁻¹(share of replicates below the estimate); for example 600 of
                            // 1000 below gives Φ⁻¹(0.6) ≈ 0.253.
                            double z0 = new MathNet.Numerics.Distributions.Normal(0.0, 1.0)
                                        .InverseCumulativeDistribution((double)countLess / bCount);

                            // Guard against ±∞ (degenerate splits)
                            if (double.IsInfinity(z0) || double.IsNaN(z0)) z0 = 0;

                            // Jackknife for acceleration a
                            var jackTheta = new double[n];
                            // Loop values are copied into locals for the parallel lambda below.
                            int jLocal = j;
                            double thetaLocal = theta;
                            // Leave-one-out refits run in parallel, and each writes only its own
                            // slot of jackTheta.
                            System.Threading.Tasks.Parallel.For(0, n, ii =>
                            {
                                try
                                {
                                    // Drops row ii from both arrays by position.
                                    var xSub = inputs.Where((_, idx2) => idx2 != ii).ToArray();
                                    var ySub = outputs.Where((_, idx2) => idx2 != ii).ToArray();
                                    var reJ = new OrdinaryLeastSquares() { UseIntercept = true }.Learn(xSub, ySub);
                                    var betaJ = new[] { reJ.Intercept }.Concat(reJ.Weights).ToArray();
                                    // A failed refit, or one without coefficient j, contributes
                                    // the full-sample estimate, which pulls the acceleration
                                    // toward 0.
                                    jackTheta[ii] = (jLocal < betaJ.Length) ? betaJ[jLocal] : thetaLocal;
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogDebug(ex, "Failed to compute jackknife estimate");
                                    jackTheta[ii] = thetaLocal;
                                }
                            });
                            double jackMean = jackTheta.Average();
                            double num = jackTheta.Sum(jt => Math.Pow(jackMean - jt, 3.0));
                            double den = jackTheta.Sum(jt => Math.Pow(jackMean - jt, 2.0));
                            // Acceleration a = Σd³/(6(Σd²)^1.5) with d = mean − θ_(i); a is 0 when
                            // all jackknife values are equal.
                            double a = den > 0 ? num / (6.0 * Math.Pow(den, 1.5)) : 0.0;

                            // Adjusted percentiles:  α1 = Φ(z0 + (z0 + z_{α/2}) / (1 − a(z0 + z_{α/2})))
                            //                       α2 = Φ(z0 + (z0 + z_{1−α/2}) / (1 − a(z0 + z_{1−α/2})))
                            var stdNormal = new MathNet.Numerics.Distributions.Normal(0, 1);
                            // z_{α/2} and z_{1−α/2}; for alpha = 0.05 they are about −1.96 and
                            // 1.96.
                            double zLow = stdNormal.InverseCumulativeDistribution(alpha / 2.0);
                            double zUp = stdNormal.InverseCumulativeDistribution(1.0 - alpha / 2.0);
                            // With z0 = 0 and a = 0 these reduce to α/2 and 1 − α/2, which is the
                            // plain percentile interval.
                            double alpha1 = stdNormal.CumulativeDistribution(z0 + (z0 + zLow) / (1.0 - a * (z0 + zLow)));
                            double alpha2 = stdNormal.CumulativeDistribution(z0 + (z0 + zUp) / (1.0 - a * (z0 + zUp)));

                            // Floor the adjusted percentile positions and clamp them into the sorted sample.
                            int idxLow = Math.Max(0, Math.Min(bCount - 1, (int)Math.Floor(alpha1 * bCount)));
                            int idxUp = Math.Max(0, Math.Min(bCount - 1, (int)Math.Floor(alpha2 * bCount)));
                            bootstrapCIs[j] = (bc[idxLow], bc[idxUp]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The warning lets the caller tell a failed bootstrap apart from one that
                        // was not requested, since bootstrapCIs stays null in both cases.
                        _logger.LogDebug(ex, "Failed to compute bootstrap CIs");
                        warnings.Add("Bootstrap CI computation failed.");
                    }
                }

                // These three arrays stay null unless the robust-SE step further down succeeds.
                double[]? robustSeValues = null;
                double[]? robustTStats = null;
                double[]? robustPValues = null;

                // ─── Stepwise Model Selection ───
                if (parameter.AutoSelection != null && parameter.AutoSelection != "None" && l >= 2)
                {
                    // Stepwise selection scores candidate subsets by AIC with k = subset size + 1,
                    // fitting each subset with FitSubsetR2.
                    try
                    {
                        int p = l; // number of predictors
                        var selected = new List<int>();
                        var aics = new List<double>();
                        var log = new List<string>();
                        // The starting point is the intercept-only model: SSE is the centered
                        // total and k = 1.
                        double nullSseMean = outputs.Average();
                        double nullSse = outputs.Sum(v => Math.Pow(v - nullSseMean, 2.0));
                        double nullAic = n * Math.Log(Math.Max(nullSse, 1e-15) / n) + 2.0;
                        aics.Add(nullAic);
                        log.Add("Null");

                        // "Stepwise" takes the same forward-only path as "Forward".
                        if (parameter.AutoSelection == "Forward" || parameter.AutoSelection == "Stepwise")
                        {
                            var remaining = Enumerable.Range(0, p).ToList();
                            double currentAic = nullAic;
                            bool improved = true;
                            // Greedy forward pass: each round adds the remaining column that
                            // lowers AIC most, and stops when no column lowers it.
                            while (remaining.Count > 0 && improved)
                            {
                                improved = false;
                                double bestAic = currentAic;
                                int bestIdx = -1;
                                foreach (int ci in remaining)
                                {
                                    var trial = new List<int>(selected) { ci };
                                    double trialR2 = FitSubsetR2(inputs, outputs, trial);
                                    // Subset SSE is derived as ssTotal·(1 − R²) instead of being
                                    // recomputed from residuals; ssTotal is uncentered through the
                                    // origin.
                                    double trialSse = ssTotal * (1.0 - trialR2);
                                    double trialAic = n * Math.Log(Math.Max(trialSse, 1e-15) / n) + 2.0 * (trial.Count + 1);
                                    // A strict < means a tie never replaces the earlier candidate,
                                    // so the lowest column index wins ties.
                                    if (trialAic < bestAic)
                                    {
                                        bestAic = trialAic;
                                        bestIdx = ci;
                                    }
                                }
                                if (bestIdx >= 0)
                                {
                                    selected.Add(bestIdx);
                                    remaining.Remove(bestIdx);
                                    currentAic = bestAic;
                                    string predName = bestIdx < expandedNames.Count ? expandedNames[bestIdx] : $"X{bestIdx + 1}";
                                    aics.Add(bestAic);
                                    log.Add("+ " + predName);
                                    improved = true;
                                }
                            }
                        }
                        else if (parameter.AutoSelection == "Backward")
                        {
                            // Backward elimination: start with all predictors, remove the worst
                            selected = Enumerable.Range(0, p).ToList();
                            // Backward elimination starts from the full model's AIC and replaces
                            // the null entries in the AIC and log lists.
                            double fullAic = aic;
                            aics[0] = aic;
                            log[0] = "Full";
                            double currentAic = fullAic;
                            bool improved = true;
                            // At least one predictor is always kept.
                            while (selected.Count > 1 && improved)
                            {
                                improved = false;
                                double bestAic = currentAic;
                                int worstIdx = -1;
                                foreach (int ci in selected)
                                {
                                    // Each trial drops one column; the drop that lowers AIC most
                                    // is applied, and the pass stops when no drop helps.
                                    var trial = selected.Where(xi => xi != ci).ToList();
                                    double trialR2 = FitSubsetR2(inputs, outputs, trial);
                                    double trialSse = ssTotal * (1.0 - trialR2);
                                    double trialAic = n * Math.Log(Math.Max(trialSse, 1e-15) / n) + 2.0 * (trial.Count + 1);
                                    if (trialAic < bestAic)
                                    {
                                        bestAic = trialAic;
                                        worstIdx = ci;
                                    }
                                }
                                if (worstIdx >= 0)
                                {
                                    string predName = worstIdx < expandedNames.Count ? expandedNames[worstIdx] : $"X{worstIdx + 1}";
                                    selected.Remove(worstIdx);
                                    currentAic = bestAic;
                                    aics.Add(bestAic);
                                    log.Add("- " + predName);
                                    improved = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to perform stepwise selection");
                        warnings.Add("Stepwise selection failed.");
                    }
                }

                // ─── Post-hoc Power ───
                double postHocPower = double.NaN;
                // Power is computed only when requested and both degrees of freedom are positive.
                if (parameter.PerformPowerAnalysis && dfModel > 0 && dfError > 0)
                {
                    try
                    {
                        // Non-central F: lambda = f^2 * N = R^2/(1-R^2) * N
                        double lambdaPower = (r2 / Math.Max(1.0 - r2, 1e-12)) * n;
                        // Non-centrality λ = R²/(1 − R²)·n, for example R² = 0.2 and n = 50 give
                        // 12.5. 1 − R² is floored at 1e-12 so a perfect fit does not divide by
                        // zero.
                        postHocPower = StatisticalUtils.FTestPower(
                            dfModel, dfError, lambdaPower, parameter.Alpha);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute post-hoc power");
                    }
                }

                // ─── RESET Test (Ramsey, powers 2 and 3 of fitted) ───
                double resetFStat = double.NaN, resetP = double.NaN;
                // RESET needs n > l + 3 so that the augmented model, with two extra columns and an
                // intercept, keeps residual degrees of freedom.
                if (parameter.PerformAllDiagnostics && n > l + 3)
                {
                    try
                    {
                        // Add fitted² and fitted³ as extra regressors
                        int resetL = l + 2;
                        // The augmented design is the original columns plus ŷ² and ŷ³ of the
                        // chosen fit.
                        var resetX = new double[n][];
                        for (int i = 0; i < n; i++)
                        {
                            resetX[i] = new double[resetL];
                            for (int j = 0; j < l; j++) resetX[i][j] = inputs[i][j];
                            resetX[i][l] = predicted[i] * predicted[i];
                            resetX[i][l + 1] = predicted[i] * predicted[i] * predicted[i];
                        }
                        var resetOls = new OrdinaryLeastSquares() { UseIntercept = true };
                        var resetModel = resetOls.Learn(resetX, outputs);
                        var yhatReset = resetModel.Transform(resetX);
                        var sseReset = 0.0;
                        for (int i = 0; i < n; i++) sseReset += Math.Pow(outputs[i] - yhatReset[i], 2.0);
                        // Residual df of the augmented model: n minus l columns, two powers and
                        // the intercept.
                        int dfReset = n - (l + 3);
                        if (dfReset > 0)
                        {
                            // F = ((SSE_r − SSE_u)/2)/(SSE_u/df). Example: 20, 16 and 10 give
                            // (4/2)/1.6 = 1.25.
                            resetFStat = (ssError - sseReset) / 2.0 / (sseReset / dfReset);
                            // A negative F, possible when the restricted SSE comes from a non-OLS
                            // fit, is clamped to 0 before the CDF, which gives p = 1.
                            resetP = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(2.0, dfReset).CumulativeDistribution(Math.Max(resetFStat, 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute RESET test");
                    }
                }

                // ─── Harvey-Collier Test ───
                double harveyT = double.NaN, harveyP = double.NaN;
                // Runs only when requested and n exceeds l + 2.
                if (parameter.PerformAllDiagnostics && n > l + 2)
                {
                    try
                    {
                        // Successive differences of the residuals ordered by fitted value; their mean should be ~0
                        var sorted = Enumerable.Range(0, n).OrderBy(ii => predicted[ii]).ToArray();
                        // Residuals are reordered by ascending fitted value, and successive
                        // differences are taken in that order.
                        var sortedResid = Enumerable.ToArray(sorted.Select(ii => resArr[ii]));
                        var recResid = new double[n - 1];
                        for (int i = 0; i < n - 1; i++) recResid[i] = sortedResid[i + 1] - sortedResid[i];
                        var recMean = recResid.Average();
                        // Sample SD of the n − 1 differences, with divisor n − 2.
                        double recStd = Math.Sqrt(recResid.Sum(v => (v - recMean) * (v - recMean)) / (recResid.Length - 1));
                        if (recStd > 0)
                        {
                            // One-sample t of the mean difference against 0, with df = number of
                            // differences − 1. A zero SD leaves T and p NaN.
                            harveyT = recMean / (recStd / Math.Sqrt(recResid.Length));
                            {
                                int dfHarvey = recResid.Length - 1;
                                harveyP = 2.0 * (1.0 - new MathNet.Numerics.Distributions.StudentT(0, 1, dfHarvey).CumulativeDistribution(Math.Abs(harveyT)));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Harvey-Collier test");
                    }
                }

                // ─── Goldfeld-Quandt Test (heteroscedasticity) ───
                double gqF = double.NaN, gqP = double.NaN;
                // Needs n > 2(l + 2) so each third can keep positive degrees of freedom for small
                // l.
                if (parameter.PerformAllDiagnostics && n > 2 * (l + 2))
                {
                    try
                    {
                        // Sort by fitted value, split first and last third, compare residual variances
                        var sortedIdx = Enumerable.Range(0, n).OrderBy(ii => predicted[ii]).ToArray();
                        // Integer division: n = 30 gives thirds of 10 and leaves the middle 10
                        // out; n = 31 leaves 11.
                        int third = n / 3;
                        var first3 = Enumerable.ToArray(Enumerable.Take(sortedIdx, third));
                        // The last third is the top n/3 rows by fitted value.
                        var last3 = Enumerable.ToArray(Enumerable.Take(Enumerable.Skip(sortedIdx, n - third), third));
                        double sseFirst = 0, sseLast = 0;
                        foreach (int ii in first3) sseFirst += residualsArr[ii] * residualsArr[ii];
                        foreach (int ii in last3) sseLast += residualsArr[ii] * residualsArr[ii];
                        // Each third is charged l + 1 parameters, although only the residuals of
                        // the full fit are split, not refitted.
                        int dfFirst = third - (l + 1), dfLast = third - (l + 1);
                        if (dfFirst > 0 && dfLast > 0 && sseFirst > 0)
                        {
                            // F = variance of the high-fitted third over the low-fitted third; the
                            // upper tail tests whether variance grows with the fitted value.
                            gqF = (sseLast / dfLast) / (sseFirst / dfFirst);
                            gqP = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfLast, dfFirst).CumulativeDistribution(gqF);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Goldfeld-Quandt test");
                    }
                }

                // ─── White's Test (general heteroscedasticity) ───
                double whiteStat = double.NaN, whiteP = double.NaN;
                // Runs only when requested and n > 2l + 3; the auxiliary column count is checked
                // again below.
                if (parameter.PerformWhiteTest && n > 2 * l + 3)
                {
                    try
                    {
                        // Build auxiliary regression: e² = X + X² + X*X (cross products only for l ≤ 10)
                        var auxX = new List<double[]>();
                        // Add original predictors
                        for (int j = 0; j < l; j++)
                        {
                            // The auxiliary design holds, in order, the original columns, their
                            // squares and then the pairwise products.
                            var col = new double[n]; for (int i = 0; i < n; i++) col[i] = inputs[i][j];
                            auxX.Add(col);
                        }
                        // Add squared terms
                        for (int j = 0; j < l; j++)
                        {
                            var sq = new double[n]; for (int i = 0; i < n; i++) sq[i] = inputs[i][j] * inputs[i][j];
                            auxX.Add(sq);
                        }
                        // Add cross products if not too many
                        if (l <= 10)
                        {
                            // Cross products are added only up to 10 columns. For l = 3 the design
                            // has 3 + 3 + 3 = 9 columns; for l = 11 it has 22, with no products.
                            for (int j = 0; j < l; j++)
                                for (int k = j + 1; k < l; k++)
                                {
                                    var cross = new double[n]; for (int i = 0; i < n; i++) cross[i] = inputs[i][j] * inputs[i][k];
                                    auxX.Add(cross);
                                }
                        }

                        int auxL = auxX.Count;
                        // Needs more rows than auxiliary columns plus 2, otherwise the statistic
                        // stays NaN.
                        if (n > auxL + 2)
                        {
                            var auxMat = new double[n][];
                            for (int i = 0; i < n; i++)
                            {
                                auxMat[i] = new double[auxL];
                                for (int j = 0; j < auxL; j++) auxMat[i][j] = auxX[j][i];
                            }
                            // Squared residuals are scaled by their mean, as in Breusch-Pagan, so
                            // the auxiliary R² is unaffected by the scale of the residuals.
                            var mseArr = new double[n]; double sse2 = ssError / n;
                            for (int i = 0; i < n; i++)
                                mseArr[i] = (resArr[i] * resArr[i]) / sse2;
                            var auxOls = new OrdinaryLeastSquares() { UseIntercept = true };
                            var auxReg = auxOls.Learn(auxMat, mseArr);
                            double r2aux = auxReg.CoefficientOfDetermination(auxMat, mseArr, false);
                            // n·R²_aux against χ² with one degree of freedom per auxiliary column.
                            whiteStat = n * r2aux;
                            var dfw = auxL;
                            whiteP = 1.0 - new MathNet.Numerics.Distributions.ChiSquared(dfw).CumulativeDistribution(whiteStat);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute White's test");
                    }
                }

                // ─── Null model AIC ───
                double nullModelMean = outputs.Average();
                // The intercept-only SSE is the centered total spread of y.
                var sseNull = outputs.Sum(v => Math.Pow(v - nullModelMean, 2.0));
                // The null-model AIC uses k = 1 and is stored as ReducedModelAIC next to the full
                // AIC.
                var aicNull = n * Math.Log(Math.Max(sseNull, 1e-15) / n) + 2.0; // k=1 for null

                // ─── Influential Observations ───
                var influential = new List<(int Index, double CooksD, double DFFITS, double Leverage, string Flags)>();
                // Rule-of-thumb cutoffs: Cook's D 4/n, |DFFITS| 2√((l + 1)/n), leverage 2(l +
                // 1)/n. For n = 40 and l = 3 they are 0.1, about 0.632 and 0.2.
                double cd2 = 4.0 / Math.Max(n, 1);
                double dfr = 2.0 * Math.Sqrt((double)(l + 1) / Math.Max(n, 1));
                double lev = 2.0 * (l + 1.0) / Math.Max(n, 1);
                for (int i = 0; i < n; i++)
                {
                    var flags = new List<string>();
                    if (cooksDist[i] > cd2) flags.Add($"Cook's D > {Math.Round(cd2, 3)}");
                    if (Math.Abs(dffits[i]) > dfr) flags.Add($"|DFFITS| > {Math.Round(dfr, 3)}");
                    if (leverage[i] > lev) flags.Add($"Leverage > {Math.Round(lev, 3)}");
                    if (Math.Abs(standardizedResiduals[i]) > 3.0) flags.Add("|Std.Resid| > 3");
                    // Rows are reported with a 1-based index, and every exceeded cutoff is joined
                    // into one flag string.
                    if (flags.Count > 0) influential.Add((i + 1, cooksDist[i], dffits[i], leverage[i], string.Join("; ", flags)));
                }

                // ─── Multicollinearity (Condition Number / Condition Index) ───
                double conditionNumber = double.NaN;
                double[]? conditionIndices = null;
                // Condition indices are computed only when ComputeVIF is set, and the variance
                // decomposition below also depends on them.
                if (parameter.ComputeVIF)
                {
                    try
                    {
                        // Eigenvalues of the unscaled XᵀX, intercept column included, as real
                        // parts sorted in descending order.
                        var eigenVals = XtX.Evd(Symmetricity.Unknown).EigenValues.Select(c => c.Real).OrderByDescending(v => v).ToArray();
                        double maxEig = eigenVals[0];
                        // κ = √(λmax/λmin), for example λ = 100 and 1 give 10. A non-positive
                        // smallest eigenvalue gives NaN.
                        conditionNumber = maxEig > 0 && eigenVals.Last() > 0
                            ? Math.Sqrt(maxEig / eigenVals.Last()) : double.NaN;
                        // The condition index of each eigenvalue is √(λmax/λ); non-positive
                        // eigenvalues get 0.
                        conditionIndices = eigenVals.Select(e => e > 0 ? Math.Sqrt(maxEig / e) : 0.0).ToArray();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute condition indices");
                    }
                }

                // ─── Eta-Squared, Omega-Squared ───
                double etaSq = ssTotal > 0 ? ssModel / ssTotal : double.NaN;
                // η² = SS_model/SS_total, and ω² = (SS_model − df·MSE)/(SS_total + MSE). Example:
                // 60, 100, 2 and 5 give η² = 0.6 and ω² = 50/105 ≈ 0.476.
                double omegaSq = ssTotal > 0 && mse > 0
                    ? (ssModel - dfModel * mse) / (ssTotal + mse) : double.NaN;

                // Partial η² from Type III SS: SS_j / (SS_j + SS_error)
                double[]? partialEtaSqData = null;
                // Partial η² uses each Type III SS against the residual SS; it is left null when
                // the ANOVA table is empty.
                if (anovaEntries.Count > 0 && dfError > 0)
                {
                    partialEtaSqData = new double[anovaEntries.Count];
                    for (int i = 0; i < anovaEntries.Count; i++)
                    {
                        double ssj = anovaEntries[i].SS;
                        // Example: SS_j = 10 and SSE = 40 give 10/50 = 0.2.
                        partialEtaSqData[i] = (ssj + ssError) > 0 ? ssj / (ssj + ssError) : 0;
                    }
                }

                // ─── Squared partial and semi-partial correlations from Type III SS ───
                double[]? partialCorrEta2 = null;
                double[]? semiPartialCorrEta2 = null;
                // The squared partial correlation is the same ratio as partial η², and the squared
                // semi-partial is SS_j/SS_total.
                if (parameter.ComputePartialCorrelations && l >= 1 && anovaEntries.Count > 0)
                {
                    partialCorrEta2 = new double[l];
                    semiPartialCorrEta2 = new double[l];
                    // Bounded by both l and the ANOVA row count, in case the ANOVA step stopped
                    // early.
                    for (int j = 0; j < l && j < anovaEntries.Count; j++)
                    {
                        double ssj = anovaEntries[j].SS;
                        partialCorrEta2[j] = (ssj + ssError) > 0 ? ssj / (ssj + ssError) : 0;
                        semiPartialCorrEta2[j] = ssTotal > 0 ? ssj / ssTotal : 0;
                    }
                }

                // ─── JZS Bayes factors per coefficient ───
                double[]? bayesFactors = null;
                if (parameter.ComputeBayesianBF && dfError > 0)
                {
                    bayesFactors = new double[coefficients.Length];
                    // No Bayes factor is computed for the intercept; its slot is NaN.
                    bayesFactors[0] = double.NaN;
                    for (int ci = 1; ci < coefficients.Length; ci++)
                    {
                        try
                        {
                            double tAbs = Math.Abs(tStats[ci]);
                            // Each coefficient's |t| is passed with one numerator degree of
                            // freedom and dfError.
                            bayesFactors[ci] = ComputeJZSBayesFactor(tAbs, 1, dfError);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Failed to compute Bayes factor for coefficient {Index}", ci);
                            bayesFactors[ci] = double.NaN;
                        }
                    }
                }

                // ─── Permutation test (permuting Y, comparing |t| per coefficient) ───
                double[]? permutationPValues = null;
                int permutationCount = 0;
                // The permutation test runs only when requested and n exceeds l + 2.
                if (parameter.PerformPermutationTest && n > l + 2)
                {
                    try
                    {
                        // The iteration count is clamped to [1000, 50000].
                        int permN = Math.Clamp(parameter.PermutationN, 1000, 50000);
                        permutationCount = permN;
                        permutationPValues = new double[coefficients.Length];
                        permutationPValues[0] = double.NaN;
                        // A fixed seed makes the permutation p-values repeatable from run to run.
                        var permRng = new Random(42);
                        var absT = tStats.Select(Math.Abs).ToArray();
                        var exceedCounts = new int[coefficients.Length];
                        // The same copy is reshuffled every iteration; a Fisher-Yates pass from
                        // any starting order still gives a uniformly random permutation.
                        var yPerm = (double[])outputs.Clone();
                        for (int iter = 0; iter < permN; iter++)
                        {
                            // Fisher-Yates shuffle
                            for (int i = n - 1; i > 0; i--)
                            {
                                int swapIdx = permRng.Next(i + 1);
                                (yPerm[i], yPerm[swapIdx]) = (yPerm[swapIdx], yPerm[i]);
                            }
                            try
                            {
                                // Respects an origin constraint but does not apply a nonzero fixed
                                // intercept shift.
                                var permModel = new OrdinaryLeastSquares() { UseIntercept = !constrainActive }.Learn(inputs, yPerm);
                                var permPred = permModel.Transform(inputs);
                                double permSse = 0;
                                for (int i = 0; i < n; i++)
                                    permSse += (yPerm[i] - permPred[i]) * (yPerm[i] - permPred[i]);
                                // The permuted MSE uses the full model's dfError.
                                double permMse = permSse / dfError;
                                // Permuting Y leaves the design unchanged, so this is the same
                                // inverse in every iteration.
                                var permInv = XtX.Inverse();
                                var permCoefs = new[] { permModel.Intercept }.Concat(permModel.Weights).ToArray();
                                for (int ci = 1; ci < coefficients.Length; ci++)
                                {
                                    // The diagonal index follows the same mapping as the Type III
                                    // rows: ci − 1 through the origin, ci otherwise.
                                    double permSe = Math.Sqrt(permMse * permInv[constrainActive ? ci - 1 : ci, constrainActive ? ci - 1 : ci]);
                                    double permT = permSe > 0 ? Math.Abs(permCoefs[ci] / permSe) : 0;
                                    // Counts permutations whose |t| reaches or exceeds the
                                    // observed |t| of that coefficient.
                                    if (permT >= absT[ci]) exceedCounts[ci]++;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "Failed to fit permutation iteration model");
                            }
                        }
                        // p = (count + 1)/(N + 1), which is never 0; for example 49 exceedances in
                        // 1000 iterations give 50/1001 ≈ 0.05.
                        for (int ci = 1; ci < coefficients.Length; ci++)
                            permutationPValues[ci] = (exceedCounts[ci] + 1.0) / (permN + 1.0);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to perform permutation test");
                        warnings.Add("Permutation test failed.");
                    }
                }

                // ─── Nested model tests (drop one predictor at a time) ───
                List<NestedModelTestEntry>? nestedTests = null;
                // Nested tests drop one column at a time and compare each reduced model with the
                // full one.
                if (parameter.ComputeNestedFTest && l >= 1)
                {
                    nestedTests = new List<NestedModelTestEntry>();
                    // Gaussian log-likelihood at the ML variance SSE/n: −n/2·ln(2π·SSE/n) − n/2.
                    double fullLogLik = -n / 2.0 * Math.Log(2.0 * Math.PI * ssError / n) - n / 2.0;
                    for (int j = 0; j < l; j++)
                    {
                        try
                        {
                            var reduced = Enumerable.Range(0, l).Where(idx => idx != j).ToList();
                            // The reduced fit uses OLS with an intercept; dropping the only column
                            // leaves an empty set with R² = 0.
                            double reducedR2 = reduced.Count > 0 ? FitSubsetR2(inputs, outputs, reduced) : 0;
                            double reducedSse = ssTotal * (1.0 - reducedR2);
                            // Single-column F = (SSE_reduced − SSE_full)/MSE on (1, dfError)
                            // degrees of freedom.
                            double nestedF = mse > 0 ? (reducedSse - ssError) / mse : 0;
                            double nestedFP = nestedF > 0 && dfError > 0
                                ? 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(1.0, dfError).CumulativeDistribution(nestedF)
                                : 1.0;
                            double reducedLogLik = -n / 2.0 * Math.Log(2.0 * Math.PI * reducedSse / n) - n / 2.0;
                            // LRT = n·ln(SSE_reduced/SSE_full); for example n = 20 and a ratio of
                            // 1.5 give about 8.11, tested against χ²(1).
                            double lrt = -2.0 * (reducedLogLik - fullLogLik);
                            double lrtP = lrt > 0
                                ? 1.0 - new MathNet.Numerics.Distributions.ChiSquared(1.0).CumulativeDistribution(lrt)
                                : 1.0;
                            // DeltaAIC is full minus reduced, so a negative value means the full
                            // model scores better.
                            double reducedAic = n * Math.Log(Math.Max(reducedSse, 1e-15) / n) + 2.0 * (reduced.Count + 1);
                            string droppedName = j < expandedNames.Count ? expandedNames[j] : $"X{j + 1}";
                            nestedTests.Add(new NestedModelTestEntry
                            {
                                DroppedPredictor = droppedName,
                                FStat = nestedF,
                                Df1 = 1,
                                Df2 = dfError,
                                FPValue = nestedFP,
                                LRT = lrt,
                                LRTPValue = lrtP,
                                DeltaR2 = r2 - reducedR2,
                                DeltaAIC = aic - reducedAic
                            });
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Failed to compute nested model F-test for predictor");
                        }
                    }
                }

                // ─── Jarque-Bera normality test on residuals ───
                double jbStat = double.NaN, jbP = double.NaN, skewness = double.NaN, kurtosis = double.NaN;
                // Jarque-Bera needs at least 8 residuals.
                if (parameter.ComputeJarqueBera && n >= 8)
                {
                    try
                    {
                        double resMean = resArr.Average();
                        double m2 = 0, m3 = 0, m4 = 0;
                        for (int i = 0; i < n; i++)
                        {
                            double dev = resArr[i] - resMean;
                            double dev2 = dev * dev;
                            m2 += dev2;
                            m3 += dev2 * dev;
                            m4 += dev2 * dev2;
                        }
                        // Population (1/n) central moments of the residuals.
                        m2 /= n;
                        m3 /= n;
                        m4 /= n;
                        // Zero residual variance gives skewness 0 and kurtosis 3, hence JB = 0.
                        skewness = m2 > 0 ? m3 / Math.Pow(m2, 1.5) : 0;
                        kurtosis = m2 > 0 ? m4 / (m2 * m2) : 3.0;
                        double excessKurtosis = kurtosis - 3.0;
                        // JB = n/6·(S² + (K − 3)²/4); for example n = 60, S = 0.5 and K = 4 give
                        // 10·0.5 = 5, tested against χ²(2).
                        jbStat = n / 6.0 * (skewness * skewness + excessKurtosis * excessKurtosis / 4.0);
                        jbP = 1.0 - new MathNet.Numerics.Distributions.ChiSquared(2.0).CumulativeDistribution(jbStat);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Jarque-Bera test");
                    }
                }

                // ─── Tolerance (1 / VIF) and variance decomposition proportions ───
                double[]? tolerance = null;
                double[][]? varDecompProportions = null;
                if (vif.Length != 0)
                {
                    // Tolerance is 1/VIF, so an infinite VIF gives 0.
                    tolerance = vif.Select(v => v > 0 ? 1.0 / v : 0.0).ToArray();
                }
                // Requires conditionIndices, so it runs only when ComputeVIF also succeeded.
                if (parameter.ComputeConditionIndex && conditionIndices != null)
                {
                    try
                    {
                        // Eigenvalues are used here in the decomposition's own order, which can
                        // differ from the descending order of conditionIndices.
                        var evd = XtX.Evd(Symmetricity.Unknown);
                        var eigVecs = evd.EigenVectors;
                        var eigVals = evd.EigenValues.Select(c => c.Real).ToArray();
                        int dimCount = eigVals.Length;
                        varDecompProportions = new double[dimCount][];
                        for (int r = 0; r < dimCount; r++)
                        {
                            varDecompProportions[r] = new double[dimCount];
                            double rowSum = 0;
                            for (int c = 0; c < dimCount; c++)
                            {
                                // φ_rc = v_rc²/λ_c is eigen-dimension c's share in the variance of
                                // design column r; non-positive eigenvalues contribute 0.
                                double phi = eigVals[c] > 0 ? eigVecs[r, c] * eigVecs[r, c] / eigVals[c] : 0;
                                varDecompProportions[r][c] = phi;
                                rowSum += phi;
                            }
                            // Each row is normalised to sum to 1, so row r reads as proportions of
                            // coefficient r's variance.
                            if (rowSum > 0)
                            {
                                for (int c = 0; c < dimCount; c++)
                                    varDecompProportions[r][c] /= rowSum;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute variance decomposition proportions");
                    }
                }

                // ─── Externally studentized residuals ───
                var externallyStudentized = new double[n];
                try
                {
                    for (int i = 0; i < n; i++)
                    {
                        double hii = leverage[i];
                        double oneMinusH = Math.Max(1.0 - hii, 1e-12);
                        // Deleted variance s²_(i) = (df·MSE − e²/(1 − h))/(df − 1). Example: df =
                        // 10, MSE = 2, e = 2, h = 0.5 give (20 − 8)/9 ≈ 1.333 and t = 2/√(0.667) ≈
                        // 2.449.
                        double s2Deleted = dfError > 1
                            ? (dfError * mse - resArr[i] * resArr[i] / oneMinusH) / (dfError - 1)
                            : mse;
                        // A non-positive deleted variance falls back to the internally
                        // standardized residual.
                        externallyStudentized[i] = s2Deleted > 0
                            ? resArr[i] / Math.Sqrt(s2Deleted * oneMinusH)
                            : standardizedResiduals[i];
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute externally studentized residuals");
                    // On failure the array refers to the same array as the standardized residuals.
                    externallyStudentized = standardizedResiduals;
                }

                // ─── Cook's D cutoff: median of F(p, df_error) ───
                double cooksDCutoffF = double.NaN;
                try
                {
                    // Median of F(l + 1, dfError), an alternative Cook's D cutoff to 4/n.
                    cooksDCutoffF = new MathNet.Numerics.Distributions.FisherSnedecor(l + 1, Math.Max(dfError, 1)).InverseCumulativeDistribution(0.5);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute Cook's D F-quantile cutoff");
                }

                // ─── Heteroscedasticity-consistent (robust) standard errors ───
                if (parameter.ComputeRobustSE)
                {
                    // Sandwich covariance (XᵀX)⁻¹·Σw_i·x_i·x_iᵀ·(XᵀX)⁻¹, with a per-row weight
                    // that depends on the variant.
                    try
                    {
                        var xtxInvRobust = XtX.Inverse();
                        var meat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(l + 1, l + 1);
                        // An unset variant defaults to "HC3". An unrecognised name also takes the
                        // default branch, which is the HC3 weight.
                        string variant = parameter.RobustSEVariant ?? "HC3";
                        for (int i = 0; i < n; i++)
                        {
                            double hii = leverage[i];
                            double e2 = resArr[i] * resArr[i];
                            double weight;
                            // Weights: HC0 e², HC1 e²·n/df, HC2 e²/(1 − h), HC3 e²/(1 − h)².
                            // Example: e = 1 and h = 0.5 give 2 for HC2 and 4 for HC3.
                            switch (variant)
                            {
                                case "HC0":
                                    weight = e2;
                                    break;
                                case "HC1":
                                    weight = e2 * n / dfError;
                                    break;
                                case "HC2":
                                    weight = e2 / Math.Max(1.0 - hii, 1e-12);
                                    break;
                                case "HC4":
                                    // The HC4 exponent is min(4, h·n/(l + 1)); for example h =
                                    // 0.5, n = 20 and l = 1 give 4, so the weight is 1/0.5⁴ = 16.
                                    double hc4Exponent = Math.Min(4.0, hii * n / (l + 1));
                                    weight = e2 / Math.Pow(Math.Max(1.0 - hii, 1e-12), hc4Exponent);
                                    break;
                                default:
                                    weight = e2 / Math.Max((1.0 - hii) * (1.0 - hii), 1e-12);
                                    break;
                            }
                            var row = Xmat.Row(i);
                            // Adds the row's outer product scaled by its weight to the meat
                            // matrix.
                            meat += row.OuterProduct(row).Multiply(weight);
                        }
                        // Square roots of the diagonal give the robust SEs; non-positive entries
                        // become 0.
                        robustSeValues = xtxInvRobust.Multiply(meat).Multiply(xtxInvRobust).Diagonal()
                            .Select(v => v > 0 ? Math.Sqrt(v) : 0.0).ToArray();
                        robustTStats = new double[coefficients.Length];
                        robustPValues = new double[coefficients.Length];
                        for (int ci = 0; ci < coefficients.Length; ci++)
                        {
                            // Robust t and p use the same dfError Student-t as the classical ones.
                            // The entry's RobustSE_HC3 field holds whichever variant ran.
                            robustTStats[ci] = robustSeValues[ci] > 0 ? coefficients[ci] / robustSeValues[ci] : 0.0;
                            robustPValues[ci] = robustSeValues[ci] > 0
                                ? 2.0 * (1.0 - studentT.CumulativeDistribution(Math.Abs(robustTStats[ci])))
                                : double.NaN;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute robust SE ({Variant})", parameter.RobustSEVariant ?? "HC3");
                        warnings.Add((parameter.RobustSEVariant ?? "HC3") + " Robust SE computation failed.");
                    }
                }

                // ─── Predictor correlation matrix ───
                double[][]? predictorCorr = null;
                List<string>? predictorCorrNames = null;
                // The predictor correlation matrix is built only when requested and there are at
                // least two columns.
                if (parameter.ShowCorrelationMatrix && l >= 2)
                {
                    predictorCorr = new double[l][];
                    predictorCorrNames = new List<string>();
                    for (int j = 0; j < l; j++)
                        predictorCorrNames.Add(j < expandedNames.Count ? expandedNames[j] : $"X{j + 1}");

                    var colMeans = new double[l];
                    var colSds = new double[l];
                    for (int j = 0; j < l; j++)
                    {
                        double sum = 0;
                        for (int i = 0; i < n; i++) sum += inputs[i][j];
                        colMeans[j] = sum / n;
                        double ss = 0;
                        for (int i = 0; i < n; i++) ss += (inputs[i][j] - colMeans[j]) * (inputs[i][j] - colMeans[j]);
                        // Sample SD with divisor n − 1; a single row uses 1.
                        colSds[j] = n > 1 ? Math.Sqrt(ss / (n - 1)) : 1.0;
                    }
                    for (int a = 0; a < l; a++)
                    {
                        predictorCorr[a] = new double[l];
                        for (int b = 0; b < l; b++)
                        {
                            if (a == b)
                            {
                                predictorCorr[a][b] = 1.0;
                            }
                            else
                            {
                                double cov = 0;
                                for (int i = 0; i < n; i++)
                                    cov += (inputs[i][a] - colMeans[a]) * (inputs[i][b] - colMeans[b]);
                                cov /= n - 1;
                                // Pearson r = cov/(sd_a·sd_b); a constant column gives 0 off the
                                // diagonal.
                                predictorCorr[a][b] = colSds[a] > 0 && colSds[b] > 0 ? cov / (colSds[a] * colSds[b]) : 0;
                            }
                        }
                    }
                }

                // ─── Coefficient covariance matrix: MSE × (XᵀX)⁻¹ ───
                double[][]? covarianceMatrixBeta = null;
                if (parameter.ShowCovarianceMatrix)
                {
                    try
                    {
                        // MSE·(XᵀX)⁻¹ includes the intercept row and column whenever the design
                        // has an intercept column.
                        var covMat = XtX.Inverse().Multiply(mse);
                        int dim = covMat.RowCount;
                        covarianceMatrixBeta = new double[dim][];
                        for (int a = 0; a < dim; a++)
                        {
                            covarianceMatrixBeta[a] = new double[dim];
                            for (int b = 0; b < dim; b++)
                                covarianceMatrixBeta[a][b] = covMat[a, b];
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute coefficient covariance matrix");
                    }
                }

                // ─── Q-Q Plot Data and Residuals vs Fitted ───
                // Normal quantiles at p=(i+0.5)/n paired with the sorted standardized residuals
                List<(double TheoreticalQuantile, double Residual)>? qqData = null;
                List<(double Fitted, double Residual)>? residVsFitted = null;
                if (parameter.ShowResidualPlotData)
                {
                    var sortedStdRes = Enumerable.ToArray(Enumerable.OrderBy(standardizedResiduals, v => v));
                    qqData = [];
                    for (int i = 0; i < n; i++)
                    {
                        // Plotting positions (i + 0.5)/n; for n = 4 they are 0.125, 0.375, 0.625
                        // and 0.875, giving quantiles of about −1.15, −0.32, 0.32 and 1.15.
                        double p = (i + 0.5) / n;
                        double theoretical = new MathNet.Numerics.Distributions.Normal(0.0, 1.0)
                            .InverseCumulativeDistribution(p);
                        qqData.Add((theoretical, sortedStdRes[i]));
                    }

                    residVsFitted = new List<(double Fitted, double Residual)>();
                    // Residual-versus-fitted pairs keep the original row order.
                    for (int i = 0; i < n; i++)
                        residVsFitted.Add((predicted[i], resArr[i]));
                }

                // ─── Lambda Curve (Ridge/LASSO/ElasticNet — hold-out evaluation) ───
                List<(double Lambda, double HoldOutMse)>? lambdaCurve = null;
                double optimalLambda = double.NaN;
                // Only Ridge, LASSO and ElasticNet reach the curve; other methods leave it null
                // and get the earlier warning.
                if (parameter.ShowLambdaCurve && parameter.Method != RegressionMethod.OLS && parameter.Method != RegressionMethod.WLS && parameter.Method != RegressionMethod.Robust)
                {
                    if (parameter.Method == RegressionMethod.Ridge || parameter.Method == RegressionMethod.LASSO || parameter.Method == RegressionMethod.ElasticNet)
                    {
                        try
                        {
                            System.Random rngCV;
                            lambdaCurve = [];
                            // 20 λ values log-spaced from 10^-4 upwards in steps of 10^0.4
                            var lambdas = new double[20];
                            // 20 log-spaced λ values from 10^−4 up to 10^3.6 (about 3981), in
                            // steps of 10^0.4.
                            for (int i = 0; i < 20; i++)
                                lambdas[i] = Math.Pow(10.0, -4.0 + i * 0.4);
                            // Pick the λ with the lowest average hold-out MSE
                            double minMse = double.MaxValue;
                            foreach (double lam in lambdas)
                            {
                                double holdOutMse = 0;
                                int holdOutCount = 0;
                                // K-fold CV (K=5, fixed seed) per λ
                                int kFolds = Math.Min(5, n);
                                int foldLen = n / kFolds;
                                // Re-seeding for each λ gives every λ the same shuffle and folds,
                                // so their MSEs are compared on identical splits.
                                rngCV = new Random(42);
                                var allIndicesShuffled = Enumerable.Range(0, n).OrderBy(_ => rngCV.Next()).ToArray();
                                for (int foldIdx = 0; foldIdx < kFolds; foldIdx++)
                                {
                                    int fold = foldIdx + 1;
                                    int start = foldIdx * foldLen;
                                    int end = fold == kFolds ? n : start + foldLen;
                                    var testIdx = allIndicesShuffled.Skip(start).Take(end - start).ToList();
                                    var trainIdx = allIndicesShuffled.Except(testIdx).ToList();
                                    // Folds that leave fewer than 2 training rows are skipped.
                                    if (trainIdx.Count < 2) continue;
                                    var trainX = Enumerable.ToArray(Enumerable.Select(trainIdx, i => inputs[i]));
                                    var trainY = Enumerable.ToArray(Enumerable.Select(trainIdx, i => outputs[i]));
                                    var testX = Enumerable.ToArray(Enumerable.Select(testIdx, i => inputs[i]));
                                    var testY = Enumerable.ToArray(Enumerable.Select(testIdx, i => outputs[i]));
                                    try
                                    {
                                        // Use the regularized solvers directly so λ and alpha take effect.
                                        RegressionFitResult? curveFit = null;
                                        if (parameter.Method == RegressionMethod.Ridge)
                                        {
                                            curveFit = RegressionSolvers.FitRidge(trainX, trainY, lam);
                                        }
                                        else if (parameter.Method == RegressionMethod.LASSO)
                                        {
                                            curveFit = RegressionSolvers.FitLASSO(trainX, trainY, lam);
                                        }
                                        else // ElasticNet
                                        {
                                            curveFit = RegressionSolvers.FitElasticNet(trainX, trainY, lam, parameter.ElasticNetAlpha);
                                        }
                                        if (curveFit != null)
                                        {
                                            foreach (int ti in Enumerable.Range(0, testY.Length))
                                            {
                                                // The held-out prediction is intercept + w·x, over
                                                // the shorter of the weight and row lengths.
                                                double pred = curveFit.Intercept;
                                                for (int j = 0; j < curveFit.Weights.Length && j < testX[ti].Length; j++)
                                                    pred += curveFit.Weights[j] * testX[ti][j];
                                                holdOutMse += Math.Pow(testY[ti] - pred, 2.0);
                                                holdOutCount++;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogDebug(ex, "Failed to fit lambda curve CV fold");
                                    }
                                }
                                // A λ with no held-out predictions gets MaxValue and can only
                                // become optimal if every λ did.
                                double lamMse = holdOutCount > 0 ? holdOutMse / holdOutCount : double.MaxValue;
                                lambdaCurve.Add((lam, lamMse));
                                // A strict < keeps the smaller λ on ties. optimalLambda is only
                                // reported; the main fit above used parameter.Lambda.
                                if (lamMse < minMse) { minMse = lamMse; optimalLambda = lam; }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogDebug(ex, "Failed to compute lambda curve");
                        }
                    }
                }

                // ─── Reproduction Code ───
                string? rCodeLocal = null;
                string? pythonCodeLocal = null;
                // The R and Python snippets restate the model as a plain OLS formula over the
                // current names.
                if (parameter.ShowReproductionCode)
                {
                    // Predictors are the base expanded names joined by " + ", or the single XName
                    // (or "X") when there are none.
                    string predictors = string.Join(" + ",
                        expandedNames.Count > 0 ? expandedNames : new List<string> { parameter.XName ?? "X" });
                    string yName = parameter.YName ?? "Y";
                    // Non-OLS methods are tagged in a comment, because the emitted lm call fits
                    // plain OLS.
                    string methodComment = parameter.Method != RegressionMethod.OLS ? $"  # Method: {parameter.Method}" : "";

                    var rSb = new StringBuilder();
                    rSb.AppendLine("# R Reproduction Code");
                    rSb.AppendLine("library(car)");
                    rSb.AppendLine("library(lmtest)");
                    rSb.AppendLine();
                    // InvariantCulture keeps '.' as the decimal separator in the emitted code.
                    rSb.AppendLine(CultureInfo.InvariantCulture,
                        $"model <- lm({yName} ~ {predictors}, data = df){methodComment}");
                    rSb.AppendLine("summary(model)");
                    // The level is the confidence percentage as a fraction, for example 95 becomes
                    // 0.95.
                    rSb.AppendLine(CultureInfo.InvariantCulture,
                        $"confint(model, level = {parameter.ConfidenceLevel / 100.0})");

                    if (l >= 2)
                        rSb.AppendLine("car::vif(model)  # VIF");
                    rSb.AppendLine("lmtest::bptest(model)  # Breusch-Pagan");
                    rSb.AppendLine("lmtest::dwtest(model)  # Durbin-Watson");
                    rSb.AppendLine("lmtest::resettest(model, power = 2:3)  # RESET");
                    rSb.AppendLine("car::influencePlot(model)  # Influence diagnostics");
                    rSb.AppendLine("tseries::jarque.bera.test(resid(model))  # Jarque-Bera");
                    if (parameter.ComputeRobustSE)
                        rSb.AppendLine(CultureInfo.InvariantCulture,
                            $"lmtest::coeftest(model, vcov = sandwich::vcovHC(model, type = \"{parameter.RobustSEVariant ?? "HC3"}\"))");
                    if (parameter.ComputePartialCorrelations)
                        rSb.AppendLine("ppcor::spcor.test(...)  # Semi-partial correlations");
                    if (parameter.ComputeNestedFTest)
                        rSb.AppendLine("# Nested F-test: anova(reduced_model, full_model)");

                    rCodeLocal = rSb.ToString();

                    var pySb = new StringBuilder();
                    pySb.AppendLine("# Python Reproduction Code");
                    pySb.AppendLine("import statsmodels.formula.api as smf");
                    pySb.AppendLine("import statsmodels.stats.diagnostic as smd");
                    pySb.AppendLine("from scipy import stats");
                    pySb.AppendLine();
                    pySb.AppendLine(CultureInfo.InvariantCulture,
                        $"model = smf.ols('{yName} ~ {predictors}', data=df).fit()");
                    pySb.AppendLine("print(model.summary())");
                    // The Python call takes the complementary alpha, for example 0.05 for 95.
                    pySb.AppendLine(CultureInfo.InvariantCulture,
                        $"print(model.conf_int(alpha={1.0 - parameter.ConfidenceLevel / 100.0}))");
                    pySb.AppendLine("# Breusch-Pagan");
                    pySb.AppendLine("smd.het_breuschpagan(model.resid, model.model.exog)");
                    pySb.AppendLine("# Durbin-Watson");
                    pySb.AppendLine("from statsmodels.stats.stattools import durbin_watson");
                    pySb.AppendLine("durbin_watson(model.resid)");
                    pySb.AppendLine("# Jarque-Bera");
                    pySb.AppendLine("stats.jarque_bera(model.resid)");
                    if (parameter.ComputeRobustSE)
                        pySb.AppendLine(CultureInfo.InvariantCulture,
                            $"model_hc = smf.ols('{yName} ~ {predictors}', data=df).fit(cov_type='{parameter.RobustSEVariant ?? "HC3"}')");

                    pythonCodeLocal = pySb.ToString();
                }

                // ─── Omnibus summary table (F, DW, BP, RESET, HC, GQ, White, JB, Power) ───
                var omnibusSummary = new List<(string Test, string Statistic, double Value, double PValue, string Assessment)>();
                // The F row is always present; the p-value is compared with parameter.Alpha.
                omnibusSummary.Add(("F-test (overall)", "F", fStatistic, fTestPValue, fTestPValue < parameter.Alpha ? "Significant" : "Not significant"));
                // DW is judged on 1.5–2.5 here, and the Breusch-Pagan row on p ≥ 0.05.
                omnibusSummary.Add(("Durbin-Watson", "DW", durbinWatson, double.NaN, durbinWatson >= 1.5 && durbinWatson <= 2.5 ? "OK" : "Warning"));
                omnibusSummary.Add(("Breusch-Pagan", "χ²", bpStat, bpP, bpP >= 0.05 ? "OK" : "Heteroscedasticity"));
                // Optional tests are listed only when their statistic is not NaN, meaning they ran
                // and succeeded.
                if (!double.IsNaN(resetFStat))
                    omnibusSummary.Add(("RESET (Ramsey)", "F", resetFStat, resetP, resetP >= 0.05 ? "OK" : "Misspecification"));
                if (!double.IsNaN(harveyT))
                    omnibusSummary.Add(("Harvey-Collier", "t", harveyT, harveyP, harveyP >= 0.05 ? "OK" : "Non-linearity"));
                if (!double.IsNaN(gqF))
                    omnibusSummary.Add(("Goldfeld-Quandt", "F", gqF, gqP, gqP >= 0.05 ? "OK" : "Heteroscedasticity"));
                if (!double.IsNaN(whiteStat))
                    omnibusSummary.Add(("White's Test", "χ²", whiteStat, whiteP, whiteP >= 0.05 ? "OK" : "Heteroscedasticity"));
                if (!double.IsNaN(jbStat))
                    omnibusSummary.Add(("Jarque-Bera", "JB", jbStat, jbP, jbP >= 0.05 ? "OK" : "Non-normal residuals"));
                if (!double.IsNaN(postHocPower))
                    omnibusSummary.Add(("Post-hoc Power", "1−β", postHocPower, double.NaN, postHocPower >= 0.8 ? "OK" : postHocPower >= 0.5 ? "Warning" : "Low"));

                // ─── APA Format ───
                string? apaText = null;
                if (parameter.ShowAPAFormat)
                {
                    // p below 0.001 prints as "< .001", otherwise as "=" with three decimals.
                    string pStr = fTestPValue < 0.001 ? "< .001" : $"= {Math.Round(fTestPValue, 3)}";
                    // The "Adj. R²" figure is predR2, the predictor-penalised R² from above.
                    apaText = $"F({dfModel}, {dfError}) = {Math.Round(fStatistic, 2)}, p {pStr}, " +
                              $"R² = {Math.Round(r2, 3)}, Adj. R² = {Math.Round(predR2, 3)}";
                    if (!double.IsNaN(postHocPower)) apaText += $", power = {Math.Round(postHocPower, 2)}";
                    // Include significant predictors
                    var sigPreds = new List<string>();
                    // A NaN p-value is never below Alpha, so coefficients with a zero SE never
                    // appear as significant.
                    for (int ci = 1; ci < coefficients.Length && ci < pValues.Length; ci++)
                    {
                        if (pValues[ci] < parameter.Alpha)
                        {
                            string pn = ci - 1 < expandedNames.Count ? expandedNames[ci - 1] : $"X{ci}";
                            string pVal = pValues[ci] < 0.001 ? "< .001" : $"= {Math.Round(pValues[ci], 3)}";
                            sigPreds.Add($"{pn} (β = {Math.Round(coefficients[ci], 3)}, p {pVal})");
                        }
                    }
                    if (sigPreds.Count > 0)
                        apaText += ". Significant predictors: " + string.Join(", ", sigPreds);
                    apaText += ".";
                }

                // ─── Assumption Check Summary Table ───
                var assumptionChecks = new List<AssumptionCheck>();
                assumptionChecks.Add(new AssumptionCheck
                {
                    Assumption = "Linearity",
                    Test = "Visual (Residuals vs Fitted)",
                    Status = "Check Plot",
                    Detail = "Inspect residual plot for patterns"
                });
                // A placeholder that the normality step after the entry fills in; it stays
                // "Pending" when normality tests are off.
                assumptionChecks.Add(new AssumptionCheck
                {
                    Assumption = "Normality of Residuals",
                    Test = "Shapiro-Wilk (computed below)",
                    Status = "Pending",
                    Detail = "Updated after normality tests"
                });
                // Tiers: p ≥ 0.05 OK, 0.01 ≤ p < 0.05 Warning, p < 0.01 Violated.
                assumptionChecks.Add(new AssumptionCheck
                {
                    Assumption = "Homoscedasticity",
                    Test = $"Breusch-Pagan (p={Math.Round(bpP, 4)})",
                    Status = bpP >= 0.05 ? "OK" : bpP >= 0.01 ? "Warning" : "Violated",
                    Detail = bpP < 0.05 ? "Consider WLS or HC3 standard errors" : "Constant variance OK"
                });
                assumptionChecks.Add(new AssumptionCheck
                {
                    Assumption = "Independence",
                    Test = $"Durbin-Watson (DW={Math.Round(durbinWatson, 3)})",
                    Status = durbinWatson >= 1.5 && durbinWatson <= 2.5 ? "OK" : "Warning",
                    Detail = durbinWatson < 1.5 ? "Positive autocorrelation" : durbinWatson > 2.5 ? "Negative autocorrelation" : "No autocorrelation"
                });
                // An empty VIF array passes All(), so models without predictors report OK with a
                // max of 0.
                assumptionChecks.Add(new AssumptionCheck
                {
                    Assumption = "No Multicollinearity",
                    Test = $"VIF (max={Math.Round(vif.Length > 0 ? vif.Max() : 0, 1)})",
                    Status = vif.All(v => v <= 5.0) ? "OK" : vif.Any(v => v > 10.0) ? "Violated" : "Warning",
                    Detail = vif.Any(v => v > 10.0) ? "Severe multicollinearity" : vif.Any(v => v > 5.0) ? "Moderate multicollinearity" : "VIF values acceptable"
                });
                if (!double.IsNaN(jbP))
                    assumptionChecks.Add(new AssumptionCheck
                    {
                        Assumption = "Normality (Jarque-Bera)",
                        Test = $"JB = {Math.Round(jbStat, 2)}, p = {Math.Round(jbP, 4)}",
                        Status = jbP >= 0.05 ? "OK" : jbP >= 0.01 ? "Warning" : "Violated",
                        Detail = jbP < 0.05 ? $"Skewness = {Math.Round(skewness, 3)}, Kurtosis = {Math.Round(kurtosis, 3)} — non-normal" : "Residuals approximately normal"
                    });
                if (!double.IsNaN(resetFStat))
                    assumptionChecks.Add(new AssumptionCheck
                    {
                        Assumption = "Functional Form",
                        Test = $"RESET (p={Math.Round(resetP, 4)})",
                        Status = resetP >= 0.05 ? "OK" : resetP >= 0.01 ? "Warning" : "Violated",
                        Detail = resetP < 0.05 ? "Model may be misspecified — consider higher-order terms" : "Functional form OK"
                    });
                // Condition number tiers: below 30 OK, below 100 Warning, otherwise Violated.
                if (!double.IsNaN(conditionNumber))
                    assumptionChecks.Add(new AssumptionCheck
                    {
                        Assumption = "Condition Number",
                        Test = $"κ = {Math.Round(conditionNumber, 1)}",
                        Status = conditionNumber < 30 ? "OK" : conditionNumber < 100 ? "Warning" : "Violated",
                        Detail = conditionNumber >= 100 ? "Severe multicollinearity (κ ≥ 100)" : conditionNumber >= 30 ? "Moderate collinearity" : "Condition number acceptable"
                    });

                // DFn holds dfError, and CalculateFunctionPoints reads it as the degrees of
                // freedom for its t and F bands.
                var entry = new LinearRegressionResultEntry()
                {
                    Regression = regression,
                    R2 = r2,
                    AdjustedR2 = predR2,
                    PredictedR2 = predictedR2,
                    ResidualSD = residualSD,
                    StandardErrorEstimate = stdErrorEstimate,
                    StandardErrors = stdErrors,
                    TStatistics = tStats,
                    PValues = pValues,
                    ConfidenceIntervals = cis,
                    StandardizedBetas = stdBetas,
                    FStatistic = fStatistic,
                    FTestPValue = fTestPValue,
                    GroupName = group,
                    PredictorCoding = codingLocal,
                    DFd = dfModel,
                    DFn = dfError,
                    N = n,
                    Residuals = resArr,
                    FittedValues = fittedValues,
                    StandardizedResiduals = standardizedResiduals,
                    Leverage = leverage,
                    CooksDistance = cooksDist,
                    DFFITS = dffits,
                    DFBETAS = dfbetas,
                    VIF = vif,
                    AIC = aic,
                    BIC = bic,
                    DurbinWatsonStatistic = durbinWatson,
                    BreuschPaganStatistic = bpStat,
                    BreuschPaganPValue = bpP,
                    PredictionIntervalLower = predLower,
                    PredictionIntervalUpper = predUpper,
                    AnovaTypeIII = anovaEntries,
                    ExpandedEstimates = expandedEstimates,
                    LsMeans = lsMeanEntries,
                    PRESSResiduals = pressResiduals,
                    CV_RMSE = cvRmse,
                    CV_R2 = cvR2,
                    CV_MAE = cvMae,
                    CV_K = kFold,
                    RelativeImportance = relativeImportance,
                    AssumptionChecks = assumptionChecks,
                    EquationLaTeX = latex,
                    PartialPlots = partialPlots,
                    BootstrapCIs = bootstrapCIs,
                    BootstrapCoefficients = bootstrapCoeffs,
                    RobustSE_HC3 = robustSeValues,
                    RobustTStats = robustTStats,
                    RobustPValues = robustPValues,
                    PostHocPower = postHocPower,
                    RESETFStat = resetFStat,
                    RESETPValue = resetP,
                    HarveyCollierT = harveyT,
                    HarveyCollierP = harveyP,
                    GoldfeldQuandtF = gqF,
                    GoldfeldQuandtP = gqP,
                    WhiteTestStat = whiteStat,
                    WhiteTestP = whiteP,
                    ConditionNumber = conditionNumber,
                    ConditionIndices = conditionIndices,
                    EtaSquared = etaSq,
                    OmegaSquared = omegaSq,
                    PartialEtaSquared = partialEtaSqData,
                    QQPlotData = qqData,
                    ResidualVsFitted = residVsFitted,
                    LambdaCurve = lambdaCurve,
                    OptimalLambda = optimalLambda,
                    FullModelAIC = aic,
                    ReducedModelAIC = aicNull,
                    InfluentialObs = influential,
                    OmnibusSummary = omnibusSummary,
                    RCode = rCodeLocal,
                    PythonCode = pythonCodeLocal,
                    APAText = apaText,
                    ValidationWarnings = warnings,
                    PartialCorrelationsSq = partialCorrEta2,
                    SemiPartialCorrelationsSq = semiPartialCorrEta2,
                    BayesFactors = bayesFactors,
                    PermutationPValues = permutationPValues,
                    PermutationCount = permutationCount,
                    NestedModelTests = nestedTests,
                    JarqueBeraStatistic = jbStat,
                    JarqueBeraPValue = jbP,
                    ResidualSkewness = skewness,
                    ResidualKurtosis = kurtosis,
                    Tolerance = tolerance,
                    VarDecompProportions = varDecompProportions,
                    ExternallyStudentizedResiduals = externallyStudentized,
                    CooksDCutoffF = cooksDCutoffF,
                    RobustSEVariant = parameter.RobustSEVariant ?? "HC3",
                    PredictorCorrelationMatrix = predictorCorr,
                    PredictorCorrelationNames = predictorCorrNames,
                    CovarianceMatrixBeta = covarianceMatrixBeta
                };
                // The entry is added before the normality step, which then updates it in place.
                result.GroupResults.Add(entry);

                // Normality tests on the raw residuals; updates the normality assumption check.
                if (parameter.PerformNormalDistributionTests)
                {
                    // Normality tests run on the raw residuals, not the standardized ones.
                    var residualsNorm = residualsV.ToArray();
                    NormalDistributionTestResult normalDistributionTestResult = new NormalDistributionTestResult();
                    NormalDistributionTestComputation.Compute(new NormalDistributionTestParameter()
                    {
                        Alpha = parameter.Alpha,
                        Residuals = residualsNorm
                    }, normalDistributionTestResult, _logger);
                    // The group name is copied so the normality result can be matched to its
                    // group.
                    normalDistributionTestResult.GroupName = group;
                    entry.NormalDistributionTestResult = normalDistributionTestResult;

                    // Finds the placeholder row by its exact Assumption text, so renaming either
                    // string breaks the link.
                    var normalityCheck = entry.AssumptionChecks?.Find(c => c.Assumption == "Normality of Residuals");
                    if (normalityCheck != null)
                    {
                        bool past  = entry.NormalDistributionTestResult.ShapiroWilksPassed;
                        double pS = entry.NormalDistributionTestResult.ShapiroWilksPValue;
                        normalityCheck.Test   = $"Shapiro-Wilk (p={Math.Round(pS, 4)})";
                        // Passing is judged by the normality result itself; a failure is a Warning
                        // at p ≥ 0.01, otherwise Violated.
                        normalityCheck.Status = past ? "OK" : pS >= 0.01 ? "Warning" : "Violated";
                        normalityCheck.Detail = past ? "Residuals approximately normal" : "Consider robust regression or transformation";
                    }
                }
            } // end foreach group

            // Function-point curve and confidence bands per group
            CalculateFunctionPoints(parameter.XYTuples, result, parameter.Alpha);

            // Pairwise group comparisons
            if (parameter.ComputePairwiseTests && result.GroupResults.Count > 1)
            {
                // Pairwise comparisons run only with more than one group result, after every group
                // entry is complete.
                result.PairwiseResults = LinearRegressionGroupComparator.ComputePairwiseGroupTests(parameter, result);
                // The summaries are built from the pairwise results with the same Alpha.
                result.ParameterComparisonSummaries = ParameterComparisonSummaryBuilder.Build(result.PairwiseResults, parameter.Alpha);
            }

            // ─── Pooled Cluster-Robust SE (across all groups, clustered by group) ───
            if (parameter.ComputeClusterRobustSE && parameter.Groups.Count > 1)
            {
                try
                {
                    // The pooled fit ignores the per-group entries and refits all tuples together.
                    ComputePooledClusterRobustSE(parameter, result);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute pooled cluster-robust SE");
                    // Failure is noted on the result's own warning list, not on any group's list.
                    result.ValidationWarnings.Add("Cluster-robust SE computation failed.");
                }
            }

            var firstGroupResult = result.GroupResults.FirstOrDefault();
            // Logs the total tuple count together with the first group's F and p, or NaN when
            // there are no groups.
            Dortetro.Analysis.Logging.LoggerExtensions.LogAnalysisCompleted(_logger, "LinearRegression", parameter.XYTuples.Count,
                firstGroupResult?.FStatistic ?? double.NaN, firstGroupResult?.FTestPValue ?? double.NaN);
            return result;
        }

        // ─── Pooled Cluster-Robust SE ───
        //
        // Fits one OLS model on all tuples and computes the cluster-robust sandwich covariance,
        // treating each group label as a cluster.
        private void ComputePooledClusterRobustSE(LinearRegressionParameter parameter, LinearRegressionResult regressionResult)
        {
            var tuples = parameter.XYTuples;
            // No tuples means no pooled fit; the pooled fields stay unset.
            if (tuples == null || tuples.Count == 0) return;

            // All tuples across groups go into one fit, with rows built the same way as in the
            // per-group fits.
            var inputs = tuples.Select(t => t.XValues is { Length: > 0 } ? t.XValues : new[] { t.X }).ToArray();
            var outputs = tuples.Select(t => t.Y).ToArray();
            int n = inputs.Length;

            // Apply the same coding and custom-term expansion as the per-group fits.
            var expandedNames = parameter.ExpandedXNames ?? new List<string>();
            // Coding here uses the pooled data, so its means and half-ranges can differ from the
            // per-group coding.
            if (parameter.CodePredictors)
                inputs = CodeNumericPredictors(inputs, expandedNames, out _);

            var effectiveInputs = parameter.CustomModelTerms != null && parameter.CustomModelTerms.Count > 0
                ? BuildInputsFromCustomTerms(inputs, expandedNames, LinRegTermExpansion.ExpandForDesign(parameter.CustomModelTerms, expandedNames), n)
                : inputs;
            // dm is the design width after term expansion, without the intercept.
            int dm = effectiveInputs[0].Length; // design dimension (excludes intercept)
            // At least one residual degree of freedom beyond the intercept is required.
            if (n <= dm + 1) return;

            // Full design matrix (n × (dm+1)) with a leading all-ones intercept column.
            var fullDesign = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, dm + 1, (ii, jj) => jj == 0 ? 1.0 : effectiveInputs[ii][jj - 1]);
            var Y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(outputs);
            var XtXi = fullDesign.TransposeThisAndMultiply(fullDesign).Inverse();
            // β̂ = (XᵀX)⁻¹ · XᵀY
            var pooledBeta = XtXi.Multiply(fullDesign.TransposeThisAndMultiply(Y));
            // Pooled residuals e = Y − Xβ̂ feed the cluster scores.
            var residV = Y - fullDesign.Multiply(pooledBeta);

            // Clusters are the distinct group labels observed in the tuples.
            var groupLabels = tuples.Select(t => t.Group).Distinct().ToList();
            int g = groupLabels.Count;
            // Clustering needs at least two distinct labels, otherwise the g − 1 corrections below
            // are undefined.
            if (g < 2) return;

            // Cluster-robust meat matrix: Σ_c (X_cᵀ e_c)(X_cᵀ e_c)ᵀ
            var meat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(dm + 1, dm + 1);
            // Each cluster's score is Σx_i·e_i over its rows, and its outer product is added to
            // the meat.
            foreach (var grp in groupLabels)
            {
                var scoreSum = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(dm + 1);
                for (int i = 0; i < n; i++)
                {
                    if (tuples[i].Group == grp)
                        scoreSum += fullDesign.Row(i) * residV[i];
                }
                meat += scoreSum.OuterProduct(scoreSum);
            }

            // Clustered covariance = (g/(g−1)) · ((n−1)/(n−k)) · (XᵀX)⁻¹·meat·(XᵀX)⁻¹ with k = dm + 1.
            int k = dm + 1;
            // Small-sample factor g/(g − 1)·(n − 1)/(n − k); for example g = 5, n = 50, k = 3 give
            // 1.25·49/47 ≈ 1.303.
            double cResid = (double)g / (g - 1) * ((double)(n - 1) / Math.Max(n - k, 1));
            var varCovC = XtXi.Multiply(meat).Multiply(XtXi).Multiply(cResid);

            // Diagonal order: intercept first, then the design columns.
            var robustSE = varCovC.Diagonal().Select(v => v > 0 ? Math.Sqrt(v) : 0.0).ToArray();
            var robustT = new double[dm + 1];
            var robustP = new double[dm + 1];
            // Degrees of freedom: number of clusters − 1
            int dfErr = Math.Max(g - 1, 1);
            var tDst = new MathNet.Numerics.Distributions.StudentT(0, 1, dfErr);
            for (int j = 0; j <= dm; j++)
            {
                robustT[j] = robustSE[j] > 0 ? pooledBeta[j] / robustSE[j] : 0.0;
                // A zero SE gives t = 0 and p = NaN.
                robustP[j] = robustSE[j] > 0 ? 2.0 * (1.0 - tDst.CumulativeDistribution(Math.Abs(robustT[j]))) : double.NaN;
            }

            // Coefficients are stored as intercept first, then the design columns.
            regressionResult.PooledClusterCoefficients = pooledBeta.ToArray();
            regressionResult.PooledClusterRobustSE = robustSE;
            regressionResult.PooledClusterRobustT = robustT;
            regressionResult.PooledClusterRobustP = robustP;
            regressionResult.PooledClusterCount = g;
        }

        /// <summary>
        /// Computes the fitted line, pointwise confidence bands and simultaneous (Scheffé)
        /// confidence and prediction bands over the X range of each group.
        /// </summary>
        private void CalculateFunctionPoints(System.Collections.Generic.List<XYTuple> tuples, LinearRegressionResult linearRegressionResult, double alpha = 0.05)
        {
            // Bands are drawn per group result, using that group's single-X values.
            foreach (LinearRegressionResultEntry result in linearRegressionResult.GroupResults)
            {
                // Only each tuple's X is used, not XValues, so the curve treats the model as a
                // function of one x.
                var xVals = tuples.Where(t => t.Group == result.GroupName).Select(t => t.X).ToList();
                // Fewer than two X values give no curve or bands for that group.
                if (xVals.Count < 2) continue;

                double xMin = xVals.Min(), xMax = xVals.Max();
                double xMean = xVals.Average();
                // Sxx = Σ(x − x̄)² drives the leverage of each plotted point.
                double sxSq = xVals.Sum(x => (x - xMean) * (x - xMean));
                double S = result.StandardErrorEstimate;
                // The t critical value uses DFn, which holds the group's dfError.
                int dfd = result.DFn;
                var studentT = new MathNet.Numerics.Distributions.StudentT(0, 1, dfd);
                double tCrit = studentT.InverseCumulativeDistribution(1.0 - alpha / 2.0);
                // 100 equal steps across the X range; a zero range skips the group.
                double step = (xMax - xMin) / 100.0;
                if (step <= 0) continue;

                var pts = new System.Collections.Generic.List<XYTuple>();
                var lowerBand = new System.Collections.Generic.List<XYTuple>();
                var upperBand = new System.Collections.Generic.List<XYTuple>();
                // The half-step tolerance keeps xMax in the loop despite floating-point drift,
                // giving about 101 points.
                for (double xi = xMin; xi <= xMax + step * 0.5; xi += step)
                {
                    // Transform is called with a one-element row, the fitted value at xi.
                    double yHat = result.Regression.Transform([xi]);
                    // Leverage 1/n + (x − x̄)²/Sxx; for example n = 10, x − x̄ = 2 and Sxx = 40
                    // give 0.2.
                    double leverage = sxSq > 0
                        ? 1.0 / xVals.Count + (xi - xMean) * (xi - xMean) / sxSq
                        : 1.0 / xVals.Count;
                    // Pointwise half-width t·S·√h.
                    double meanSE = tCrit * S * System.Math.Sqrt(leverage);
                    pts.Add(new XYTuple(xi, yHat, false, false));
                    lowerBand.Add(new XYTuple(xi, yHat - meanSE, false, false));
                    upperBand.Add(new XYTuple(xi, yHat + meanSE, false, false));
                }

                result.FunctionPoints = pts;
                result.LowerConfidenceBand = lowerBand;
                result.UpperConfidenceBand = upperBand;

                // Simultaneous (Scheffé) confidence and prediction bands at every plotted x
                try
                {
                    var k2 = result.Regression.Weights.Length;
                    var fStat = new MathNet.Numerics.Distributions.FisherSnedecor(k2 + 1, dfd);
                    // Scheffé multiplier √((k + 1)·F_{1−α}(k + 1, df)), with k the weight count;
                    // one weight gives √(2·F(2, df)).
                    double scheffeCrit = System.Math.Sqrt((k2 + 1) * fStat.InverseCumulativeDistribution(1.0 - alpha));

                    var scheffeCiLower = new System.Collections.Generic.List<XYTuple>();
                    var scheffeCiUpper = new System.Collections.Generic.List<XYTuple>();
                    var scheffePredLower = new System.Collections.Generic.List<XYTuple>();
                    var scheffePredUpper = new System.Collections.Generic.List<XYTuple>();
                    for (double xi = xMin; xi <= xMax + step * 0.5; xi += step)
                    {
                        double yHat = result.Regression.Transform([xi]);
                        double lev = sxSq > 0
                            ? 1.0 / xVals.Count + (xi - xMean) * (xi - xMean) / sxSq
                            : 1.0 / xVals.Count;
                        // Simultaneous mean band S·√h and prediction band S·√(1 + h), both scaled
                        // by the Scheffé multiplier.
                        double ciSE = scheffeCrit * S * System.Math.Sqrt(lev);
                        double piSE = scheffeCrit * S * System.Math.Sqrt(1.0 + lev);

                        scheffeCiLower.Add(new XYTuple(xi, yHat - ciSE, false, false));
                        scheffeCiUpper.Add(new XYTuple(xi, yHat + ciSE, false, false));
                        scheffePredLower.Add(new XYTuple(xi, yHat - piSE, false, false));
                        scheffePredUpper.Add(new XYTuple(xi, yHat + piSE, false, false));
                    }
                    result.SimultaneousCILower = scheffeCiLower;
                    result.SimultaneousCIUpper = scheffeCiUpper;
                    result.SimultaneousPredLower = scheffePredLower;
                    result.SimultaneousPredUpper = scheffePredUpper;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to compute simultaneous confidence bands");
                }
            }
        }

        // ─── Helper methods for diagnostics ───

        /// <summary>Codes named numeric predictor columns of the design matrix as
        /// (x − mean) / (½ · range). Dummy columns (names containing '[') and unnamed columns
        /// keep their raw values, as do constant columns.
        /// Populates <paramref name="coding"/> with the mean and half-range of every coded column.</summary>
        private static double[][] CodeNumericPredictors(double[][] rawInputs, List<string> expandedNames,
            out Dictionary<string, (double Mean, double Half)> coding)
        {
            // Ordinal comparison keeps the coding keys identical to the expanded names.
            coding = new Dictionary<string, (double Mean, double Half)>(StringComparer.Ordinal);
            int n = rawInputs.Length;
            // Empty input is returned as it is, with an empty coding map.
            if (n == 0) return rawInputs;
            int ncol = rawInputs[0].Length;

            // Per-column mean and half-range
            var colMean = new double[ncol];
            var colHalf = new double[ncol];
            var isCoded = new bool[ncol];
            for (int j = 0; j < ncol; j++)
            {
                // Columns beyond the name list, and dummy columns named with '[', are left
                // uncoded.
                var exName = j < expandedNames.Count ? expandedNames[j] : null;
                // Only code named numeric predictors — skip dummy columns (names with '[') and unnamed columns.
                if (exName == null || exName.Contains('['))
                {
                    colHalf[j] = 1.0; continue;
                }
                double sum = 0, min = double.MaxValue, max = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    var v = rawInputs[i][j];
                    sum += v; if (v < min) min = v; if (v > max) max = v;
                }
                // Half-range = (max − min)/2. Values 10..30 with mean 20 map 30 to 1 and 10 to −1.
                double mean = sum / n;
                double range = (max - min) / 2.0;
                double half = range > 0 ? range : 1.0;
                colMean[j] = mean;
                colHalf[j] = half;
                // A constant column has range 0 and stays raw, and its name is left out of the
                // map.
                isCoded[j] = range > 0;  // only code columns with actual variance
                if (isCoded[j]) coding[exName] = (mean, half);
            }

            // Transform design matrix
            var coded = new double[n][];
            for (int i = 0; i < n; i++)
            {
                var row = new double[ncol];
                for (int j = 0; j < ncol; j++)
                    row[j] = isCoded[j] ? (rawInputs[i][j] - colMean[j]) / colHalf[j] : rawInputs[i][j];
                coded[i] = row;
            }
            return coded;
        }

        /// <summary>
        /// Re-assembles the design matrix's predictor columns from the selected custom model terms.
        /// Each custom term is the product of its component expanded column values
        /// (components separated by '·'). A term with a component that matches no
        /// expanded column produces a zero column.
        /// </summary>
        /// <param name="rawInputs">Numeric design columns before term expansion.</param>
        /// <param name="expandedNames">Names of the columns in <paramref name="rawInputs"/>.</param>
        /// <param name="customTerms">Custom term strings from the parameter.</param>
        /// <param name="n">Number of observations.</param>
        /// <returns>New inputs array whose columns match the custom model terms.</returns>
        private double[][] BuildInputsFromCustomTerms(double[][] rawInputs, List<string> expandedNames,
            List<string> customTerms, int n)
        {
            // Filter out "Intercept" — the intercept is handled by the fit itself.
            var filteredTerms = customTerms.Where(t => t != "Intercept").ToList();

            // Pre-compute per-term base column indices: split each term by the
            // middot, trim, and resolve each operand to an expandedNames index.
            var termColIndices = new int[filteredTerms.Count][];
            for (int ti = 0; ti < filteredTerms.Count; ti++)
            {
                // Components are separated by '·' and matched after trimming, by exact name.
                var components = filteredTerms[ti].Split('·');
                var colIdx = new int[components.Length];
                for (int ci = 0; ci < components.Length; ci++)
                {
                    string base2 = components[ci].Trim();
                    // An unresolved operand gets index −1, which zeroes its term below.
                    int idx = expandedNames.IndexOf(base2);
                    colIdx[ci] = idx;
                    if (idx < 0)
                        _logger.LogDebug("Custom model term '{Term}': operand '{Operand}' resolves to no design column — the term's column is zeroed", filteredTerms[ti], base2);
                }
                termColIndices[ti] = colIdx;
            }

            var newInputs = new double[n][];
            for (int i = 0; i < n; i++)
            {
                var row = new double[filteredTerms.Count];
                for (int ti = 0; ti < filteredTerms.Count; ti++)
                {
                    // The product of the term's components per row; for example A = 2 and B = 3
                    // give 6 for "A·B".
                    double prod = 1.0;
                    foreach (var idx in termColIndices[ti])
                    {
                        if (idx >= 0 && idx < rawInputs[i].Length)
                            prod *= rawInputs[i][idx];
                        else
                            prod = 0.0; // zero-out term if a component is unresolved
                    }
                    row[ti] = prod;
                }
                newInputs[i] = row;
            }
            // Column order follows the term list with "Intercept" removed, matching the custom
            // names used for output labels.
            return newInputs;
        }

        /// <summary>K-Fold cross-validation: returns (RMSE, R², MAE)</summary>
        private static (double CvRmse, double CvR2, double CvMae) KFoldCV(
            double[][] inputs, double[] outputs, int k)
        {
            int n = inputs.Length;
            // Each fold gets n/k rows and the last fold takes the rest; n = 23 and k = 10 give
            // nine folds of 2 and one of 5.
            int foldSize = n / k;
            // A fixed seed makes the shuffle, and so the folds, repeatable.
            var rng = new Random(42);
            var indices = Enumerable.Range(0, n).OrderBy(_ => rng.Next()).ToArray();

            double totalSse = 0, totalMae = 0, totalSs = 0;
            // Held-out error is measured against the overall mean, not each fold's training mean.
            double yMean = outputs.Average();
            int totalCount = 0;

            for (int fold = 0; fold < k; fold++)
            {
                int testStart = fold * foldSize;
                int testEnd = (fold == k - 1) ? n : testStart + foldSize;
                var testIdx = Enumerable.Take(Enumerable.Skip(indices, testStart), testEnd - testStart).ToList();
                // The training rows are every shuffled index not in the test fold.
                var trainIdx = Enumerable.Except(indices, testIdx).ToList();

                // Folds with fewer than 2 training rows or no test rows are skipped.
                if (trainIdx.Count < 2 || testIdx.Count == 0) continue;

                var trainX = Enumerable.ToArray(Enumerable.Select(trainIdx, i => inputs[i]));
                var trainY = Enumerable.ToArray(Enumerable.Select(trainIdx, i => outputs[i]));
                var testX = Enumerable.ToArray(Enumerable.Select(testIdx, i => inputs[i]));
                var testY = Enumerable.ToArray(Enumerable.Select(testIdx, i => outputs[i]));

                try
                {
                    var ols = new OrdinaryLeastSquares() { UseIntercept = true };
                    var model = ols.Learn(trainX, trainY);

                    var preds = model.Transform(testX);

                    for (int i = 0; i < testY.Length; i++)
                    {
                        double e = testY[i] - preds[i];
                        totalSse += e * e;
                        totalMae += Math.Abs(e);
                        // Totals are pooled over all held-out rows, so CV R² = 1 − ΣSSE/ΣSS over
                        // the folds that succeeded.
                        totalSs += (testY[i] - yMean) * (testY[i] - yMean);
                        totalCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to fit K-fold CV fold");
                    // Skip degenerate fold
                }
            }

            // With no held-out predictions at all, RMSE, MAE and R² are all reported as 0.
            double rmse = totalCount > 0 ? Math.Sqrt(totalSse / totalCount) : 0;
            double mae = totalCount > 0 ? totalMae / totalCount : 0;
            double r2 = totalSs > 0 ? 1.0 - totalSse / totalSs : 0;
            return (rmse, r2, mae);
        }

        /// <summary>LMG relative importance via exact Shapley decomposition of R² (feasible for p ≤ 12)</summary>
        private static List<RelativeImportanceEntry> ComputeLMG(
            double[][] inputs, double[] outputs, int p,
            List<string> names)
        {
            var lmg = new double[p];

            // For each predictor, compute R² with and without it across all subsets
            int nSubsets = 1 << p;
            for (int mask = 0; mask < nSubsets; mask++)
            {
                // Build subset arrays
                var subset = new List<int>();
                for (int i = 0; i < p; i++) if ((mask & (1 << i)) != 0) subset.Add(i);
                int cnt = subset.Count;
                // R² of the current subset; the empty subset counts as 0.
                double r2WithAll = cnt > 0 ? FitSubsetR2(inputs, outputs, subset) : 0;

                for (int k = 0; k < p; k++)
                {
                    // Only columns missing from the subset gain a marginal contribution from it.
                    if ((mask & (1 << k)) != 0) continue;
                    var withK = new List<int>(subset) { k };
                    double r2WithK = FitSubsetR2(inputs, outputs, withK);
                    double delta = r2WithK - r2WithAll;

                    // Shapley weight: (|S|! * (p-1-|S|)!) / p!
                    double weight = Factorial(cnt) * Factorial(p - 1 - cnt) / Factorial(p);
                    lmg[k] += weight * delta;
                }
            }

            double totalLmg = lmg.Sum();
            var entries = new List<RelativeImportanceEntry>();
            for (int j = 0; j < p; j++)
            {
                string name = j < names.Count ? names[j] : $"X{j + 1}";
                entries.Add(new RelativeImportanceEntry
                {
                    Name = name,
                    LMG = lmg[j],
                    LMGPercent = totalLmg > 0 ? lmg[j] / totalLmg * 100.0 : 0
                });
            }
            // Entries are ordered by LMG, largest first, not by column order.
            return entries.OrderByDescending(r => r.LMG).ToList();
        }

        /// <summary>Fit OLS on a subset of predictor columns and return R²</summary>
        private static double FitSubsetR2(double[][] inputs, double[] outputs, List<int> subset)
        {
            int n = inputs.Length;
            // Copies the chosen columns in list order into a new row array.
            var subsetVals = new double[n][];
            for (int i = 0; i < n; i++)
            {
                subsetVals[i] = new double[subset.Count];
                for (int k = 0; k < subset.Count; k++)
                    subsetVals[i][k] = inputs[i][subset[k]];
            }
            try
            {
                var ols = new OrdinaryLeastSquares() { UseIntercept = true };
                var model = ols.Learn(subsetVals, outputs);
                // Every subset is fitted with an intercept, whatever the main model's settings.
                return model.CoefficientOfDetermination(subsetVals, outputs, false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "OLS fit failed for predictor subset, returning R²=0");
                // A failed fit counts as R² = 0.
                return 0;
            }
        }

        /// <summary>
        /// Computed in double; for the at most 12 predictors allowed by the LMG guard the values
        /// are exact.
        /// </summary>
        private static double Factorial(int n) { double r = 1.0; for (int i = 2; i <= n; i++) r *= i; return r; }


        // ─── JZS Bayes Factor ───

        /// <summary>JZS Bayes factor for a coefficient from its |t| statistic and the given degrees of freedom.</summary>
        private static double ComputeJZSBayesFactor(double tAbs, int df1, int df2)
        {
            // Squares |t| to an F statistic and passes df1, df2 and df1 + df2 + 1.
            return StatisticalUtils.ComputeJZSBayesFactor(tAbs * tAbs, df1, df2, df2 + df1 + 1);
        }

        /// <summary>Builds a LaTeX string of the fitted model equation.</summary>
        private static string BuildLaTeX(double[] coefficients, List<string> names, string yName)
        {
            var sb = new StringBuilder();
            // The left side is \hat{YName}, falling back to Y.
            sb.Append(CultureInfo.InvariantCulture, $"\\hat{{{yName ?? "Y"}}} = ");
            // The intercept is printed first, rounded to four decimals, with its own sign.
            sb.Append(Math.Round(coefficients[0], 4).ToString(CultureInfo.InvariantCulture));
            for (int i = 1; i < coefficients.Length; i++)
            {
                double b = coefficients[i];
                // Name positions are offset by one because coefficient 0 is the intercept; missing
                // names fall back to X_i.
                string varName = (i - 1) < names.Count ? names[i - 1] : $"X_{i}";
                // Escape underscores and turn dummy names varName[level] into subscripts.
                varName = varName.Replace("_", "\\_").Replace("[", "_{").Replace("]", "}");
                // Negative coefficients print as " - |b|", so −1.23456 becomes " - 1.2346 \cdot
                // name".
                if (b >= 0)
                    sb.Append(CultureInfo.InvariantCulture, $" + {Math.Round(b, 4)} \\cdot {varName}");
                else
                    sb.Append(CultureInfo.InvariantCulture, $" - {Math.Round(Math.Abs(b), 4)} \\cdot {varName}");
            }
            return sb.ToString();
        }
    }
}
