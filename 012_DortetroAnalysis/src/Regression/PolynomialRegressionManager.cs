/*
 * Fits polynomial and related curve models to each group of XY points and packs coefficients, fit
 * statistics, diagnostics, plot bands and report text into one result entry per group.
 * PerformPolynomialRegression splits the points by group and skips groups with too few points. It
 * can also scan candidate degrees by AIC using FitPolynomial and KFoldCrossValidation, then hands
 * each group to FitAndBuildEntry. FitAndBuildEntry either dispatches to the LOESS, spline or
 * piecewise-linear fitters, which share BuildNonParametricEntry, or solves a linear model over a
 * power basis. In that second path every later statistic comes from the same coefficient vector
 * and the same inverse matrix. Critical points come from root scans on derivative polynomials, and
 * the formatting helpers render equations with superscript exponents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Has no instance fields; each call works only on its arguments and the static logger, so one
/// instance can run several analyses one after another.
/// </summary>
public class PolynomialRegressionManager
{
    /// <summary>
    /// Shared by every catch block in the class, so failed inversions or p-value computations are
    /// logged and the analysis goes on with fallback values.
    /// </summary>
    private static readonly ILogger<PolynomialRegressionManager> _logger =
        LogHost.For<PolynomialRegressionManager>();
    /// <summary>
    /// Produces at most one entry per name in parameter.Groups, in that order. A group with too few
    /// points adds nothing, so GroupResults can be shorter than Groups.
    /// </summary>
    public PolynomialRegressionResult PerformPolynomialRegression(
        PolynomialRegressionParameter parameter,
        CancellationToken cancellationToken = default)
    {
        // The token is checked here only, before any group is fitted.
        cancellationToken.ThrowIfCancellationRequested();

        var result = new PolynomialRegressionResult();

        foreach (var group in parameter.Groups)
        {
            // Matches groups by exact string equality. A point whose Group is missing from Groups
            // is never fitted, and a name listed twice is fitted twice.
            var groupPoints = parameter.XYTuples
                .Where(t => t.Group == group)
                .ToList();

            int n = groupPoints.Count;
            int requestedDegree = parameter.Degree;

            // Degree d has d+1 coefficients, so this keeps at least one error degree of freedom.
            // Example: Degree 3 needs n ≥ 5, so a group of 4 points is skipped. The test uses
            // parameter.Degree even when auto selection follows.
            if (n < requestedDegree + 2)
                continue;

            // xs and ys stay index-aligned; every later step pairs xs[i] with ys[i].
            double[] xs = groupPoints.Select(t => t.X).ToArray();
            double[] ys = groupPoints.Select(t => t.Y).ToArray();

            // Automatic degree selection: try degrees 1..MaxDegree,
            // pick the one that minimises the AIC.
            if (parameter.AutoDegreeSelection)
            {
                // One row per degree tried, whether or not it wins, so the table shows how every
                // criterion moves with degree.
                var comparisonList = new List<(int Degree, double AIC, double BIC, double CVRMSE, double R2)>();
                var fTestList = new List<(int Degree, double FChangeStat, double FChangePValue, int Df1, int Df2)>();
                var fitCurves = new List<(int Degree, double R2, List<XYTuple> Curve)>();

                // The guard inside the loop stops one degree earlier than this cap. Example: n = 6
                // and MaxDegree 5 give maxDeg 4, but degree 4 needs n ≥ 7, so degrees 1 to 3 are
                // tried.
                int maxDeg = Math.Min(parameter.MaxDegree, n - 2);
                // Starting at MaxValue lets the first finite AIC win. If no degree is tried,
                // bestDegree stays 1 and the final fit uses degree 1.
                double bestIC = double.MaxValue;
                int bestDegree = 1;
                // NaN means no earlier degree has been fitted yet, so the F-change test begins at
                // degree 2.
                double lastSSE = double.NaN;

                // Degrees are tried in increasing order; the F-change test below depends on this
                // because it compares each degree with the one just before it.
                for (int deg = 1; deg <= maxDeg; deg++)
                {
                    int paramsAtDeg = deg + 1;
                    if (n < paramsAtDeg + 2)
                        break;

                    // Selection always uses plain least squares from FitPolynomial, whatever
                    // PolynomialMethod or WeightStructure is set.
                    var fit = FitPolynomial(xs, ys, deg, n);

                    // Gaussian log-likelihood form without its constant, penalising deg+1
                    // coefficients. Example: n = 20, SSE = 5, deg 2 gives 20·ln(0.25) ≈ −27.73, so
                    // AIC ≈ −21.73 and BIC ≈ −27.73 + 3·ln 20 ≈ −18.74.
                    double aic = n * Math.Log(fit.SSE / n) + 2.0 * (deg + 1);
                    double bic = n * Math.Log(fit.SSE / n) + Math.Log(n) * (deg + 1);

                    double cvRmse = double.NaN;
                    // The CV RMSE is only stored in the comparison table; the degree choice below
                    // looks at AIC alone.
                    if (parameter.PerformCrossValidation)
                        cvRmse = KFoldCrossValidation(xs, ys, deg, parameter.KFolds);

                    comparisonList.Add((deg, aic, bic, cvRmse, fit.R2));

                    // F-test for nested model comparison
                    if (!double.IsNaN(lastSSE) && deg > 1)
                    {
                        // F-change test: compare current degree to previous
                        int df1 = 1; // one additional parameter
                        // df2 is the residual degrees of freedom of the larger model, n − (deg+1).
                        int df2 = n - deg - 1;
                        // Example: previous SSE 10, current SSE 6, n = 12, deg = 2 gives df2 = 9
                        // and F = 4 / (6/9) = 6.0.
                        double fChange = df2 > 0 ? ((lastSSE - fit.SSE) / df1) / (fit.SSE / df2) : 0;
                        double fChangePValue = 1.0;
                        try
                        {
                            // The p-value keeps its default of 1.0 when SSE did not drop (F ≤ 0)
                            // or when the distribution throws.
                            if (fChange > 0 && df2 > 0)
                                fChangePValue = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(df1, df2).CumulativeDistribution(fChange);
                        }
                        catch (Exception ex) { _logger.LogError(ex, "PolynomialRegressionManager error"); }
                        fTestList.Add((deg, fChange, fChangePValue, df1, df2));
                    }
                    // Updated after the test, so the next degree is compared with this one and not
                    // with degree 1.
                    lastSSE = fit.SSE;

                    // Strict less-than, so on a tie the lower degree is kept.
                    if (aic < bestIC)
                    {
                        bestIC = aic;
                        bestDegree = deg;
                    }

                    // Compute fitted curve for comparison
                    double xMin = xs.Min();
                    double xMax = xs.Max();
                    // A step of one hundredth of the range gives 101 curve points for each
                    // candidate degree.
                    double step = (xMax - xMin) / 100.0;
                    var curve = new List<XYTuple>();
                    // The half-step slack lets floating-point drift still include xMax as the last
                    // point.
                    for (double x = xMin; x <= xMax + step * 0.5; x += step)
                    {
                        double fy = 0;
                        for (int k = 0; k <= deg; k++)
                            fy += fit.Coefficients[k] * Math.Pow(x, k);
                        curve.Add(new XYTuple(x, fy, false, false));
                        // When all x values are equal the step is 0 and x would never advance;
                        // breaking after the first point stops the loop.
                        if (step <= 0) break;
                    }
                    fitCurves.Add((deg, fit.R2, curve));
                }

                // Use the best degree found for full fitting
                requestedDegree = bestDegree;

                // The final fit reruns with the chosen degree through the selected method, so
                // LOESS, Ridge or other settings apply only to this refit and not to the scan.
                var entry = FitAndBuildEntry(xs, ys, requestedDegree, n, group, parameter);
                entry.DegreeComparison = comparisonList; // Populate the comparison table
                entry.FTestComparison = fTestList; // F-test for nested models
                entry.FitComparisonCurves = fitCurves; // Fit curves at each degree
                entry.RecommendedDegree = bestDegree;
                result.GroupResults.Add(entry);
            }
            else
            {
                var entry = FitAndBuildEntry(xs, ys, requestedDegree, n, group, parameter);
                result.GroupResults.Add(entry);
            }
        }
        // Only the first group's F statistic and p-value go into the completion log; both are NaN
        // when no group produced an entry.
        var first = result.GroupResults.FirstOrDefault();
        _logger.LogAnalysisCompleted("PolynomialRegression",
            parameter.XYTuples.Count,
            first?.FStatistic ?? double.NaN,
            first?.FPValue ?? double.NaN);
        return result;
    }

    // -------------------------------------------------------------------------
    //  FIT & BUILD (Single point of truth for all calculations)
    // -------------------------------------------------------------------------
    private PolynomialRegressionResultEntry FitAndBuildEntry(
        double[] xs, double[] ys, int d, int n, string group,
        PolynomialRegressionParameter parameter)
    {
        // A null method means OLS; a name that matches no case in either switch also ends up in
        // the default OLS branch below.
        string selectedMethod = parameter.PolynomialMethod ?? "OLS";

        // Dispatch to non-parametric methods (LOESS, Spline, PiecewiseLinear)
        switch (selectedMethod)
        {
            // These three methods return early, so no coefficient inference, bands, ANOVA or
            // residual tests from the rest of this method run for them.
            case "LOESS":
                return FitLOESS(xs, ys, d, n, group, parameter);
            case "Spline":
                return FitSpline(xs, ys, d, n, group, parameter);
            case "Piecewise Linear":
                return FitPiecewiseLinear(xs, ys, d, n, group, parameter);
        }

        // Column k holds x^k, so each row is [1, x, x², …, x^d]. Example: x = 2 with d = 3 gives
        // the row [1, 2, 4, 8].
        var X = Matrix<double>.Build.Dense(n, d + 1, (i, k) => Math.Pow(xs[i], k));
        var y = Vector<double>.Build.DenseOfArray(ys);

        // Every branch must set all three. varianceMatrix feeds only the condition number; XtX_inv
        // drives standard errors, leverage, bands, ANOVA, HC3 and Breusch-Pagan.
        Vector<double> coeffs;
        Matrix<double> varianceMatrix;
        Matrix<double> XtX_inv;

        switch (selectedMethod)
        {
            case "Orthogonal Polynomials":
                // Orthogonal polynomial approach: construct orthogonal basis
                // then decompose back to raw coefficients for interpretability.
                // Gram-Schmidt orthogonalization of power basis columns.
                double[,] orthoBasis = new double[n, d + 1];
                // The constant column stays as it is and serves as the first basis vector.
                for (int i = 0; i < n; i++) orthoBasis[i, 0] = 1.0;
                // Classical Gram-Schmidt: each power column has its projection onto every earlier
                // finished column removed. The columns end up mutually orthogonal but are not
                // scaled to unit length.
                for (int k = 1; k <= d; k++)
                {
                    for (int i = 0; i < n; i++)
                        orthoBasis[i, k] = Math.Pow(xs[i], k);
                    // Subtract projections onto previous orthogonal basis vectors
                    for (int j = 0; j < k; j++)
                    {
                        double dot = 0, norm2 = 0;
                        for (int i = 0; i < n; i++)
                        {
                            dot += orthoBasis[i, k] * orthoBasis[i, j];
                            norm2 += orthoBasis[i, j] * orthoBasis[i, j];
                        }
                        // An earlier column with zero norm contributes no projection, which avoids
                        // dividing by zero.
                        double proj = norm2 > 0 ? dot / norm2 : 0;
                        for (int i = 0; i < n; i++)
                            orthoBasis[i, k] -= proj * orthoBasis[i, j];
                    }
                }

                var B_ortho = Matrix<double>.Build.DenseOfArray(orthoBasis);
                var BtB = B_ortho.TransposeThisAndMultiply(B_ortho);
                // With orthogonal columns B'B is close to diagonal, so the orthogonal-basis
                // coefficients can be solved term by term.
                Vector<double> orthoCoeffs = BtB.Inverse().Multiply(B_ortho.Transpose()).Multiply(y);

                // Decompose back to raw coefficients: raw = (X'X)^{-1} X' B b_ortho
                var XtX_e = X.TransposeThisAndMultiply(X);
                // B spans the same column space as X, so projecting the fitted B·b back onto X
                // gives the power-basis coefficients that match an OLS fit.
                Vector<double> rawCoeffs = XtX_e.Inverse().Multiply(X.Transpose()).Multiply(B_ortho).Multiply(orthoCoeffs);

                coeffs = rawCoeffs;
                // varianceMatrix and XtX_inv both come from the unweighted power-basis X'X, like
                // the OLS branch.
                varianceMatrix = XtX_e;
                XtX_inv = XtX_e.Inverse();
                break;

            case "Ridge":
                // L2 regularization: (X'X + lambda*I)^{-1} X'y
                // Note: lambda-added matrix means A^{-1} != (X'X)^{-1} conceptually,
                // so the downstream standard error calculation using XtX_inv is approximate.
                double ridgeLambda = parameter.Lambda > 0 ? parameter.Lambda : 0.1;
                // A Lambda of zero or less falls back to 0.1. XtX is kept unpenalised for
                // varianceMatrix.
                var XtX = X.TransposeThisAndMultiply(X);
                var A = XtX.Clone();
                // The penalty starts at index 1, so the intercept at index 0 is not shrunk.
                // Example: d = 2 and lambda 0.1 add 0.1 to A[1,1] and A[2,2] only.
                for (int k = 1; k <= d; k++) A[k, k] += ridgeLambda;
                // The inverse of the penalised matrix is what all later inference uses as its
                // covariance factor.
                XtX_inv = A.Inverse();
                coeffs = XtX_inv.Multiply(X.Transpose()).Multiply(y);
                // The condition number is taken from the unpenalised X'X, so it describes the raw
                // basis.
                varianceMatrix = XtX;
                break;

            case "LASSO":
                // L1 regularization via coordinate descent (non-closed-form)
                double lassoLambda = parameter.Lambda > 0 ? parameter.Lambda : 0.1;
                // The feature matrix leaves out the constant column because the solver returns the
                // intercept separately; column k−1 holds x^k.
                var xData = new double[n][];
                for (int i = 0; i < n; i++)
                {
                    xData[i] = new double[d];
                    for (int k = 1; k <= d; k++)
                        xData[i][k - 1] = Math.Pow(xs[i], k);
                }
                var lassoResult = RegressionSolvers.FitLASSO(xData, ys, lassoLambda);
                // LASSO returns coefficients for d features (excluding intercept), prepend intercept element
                var fullCoeffs = new double[d + 1];
                // Rebuilds the [intercept, x, x², …] layout that the rest of the method indexes by
                // power.
                fullCoeffs[0] = lassoResult.Intercept;
                for (int k = 0; k < d; k++)
                    fullCoeffs[k + 1] = lassoResult.Weights[k];
                coeffs = Vector<double>.Build.DenseOfArray(fullCoeffs);
                // For CI/inference, use X'X as approximation
                var XtX_lasso = X.TransposeThisAndMultiply(X);
                varianceMatrix = XtX_lasso;
                // Inference for LASSO uses the unpenalised OLS inverse.
                XtX_inv = XtX_lasso.Inverse();
                break;

            case "Robust":
                // Robust regression using Iteratively Reweighted Least Squares (IRLS)
                // with Huber's weight function (k = 1.345)
                // This routes through the same X'X / X'Wy path as every other branch
                // so that downstream confidence intervals, ANOVA, and AIC/BIC are correct.
                var xtx_wls = X.TransposeThisAndMultiply(X);
                // Ordinary least squares gives the starting coefficients and the starting
                // residuals for the Huber loop.
                varianceMatrix = xtx_wls;
                XtX_inv = xtx_wls.Inverse();
                coeffs = XtX_inv.Multiply(X.Transpose()).Multiply(y);

                // Iterative Huber IRLS: reweight and refit X'WX / X'Wy
                double[] weights = Enumerable.Repeat(1.0, n).ToArray();
                // At most 50 reweighting passes; the loop also stops early when the residual scale
                // is near zero, when weights settle, or when a solve fails.
                for (int iter = 0; iter < 50; iter++)
                {
                    var irlsResiduals = new double[n];
                    for (int i = 0; i < n; i++)
                    {
                        double yhat = 0;
                        for (int k = 0; k <= d; k++)
                            yhat += coeffs[k] * Math.Pow(xs[i], k);
                        irlsResiduals[i] = ys[i] - yhat;
                    }

                    var absResid = irlsResiduals.Select(Math.Abs).ToArray();
                    Array.Sort(absResid);
                    // Median of the absolute residuals. Example: sorted [0.1, 0.2, 0.4, 0.9] gives
                    // (0.2 + 0.4)/2 = 0.3, and scaling by 1.4826 gives a scale of about 0.445.
                    double mad = absResid.Length % 2 == 0
                        ? (absResid[absResid.Length / 2 - 1] + absResid[absResid.Length / 2]) / 2.0
                        : absResid[absResid.Length / 2];
                    mad *= 1.4826; // consistent estimator of std dev under normality

                    // A near-perfect fit would make every scaled residual blow up, so the current
                    // coefficients are kept.
                    if (mad < 1e-10) break;

                    double maxWeightChange = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double u = Math.Abs(irlsResiduals[i]) / mad;
                        // Huber weights: residuals within 1.345 scale units keep weight 1, larger
                        // ones get 1.345/u. Example: u = 2.69 gives weight 0.5.
                        double newW = u <= 1.345 ? 1.0 : 1.345 / u;
                        maxWeightChange = Math.Max(maxWeightChange, Math.Abs(newW - weights[i]));
                        weights[i] = newW;
                    }

                    // The convergence check starts on the second pass, so at least one weighted
                    // solve always runs unless the scale check stopped the loop first.
                    if (iter > 0 && maxWeightChange < 1e-6) break;

                    // An n×n diagonal weight matrix built in full, so memory and time grow with
                    // n².
                    var Wrob = Matrix<double>.Build.DenseIdentity(n);
                    for (int i = 0; i < n; i++) Wrob[i, i] = weights[i];
                    var xtwx_robust = X.TransposeThisAndMultiply(Wrob.Multiply(X));
                    var xtwy_robust = X.TransposeThisAndMultiply(Wrob.Multiply(y));
                    try
                    {
                        // If the weighted system cannot be inverted, the coefficients from the
                        // last good pass are kept.
                        coeffs = xtwx_robust.Inverse().Multiply(xtwy_robust);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Matrix singular during IRLS iteration, stopping");
                        break;
                    }
                }

                // Recompute X'X / (X'X)^-1 for the fitted X'Wy coefficients so
                // every downstream quantity (CIs, ANOVA, AIC/BIC) uses the
                // same covariance structure as the coefficients.
                varianceMatrix = X.TransposeThisAndMultiply(X);
                // After reweighting, inference uses the inverse of the unweighted X'X, not the
                // weighted one.
                XtX_inv = varianceMatrix.Inverse();
                break;

            default:
                // Standard OLS via QR decomposition with Moore-Penrose pseudoinverse fallback
                var qr = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
                // Thin QR solves the least-squares problem without forming X'X, which keeps
                // conditioning better at high degrees.
                coeffs = qr.Solve(y);
                varianceMatrix = X.TransposeThisAndMultiply(X);
                try
                {
                    var R = qr.R;
                    var Rinv = R.Inverse();
                    // With X = QR and orthonormal Q, X'X = R'R, so (X'X)⁻¹ = R⁻¹R⁻ᵀ.
                    XtX_inv = Rinv.Multiply(Rinv.Transpose());
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex,
                        "QR R.Inverse() failed (degree={Degree}, n={N}); falling back to SVD pseudoinverse",
                        d, n);
                    // A singular R falls back to the SVD pseudoinverse of X'X, so inference can
                    // still go ahead for rank-deficient bases.
                    XtX_inv = varianceMatrix.PseudoInverse();
                }
                break;
        }

        // First-pass fitted values; the weighted refit below builds its weights from them.
        var fitted = new double[n];
        for (int i = 0; i < n; i++)
        {
            double val = 0;
            for (int k = 0; k <= d; k++) val += coeffs[k] * Math.Pow(xs[i], k);
            fitted[i] = val;
        }

        // -------- WEIGHTED LEAST SQUARES (WLS) REFIT --------
        string weightStructure = parameter.WeightStructure ?? "Uniform";
        // Robust has already applied its own weights, and LASSO has no closed-form weighted
        // solution here, so the second reweighting is skipped for both.
        if (weightStructure != "Uniform" && selectedMethod != "Robust" && selectedMethod != "LASSO")
        {
            // Weights come from the first-pass predictions. Example: ŷ = 0.5 gives 2 under "1/ŷ"
            // and 4 under "1/ŷ²".
            double[] W = new double[n];
            for (int i = 0; i < n; i++)
            {
                double yhat = fitted[i];
                switch (weightStructure)
                {
                    // The floors 1e-8 and 1e-16 stop a prediction of zero from giving an infinite
                    // weight.
                    case "1/ŷ": W[i] = 1.0 / Math.Max(Math.Abs(yhat), 1e-8); break;
                    case "1/ŷ²": W[i] = 1.0 / Math.Max(yhat * yhat, 1e-16); break;
                    // An unrecognised structure gives unit weights, which repeats an unweighted
                    // solve through the weighted path.
                    default: W[i] = 1.0; break;
                }
            }
            var Wmat = Matrix<double>.Build.DenseIdentity(n);
            for (int i = 0; i < n; i++) Wmat[i, i] = W[i];
            try
            {
                // Weighted normal equations X'WX·β = X'Wy.
                var XtWX = X.TransposeThisAndMultiply(Wmat.Multiply(X));
                // Ridge keeps its intercept-free penalty with the same 0.1 fallback, so the refit
                // stays penalised.
                if (selectedMethod == "Ridge")
                    for (int k = 1; k <= d; k++) XtWX[k, k] += parameter.Lambda > 0 ? parameter.Lambda : 0.1;
                var XtWy = X.TransposeThisAndMultiply(Wmat.Multiply(y));
                // On success, XtX_inv becomes the inverse of the weighted matrix (penalised for
                // Ridge), so the standard errors, bands and leverage below use it.
                XtX_inv = XtWX.Inverse();
                // Fitted values are recomputed from the refit coefficients, so residuals and SSE
                // below reflect the weighted fit.
                coeffs = XtX_inv.Multiply(XtWy);

                for (int i = 0; i < n; i++)
                {
                    double yh = 0;
                    for (int k = 0; k <= d; k++) yh += coeffs[k] * Math.Pow(xs[i], k);
                    fitted[i] = yh;
                }
            }
            catch (Exception ex)
            {
                // XtWX was singular — retain OLS coefficients.
                _logger.LogDebug(ex, "WLS refit failed, falling back to original OLS fit");
            }
        }

        // Goodness of fit metrics
        double yMean = ys.Average();
        // SST and SSE below are unweighted sums, even after a weighted refit.
        double SST = ys.Sum(y => (y - yMean) * (y - yMean));
        double SSE = 0;
        for (int i = 0; i < n; i++) SSE += (ys[i] - fitted[i]) * (ys[i] - fitted[i]);

        int k_params = d + 1;
        // Error degrees of freedom count all d+1 coefficients; the caller's size checks keep this
        // at least 1 for this path.
        int df_error = n - k_params;
        // Example: n = 10, d = 2, SSE = 10 give df_error 7 and MSE ≈ 1.43.
        double MSE = df_error > 0 ? SSE / df_error : 0;
        double rmse = Math.Sqrt(MSE);
        double r2 = SST > 0 ? 1.0 - (SSE / SST) : 0;
        // Example: R² = 0.9 with n = 10 and df_error = 7 gives 1 − 0.1·9/7 ≈ 0.871.
        double adjR2 = df_error > 0 ? 1.0 - (1.0 - r2) * (n - 1) / df_error : 0;

        // SSR is taken as SST − SSE, so it is defined for every branch, including penalised and
        // weighted ones.
        double SSR = SST - SSE;
        int df_reg = d;
        double MSR = df_reg > 0 ? SSR / df_reg : 0;
        // Example: SSR 90 over d = 2 gives MSR 45, and with MSE ≈ 1.43 the F statistic is about
        // 31.5.
        double fStat = MSE > 0 ? MSR / MSE : 0;
        double fPValue = 1;
        try
        {
            // The upper-tail p-value is computed only for a positive F with positive degrees of
            // freedom; otherwise it stays 1, and if the distribution throws it becomes NaN.
            if (fStat > 0 && df_error > 0 && df_reg > 0)
                fPValue = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(df_reg, df_error).CumulativeDistribution(fStat);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "F-test p-value computation failed, returning NaN"); fPValue = double.NaN; }

        // ---- MODEL SELECTION CRITERIA ----
        double aic = RegressionDiagnosticsHelper.ComputeAIC(SSE, n, k_params);
        // AIC and BIC count the d+1 coefficients as parameters.
        double bic = RegressionDiagnosticsHelper.ComputeBIC(SSE, n, k_params);

        // ---- COEFFICIENT INFERENCE ----
        double alpha = 1.0 - parameter.ConfidenceLevel / 100.0;
        // ConfidenceLevel is a percentage: 95 gives alpha 0.05. Degrees of freedom are floored at
        // 1 so the distribution can be built.
        var tDist = new StudentT(0, 1, Math.Max(df_error, 1));
        // Two-sided critical value. Example: 95% with 7 degrees of freedom gives about 2.365.
        double tcrit = tDist.InverseCumulativeDistribution(1.0 - alpha / 2.0);

        // Standard errors, t statistics, p-values and intervals all come from the same XtX_inv and
        // MSE as the bands and leverage.
        var coeffInference = CoefficientInferenceHelper.ComputeAll(coeffs.ToArray(), XtX_inv, MSE, alpha, df_error);
        double[] se = coeffInference.StandardErrors;
        double[] tStats = coeffInference.TStatistics;
        double[] pvals = coeffInference.PValues;
        double[] lowerCIs = new double[k_params];
        double[] upperCIs = new double[k_params];
        for (int k = 0; k < k_params; k++)
        {
            lowerCIs[k] = coeffInference.ConfidenceIntervals[k].Lower;
            upperCIs[k] = coeffInference.ConfidenceIntervals[k].Upper;
        }

        // ---- Standardized Coefficients ----
        double[]? stdCoeffs = null;
        // The intercept slot stays 0; each power term x^k is standardised by its own sample SD.
        if (parameter.ShowStandardizedCoefficients)
        {
            stdCoeffs = new double[k_params];
            // Sample SD of y with an n−1 denominator.
            double ySd = Math.Sqrt(ys.Sum(y => (y - yMean) * (y - yMean)) / (n - 1));
            for (int k = 1; k <= d; k++)
            {
                double xMean = 0;
                for (int i = 0; i < n; i++) xMean += Math.Pow(xs[i], k);
                xMean = xMean / n;
                double xSd = 0;
                // Example: a coefficient of 2, an SD of x^k of 3 and an SD of y of 6 give a
                // standardised coefficient of 1.
                for (int i = 0; i < n; i++) xSd += Math.Pow(Math.Pow(xs[i], k) - xMean, 2);
                xSd = Math.Sqrt(xSd / (n - 1));
                stdCoeffs[k] = ySd > 0 ? coeffs[k] * xSd / ySd : 0;
            }
        }

        // ---- ANOVA Table ----
        List<(string Source, double SS, int DF, double MS, double F, double p)>? anovaTable = null;
        if (parameter.ShowANOVATable)
        {
            anovaTable = new List<(string Source, double SS, int DF, double MS, double F, double p)>();
            for (int k = 1; k <= d; k++)
            {
                // Partial sum of squares for one term: b_k² / (XtX_inv)_kk, which equals MSE times
                // that term's squared t statistic.
                double coeffVar = XtX_inv[k, k];
                // A non-positive diagonal, for example from a pseudoinverse, gives 0 instead of
                // dividing by it.
                double ssTerm = coeffVar > 0 ? (coeffs[k] * coeffs[k]) / coeffVar : 0;
                // ssTerm / MSE is the one-degree-of-freedom F for the term, and fTerm below holds
                // its upper-tail p-value.
                double msTerm = MSE > 0 ? ssTerm / MSE : 0;
                double fTerm = 1;
                try
                {
                    if (msTerm > 0 && df_error > 0)
                        fTerm = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(1, df_error).CumulativeDistribution(msTerm);
                }
                catch (Exception ex) { _logger.LogError(ex, "PolynomialRegressionManager error"); }
                // Labels read "x", "x²", "x³" and so on.
                string label = k == 1 ? "x" : "x" + SuperscriptDigits(k);
                // The tuple is filled by position: MS receives ssTerm because DF is 1, F receives
                // msTerm, and p receives fTerm.
                anovaTable.Add((label, ssTerm, 1, ssTerm, msTerm, fTerm));
            }
            // The model, error and total rows come after the per-term rows and reuse the overall F
            // test.
            anovaTable.Add(("Model", SSR, df_reg, MSR, fStat, fPValue));
            anovaTable.Add(("Error", SSE, df_error, MSE, double.NaN, double.NaN));
            anovaTable.Add(("Total", SST, n - 1, double.NaN, double.NaN, double.NaN));
        }

        // ---- Leverage, Standardized Residuals, Cook's Distance ----
        var residuals = new double[n];
        var leverage = new double[n];
        for (int i = 0; i < n; i++)
        {
            residuals[i] = ys[i] - fitted[i];
            // The same [1, x, …, x^d] row the design matrix holds for point i.
            var xRow = Vector<double>.Build.Dense(k_params, k => Math.Pow(xs[i], k));
            // Leverage h_ii is computed from XtX_inv, so it follows whichever inverse the chosen
            // branch produced.
            leverage[i] = RegressionDiagnosticsHelper.ComputeLeverageSingle(xRow, XtX_inv);
        }
        var stdResiduals = RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residuals, leverage, MSE, n);
        // Cook's distance is built from the standardised residuals and leverage with the same
        // parameter count.
        var cooksD = RegressionDiagnosticsHelper.ComputeCooksDistanceFromStdResiduals(stdResiduals, leverage, k_params, n);
        // ---- Band Calculation ----
        double minX = xs.Min();
        double maxX = xs.Max();
        // 101 band points across the observed x range; the bands do not extend past the data.
        double stepSize = (maxX - minX) / 100.0;
        var plotPoints = new List<XYTuple>();
        var plotUpperCI = new List<XYTuple>();
        var plotLowerCI = new List<XYTuple>();
        var plotUpperPI = parameter.ComputePredictionIntervals ? new List<XYTuple>() : null;
        var plotLowerPI = parameter.ComputePredictionIntervals ? new List<XYTuple>() : null;

        for (double x = minX; x <= maxX + stepSize * 0.5; x += stepSize)
        {
            double yFit = 0;
            for (int k = 0; k <= d; k++) yFit += coeffs[k] * Math.Pow(x, k);

            // Compute predicted variance for any x
            var xNew = Vector<double>.Build.Dense(k_params, k => Math.Pow(x, k));
            // The variance factor x₀'(X'X)⁻¹x₀ for the mean prediction at x.
            double varPred = xNew.DotProduct(XtX_inv.Multiply(xNew));
            // The confidence margin is t·√(MSE·v). Example: t = 2.365, MSE = 1.43 and v = 0.1 give
            // about 0.894.
            double margin = tcrit * Math.Sqrt(MSE * varPred);

            plotPoints.Add(new XYTuple(x, yFit, false, false));
            plotLowerCI.Add(new XYTuple(x, yFit - margin, false, false));
            plotUpperCI.Add(new XYTuple(x, yFit + margin, false, false));

            if (parameter.ComputePredictionIntervals)
            {
                // The prediction margin adds 1 to v to account for the noise of a new observation,
                // so it is always wider than the confidence margin.
                double marginPred = tcrit * Math.Sqrt(MSE * (1.0 + varPred));
                plotLowerPI!.Add(new XYTuple(x, yFit - marginPred, false, false));
                plotUpperPI!.Add(new XYTuple(x, yFit + marginPred, false, false));
            }
            // The same guard against a zero step as in the degree scan.
            if (stepSize <= 0) break;
        }

        // ---- Critical Points (local max/min via root-finding on derivative) ----
        var coeffArray = new double[k_params];
        // A plain array copy used for root finding, the equation string and the result.
        for (int k = 0; k < k_params; k++) coeffArray[k] = coeffs[k];

        List<(double X, double Y, string Type)>? criticalPoints = null;
        // Degree 1 has a constant derivative and so no isolated stationary points.
        if (parameter.ShowCriticalPoints && d >= 2)
        {
            criticalPoints = ComputeCriticalPoints(coeffArray, d, minX, maxX);
        }

        // ---- Cross-Validation ----
        double cvRmse = double.NaN;
        double cvR2 = double.NaN;
        if (parameter.PerformCrossValidation)
        {
            // Uses the same fixed-seed folds as the degree scan, so the numbers match the
            // comparison table for this degree.
            cvRmse = KFoldCrossValidation(xs, ys, d, parameter.KFolds);
            // When each point is held out once, RMSE² × n recovers the total held-out squared
            // error. Example: RMSE 2 and n = 10 give 40; with SST = 100 the CV R² is 0.6.
            double cvSse = cvRmse * cvRmse * n; // approximate
            cvR2 = SST > 0 ? 1.0 - cvSse / SST : 0;
        }

        // ---- Residual Diagonostics ----
        double durbinWatson = double.NaN;
        double durbinWatsonP = double.NaN;
        // The Durbin-Watson helper receives xs along with the residuals.
        if (parameter.PerformDurbinWatson)
        {
            (durbinWatson, durbinWatsonP) = RegressionDiagnosticsHelper.ComputeDurbinWatsonSorted(residuals, xs);
        }

        double breuschPaganStat = double.NaN;
        double breuschPaganP = double.NaN;
        // Breusch-Pagan is given the design matrix and the same XtX_inv as the other inference.
        if (parameter.PerformBreuschPagan)
        {
            (breuschPaganStat, breuschPaganP) = RegressionDiagnosticsHelper.ComputeBreuschPaganMatrix(X, XtX_inv, residuals, SSE, n, d);
        }

        // ---- VIF (for polynomial, use polynomial VIF instead of basis matrix VIF) ----
        double[]? vifValues = null;
        double conditionNumber = double.NaN;
        // VIF needs at least two power terms, and the condition number is reported only in the
        // same case.
        if (parameter.ShowVIF && d >= 2)
        {
            vifValues = RegressionDiagnosticsHelper.ComputeVIFPolynomial(xs, d, n);
            // The condition number comes from varianceMatrix, which is the unpenalised X'X in
            // every branch.
            conditionNumber = RegressionDiagnosticsHelper.ComputeConditionNumber(varianceMatrix);
        }

        // ---- Robust Standard Errors (HC3) ----
        double[]? robustSE = null;
        double[]? robustT = null;
        double[]? robustP = null;
        if (parameter.ComputeRobustSE)
        {
            // HC3 standard errors use the stored leverage values and residuals.
            robustSE = RegressionDiagnosticsHelper.ComputeHC3StandardErrors(X, XtX_inv, residuals, leverage, n, k_params);
            robustT = new double[k_params];
            robustP = new double[k_params];
            for (int k = 0; k < k_params; k++)
            {
                robustT[k] = robustSE[k] > 0 ? coeffs[k] / robustSE[k] : 0;
                // Two-sided p-values from the same t distribution as the ordinary inference.
                try { robustP[k] = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(robustT[k]))); }
                catch (Exception ex) { _logger.LogDebug(ex, "Robust p-value computation failed for coefficient {Index}, returning NaN", k); robustP[k] = double.NaN; }
            }
        }

        // ---- Fitted Equation String ----
        string? fittedEquation = parameter.ShowEquation
            ? BuildEquationString(coeffArray, (int)parameter.RoundTo)
            : null;

        // ---- APA Format ----
        string? apaText = null;
        if (parameter.ShowAPAFormat)
        {
            // Example: p = 0.0004 prints "< .001"; p = 0.0213 prints "= 0.021".
            string pStr = fPValue < 0.001 ? "< .001" : $"= {Math.Round(fPValue, 3)}";
            apaText = $"F({df_reg}, {df_error}) = {Math.Round(fStat, 2)}, p {pStr}, " +
                      $"R² = {Math.Round(r2, 3)}, Adj. R² = {Math.Round(adjR2, 3)}";
        }

        // ---- Assumption Summary ----
        List<(string Assumption, string Status, string Details)>? assumptionSummary = null;
        if (parameter.ShowAssumptionSummary)
        {
            assumptionSummary = new List<(string, string, string)>();
            assumptionSummary.Add(("Linearity", "Pending", "Inspect residual plot for patterns"));
            assumptionSummary.Add(("Normality of Residuals", "Pending", "Updated after normality tests"));

            if (!double.IsNaN(breuschPaganP))
            {
                // Thresholds: p ≥ 0.05 is OK, 0.01 ≤ p < 0.05 is Warning, and p < 0.01 is
                // Violated.
                string hetStatus = breuschPaganP >= 0.05 ? "OK" : breuschPaganP >= 0.01 ? "Warning" : "Violated";
                assumptionSummary.Add(("Homoscedasticity", hetStatus, $"Breusch-Pagan p = {Math.Round(breuschPaganP, 4)}" +
                    (breuschPaganP < 0.05 ? " — consider HC3 standard errors" : "")));
            }
            if (!double.IsNaN(durbinWatson))
            {
                // OK only strictly between 1.5 and 2.5; 2 means no first-order autocorrelation.
                string dwStatus = durbinWatson > 1.5 && durbinWatson < 2.5 ? "OK" : "Warning";
                assumptionSummary.Add(("No Autocorrelation", dwStatus, $"Durbin-Watson = {Math.Round(durbinWatson, 3)}" +
                    (dwStatus == "Warning" ? " (expect ≈ 2)" : "")));
            }
            if (vifValues != null)
            {
                // Any power-term VIF above 10 gives a warning; high values are expected because x,
                // x² and so on are correlated.
                string vifStatus = vifValues.Any(v => v > 10) ? "Warning" : "OK";
                if (vifStatus == "Warning")
                    assumptionSummary.Add(("No Multicollinearity", vifStatus, $"Max VIF = {Math.Round(vifValues.Max(), 1)} (high for polynomial terms; centering X may help)"));
                else
                    assumptionSummary.Add(("No Multicollinearity", vifStatus, $"Max VIF = {Math.Round(vifValues.Max(), 1)}"));
            }
        }

        // ---- QQ Plot Data ----
        List<(double Theoretical, double Sample)>? qqData = null;
        List<(double Fitted, double Residual)>? rvfData = null;
        if (parameter.ShowResidualPlotData)
        {
            qqData = new List<(double, double)>();
            double[] sortedResiduals = residuals.OrderBy(r => r).ToArray();
            for (int i = 0; i < n; i++)
            {
                // Plotting positions (i + 0.5)/n. Example: n = 4 gives 0.125, 0.375, 0.625 and
                // 0.875 for the standard normal quantiles.
                double p = (i + 0.5) / n;
                double theoretical = Normal.InvCDF(0, 1, p);
                qqData.Add((theoretical, sortedResiduals[i]));
            }
            rvfData = new List<(double, double)>();
            for (int i = 0; i < n; i++)
                rvfData.Add((fitted[i], residuals[i]));
        }

        // ---- Omnibus Tests Summary ----
        List<(string Test, string Statistic, double Value, double P, string Interpretation)>? omnibusSummary = null;
        if (parameter.ShowOmnibusSummary)
        {
            omnibusSummary = new List<(string, string, double, double, string)>();
            // The significance cutoff here is parameter.Alpha, which is separate from the
            // ConfidenceLevel used for intervals.
            omnibusSummary.Add(("Overall F-test", "F", fStat, fPValue,
                fPValue < parameter.Alpha ? "Significant" : "Not significant"));
            if (!double.IsNaN(durbinWatson))
                omnibusSummary.Add(("Durbin-Watson", "DW", durbinWatson, durbinWatsonP,
                    durbinWatsonP < parameter.Alpha ? "Autocorrelation detected" : "OK"));
            if (!double.IsNaN(breuschPaganStat))
                omnibusSummary.Add(("Breusch-Pagan", "χ²", breuschPaganStat, breuschPaganP,
                    breuschPaganP < parameter.Alpha ? "Heteroscedastic" : "OK"));
        }

        // ---- R/Python Reproduction Code ----
        string? rCode = null;
        string? pythonCode = null;
        if (parameter.ShowReproductionCode)
        {
            string xName = parameter.XName ?? "X";
            string yName = parameter.YName ?? "Y";

            // Both snippets describe a raw-power least-squares fit with the same degree and
            // options, whatever PolynomialMethod or weighting was used.
            rCode = $"# R code\n" +
                    $"model <- lm({yName} ~ poly({xName}, {d}, raw=TRUE), data=df)\n" +
                    $"summary(model)\n" +
                    $"anova(model)\n" +
                    $"confint(model, level={parameter.ConfidenceLevel / 100.0})\n" +
                    (parameter.PerformDurbinWatson ? "library(lmtest)\ndwtest(model)\n" : "") +
                    (parameter.PerformBreuschPagan ? "bptest(model)\n" : "") +
                    (parameter.PerformCrossValidation ? $"library(caret)\ntrain(model, method='cv', number={parameter.KFolds})\n" : "");

            // The Python design matrix matches the one built here, with columns x⁰ through x^d.
            pythonCode = $"# Python code\n" +
                         $"import numpy as np\n" +
                         $"from numpy.polynomial import polynomial as P\n" +
                         $"import statsmodels.api as sm\n\n" +
                         $"X = np.column_stack([x**k for k in range({d}+1)])\n" +
                         $"model = sm.OLS(y, X).fit()\n" +
                         $"print(model.summary())\n" +
                         (parameter.PerformDurbinWatson ? "from statsmodels.stats.stattools import durbin_watson\nprint(durbin_watson(model.resid))\n" : "") +
                         (parameter.PerformBreuschPagan ? "from statsmodels.stats.diagnostic import het_breuschpagan\nprint(het_breuschpagan(model.resid, model.model.exog))\n" : "");
        }

        // Every optional block left its field null or NaN when its switch was off.
        return new PolynomialRegressionResultEntry
        {
            Coefficients = coeffArray,
            Degree = d,
            R2 = r2,
            AdjustedR2 = adjR2,
            StandardErrorEstimate = rmse,
            N = n,
            GroupName = group,
            FunctionPoints = plotPoints,
            LowerConfidenceBand = plotLowerCI,
            UpperConfidenceBand = plotUpperCI,
            UpperPredictionBand = plotUpperPI,
            LowerPredictionBand = plotLowerPI,
            FittedValues = fitted,
            Residuals = residuals,
            StdResiduals = stdResiduals,
            Leverage = leverage,
            CooksDistance = cooksD,
            XData = xs,
            YData = ys,

            // Coefficient inference
            StandardErrors = se,
            TStatistics = tStats,
            PValues = pvals,
            LowerCIs = lowerCIs,
            UpperCIs = upperCIs,

            // New stats
            StandardizedCoefficients = stdCoeffs,
            FStatistic = fStat,
            FPValue = fPValue,
            DfRegression = df_reg,
            DfError = df_error,
            SSR = SST - SSE,
            SSE = SSE,
            SST = SST,
            AIC = aic,
            BIC = bic,
            ANOVATable = anovaTable,
            CriticalPoints = criticalPoints,
            CVRMSE = cvRmse,
            CVR2 = cvR2,
            DurbinWatsonStatistic = durbinWatson,
            DurbinWatsonPValue = durbinWatsonP,
            BreuschPaganStatistic = breuschPaganStat,
            BreuschPaganPValue = breuschPaganP,
            VIF = vifValues,
            ConditionNumber = conditionNumber,
            RobustSE = robustSE,
            RobustTStatistics = robustT,
            RobustPValues = robustP,
            FittedEquation = fittedEquation,
            APAText = apaText,
            AssumptionSummary = assumptionSummary,
            QQPlotData = qqData,
            ResidualVsFitted = rvfData,
            OmnibusSummary = omnibusSummary,
            RCode = rCode,
            PythonCode = pythonCode,
        };
    }

    // -------------------------------------------------------------------------
    //  HELPER: Fit polynomial returning raw coefficients
    // -------------------------------------------------------------------------
    private struct SimpleFitResult
    {
        /// <summary>
        /// Raw power-basis coefficients; index k multiplies x^k.
        /// </summary>
        public double[] Coefficients;
        public double SSE;
        public double R2;
    }

    /// <summary>
    /// Unweighted least squares via the inverse of X'X. Both the degree scan and cross-validation
    /// use it, so their scores ignore the selected method.
    /// </summary>
    private SimpleFitResult FitPolynomial(double[] xs, double[] ys, int degree, int n)
    {
        var X = Matrix<double>.Build.Dense(n, degree + 1, (i, k) => Math.Pow(xs[i], k));
        var y = Vector<double>.Build.DenseOfArray(ys);
        // Normal equations solved with an explicit inverse; no QR or pseudoinverse fallback here.
        var coeffs = X.TransposeThisAndMultiply(X).Inverse().Multiply(X.Transpose()).Multiply(y);

        double yMean = ys.Average();
        double SST = ys.Sum(y => (y - yMean) * (y - yMean));
        double SSE = 0;
        for (int i = 0; i < n; i++)
        {
            double yHat = 0;
            for (int k = 0; k <= degree; k++)
                yHat += coeffs[k] * Math.Pow(xs[i], k);
            SSE += (ys[i] - yHat) * (ys[i] - yHat);
        }

        // Copies into a plain array so callers can index by power without MathNet types.
        var rawCoeffs = new double[degree + 1];
        for (int k = 0; k <= degree; k++)
            rawCoeffs[k] = coeffs[k];

        return new SimpleFitResult
        {
            Coefficients = rawCoeffs,
            SSE = SSE,
            R2 = SST > 0 ? 1.0 - (SSE / SST) : 0,
        };
    }

    /// <summary>
    /// Computes the K-Fold Cross-Validation RMSE by fitting a polynomial of the given degree
    /// repeatedly on K-1 subsets and evaluating error on the hold-out subset.
    /// Includes numerical stability checks.
    /// </summary>
    private double KFoldCrossValidation(double[] xs, double[] ys, int degree, int kFolds)
    {
        int n = xs.Length;
        // The fold count is capped at n, so kFolds ≥ n gives leave-one-out; fewer than 2 folds
        // gives NaN.
        int actualK = Math.Min(kFolds, n);
        if (actualK < 2) return double.NaN;

        // Shuffled indices
        var rng = new Random(42);
        // A fixed seed of 42 means the same n always gives the same folds, so degrees in one scan
        // are compared on identical splits.
        int[] indices = Enumerable.Range(0, n).OrderBy(_ => rng.Next()).ToArray();

        double totalSquaredError = 0;
        int testCount = 0;

        for (int fold = 0; fold < actualK; fold++)
        {
            // Integer division splits the shuffled positions into contiguous blocks. Example: n =
            // 10 and k = 3 give bounds 0, 3, 6 and 10, so fold sizes are 3, 3 and 4.
            int start = fold * n / actualK;
            int end = (fold + 1) * n / actualK;
            var testIndices = new List<int>();
            var trainIndices = new List<int>();

            for (int i = 0; i < n; i++)
            {
                if (i >= start && i < end) testIndices.Add(indices[i]);
                else trainIndices.Add(indices[i]);
            }

            // A fold is skipped when its training part cannot support degree+1 coefficients plus
            // one spare point.
            if (trainIndices.Count < degree + 2 || testIndices.Count == 0) continue;

            double[] trainXs = trainIndices.Select(i => xs[i]).ToArray();
            double[] trainYs = trainIndices.Select(i => ys[i]).ToArray();
            double[] testXs = testIndices.Select(i => xs[i]).ToArray();
            double[] testYs = testIndices.Select(i => ys[i]).ToArray();

            try
            {
                var fit = FitPolynomial(trainXs, trainYs, degree, trainXs.Length);

                for (int i = 0; i < testXs.Length; i++)
                {
                    double yHat = 0;
                    for (int k = 0; k <= degree; k++)
                        yHat += fit.Coefficients[k] * Math.Pow(testXs[i], k);
                    totalSquaredError += (testYs[i] - yHat) * (testYs[i] - yHat);
                    testCount++;
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "PolynomialRegressionManager error"); }
        }

        // NaN when every fold was skipped or failed.
        if (testCount <= 0) return double.NaN;
        // Pools squared errors over all held-out points instead of averaging per-fold RMSEs, so
        // larger folds count more.
        return Math.Sqrt(totalSquaredError / testCount);
    }

    /// <summary>
    /// Finds local min/max/inflection points by analyzing the derivative polynomial.
    /// For degree n polynomial, derivative is degree n-1. Roots of derivative are critical points.
    /// Second derivative sign distinguishes maxima from minima.
    /// </summary>
    private List<(double X, double Y, string Type)> ComputeCriticalPoints(double[] coeffs, int degree, double xMin, double xMax)
    {
        var points = new List<(double X, double Y, string Type)>();

        // Build derivative coefficients: if P(x) = sum a_k x^k, then P'(x) = sum k*a_k x^{k-1}
        var derivCoeffs = new double[degree];
        // Example: coefficients [1, −3, 0, 1] for 1 − 3x + x³ give derivative [−3, 0, 3], whose
        // roots are ±1.
        for (int k = 1; k <= degree; k++)
            derivCoeffs[k - 1] = k * coeffs[k];

        // Evaluate derivative polynomial at many points to find sign changes
        var roots = FindRoots(derivCoeffs, xMin, xMax);

        // Build second derivative coefficients for classification
        double[]? secondDerivCoeffs = null;
        if (degree >= 2)
        {
            secondDerivCoeffs = new double[degree - 1];
            // The second derivative has coefficients (k+1)·k·a_{k+1}. In the example it is [0, 6],
            // or 6x: positive at 1 (a minimum) and negative at −1 (a maximum).
            for (int k = 1; k < degree; k++)
                secondDerivCoeffs[k - 1] = (k + 1) * k * coeffs[k + 1];
        }

        foreach (var root in roots)
        {
            double yAtRoot = EvalPoly(coeffs, root);
            double secondDeriv = secondDerivCoeffs != null ? EvalPoly(secondDerivCoeffs, root) : 0;

            string type;
            // A tolerance of 1e-10 classifies near-zero curvature as a saddle point.
            if (secondDeriv > 1e-10)
                type = "Local Minimum";
            else if (secondDeriv < -1e-10)
                type = "Local Maximum";
            else
                type = "Saddle Point";

            points.Add((root, yAtRoot, type));
        }

        // Find inflection points: roots of second derivative polynomial
        // The second derivative is a polynomial of degree n-2 (always present for n >= 3)
        if (secondDerivCoeffs != null && degree >= 3)
        {
            // Inflection roots are looked for only from degree 3, where the second derivative is
            // not constant.
            var inflectionRoots = FindRoots(secondDerivCoeffs, xMin, xMax);
            foreach (var root in inflectionRoots)
            {
                double yAtRoot = EvalPoly(coeffs, root);
                points.Add((root, yAtRoot, "Inflection Point"));
            }
        }

        return points;
    }

    /// <summary>
    /// A direct power sum; the array index is the power.
    /// </summary>
    private static double EvalPoly(double[] coeffs, double x)
    {
        double val = 0;
        for (int k = 0; k < coeffs.Length; k++)
            val += coeffs[k] * Math.Pow(x, k);
        return val;
    }

    /// <summary>
    /// Finds real roots of a polynomial within [xMin, xMax] using a bisection scan plus refinement.
    /// </summary>
    private static List<double> FindRoots(double[] coeffs, double xMin, double xMax)
    {
        var roots = new List<double>();
        // Scans 1000 equal subintervals of [xMin, xMax]; a root is found only where the polynomial
        // changes sign or hits zero at a grid point.
        int gridSize = 1000;
        double dx = (xMax - xMin) / gridSize;

        for (int i = 0; i < gridSize; i++)
        {
            double a = xMin + i * dx;
            double b = a + dx;
            double fa = EvalPoly(coeffs, a);
            double fb = EvalPoly(coeffs, b);

            // A product ≤ 0 catches both a sign change and an exact zero at either end.
            if (fa * fb <= 0)
            {
                // Bisection refinement
                for (int iter = 0; iter < 60; iter++)
                {
                    // Up to 60 halvings narrow the bracket by a factor of 2⁻⁶⁰, which is below
                    // double precision for typical ranges.
                    double mid = (a + b) / 2.0;
                    double fm = EvalPoly(coeffs, mid);
                    // An exact zero at the midpoint ends refinement early; the root is reported at
                    // the midpoint of the remaining interval.
                    if (Math.Abs(fm) < 1e-14) { a = mid; break; }
                    // The sign change is kept inside [a, b]; fa is updated whenever a moves so
                    // later tests compare against the new left end.
                    if (fa * fm < 0) { b = mid; }
                    else { a = mid; fa = fm; }
                }
                // Reports the midpoint of the final bracket.
                roots.Add((a + b) / 2.0);
            }
        }

        return roots;
    }

    /// <summary>
    /// Locally Weighted Scatterplot Smoothing (LOESS).
    /// For each x point, fits a local polynomial regression weighted by proximity.
    /// </summary>
    private PolynomialRegressionResultEntry FitLOESS(double[] xs, double[] ys, int d, int n,
        string group, PolynomialRegressionParameter parameter)
    {
        // A bandwidth of zero or less falls back to 0.75, the share of points in each local
        // window.
        double bandwidth = parameter.LOESSBandwidth > 0 ? parameter.LOESSBandwidth : 0.75;

        // LOESS: for each point, compute weighted regression using nearby neighbors
        var fitted = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Compute distances from target point i
            var distances = new double[n];
            // Distance is measured along x only.
            for (int j = 0; j < n; j++)
                distances[j] = Math.Abs(xs[i] - xs[j]);

            // Bandwidth-based window: use ceil(bandwidth * n) nearest neighbors
            double[] sortedDist = distances.OrderBy(v => v).ToArray();
            // Example: n = 20 and bandwidth 0.75 give a window of 15, and maxDist is the 15th
            // smallest distance, counting the point's own 0. A bandwidth above 1 clamps to the
            // farthest point.
            int window = (int)Math.Ceiling(bandwidth * n);
            double maxDist = sortedDist[Math.Min(window - 1, n - 1)];
            // If the whole window sits at the same x, using 1 keeps the weights defined.
            if (maxDist == 0) maxDist = 1.0;

            // Tricube weight function: W(u) = (1 - |u|^3)^3 for |u| < 1
            var weights = new double[n];
            for (int j = 0; j < n; j++)
            {
                double u = distances[j] / maxDist;
                // Tricube weights: the point itself gets 1 and points at or beyond maxDist get 0.
                // Example: u = 0.5 gives (1 − 0.125)³ ≈ 0.67.
                weights[j] = u < 1.0 ? Math.Pow(1.0 - u * u * u, 3) : 0.0;
            }

            // Weighted least squares for nearest window points
            // Build weighted normal equations: X'WX * beta = X'Wy
            // Use polynomial basis centered at xs[i]
            int polyDeg = Math.Min(d, 2); // LOESS typically uses local linear or quadratic
            // The local polynomial degree is clamped to 1 or 2, whatever the global degree.
            if (polyDeg < 1) polyDeg = 1;

            int terms = polyDeg + 1;
            double[,] xtx = new double[terms, terms];
            double[] xty = new double[terms];

            for (int j = 0; j < n; j++)
            {
                if (weights[j] == 0) continue;
                for (int a = 0; a < terms; a++)
                {
                    // The basis is centred at xs[i], so the local intercept is the fitted value at
                    // that point.
                    double xa = Math.Pow(xs[j] - xs[i], a);
                    xty[a] += weights[j] * xa * ys[j];
                    for (int b = 0; b < terms; b++)
                    {
                        double xb = Math.Pow(xs[j] - xs[i], b);
                        xtx[a, b] += weights[j] * xa * xb;
                    }
                }
            }

            // Solve for coefficients at the target point
            try
            {
                var xtxMat = Matrix<double>.Build.DenseOfArray(xtx);
                var xtyVec = Vector<double>.Build.DenseOfArray(xty);
                // Solves the small weighted normal equations for this point only.
                var solution = xtxMat.Inverse().Multiply(xtyVec);
                // Fitted value at x[i] is the intercept term (constant term in shifted basis)
                fitted[i] = solution[0];
            }
            catch
            {
                // Fallback: use weighted average
                double weightSum = 0, ySum = 0;
                for (int j = 0; j < n; j++)
                {
                    weightSum += weights[j];
                    ySum += weights[j] * ys[j];
                }
                // If the local system cannot be inverted, a tricube-weighted mean of y is used
                // instead; the point's own weight of 1 keeps the sum positive.
                fitted[i] = weightSum > 0 ? ySum / weightSum : ys[i];
            }
        }

        // Only fitted values at the data points exist here, so the plotted curve joins those
        // values in x order.
        return BuildNonParametricEntry(xs, ys, fitted, n, group, parameter, "LOESS");
    }

    /// <summary>
    /// Regression spline fitting using a truncated power basis
    /// with knots placed at evenly spaced positions within the data range.
    /// </summary>
    private PolynomialRegressionResultEntry FitSpline(double[] xs, double[] ys, int d, int n,
        string group, PolynomialRegressionParameter parameter)
    {
        // Use the specified degree as spline order; default is 3 knots
        int splineOrder = d;
        // The degree d sets both the polynomial part and the truncated-power exponent; a
        // SplineKnots value of zero or less means 3 knots.
        int numKnots = parameter.SplineKnots > 0 ? parameter.SplineKnots : 3;

        // Build knot positions evenly spaced within data range
        var sortedXs = xs.OrderBy(v => v).ToArray();
        var knots = new double[numKnots];
        for (int k = 0; k < numKnots; k++)
        {
            // Interior knots at evenly spaced positions within the data range
            double t = (k + 1.0) / (numKnots + 1);
            // Knots sit at evenly spaced quantile positions, interpolated between sorted x values.
            // Example: 3 knots with n = 9 give t·8 = 2, 4, 6, so the knots are sortedXs[2], [4]
            // and [6].
            int idx = (int)Math.Floor(t * (n - 1));
            int nextIdx = Math.Min(idx + 1, n - 1);
            double w = t * (n - 1) - idx;
            // Linear interpolation between neighbouring sorted values when t·(n−1) is not a whole
            // number.
            knots[k] = sortedXs[idx] * (1 - w) + sortedXs[nextIdx] * w;
        }

        // Build basis matrix: polynomial terms + truncated power basis for each knot
        // Each knot adds: max(0, x - knots[k])^order
        int numBasis = splineOrder + 1 + numKnots;
        // Example: degree 3 with 3 knots gives 4 polynomial columns plus 3 knot columns, 7 in all.
        var basis = Matrix<double>.Build.Dense(n, numBasis);

        for (int i = 0; i < n; i++)
        {
            // Polynomial terms
            for (int p = 0; p <= splineOrder; p++)
                basis[i, p] = Math.Pow(xs[i], p);

            // Truncated power basis for knots
            for (int k = 0; k < numKnots; k++)
            {
                double diff = xs[i] - knots[k];
                // The truncated power (x − κ)₊^d is zero left of the knot, so each knot changes
                // the curve only to its right.
                basis[i, splineOrder + 1 + k] = diff > 0 ? Math.Pow(diff, splineOrder) : 0.0;
            }
        }

        var y = Vector<double>.Build.DenseOfArray(ys);

        // Solve via OLS
        Vector<double> coeffs;
        // Normal equations come first; if inversion throws, an SVD least-squares solve is used.
        try
        {
            coeffs = basis.TransposeThisAndMultiply(basis)
                .Inverse()
                .Multiply(basis.Transpose())
                .Multiply(y);
        }
        catch
        {
            // Fallback to SVD pseudoinverse
            coeffs = basis.Svd(true).Solve(y);
        }

        // Compute fitted values
        var fitted = new double[n];
        for (int i = 0; i < n; i++)
        {
            double val = 0;
            for (int p = 0; p < numBasis; p++)
                val += coeffs[p] * basis[i, p];
            fitted[i] = val;
        }

        // Build smooth evaluation curve across full range
        double xMin = xs.Min();
        double xMax = xs.Max();
        // 201 curve points; each one rebuilds the same basis terms as the design matrix.
        double step = (xMax - xMin) / 200.0;
        var plotCurve = new List<XYTuple>();
        for (double x = xMin; x <= xMax + step * 0.5; x += step)
        {
            double val = 0;
            // Evaluate polynomial part
            for (int p = 0; p <= splineOrder; p++)
                val += coeffs[p] * Math.Pow(x, p);
            // Evaluate truncated power part
            for (int k = 0; k < numKnots; k++)
            {
                double diff = x - knots[k];
                if (diff > 0)
                    val += coeffs[splineOrder + 1 + k] * Math.Pow(diff, splineOrder);
            }
            plotCurve.Add(new XYTuple(x, val, false, false));
        }

        var entry = BuildNonParametricEntry(xs, ys, fitted, n, group, parameter, "Spline");
        // The fitted basis has numBasis columns, so the error df and criteria use that count.
        int splineDfError = Math.Max(n - numBasis, 1);
        // Overrides BuildNonParametricEntry's estimate, which counts parameter.SplineKnots rather
        // than the knots actually used. With the default of 3 knots and SplineKnots 0 those
        // differ.
        double splineRmse = Math.Sqrt(entry.SSE / splineDfError);
        entry.DfRegression = numBasis - 1;
        entry.DfError = splineDfError;
        entry.StandardErrorEstimate = splineRmse;
        entry.AdjustedR2 = 1.0 - (1.0 - entry.R2) * (n - 1.0) / splineDfError;
        // AIC and BIC count every basis column as a parameter.
        entry.AIC = n * Math.Log(entry.SSE / n) + 2.0 * numBasis;
        entry.BIC = n * Math.Log(entry.SSE / n) + Math.Log(n) * numBasis;
        // Standardised residuals here are residual/RMSE, with no leverage correction.
        entry.StdResiduals = entry.Residuals!.Select(r => splineRmse > 0 ? r / splineRmse : 0.0).ToArray();
        entry.FunctionPoints = plotCurve;
        entry.SplineKnots = knots;
        // Store polynomial coefficients only (exclude spline knot terms)
        var polyCoeffs = new double[splineOrder + 1];
        for (int p = 0; p <= splineOrder; p++)
            polyCoeffs[p] = coeffs[p];
        // Only the polynomial part is stored, so these coefficients alone do not reproduce the
        // fitted curve once x passes a knot.
        entry.Coefficients = polyCoeffs;
        entry.Degree = splineOrder;
        return entry;
    }

    /// <summary>
    /// Piecewise linear regression via segmented regression with automatic breakpoint detection.
    /// </summary>
    private PolynomialRegressionResultEntry FitPiecewiseLinear(double[] xs, double[] ys,
        int d, int n, string group, PolynomialRegressionParameter parameter)
    {
        // Use SegmentedRegression for breakpoint detection and fitting
        // The degree d suggests desired number of segments (d+1 segments with d breakpoints)
        int maxBreakpoints = Math.Max(1, Math.Min(d, 2)); // DefaultMax 2 breakpoints

        // Convert to 2D input for SegmentedRegression
        var xData = new double[n][];
        // The solver takes one-column rows, one per point.
        for (int i = 0; i < n; i++)
            xData[i] = new double[] { xs[i] };

        // The breakpoint count is d clamped to between 1 and 2; 50 and 1e-5 are passed as the
        // solver's iteration and tolerance settings.
        var segResult = RegressionSolvers.FitSegmented(xData, ys, maxBreakpoints, 50, 1e-5);

        double[] fitted;
        // Solver predictions are used only when it reports convergence; otherwise a single
        // straight line stands in.
        if (segResult.Converged && segResult.Predicted != null)
        {
            fitted = segResult.Predicted;
        }
        else
        {
            // Fallback: simple linear regression
            double xMean = xs.Average();
            double yBar = ys.Average();
            double ssxy = 0, ssxx = 0;
            for (int i = 0; i < n; i++)
            {
                ssxy += (xs[i] - xMean) * (ys[i] - yBar);
                ssxx += (xs[i] - xMean) * (xs[i] - xMean);
            }
            // A zero spread in x gives slope 0, so the line is the mean of y.
            double slope = ssxx > 0 ? ssxy / ssxx : 0;
            double intercept = yBar - slope * xMean;
            fitted = new double[n];
            for (int i = 0; i < n; i++)
                fitted[i] = intercept + slope * xs[i];
        }

        // With no converged fit, the plot curve is the straight-line fit through the data points
        // in x order.
        var entry = BuildNonParametricEntry(xs, ys, fitted, n, group, parameter, "Piecewise Linear");

        // If segmented regression succeeded, build a smooth curve showing the piecewise fit
        if (segResult.Converged && segResult.Breakpoints != null)
        {
            // Build piecewise linear curve across the data range
            double xMin = xs.Min();
            double xMax = xs.Max();
            // 201 curve points across the observed range.
            double step = (xMax - xMin) / 200.0;
            var curve = new List<XYTuple>();
            for (double x = xMin; x <= xMax + step * 0.5; x += step)
            {
                double val = 0;
                if (segResult.FullCoefficients != null)
                {
                    // Full hinge regression: ŷ = β₀ + β₁·x + Σ betaD_k · (x - bp_k)_+
                    val = segResult.FullCoefficients[0] + segResult.FullCoefficients[1] * x;
                    // Hinge model: each breakpoint passed adds its own slope change from that
                    // breakpoint on.
                    for (int bp = 0; bp < segResult.Breakpoints.Length; bp++)
                    {
                        // Coefficients 0 and 1 are the intercept and first slope, so breakpoint bp
                        // uses index 2+bp; missing indexes are skipped.
                        int idx = 2 + bp;
                        if (idx < segResult.FullCoefficients.Length)
                        {
                            double dx = x - segResult.Breakpoints[bp];
                            if (dx > 0)
                                val += segResult.FullCoefficients[idx] * dx;
                        }
                    }
                }
                else if (segResult.Slopes != null && segResult.Intercepts != null)
                {
                    // Fallback: per-segment extraction (underestimates beyond k+1 segments)
                    int seg = 0;
                    // Segment index = number of breakpoints strictly left of x, clamped to the
                    // last available slope.
                    for (int j = 0; j < segResult.Breakpoints.Length; j++)
                        if (x > segResult.Breakpoints[j]) seg = j + 1;
                    seg = Math.Min(seg, segResult.Slopes.Length - 1);
                    val = segResult.Intercepts[seg] + segResult.Slopes[seg] * x;
                }
                curve.Add(new XYTuple(x, val, false, false));
            }
            entry.FunctionPoints = curve;
            // Breakpoints share the SplineKnots field so the same plotting path can mark them.
            entry.SplineKnots = segResult.Breakpoints; // Reuse SplineKnots field for breakpoints
        }

        // Store intercept and initial slope of the hinge regression as coefficients
        if (segResult.Converged && segResult.FullCoefficients != null)
        {
            // Only the intercept and first slope are reported; later slope changes are left out of
            // Coefficients.
            entry.Coefficients = new[] { segResult.FullCoefficients[0], segResult.FullCoefficients[1] };
            entry.Degree = 1;
        }

        return entry;
    }

    /// <summary>
    /// Builds a PolynomialRegressionResultEntry for non-parametric curve fitting methods (LOESS, Spline, PiecewiseLinear).
    /// Computes residuals and approximate R² since no analytic coefficient vector exists.
    /// </summary>
    private PolynomialRegressionResultEntry BuildNonParametricEntry(
        double[] xs, double[] ys, double[] fitted, int n, string group,
        PolynomialRegressionParameter parameter, string methodName)
    {
        // SST, SSE and R² are computed the same way as for the parametric fits, so R² values are
        // comparable across methods.
        double yMean = ys.Average();
        double sst = ys.Sum(y => (y - yMean) * (y - yMean));

        var residuals = new double[n];
        double sse = 0;
        for (int i = 0; i < n; i++)
        {
            residuals[i] = ys[i] - fitted[i];
            sse += residuals[i] * residuals[i];
        }

        double r2 = sst > 0 ? 1.0 - sse / sst : 0.0;

        // Effective degrees of freedom for non-parametric methods
        int effectiveParams = methodName == "LOESS" ? 2 // approximate local slope+intercept
            : (methodName == "Spline" ? (parameter.SplineKnots + parameter.Degree + 1)
                : (parameter.Degree + 1));
        // Effective parameters are 2 for LOESS, knots+degree+1 for Spline (replaced later by the
        // spline code) and degree+1 otherwise. Error df are floored at 1.
        int dfError = Math.Max(n - effectiveParams, 1);
        double mse = sse / dfError;
        double rmse = Math.Sqrt(mse);
        double adjR2 = dfError > 0 ? 1.0 - (1.0 - r2) * (n - 1.0) / dfError : 0.0;

        // Standardized residuals
        var stdResiduals = new double[n];
        for (int i = 0; i < n; i++)
            stdResiduals[i] = rmse > 0 ? residuals[i] / rmse : 0.0;

        // Build plot points sorted by x
        var indices = Enumerable.Range(0, n).OrderBy(i => xs[i]).ToArray();
        // Points are sorted by x so the plotted line does not zigzag when the data are unsorted.
        var plotPoints = new List<XYTuple>();
        foreach (int i in indices)
            plotPoints.Add(new XYTuple(xs[i], fitted[i], false, false));

        // AIC/BIC for non-parametric methods use same structure
        double aic = n > 0 ? n * Math.Log(sse / n) + 2.0 * effectiveParams : double.NaN;
        // Uses the same n·ln(SSE/n) form as the parametric path, with the effective parameter
        // count as penalty.
        double bic = n > 0 ? n * Math.Log(sse / n) + Math.Log(n) * effectiveParams : double.NaN;

        // Equation string
        string? equation = parameter.ShowEquation
            ? $"{methodName} fit (R² = {Math.Round(r2, 4)})"
            : null;

        // Residual vs fitted for residual plots
        List<(double Fitted, double Residual)>? rvfData = null;
        if (parameter.ShowResidualPlotData)
        {
            rvfData = new List<(double, double)>();
            for (int i = 0; i < n; i++)
                rvfData.Add((fitted[i], residuals[i]));
        }

        // Coefficients holds one zero and Degree is 0 until a caller overwrites them; inference,
        // band and test fields keep their defaults.
        return new PolynomialRegressionResultEntry
        {
            Coefficients = new double[1], // not applicable for non-parametric
            Degree = 0,
            R2 = r2,
            AdjustedR2 = adjR2,
            StandardErrorEstimate = rmse,
            N = n,
            GroupName = group,
            FunctionPoints = plotPoints,
            FittedValues = fitted,
            Residuals = residuals,
            StdResiduals = stdResiduals,
            XData = xs,
            YData = ys,
            SSE = sse,
            SSR = sst - sse,
            SST = sst,
            DfRegression = effectiveParams - 1,
            DfError = dfError,
            AIC = aic,
            BIC = bic,
            FittedEquation = equation,
            ResidualVsFitted = rvfData,
        };
    }

    // -------------------------------------------------------------------------
    //  FORMATTING HELPERS
    // -------------------------------------------------------------------------
    private static string BuildEquationString(double[] coefficients, int roundTo)
    {
        // Example: [1.234, −0.5, 2] with roundTo 2 gives "1.23 − 0.5·x + 2·x²".
        var sb = new System.Text.StringBuilder();
        for (int k = 0; k < coefficients.Length; k++)
        {
            double val = Math.Round(coefficients[k], roundTo);
            if (k == 0)
                sb.Append(val);
            else
            {
                // Negative terms print a minus sign with the absolute value, so no "+ −" appears.
                if (val >= 0) sb.Append(" + ").Append(val);
                else sb.Append(" − ").Append(Math.Abs(val));
                sb.Append("·x");
                if (k > 1) sb.Append(SuperscriptDigits(k));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts an integer to its Unicode superscript representation.
    /// </summary>
    private static string SuperscriptDigits(int number)
    {
        // Invariant culture keeps the text to plain ASCII digits, so c − '0' indexes the
        // superscript table. Example: 12 gives "¹²".
        string numStr = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder(numStr.Length);
        const string superscriptChars = "⁰¹²³⁴⁵⁶⁷⁸⁹";
        foreach (char c in numStr)
        {
            sb.Append(superscriptChars[c - '0']);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts an integer to its Unicode subscript representation.
    /// </summary>
    private static string SubscriptDigits(int number)
    {
        string numStr = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder(numStr.Length);
        const string subscriptChars = "₀₁₂₃₄₅₆₇₈₉";
        foreach (char c in numStr)
        {
            sb.Append(subscriptChars[c - '0']);
        }
        return sb.ToString();
    }

}
