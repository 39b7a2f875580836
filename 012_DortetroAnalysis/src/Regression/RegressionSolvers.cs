using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System.Runtime.CompilerServices;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
///     Core regression solvers — WLS, robust Huber, Ridge, LASSO, Elastic Net, quantile, segmented and GLS.
/// </summary>
public static class RegressionSolvers
{
    private static readonly ILogger _logger = LogHost.For(typeof(RegressionSolvers));

    // ───────────────────────────────────────────────
    // Weighted Least Squares (single reweighting step)
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Weighted Least Squares with one reweighting step.
    ///     Weights come from the initial OLS residuals: w_i = 1 / r_i^2,
    ///     then solves WLS (X'WX)^{-1}X'Wy where W = diag(w).
    /// </summary>
    public static RegressionFitResult FitWLS(double[][] inputs, double[] outputs)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;
        var X = BuildDesignMatrix(inputs, n, p);
        var y = Vector<double>.Build.DenseOfArray(outputs);

        // Initial OLS fit
        var XtX = X.TransposeThisAndMultiply(X);
        // This inverts X'X directly, so collinear or too-few rows make the initial OLS step fail
        // or give unusable values.
        var betaInit = XtX.Inverse().Multiply(X.TransposeThisAndMultiply(y));
        var residualInit = y - X.Multiply(betaInit);

        // Compute weights: inverse of squared residuals (floored for stability)
        var weights = Matrix<double>.Build.DenseIdentity(n);
        for (var i = 0; i < n; i++)
        {
            // Residuals are floored at 1e-8 in absolute value, so a point the OLS fit matches
            // exactly gets weight 1e16 rather than an infinite one.
            var std = Math.Max(Math.Abs(residualInit[i]), 1e-8);
            weights[i, i] = 1.0 / (std * std);
        }

        // Weighted least squares: (X'WX)^{-1} X'Wy
        var XtWX = X.TransposeThisAndMultiply(weights.Multiply(X));
        var XtWy = X.TransposeThisAndMultiply(weights.Multiply(y));
        var beta = XtWX.Inverse().Multiply(XtWy);
        var predicted = X.Multiply(beta);

        return new RegressionFitResult
        {
            Intercept = beta[0],
            Weights = beta.SubVector(1, p).ToArray(),
            Predicted = predicted.ToArray(),
            MethodUsed = "WLS"
        };
    }

    // ───────────────────────────────────────────────
    // Robust Regression (Huber)
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Robust regression via Huber loss optimization.
    ///     Minimizes sum of Huber losses: for |r| &lt; delta, L = r^2/2; else L = delta*|r| - delta^2/2.
    ///     Uses L-BFGS with a backtracking line search, jointly estimating coefficients, intercept and scale.
    /// </summary>
    public static RegressionFitResult FitRobust(double[][] inputs, double[] outputs, int maxIter = 200)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;
        const double huberEpsilon = 1.345;
        const double delta         = 1e-4;

        var X = BuildDesignMatrix(inputs, n, p);
        var y = Vector<double>.Build.DenseOfArray(outputs);

        // Initial OLS
        var XtX = X.TransposeThisAndMultiply(X);
        var beta0 = XtX.Inverse().Multiply(X.TransposeThisAndMultiply(y));
        var residuals0 = y - X.Multiply(beta0);
        var sortedRes = residuals0.ToArray().Select(Math.Abs).OrderBy(v => v).ToArray();
        // 1.4826 rescales the median absolute residual to match a normal standard deviation; for
        // example a median |r| of 2.0 gives a starting sigma of about 2.965.
        var scaledS = sortedRes[sortedRes.Length / 2] * 1.4826; // MAD scale

        // A MAD of zero (more than half the OLS residuals exactly zero) would make sigma start at
        // 0, so the scale falls back to 1.0 instead.
        if (scaledS < delta) scaledS = 1.0;

        // Optimization parameters: (beta[0..p-1], alpha=intercept, sigma=scale)
        var par = new double[p + 2];
        for (var i = 0; i < p; i++)
            par[i] = beta0[i + 1];
        par[p] = beta0[0];
        par[p + 1] = scaledS;

        // L-BFGS memory
        var m = 10;
        var sList = new List<double[]>();
        var yList = new List<double[]>();
        var rhoList = new List<double>();

        var parLen = par.Length;
        double[] prevGrad = null;
        double[] prevPars = null;

        for (var k = 0; k < maxIter; k++)
        {
            var (lossK, gradK) = HuberLossAndGradient(par, inputs, outputs, n, p, huberEpsilon, delta);
            var gradNormK = 0.0;
            for (var i = 0; i < parLen; i++) gradNormK += gradK[i] * gradK[i];
            gradNormK = Math.Sqrt(gradNormK);
            // Stops once the gradient norm is below 1e-8; otherwise the loop runs until maxIter.
            if (gradNormK < 1e-8) break;

            // Compute descent direction via L-BFGS two-loop recursion
            var q = (double[])gradK.Clone();
            var m2 = sList.Count;
            var alphaLb = new double[m2];
            for (var i = m2 - 1; i >= 0; i--)
            {
                alphaLb[i] = rhoList[i] * DotProduct(sList[i], q, parLen);
                for (var j = 0; j < parLen; j++) q[j] -= alphaLb[i] * yList[i][j];
            }
            var gamma = 1.0;
            if (m2 > 0)
            {
                var yy = DotProduct(yList[m2 - 1], yList[m2 - 1], parLen);
                var sy = DotProduct(sList[m2 - 1], yList[m2 - 1], parLen);
                // Gamma = s'y / y'y scales the initial inverse-Hessian guess; with no stored pairs
                // it stays 1, so the first step is plain steepest descent.
                if (yy > 0) gamma = sy / yy;
            }
            var rLb = new double[parLen];
            for (var i = 0; i < parLen; i++) rLb[i] = gamma * q[i];
            for (var i = 0; i < m2; i++)
            {
                var beta2 = rhoList[i] * DotProduct(yList[i], rLb, parLen);
                for (var j = 0; j < parLen; j++) rLb[j] += sList[i][j] * (alphaLb[i] - beta2);
            }

            var direction = new double[parLen];
            for (var i = 0; i < parLen; i++) direction[i] = -rLb[i];

            // Backtracking line search with Armijo condition
            var step = 1.0;
            var directionalDeriv = DotProduct(direction, gradK, parLen);
            var c1 = 1e-4;
            // If none of the 30 halvings is accepted, par and the L-BFGS memory stay unchanged and
            // the next outer iteration recomputes the same direction.
            for (var ls = 0; ls < 30; ls++)
            {
                var newParLs = new double[parLen];
                for (var i = 0; i < parLen; i++) newParLs[i] = par[i] + step * direction[i];
                // Sigma is clamped after the step so the trial point never has a non-positive
                // scale, since the loss divides by sigma.
                newParLs[p + 1] = Math.Max(newParLs[p + 1], delta); // sigma >= delta
                var (lossNew, _) = HuberLossAndGradient(newParLs, inputs, outputs, n, p, huberEpsilon, delta);
                // This is the Armijo sufficient-decrease test; directionalDeriv is negative for a
                // descent direction, so the right side is below lossK.
                if (lossNew <= lossK + c1 * step * directionalDeriv)
                {
                    // Update L-BFGS memory
                    if (prevGrad is not null)
                    {
                        var newS = new double[parLen];
                        var newY = new double[parLen];
                        for (var i = 0; i < parLen; i++)
                        {
                            // The pair uses the step from the previous accepted point to the
                            // current par, and the gradient change between those same two points,
                            // not the trial point just accepted.
                            newS[i] = newParLs[i] - prevPars[i];
                            newY[i] = gradK[i] - prevGrad[i];
                        }
                        var sy = DotProduct(newS, newY, parLen);
                        // Curvature pairs with s·y at or below 1e-12 are dropped so rho = 1/sy
                        // stays finite and positive, which keeps the two-loop direction a descent
                        // direction.
                        if (sy > 1e-12)
                        {
                            // Only the newest m = 10 pairs are kept; the oldest is removed first
                            // because the two-loop recursion reads the lists from oldest to
                            // newest.
                            if (sList.Count >= m) { sList.RemoveAt(0); yList.RemoveAt(0); rhoList.RemoveAt(0); }
                            sList.Add(newS);
                            yList.Add(newY);
                            rhoList.Add(1.0 / sy);
                        }
                    }

                    prevGrad = (double[])gradK.Clone();
                    prevPars = (double[])par.Clone();

                    Array.Copy(newParLs, par, parLen);
                    break;
                }
                step *= 0.5;
            }
        } // end for (k) L-BFGS iterations

        var beta = new double[p];
        Array.Copy(par, 0, beta, 0, p);
        var intercept = par[p];
        var scale = par[p + 1];
        var predicted = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = intercept;
            for (var j = 0; j < p; j++) predicted[i] += beta[j] * inputs[i][j];
        }

        return new RegressionFitResult
        {
            Intercept = intercept,
            Weights = beta,
            Predicted = predicted,
            MethodUsed = $"Robust (Huber, σ={scale:F4})"
        };
    }

    /// <summary>
    ///     Computes Huber loss and its analytic gradient with respect to all parameters.
    ///     par layout: [beta_0..beta_{p-1}, intercept, sigma].
    /// </summary>
    private static (double Loss, double[] Grad) HuberLossAndGradient(
        double[] par, double[][] X, double[] y, int n, int p,
        double epsilon, double alpha)
    {
        var beta  = new double[p];
        Array.Copy(par, 0, beta, 0, p);
        var intercept = par[p];
        // Sigma is floored again here because line-search trials can pass values close to zero.
        var sigma     = Math.Max(par[p + 1], 1e-10);

        var grad = new double[p + 2];
        var sumSq = 0.0;
        var sumHuberExtra = 0.0;
        var numOutlier = 0;

        var residList = new double[n];
        var isOutlierArr = new bool[n];
        for (var i = 0; i < n; i++)
        {
            residList[i] = y[i] - intercept;
            for (var j = 0; j < p; j++) residList[i] -= beta[j] * X[i][j];
            // A residual counts as an outlier when it exceeds epsilon times sigma; for example
            // with sigma = 2.0 the cutoff is 1.345 × 2.0 = 2.69.
            isOutlierArr[i] = Math.Abs(residList[i]) > epsilon * sigma;
        }

        for (var i = 0; i < n; i++)
        {
            if (!isOutlierArr[i])
            {
                var r = residList[i];
                sumSq += r * r;
                for (var j = 0; j < p; j++) grad[j] += -2 * r / sigma * X[i][j];
                grad[p] += -2 * r / sigma;
            }
        }
        // The squared part is divided by sigma only after the loop, so the per-point gradient
        // terms above already carry their own 1/sigma.
        sumSq /= sigma;

        for (var i = 0; i < n; i++)
        {
            if (isOutlierArr[i])
            {
                numOutlier++;
                var absR = Math.Abs(residList[i]);
                var signR = residList[i] >= 0 ? 1.0 : -1.0;
                // For an outlier the loss term is 2·epsilon·|r| − epsilon²·sigma, which meets
                // r²/sigma at |r| = epsilon·sigma, so the loss is continuous at the cutoff.
                sumHuberExtra += 2.0 * epsilon * absR - epsilon * epsilon * sigma;
                for (var j = 0; j < p; j++) grad[j] += -2 * epsilon * signR * X[i][j];
                grad[p] += -2 * epsilon * signR;
            }
        }

        var ridgePenalty = 0.0;
        for (var j = 0; j < p; j++)
        {
            ridgePenalty += beta[j] * beta[j];
            grad[j] += 2 * alpha * beta[j];
        }

        // The n·sigma term keeps the objective from shrinking sigma without bound; alpha here is
        // the delta constant passed in by FitRobust and acts as a small ridge weight on the slopes
        // only, not on the intercept or sigma.
        var loss = n * sigma + sumSq + sumHuberExtra + alpha * ridgePenalty;
        // d(loss)/d(sigma): from n*sigma: n; from sumSq=sum(r_i^2)/sigma: -sumSq/sigma;
        // from the Huber extra term: -numOutlier*epsilon^2.
        grad[p + 1] = n - numOutlier * epsilon * epsilon - sumSq / sigma;
        return (loss, grad);
    }

    // ───────────────────────────────────────────────
    // Ridge Regression
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Ridge regression with L2 penalty: min ||Xβ - y||^2 + λ||β||^2.
    ///     When λ &lt;= 0 it is selected via a generalized cross-validation grid search.
    /// </summary>
    public static RegressionFitResult FitRidge(double[][] inputs, double[] outputs, double lambda = 0)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;

        // Center inputs
        var inputMeans = new double[p];
        for (var j = 0; j < p; j++)
        {
            for (var i = 0; i < n; i++) inputMeans[j] += inputs[i][j];
            inputMeans[j] /= n;
        }
        var yMean = outputs.Average();

        var Xc = new double[n][];
        for (var i = 0; i < n; i++)
        {
            Xc[i] = new double[p];
            for (var j = 0; j < p; j++) Xc[i][j] = inputs[i][j] - inputMeans[j];
        }

        var yc = outputs.Select(v => v - yMean).ToArray();

        var X = Matrix<double>.Build.DenseOfRowArrays(Xc);
        var y = Vector<double>.Build.DenseOfArray(yc);

        // Selection of λ via generalized cross-validation over grid
        if (lambda <= 0)
            lambda = AutoSelectLambdaRidge(X, y, n, p);

        // β = (X'X + λI)^{-1} X'y
        var XtX = X.TransposeThisAndMultiply(X);
        // Lambda is added to every diagonal entry of the centered X'X; there is no intercept
        // column here to exclude.
        var ridgeIdentity = Matrix<double>.Build.DenseIdentity(p).Multiply(lambda);
        var betaHat = (XtX + ridgeIdentity).Inverse().Multiply(X.TransposeThisAndMultiply(y));

        // Recover intercept
        var intercept = yMean;
        // The ridge is fitted on centered data, so the intercept is recovered as yMean minus the
        // slopes times the column means and is not penalised.
        for (var j = 0; j < p; j++) intercept -= betaHat[j] * inputMeans[j];

        var predicted = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = intercept;
            for (var j = 0; j < p; j++) predicted[i] += betaHat[j] * inputs[i][j];
        }

        return new RegressionFitResult
        {
            Intercept = intercept,
            Weights = betaHat.ToArray(),
            Predicted = predicted,
            MethodUsed = "Ridge",
            LambdaUsed = lambda
        };
    }

    // ───────────────────────────────────────────────
    // LASSO Regression (Coordinate Descent)
    // ───────────────────────────────────────────────

    /// <summary>
    ///     LASSO regression with L1 penalty: min ||Xβ - y||^2 + λ||β||_1
    ///     Solved via coordinate descent.
    /// </summary>
    public static RegressionFitResult FitLASSO(double[][] inputs, double[] outputs, double lambda = 0)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;

        // Center inputs and y (no normalization — betas stay in same units as inputs)
        var (Xc, inputMeans) = CenterInputs(inputs, n, p);
        var yMean = outputs.Average();
        var yc = outputs.Select(v => v - yMean).ToArray();

        if (lambda <= 0)
            lambda = AutoSelectLambdaLASSO(Xc, yc, n, p);

        // L2 strength 0 makes this a pure L1 fit.
        var betaHat = CoordinateDescentCentered(Xc, yc, n, p, lambda, 0);

        // Recover intercept and predictions in original scale
        var intercept = yMean;
        for (var j = 0; j < p; j++) intercept -= betaHat[j] * inputMeans[j];

        var predicted = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = intercept;
            for (var j = 0; j < p; j++) predicted[i] += betaHat[j] * inputs[i][j];
        }

        return new RegressionFitResult
        {
            Intercept = intercept,
            Weights = betaHat,
            Predicted = predicted,
            MethodUsed = "LASSO",
            LambdaUsed = lambda
        };
    }

    // ───────────────────────────────────────────────
    // Elastic Net Regression
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Elastic Net: min ||Xβ - y||^2 + λ[α||β||_1 + (1-α)||β||_2^2]
    ///     Uses coordinate descent with combined L1+L2 penalty.
    ///     If you want pure L1 use FitLASSO; this is for sparsity + stability.
    /// </summary>
    public static RegressionFitResult FitElasticNet(double[][] inputs, double[] outputs, double lambda = 0, double alpha = 0.5)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;

        // Center inputs and y (no normalization — betas stay in same units as inputs)
        var (Xc, inputMeans) = CenterInputs(inputs, n, p);
        var yMean = outputs.Average();
        var yc = outputs.Select(v => v - yMean).ToArray();

        if (lambda <= 0)
            lambda = AutoSelectLambdaLASSO(Xc, yc, n, p);

        // Alpha splits one lambda between the two penalties; for example lambda = 0.2 with alpha =
        // 0.5 gives 0.1 L1 and 0.1 L2. Alpha = 1 reproduces FitLASSO.
        var betaHat = CoordinateDescentCentered(Xc, yc, n, p, lambda * alpha, lambda * (1 - alpha));

        // Recover intercept and predictions in original scale
        var intercept = yMean;
        for (var j = 0; j < p; j++) intercept -= betaHat[j] * inputMeans[j];

        var predicted = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = intercept;
            for (var j = 0; j < p; j++) predicted[i] += betaHat[j] * inputs[i][j];
        }

        return new RegressionFitResult
        {
            Intercept = intercept,
            Weights = betaHat,
            Predicted = predicted,
            MethodUsed = $"Elastic Net (α={alpha})",
            LambdaUsed = lambda
        };
    }

    // ───────────────────────────────────────────────
    // Cross-Validation & Utility
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Builds the design matrix X with an intercept column (first column = 1.0).
    ///     Each row i is [1, x_{i,0}, x_{i,1}, ..., x_{i,p-1}].
    /// </summary>
    private static Matrix<double> BuildDesignMatrix(double[][] inputs, int n, int p)
    {
        // Design matrix includes intercept
        var X = Matrix<double>.Build.Dense(n, p + 1);
        for (var i = 0; i < n; i++)
        {
            X[i, 0] = 1.0; // intercept
            for (var j = 0; j < p; j++)
                X[i, j + 1] = inputs[i][j];
        }
        return X;
    }

    /// <summary>
    ///     Centers inputs and standardizes (z-score) each feature: x_j_std = (x_j - mean_j) / std_j.
    ///     Returns standardized matrix, input means, and input standard deviations.
    /// </summary>
    private static (double[][] Xc, double[] Means, double[] Stds) StandardizeInputs(double[][] inputs, int n, int p)
    {
        var means = new double[p];
        var stds = new double[p];
        for (var j = 0; j < p; j++)
        {
            var sum = 0.0;
            for (var i = 0; i < n; i++) sum += inputs[i][j];
            means[j] = sum / n;

            var sumSq = 0.0;
            for (var i = 0; i < n; i++) sumSq += (inputs[i][j] - means[j]) * (inputs[i][j] - means[j]);
            stds[j] = n > 0 ? Math.Sqrt(sumSq / n) : 1.0;
            // Near-constant features get a divisor of 1 instead of their tiny deviation, so they
            // stay centered but are not blown up.
            if (stds[j] < 1e-12) stds[j] = 1.0;
        }
        var Xc = new double[n][];
        for (var i = 0; i < n; i++)
        {
            Xc[i] = new double[p];
            for (var j = 0; j < p; j++) Xc[i][j] = (inputs[i][j] - means[j]) / stds[j];
        }
        return (Xc, means, stds);
    }

    /// <summary>
    ///     Centers each feature (subtract column means) without dividing by std.
    ///     Used by LASSO/ElasticNet so that beta values remain in original y-units
    ///     and regularization penalties are meaningful in those units.
    /// </summary>
    private static (double[][] Xc, double[] Means) CenterInputs(double[][] inputs, int n, int p)
    {
        var means = new double[p];
        for (var j = 0; j < p; j++)
        {
            for (var i = 0; i < n; i++) means[j] += inputs[i][j];
            means[j] /= n;
        }
        var Xc = new double[n][];
        for (var i = 0; i < n; i++)
        {
            Xc[i] = new double[p];
            for (var j = 0; j < p; j++) Xc[i][j] = inputs[i][j] - means[j];
        }
        return (Xc, means);
    }

    /// <summary>
    ///     Coordinate descent for LASSO / Elastic Net on original (centered) scale.
    ///     No normalization — betas stay in same units as inputs, lambda is meaningful in y-units.
    ///     Per-coordinate denominator: sum(X_j^2) (no explicit /n), consistent with residual normalization.
    /// </summary>
    private static double[] CoordinateDescentCentered(
        double[][] X, double[] y, int n, int p,
        double lambdaL1, double lambdaL2,
        int maxIter = 10000, double tol = 1e-8)
    {
        var beta = new double[p];
        var r = (double[])y.Clone();              // residual; beta=0 => r = y

        // Per-coordinate: sum(X_j^2) (no explicit /n).
        var colSumSq = new double[p];
        for (var j = 0; j < p; j++)
        {
            var s = 0.0;
            // A column that is constant after centering has colSumSq 0; with lambdaL2 = 0 the
            // denominator is then 0, so its coefficient is kept at 0.
            for (var i = 0; i < n; i++) s += X[i][j] * X[i][j];
            colSumSq[j] = s;
        }

        for (var iter = 0; iter < maxIter; iter++)
        {
            var maxChange = 0.0;
            for (var j = 0; j < p; j++)
            {
                // Partial residual: add back current coordinate contribution
                for (var i = 0; i < n; i++) r[i] += X[i][j] * beta[j];

                // Correlation: rho = X_j' * r_partial
                var rho = 0.0;
                for (var i = 0; i < n; i++) rho += X[i][j] * r[i];

                // Lasso: soft-threshold lambdaL1 * n (since gradient of (1/2)||r||^2 w.r.t. beta is -X'r)
                var denom   = colSumSq[j] + n * lambdaL2;
                var newBeta = denom > 0 ? SoftThreshold(rho, n * lambdaL1) / denom : 0.0;
                var change  = Math.Abs(newBeta - beta[j]);
                if (change > maxChange) maxChange = change;
                beta[j] = newBeta;

                // Recompute full residual with new coordinate
                for (var i = 0; i < n; i++) r[i] -= X[i][j] * beta[j];
            }
            // Converges when no coefficient moved more than tol in a full sweep; otherwise it
            // stops after maxIter sweeps and returns the last values.
            if (maxChange < tol) break;
        }

        return beta;
    }

    /// <summary>
    ///     Centers each feature column, then L2-normalizes it: X_j = X_j / ||X_j||_2.
    ///     Returns transformed inputs, per-column means, and per-column norms (for back-transform).
    ///     After normalization each column has unit L2 norm, making lambda scale-invariant.
    /// </summary>
    private static (double[][] Xtilde, double[] Means, double[] Norms) CenterAndL2Normalize(
        double[][] inputs, int n, int p)
    {
        // Step 1: Center
        var colMeans = new double[p];
        for (var j = 0; j < p; j++)
        {
            for (var i = 0; i < n; i++) colMeans[j] += inputs[i][j];
            colMeans[j] /= n;
        }

        var Xc = new double[n][];
        for (var i = 0; i < n; i++)
        {
            Xc[i] = new double[p];
            for (var j = 0; j < p; j++)
                Xc[i][j] = inputs[i][j] - colMeans[j];
        }

        // Step 2: L2-normalize columns
        var colNorms = new double[p];
        for (var j = 0; j < p; j++)
        {
            var sumSq = 0.0;
            for (var i = 0; i < n; i++) sumSq += Xc[i][j] * Xc[i][j];
            colNorms[j] = Math.Sqrt(sumSq);
            // A zero-norm column is left as its centered values (all zero) rather than divided by
            // zero.
            if (colNorms[j] < 1e-12) colNorms[j] = 1.0;
        }

        var Xtilde = new double[n][];
        for (var i = 0; i < n; i++)
        {
            Xtilde[i] = new double[p];
            for (var j = 0; j < p; j++)
                Xtilde[i][j] = Xc[i][j] / colNorms[j];
        }

        return (Xtilde, colMeans, colNorms);
    }

    /// <summary>Inner product of two double arrays of length n.</summary>
    private static double DotProduct(double[] a, double[] b, int n)
    {
        var sum = 0.0;
        for (var i = 0; i < n; i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>
    ///     Soft-thresholding operator: S_gamma(z) = sign(z) * max(|z| - gamma, 0).
    /// </summary>
    private static double SoftThreshold(double z, double gamma) =>
        z > gamma ? z - gamma : z < -gamma ? z + gamma : 0.0;

    /// <summary>
    ///     Cyclic coordinate descent for LASSO/ElasticNet.
    ///     Options: lambdaL1 (L1 strength), lambdaL2 (L2 strength, 0 for pure LASSO), maxIter, tol.
    /// </summary>
    private static double[] CoordinateDescent(double[][] X, double[] y, int n, int p,
        double lambdaL1, double lambdaL2, int maxIter = 1000, double tol = 1e-6)
    {
        var beta = new double[p];
        var r = (double[])y.Clone();              // residual; beta=0 => r = y

        // Per-coordinate: sum(X_j^2) (no explicit /n), consistent with CoordinateDescentCentered.
        var colSumSq = new double[p];
        for (var j = 0; j < p; j++)
        {
            var s = 0.0;
            for (var i = 0; i < n; i++) s += X[i][j] * X[i][j];
            colSumSq[j] = s;
        }

        for (var iter = 0; iter < maxIter; iter++)
        {
            var maxChange = 0.0;
            for (var j = 0; j < p; j++)
            {
                // Partial residual: add back current coordinate contribution
                for (var i = 0; i < n; i++) r[i] += X[i][j] * beta[j];

                // Correlation: rho = X_j' * r_partial
                var rho = 0.0;
                for (var i = 0; i < n; i++) rho += X[i][j] * r[i];

                // Lasso: soft-threshold lambdaL1.
                var newBeta = SoftThreshold(rho, lambdaL1) / (colSumSq[j] + lambdaL2);

                var change = Math.Abs(newBeta - beta[j]);
                if (change > maxChange) maxChange = change;

                beta[j] = newBeta;

                // Recompute full residual with new coordinate
                for (var i = 0; i < n; i++) r[i] -= X[i][j] * beta[j];
            }
            if (maxChange < tol) break;
        }

        return beta;
    }

    /// <summary>
    ///     Ridge lambda selection via generalized cross-validation.
    ///     Scans a grid of log-spaced lambda values (1e-4 .. 1e4) and returns the one
    ///     with the smallest score (RSS/n) / (1 - tr(H)/n)^2.
    /// </summary>
    private static double AutoSelectLambdaRidge(Matrix<double> X, Vector<double> y, int n, int p)
    {
        // If every grid score is MaxValue, lambda 1.0 is returned.
        var bestLambda = 1.0;
        var bestCv = double.MaxValue;

        // Enumerable.Range(-4, 9) gives exponents −4 to 4, so nine lambdas from 1e-4 to 1e4 are
        // tried.
        foreach (var lambda in Enumerable.Range(-4, 9).Select(i => Math.Pow(10, i)))
        {
            var XtX = X.TransposeThisAndMultiply(X);
            var ridgeId = Matrix<double>.Build.DenseIdentity(p).Multiply(lambda);
            var betaHat = (XtX + ridgeId).Inverse().Multiply(X.TransposeThisAndMultiply(y));

            // Hat matrix diagonal for GCV
            var XtWX = XtX + ridgeId;
            // H = X(X'X+λI)^{-1}X' is the n×n ridge hat matrix; its trace is the effective number
            // of parameters.
            var H = X.Multiply(XtWX.Inverse()).Multiply(X.Transpose());

            var trace = 0.0;
            for (var i = 0; i < n; i++) trace += H[i, i];

            var residuals = y - X.Multiply(betaHat);
            var rss = residuals.DotProduct(residuals);
            var looCv = (1.0 - trace / n);
            // The GCV denominator (1 − tr(H)/n)² is zero or undefined when the effective parameter
            // count reaches n, so those lambdas are skipped by giving them the worst score.
            var score = looCv > 0 ? (rss / n) / (looCv * looCv) : double.MaxValue;

            if (score < bestCv)
            {
                bestCv = score;
                bestLambda = lambda;
            }
        }

        return bestLambda;
    }

    /// <summary>
    ///     LASSO lambda selection: lambda_max = max|X'y / n|, returns lambda_max / 100.
    /// </summary>
    private static double AutoSelectLambdaLASSO(double[][] X, double[] y, int n, int p)
    {
        var maxCorr = 0.0;
        for (var j = 0; j < p; j++)
        {
            var xty = 0.0;
            for (var i = 0; i < n; i++) xty += X[i][j] * y[i];
            maxCorr = Math.Max(maxCorr, Math.Abs(xty) / n);
        }

        // lambda_max is the smallest L1 strength that zeroes every coefficient; one hundredth of
        // it leaves some coefficients active. With y all equal this returns 0, which FitLASSO then
        // uses as is.
        return maxCorr / 100;
    }

    // ───────────────────────────────────────────────
    // Quantile Regression (Iteratively Reweighted OLS)
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Quantile regression at a single quantile τ ∈ (0, 1) using IRLS.
    ///     τ = 0.5 gives median regression.
    /// </summary>
    public static RegressionFitResult FitQuantile(
        double[][] inputs, double[] outputs, double tau,
        int maxIter = 100, double tol = 1e-6)
    {
        var n = inputs.Length;
        var p = inputs[0].Length;
        var k = p + 1; // +1 for intercept

        var X = BuildDesignMatrix(inputs, n, p);
        var y = Vector<double>.Build.DenseOfArray(outputs);

        // Initialize with OLS
        var XtX0 = X.TransposeThisAndMultiply(X);
        Vector<double> beta;
        try { beta = XtX0.Inverse().Multiply(X.TransposeThisAndMultiply(y)); }
        catch (Exception ex) { _logger.LogDebug(ex, "X'X matrix singular during quantile regression OLS init, using zero vector"); beta = Vector<double>.Build.Dense(k); }

        for (var iter = 0; iter < maxIter; iter++)
        {
            var pred = X.Multiply(beta);
            var resid = y - pred;

            // Weights: w_i = tau/|r_i| if r_i >= 0, (1-tau)/|r_i| if r_i < 0
            var eps = 1e-6; // avoid division by zero
            var W = Matrix<double>.Build.DenseIdentity(n);
            for (var i = 0; i < n; i++)
            {
                var absRes = Math.Max(Math.Abs(resid[i]), eps);
                // These are IRLS weights for the check loss: positive residuals weigh tau and
                // negative ones 1 − tau, each divided by |r| floored at 1e-6.
                W[i, i] = resid[i] >= 0 ? tau / absRes : (1 - tau) / absRes;
            }

            var XtWX = X.TransposeThisAndMultiply(W.Multiply(X));
            var XtWy = X.TransposeThisAndMultiply(W.Multiply(y));

            Vector<double> betaNew;
            try
            {
                betaNew = XtWX.Inverse().Multiply(XtWy);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Matrix singular during quantile regression IRLS iteration, stopping");
                // On a singular weighted system the loop stops and keeps the last good beta.
                break;
            }

            // Check convergence
            var maxRelChange = 0.0;
            for (var j = 0; j < k; j++)
            {
                // Relative change is divided by |beta| + 1e-10 so coefficients near zero count as
                // changed unless their absolute change is also tiny.
                var relChange = Math.Abs(betaNew[j] - beta[j]) / (Math.Abs(beta[j]) + 1e-10);
                maxRelChange = Math.Max(maxRelChange, relChange);
            }
            beta = betaNew;

            if (maxRelChange < tol) break;
        }

        var betaArr = beta.SubVector(1, p).ToArray();
        var intercept = beta[0];

        var predicted = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = intercept;
            for (var j = 0; j < p; j++) predicted[i] += betaArr[j] * inputs[i][j];
        }

        return new RegressionFitResult
        {
            Intercept = intercept,
            Weights = betaArr,
            Predicted = predicted,
            MethodUsed = $"Quantile (τ={tau})"
        };
    }

    /// <summary>
    ///     Quantile regression at each of the given τ values.
    ///     Returns coefficients per τ, with the median (τ=0.5) as the primary model fit
    ///     (the first τ if 0.5 is not among them).
    /// </summary>
    public static (RegressionFitResult Median, Dictionary<double, double[]> CoeffPerQuantile)
        FitQuantileMultiple(double[][] inputs, double[] outputs, double[] taus)
    {
        var p = inputs[0].Length;
        var coeffPerQ = new Dictionary<double, double[]>();
        RegressionFitResult median = null;

        foreach (var tau in taus)
        {
            var fit = FitQuantile(inputs, outputs, tau);
            var coeffs = new double[p + 1];
            coeffs[0] = fit.Intercept;
            Array.Copy(fit.Weights, 0, coeffs, 1, p);
            // Duplicate tau values overwrite the same dictionary entry.
            coeffPerQ[tau] = coeffs;

            // The first tau becomes the primary fit; a later tau within 0.001 of 0.5 then replaces
            // it, and a later such tau replaces an earlier one.
            if (Math.Abs(tau - 0.5) < 0.001 || median == null)
                median = fit;
        }

        return (median, coeffPerQ);
    }

    // ───────────────────────────────────────────────
    // Segmented Regression (Muggeo's Algorithm)
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Fits segmented/piecewise linear regression with 1 or 2 breakpoints.
    ///     Uses Muggeo's algorithm iterating between:
    ///     1. Given breakpoint estimates, fit OLS with psi-function terms
    ///     2. Update breakpoints using partial derivatives of the psi functions
    /// </summary>
    public static SegmentedRegressionResult FitSegmented(
        double[][] inputs, double[] outputs,
        int maxBreakpoints = 1, int maxIter = 50, double tol = 1e-5)
    {
        var n = inputs.Length;

        // Use first input as the breakpoint variable
        var x0 = new double[n];
        for (var i = 0; i < n; i++) x0[i] = inputs[i][0];
        var sortedX = x0.OrderBy(v => v).ToArray();

        // Any maxBreakpoints other than 1 takes the two-breakpoint path.
        if (maxBreakpoints == 1)
        {
            return FitSegmented1(x0, outputs, inputs, sortedX, n, maxIter, tol);
        }

        return FitSegmented2(x0, outputs, inputs, sortedX, n, maxIter, tol);
    }

    /// <summary>
    ///     Muggeo's algorithm with 1 breakpoint.
    ///     Model: Y = (alpha0 + beta0'Xother) + beta * max(0, x - psi) + eps
    /// </summary>
    private static SegmentedRegressionResult FitSegmented1(
        double[] x, double[] y, double[][] fullInputs,
        double[] sortedX, int n, int maxIter, double tol)
    {
        var pOther = fullInputs[0].Length; // number of non-breakpoint predictors
        // n/2 picks the upper median for even n.
        var psi = sortedX[n / 2];           // initial breakpoint: median x
        double[] beta0 = null;              // OLS coefficients from initial step

        // Muggeo's iterative algorithm
        for (var iter = 0; iter < maxIter; iter++)
        {
            // Design matrix: [1, Xother..., (x - psi)_+, (x > psi)*(-1)]
            var Z = new double[n, 1 + pOther + 2];
            for (var i = 0; i < n; i++)
            {
                Z[i, 0] = 1.0; // intercept
                for (var j = 0; j < pOther; j++)
                    Z[i, 1 + j] = fullInputs[i][j];
                Z[i, 1 + pOther] = Math.Max(0, x[i] - psi);           // psi function
                // The −1 indicator column's coefficient estimates slope change times breakpoint
                // shift, so dividing it by betaPsi gives the correction applied to psi.
                Z[i, 1 + pOther + 1] = (x[i] > psi) ? -1.0 : 0.0;     // indicator for derivative
            }

            var beta = SolveOLSRaw(Z, y, n, Z.GetLength(1));
            if (beta == null) break;

            // Update breakpoint: psi_new = psi + beta_ind / beta_psi
            // Where beta_psi = coefficient of (x-psi)_+, beta_ind = coefficient of indicator
            var betaPsi = beta[1 + pOther];      // coefficient of (x-psi)_+ (slope 2 - slope 1)
            var betaInd = beta[1 + pOther + 1];  // coefficient of indicator (-1)

            if (Math.Abs(betaPsi) < 1e-10)
            {
                // No change in slope — break at this breakpoint
                beta0 = beta;
                break;
            }

            // For example betaInd = 0.3 and betaPsi = 1.5 give deltaPsi = 0.2, so psi moves up
            // by 0.2.
            var deltaPsi = betaInd / betaPsi;
            var newPsi = psi + deltaPsi;

            // Constrain psi to be strictly within data range
            newPsi = Math.Max(sortedX[1], Math.Min(sortedX[n - 2], newPsi));

            beta0 = beta;

            if (Math.Abs(newPsi - psi) < tol)
            {
                psi = newPsi;
                break;
            }

            psi = newPsi;
        }

        // Final OLS fit with the estimated breakpoint
        var finalP = 1 + pOther + 1; // intercept + pOther + psi term
        var Zf = new double[n, finalP];
        for (var i = 0; i < n; i++)
        {
            Zf[i, 0] = 1.0;
            for (var j = 0; j < pOther; j++)
                Zf[i, 1 + j] = fullInputs[i][j];
            Zf[i, 1 + pOther] = Math.Max(0, x[i] - psi);
        }

        var betaF = SolveOLSRaw(Zf, y, n, finalP);

        if (betaF == null && beta0 != null)
        {
            betaF = new double[finalP];
            // If the final solve fails, the last iteration's leading coefficients are reused;
            // those come from the wider design, so this is a truncated copy.
            Array.Copy(beta0, betaF, Math.Min(beta0.Length, finalP));
        }

        if (betaF == null)
            return new SegmentedRegressionResult { Converged = false };

        // Extract coefficients for each segment
        // beta layout: [intercept, other..., psi_term]
        var predicted = new double[n];
        var residuals = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = betaF[0]; // intercept
            for (var j = 0; j < pOther; j++)
                predicted[i] += betaF[1 + j] * fullInputs[i][j];
            predicted[i] += betaF[1 + pOther] * Math.Max(0, x[i] - psi);
            residuals[i] = y[i] - predicted[i];
        }

        // betaF[1] is the coefficient of the first input column, which is also the breakpoint
        // variable x because fullInputs includes it.
        var slope1 = betaF[1];                               // coefficient of x (at x < psi)
        var slope2 = betaF[1] + betaF[1 + pOther];           // coefficient of x (at x > psi)

        // Compute intercept in each segment from the design matrix perspective:
        // For x <= psi: y = alpha + beta*x (psi_term = 0)
        // For x > psi: y = (alpha - beta*psi) + (beta + betaPsi)*x
        var intercept1 = betaF[0];
        // Continuity at psi gives the right segment's intercept: alpha − betaPsi·psi.
        var intercept2 = betaF[0] - betaF[1 + pOther] * psi;

        // Davies' test: test H0: beta_psi = 0 (no breakpoint effect)
        var daviesP = DaviesTest(x, y, fullInputs, psi, n, pOther);

        // R2: variance explained by the piecewise linear fit
        var yMean = y.Average();
        var tss = y.Sum(v => (v - yMean) * (v - yMean));
        var rss2 = residuals.Sum(v => v * v);
        var r2 = tss > 0 ? 1.0 - rss2 / tss : 0.0;

        var primaryCoeffs = new double[pOther];
        Array.Copy(betaF, 1, primaryCoeffs, 0, pOther);

        return new SegmentedRegressionResult
        {
            Converged = true,
            Breakpoints = [psi],
            Slopes = [slope1, slope2],
            Intercepts = [intercept1, intercept2],
            DaviesPValue = daviesP,
            R2 = r2,
            Predicted = predicted,
            Residuals = residuals,
            PrimaryFit = new RegressionFitResult
            {
                Intercept = betaF[0],
                Weights = primaryCoeffs,
                Predicted = predicted,
                MethodUsed = $"Segmented (ψ={Math.Round(psi, 4)})"
            },
            FullCoefficients = betaF
        };
    }

    /// <summary>
    ///     Muggeo's algorithm with 2 breakpoints.
    ///     Model: Y = (alpha0 + beta0'Xother) + beta * max(0, x - psi1) + beta2 * max(0, x - psi2) + eps
    /// </summary>
    private static SegmentedRegressionResult FitSegmented2(
        double[] x, double[] y, double[][] fullInputs,
        double[] sortedX, int n, int maxIter, double tol)
    {
        var pOther = fullInputs[0].Length;
        var idx1 = n / 3;
        var idx2 = 2 * n / 3;
        var psi1 = sortedX[idx1];
        var psi2 = sortedX[idx2];

        for (var iter = 0; iter < maxIter; iter++)
        {
            // Design matrix: [1, Xother..., psi_term1, ind1, psi_term2, ind2]
            var Z = new double[n, 1 + pOther + 4];
            for (var i = 0; i < n; i++)
            {
                Z[i, 0] = 1.0;
                for (var j = 0; j < pOther; j++)
                    Z[i, 1 + j] = fullInputs[i][j];
                Z[i, 1 + pOther] = Math.Max(0, x[i] - psi1);
                Z[i, 1 + pOther + 1] = (x[i] > psi1) ? -1.0 : 0.0;
                Z[i, 1 + pOther + 2] = Math.Max(0, x[i] - psi2);
                Z[i, 1 + pOther + 3] = (x[i] > psi2) ? -1.0 : 0.0;
            }

            var beta = SolveOLSRaw(Z, y, n, Z.GetLength(1));
            if (beta == null) break;

            var betaPsi1 = beta[1 + pOther];
            var betaInd1 = beta[1 + pOther + 1];
            var betaPsi2 = beta[1 + pOther + 2];
            var betaInd2 = beta[1 + pOther + 3];

            // Despite its name this holds the updated psi value, not a difference; when the slope
            // change is near zero the breakpoint stays put.
            var deltaPsi1 = (Math.Abs(betaPsi1) > 1e-10) ? psi1 + betaInd1 / betaPsi1 : psi1;
            var deltaPsi2 = (Math.Abs(betaPsi2) > 1e-10) ? psi2 + betaInd2 / betaPsi2 : psi2;

            var newPsi1 = Math.Max(sortedX[1], Math.Min(sortedX[n - 2], deltaPsi1));
            var newPsi2 = Math.Max(sortedX[1], Math.Min(sortedX[n - 2], deltaPsi2));

            // Ensure psi1 < psi2
            if (newPsi1 > newPsi2) (newPsi1, newPsi2) = (newPsi2, newPsi1);

            if (Math.Abs(newPsi1 - psi1) < tol && Math.Abs(newPsi2 - psi2) < tol)
            {
                psi1 = newPsi1; psi2 = newPsi2;
                break;
            }

            psi1 = newPsi1;
            psi2 = newPsi2;
        }

        var finalP = 1 + pOther + 2;
        var Zf = new double[n, finalP];
        for (var i = 0; i < n; i++)
        {
            Zf[i, 0] = 1.0;
            for (var j = 0; j < pOther; j++)
                Zf[i, 1 + j] = fullInputs[i][j];
            Zf[i, 1 + pOther] = Math.Max(0, x[i] - psi1);
            Zf[i, 1 + pOther + 1] = Math.Max(0, x[i] - psi2);
        }

        var betaF = SolveOLSRaw(Zf, y, n, finalP);

        if (betaF == null)
            return new SegmentedRegressionResult { Converged = false };

        var predicted = new double[n];
        var residuals = new double[n];
        for (var i = 0; i < n; i++)
        {
            predicted[i] = betaF[0];
            for (var j = 0; j < pOther; j++)
                predicted[i] += betaF[1 + j] * fullInputs[i][j];
            predicted[i] += betaF[1 + pOther] * Math.Max(0, x[i] - psi1);
            predicted[i] += betaF[1 + pOther + 1] * Math.Max(0, x[i] - psi2);
            residuals[i] = y[i] - predicted[i];
        }

        var slope1 = betaF[1];
        var slope2 = betaF[1] + betaF[1 + pOther];
        // Each later slope adds the next hinge coefficient to the previous slope.
        var slope3 = betaF[1] + betaF[1 + pOther] + betaF[1 + pOther + 1];
        var intercept1 = betaF[0];
        var intercept2 = betaF[0] - betaF[1 + pOther] * psi1;
        var intercept3 = betaF[0] - betaF[1 + pOther] * psi1 - betaF[1 + pOther + 1] * psi2;

        // Only psi1 is passed, so the p-value concerns a single breakpoint at psi1.
        var daviesP = DaviesTest(x, y, fullInputs, psi1, n, pOther);

        // R2: variance explained by the piecewise linear fit
        var yMean = y.Average();
        var tss = y.Sum(v => (v - yMean) * (v - yMean));
        var rss2 = residuals.Sum(v => v * v);
        var r2 = tss > 0 ? 1.0 - rss2 / tss : 0.0;

        var primaryCoeffs = new double[pOther];
        Array.Copy(betaF, 1, primaryCoeffs, 0, pOther);

        return new SegmentedRegressionResult
        {
            Converged = true,
            Breakpoints = [psi1, psi2],
            Slopes = [slope1, slope2, slope3],
            Intercepts = [intercept1, intercept2, intercept3],
            DaviesPValue = daviesP,
            R2 = r2,
            Predicted = predicted,
            Residuals = residuals,
            PrimaryFit = new RegressionFitResult
            {
                Intercept = betaF[0],
                Weights = primaryCoeffs,
                Predicted = predicted,
                MethodUsed = $"Segmented (ψ₁={Math.Round(psi1, 4)}, ψ₂={Math.Round(psi2, 4)})"
            },
            FullCoefficients = betaF
        };
    }

    /// <summary>
    ///     Raw OLS solver for a pre-built design matrix (no intercept assumption).
    /// </summary>
    private static double[] SolveOLSRaw(double[,] Z, double[] y, int n, int p)
    {
        try
        {
            var Zm = Matrix<double>.Build.DenseOfArray(Z);
            var Zy = Vector<double>.Build.DenseOfArray(y);
            var ZtZ = Zm.TransposeThisAndMultiply(Zm);
            var Zty = Zm.TransposeThisAndMultiply(Zy);
            var beta = ZtZ.Inverse().Multiply(Zty);
            return beta.ToArray();
        }
        catch (Exception ex) { _logger.LogDebug(ex, "OLS solve failed for segmented regression design matrix, returning null"); return null; }
    }

    /// <summary>
    ///     Davies' test for a single breakpoint (approximation).
    ///     Permutation test on the supremum F-statistic over a grid of candidate breakpoints.
    /// </summary>
    private static double DaviesTest(double[] x, double[] y, double[][] fullInputs,
        double psi, int n, int pOther, int nPerm = 1000)
    {
        // Simplified implementation using F-test for the psi coefficient
        // This is an approximation of Davies' test
        var pNull = 1 + pOther;
        var Zfull = new double[n, pNull];
        for (var i = 0; i < n; i++)
        {
            Zfull[i, 0] = 1.0;
            for (var j = 0; j < pOther; j++)
                Zfull[i, 1 + j] = fullInputs[i][j];
        }

        var betaFull = SolveOLSRaw(Zfull, y, n, pNull);
        if (betaFull == null) return double.NaN;

        var rssFull = 0.0;
        for (var i = 0; i < n; i++)
        {
            var pred = betaFull[0];
            for (var j = 0; j < pOther; j++)
                pred += betaFull[1 + j] * fullInputs[i][j];
            rssFull += (y[i] - pred) * (y[i] - pred);
        }

        // Model with breakpoint term
        var pFull = 1 + pOther + 1;
        var Zbp = new double[n, pFull];
        for (var i = 0; i < n; i++)
        {
            Zbp[i, 0] = 1.0;
            for (var j = 0; j < pOther; j++)
                Zbp[i, 1 + j] = fullInputs[i][j];
            Zbp[i, 1 + pOther] = Math.Max(0, x[i] - psi);
        }

        var betaBp = SolveOLSRaw(Zbp, y, n, pFull);
        if (betaBp == null) return double.NaN;

        var rssBp = 0.0;
        for (var i = 0; i < n; i++)
        {
            var pred = betaBp[0];
            for (var j = 0; j < pOther; j++)
                pred += betaBp[1 + j] * fullInputs[i][j];
            pred += betaBp[1 + pOther] * Math.Max(0, x[i] - psi);
            rssBp += (y[i] - pred) * (y[i] - pred);
        }

        // F-statistic for psi term
        const int df1 = 1; // 1 breakpoint
        var df2 = n - pFull;
        if (df2 <= 0) return double.NaN;

        var fStat = (rssFull - rssBp) / df1 / (rssBp / df2);
        if (double.IsNaN(fStat) || fStat < 0) return double.NaN;

        // Davies' bound: search across grid of psi values for max F
        var rng = new Random(42);
        var nGrid = 20;
        var psiGrid = new double[nGrid];
        for (var i = 0; i < nGrid; i++)
            psiGrid[i] = x.OrderBy(v => v).ElementAt((int)((i + 1.0) / (nGrid + 1) * n));

        var maxF = 0.0;
        foreach (var p2 in psiGrid)
        {
            for (var i = 0; i < n; i++)
                Zbp[i, 1 + pOther] = Math.Max(0, x[i] - p2);

            var b2 = SolveOLSRaw(Zbp, y, n, pFull);
            if (b2 == null) continue;

            var rss2 = 0.0;
            for (var i = 0; i < n; i++)
            {
                var pred = b2[0];
                for (var j = 0; j < pOther; j++)
                    pred += b2[1 + j] * fullInputs[i][j];
                pred += b2[1 + pOther] * Math.Max(0, x[i] - p2);
                rss2 += (y[i] - pred) * (y[i] - pred);
            }

            var f2 = df2 > 0 ? (rssFull - rss2) / df1 / (rss2 / df2) : 0;
            maxF = Math.Max(maxF, f2);
        }

        // Permutation p-value: share of permuted responses whose max F reaches the observed max F
        var exceedCount = 0;
        var resids = new double[n];
        for (var perm = 0; perm < nPerm; perm++)
        {
            Array.Copy(y, resids, n);
            // This is a Fisher–Yates shuffle of y, giving a uniform random permutation of the
            // response.
            for (var i = n - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (resids[i], resids[j]) = (resids[j], resids[i]);
            }

            // Null model (no breakpoint) on the permuted response
            var bP = SolveOLSRaw(Zfull, resids, n, pNull);
            if (bP == null) continue;

            var rssP = 0.0;
            for (var i = 0; i < n; i++)
            {
                var pred = bP[0];
                for (var j = 0; j < pOther; j++)
                    pred += bP[1 + j] * fullInputs[i][j];
                rssP += (resids[i] - pred) * (resids[i] - pred);
            }

            // Max F over the breakpoint grid for the permuted response
            var fFullP = 0.0;
            foreach (var p2 in psiGrid)
            {
                for (var i = 0; i < n; i++)
                    Zbp[i, 1 + pOther] = Math.Max(0, x[i] - p2);
                var bP2 = SolveOLSRaw(Zbp, resids, n, pFull);
                if (bP2 == null) continue;
                var rssBpP = 0.0;
                for (var i = 0; i < n; i++)
                {
                    var pred = bP2[0];
                    for (var j = 0; j < pOther; j++) pred += bP2[1 + j] * fullInputs[i][j];
                    pred += bP2[1 + pOther] * Math.Max(0, x[i] - p2);
                    rssBpP += (resids[i] - pred) * (resids[i] - pred);
                }
                var f2 = df2 > 0 ? (rssP - rssBpP) / df1 / (rssBpP / df2) : 0;
                fFullP = Math.Max(fFullP, f2);
            }

            if (fFullP >= maxF) exceedCount++;
        }

        // Adding one to both counts keeps the p-value above zero; with 1000 permutations the
        // smallest possible value is 1/1001.
        var pValue = (double)(exceedCount + 1) / (nPerm + 1); // conservative plug-in
        return pValue;
    }

    // ───────────────────────────────────────────────
    // GLS (Generalized Least Squares) with AR(1) errors
    // ───────────────────────────────────────────────

    /// <summary>
    ///     Fits GLS regression with structured correlation.
    ///     Estimates AR(1) rho from OLS residuals, builds the inverse correlation matrix Omega
    ///     directly, and solves GLS normal equations: β = (X'ΩX)⁻¹X'Ωy.
    /// </summary>
    public static (double[] Coefficients, double[,] CovBetaHat, double[] Residuals, double RhoEstimate)
        FitGLS(double[,] X, double[] y, string correlationStructure, double rhoInit = 0)
    {
        var n = y.Length;
        var p = X.GetLength(1);
        var rho = rhoInit;

        // Step 1: Estimate rho from OLS residuals (lag-1 autocorrelation)
        if (correlationStructure == "AR(1)" && Math.Abs(rhoInit) < 1e-10)
        {
            var betaOLS = SolveOLSRaw(X, y, n, p);
            if (betaOLS == null)
                return (new double[p], new double[p, p], new double[n], 0);

            var residOLS = new double[n];
            for (var i = 0; i < n; i++)
            {
                var pred = 0.0;
                for (var j = 0; j < p; j++) pred += X[i, j] * betaOLS[j];
                residOLS[i] = y[i] - pred;
            }

            // rho_hat = sum(eps_t * eps_{t-1}) / sum(eps_t²)
            var num = 0.0; var den = 0.0;
            for (var i = 1; i < n; i++)
            {
                num += residOLS[i] * residOLS[i - 1];
                den += residOLS[i] * residOLS[i];
            }
            rho = den > 0 ? num / den : 0;
            // Rho is clipped to ±0.99 so 1/(1 − rho²) stays finite in the AR(1) inverse.
            rho = Math.Max(-0.99, Math.Min(0.99, rho));
        }

        // Step 2: Build inverse correlation matrix C based on structure
        var C = new double[n, n];
        switch (correlationStructure)
        {
            case "AR(1)":
            {
                // The tridiagonal AR(1) inverse needs at least two rows; with n = 1 the single
                // diagonal entry is 1/(1 − rho²).
                var scale = 1.0 / (1.0 - rho * rho);
                for (var i = 0; i < n; i++)
                {
                    // Diagonal: 1 for i=0, 1+rho² for i>0, 1 for i=n-1
                    if (i == 0 || i == n - 1)
                        C[i, i] = scale;
                    else
                        C[i, i] = (1 + rho * rho) * scale;

                    if (i > 0) C[i, i - 1] = -rho * scale;
                    if (i < n - 1) C[i, i + 1] = -rho * scale;
                }
                // The AR(1) inverse is tridiagonal:
                // [1, -rho, 0...]
                // [-rho, 1+rho², -rho, ...]
                // [...]
                // [...0, -rho, 1]
                // scaled by 1/(1-rho²)
                break;
            }

            case "Exchangeable":
            {
                var m = 1.0 / (1.0 - rho);
                // The exchangeable inverse uses rho directly; rho = 1 or 1 + (n−1)·rho = 0 makes
                // these divisions fail.
                var offDiag = -rho / ((1 - rho) * (1 + (n - 1) * rho));
                for (var i = 0; i < n; i++)
                for (var j = 0; j < n; j++)
                    C[i, j] = (i == j) ? m + offDiag : offDiag;
                break;
            }

            default:
            {
                for (var i = 0; i < n; i++) C[i, i] = 1.0;
                break;
            }
        }

        // Step 3: X'Ω (Ω = C, the inverse correlation matrix)
        var Omega = new double[p, n];
        for (var i = 0; i < p; i++)
        for (var j = 0; j < n; j++)
        {
            var sum = 0.0;
            for (var k = 0; k < n; k++)
                sum += X[k, i] * C[k, j];
            Omega[i, j] = sum;
        }

        // Step 4: GLS normal equations: beta = (X' Omega X)⁻¹ X' Omega y
        var XtOmegaX = new double[p, p];
        for (var i = 0; i < p; i++)
        for (var j = 0; j < p; j++)
        {
            var sum = 0.0;
            for (var k = 0; k < n; k++)
                sum += Omega[i, k] * X[k, j];
            XtOmegaX[i, j] = sum;
        }

        var XtOmegaY = new double[p];
        for (var i = 0; i < p; i++)
        {
            var sum = 0.0;
            for (var k = 0; k < n; k++)
                sum += Omega[i, k] * y[k];
            XtOmegaY[i] = sum;
        }

        // Solve
        var betaGLS = new double[p];
        var covBeta = new double[p, p];

        try
        {
            var Xm = Matrix<double>.Build.DenseOfArray(XtOmegaX);
            var Ym = Vector<double>.Build.DenseOfArray(XtOmegaY);
            // Solve is used for the coefficients, while the explicit inverse is needed only for
            // the covariance.
            betaGLS = Xm.Solve(Ym).ToArray();
            covBeta = Xm.Inverse().ToArray();
        }
        catch
        {
            // On failure the fallback returns OLS coefficients with zero covariance and zero
            // residuals.
            betaGLS = SolveOLSRaw(X, y, n, p) ?? new double[p];
            covBeta = new double[p, p];
            return (betaGLS, covBeta, new double[n], rho);
        }

        // Residuals
        var residGLS = new double[n];
        var rssGLS = 0.0;
        for (var i = 0; i < n; i++)
        {
            var pred = 0.0;
            for (var j = 0; j < p; j++) pred += X[i, j] * betaGLS[j];
            residGLS[i] = y[i] - pred;
            rssGLS += residGLS[i] * residGLS[i];
        }

        // Variance of GLS estimator: Var(β) = σ² (X'ΩX)⁻¹ 
        // where σ² ≈ RSS/(n-p)
        var sigma2 = rssGLS / (n - p);
        for (var i = 0; i < p; i++)
        for (var j = 0; j < p; j++)
            covBeta[i, j] *= sigma2;

        return (betaGLS, covBeta, residGLS, rho);
    }
}
