using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Heteroscedasticity-consistent (HC) standard errors for OLS — the
/// White / Eicker-Huber-White variance estimator that doesn't assume
/// homoscedastic errors.
///
/// **Theory** (White 1980; Davidson + MacKinnon 1993 ER3):
///   Sandwich form: Cov(β̂) = (X'X)⁻¹ · (X' · Ω̂ · X) · (X'X)⁻¹
/// where Ω̂ = diag(ω̂ᵢ) is a per-observation variance estimator
/// derived from residuals. Different ways to choose ω̂ᵢ produce
/// different "HCk" variants. The minimum-corrected estimator HC3
/// (MacKinnon-White 1985, Davidson-MacKinnon 1993) is recommended
/// for small samples because it inflates larger-leverage residuals
/// more strongly.
///
/// **Variants implemented**:
/// - **HC0** (White 1980): ω̂ᵢ = residualsᵢ². Original simple form
///   but downwardly biased in small samples.
/// - **HC1** (MacKinnon-White 1985): ω̂ᵢ = residualsᵢ² · n / (n − p).
///   Degrees-of-freedom-scaled HC0; matches Stata `robust` option.
/// - **HC2** (MacKinnon-White 1985): ω̂ᵢ = residualsᵢ² / (1 − hᵢᵢ),
///   where hᵢᵢ is the i-th diagonal of the hat matrix H = X·(X'X)⁻¹·X'.
/// - **HC3** (Davidson-MacKinnon 1993): ω̂ᵢ = residualsᵢ² / (1 − hᵢᵢ)².
///   Most aggressive leverage correction; literature default for
///   small-n heteroscedastic OLS.
///
/// **References**:
/// - White, H. (1980). A heteroskedasticity-consistent covariance
///   matrix estimator and a direct test for heteroskedasticity.
///   *Econometrica*, 48(4), 817–838.
/// - MacKinnon, J.G. & White, H. (1985). Some heteroskedasticity-
///   consistent covariance matrix estimators with improved finite
///   sample properties. *Journal of Econometrics*, 29(3), 305–325.
/// - Davidson, R. & MacKinnon, J.G. (1993). *Estimation and
///   Inference in Econometrics*. Oxford University Press. ISBN
///   019506011X. (Chapter 4 — covers HC0–HC3 weights + leverage.)
/// </summary>
public static class HeteroscedasticityConsistentSe
{
    /// <summary>
    /// HC2 and HC3 need the hat diagonal; HC0 and HC1 do not.
    /// </summary>
    public enum HcVariant
    {
        HC0,
        HC1,
        HC2,
        HC3,
    }

    public sealed record Result(double[] StandardErrors, HcVariant Variant);

    /// <summary>
    /// Compute HC-robust standard errors for an OLS regression with
    /// design matrix X (n × p, NO intercept by convention — caller
    /// adds a column of 1s if intercept is needed) and residuals
    /// e (length n).
    /// </summary>
    /// <param name="X">Design matrix, shape (n, p) — column order
    ///                 matches the β vector index. Caller is
    ///                 responsible for including the intercept
    ///                 column if applicable.</param>
    /// <param name="residuals">OLS residuals e = y − X·β̂, length n.</param>
    /// <param name="variant">Which HC variant to compute. Defaults
    ///                       to HC3 (recommended for small n).</param>
    /// <returns>Result with HC standard errors for each β, plus
    ///          the variant tag for downstream display.</returns>
    /// <exception cref="System.ArgumentNullException">X or residuals null.</exception>
    /// <exception cref="System.ArgumentException">Dimension mismatch, n ≤ p, or singular X'X.</exception>
    public static Result Compute(Matrix<double> X, double[] residuals, HcVariant variant = HcVariant.HC3)
    {
        // Unlike CooksDistance, invalid input here throws rather than returning null.
        if (X == null) throw new System.ArgumentNullException(nameof(X));
        if (residuals == null) throw new System.ArgumentNullException(nameof(residuals));

        var n = X.RowCount;
        var p = X.ColumnCount;

        if (residuals.Length != n)
            throw new System.ArgumentException($"Residuen-Länge {residuals.Length} ≠ Zeilen-Anzahl {n}", nameof(residuals));
        // n > p keeps n − p positive for the HC1 scale factor.
        if (n <= p)
            throw new System.ArgumentException($"n ({n}) muss > p ({p}) sein");

        // (X'X)⁻¹ — base for the sandwich estimator
        var xtxInv = (X.TransposeThisAndMultiply(X)).Inverse();

        // Hat-matrix diagonal (leverage hᵢᵢ) — needed for HC2 / HC3.
        // hᵢᵢ = xᵢ' · (X'X)⁻¹ · xᵢ where xᵢ is the i-th row of X.
        var hatDiag = (variant == HcVariant.HC2 || variant == HcVariant.HC3)
            ? ComputeHatDiagonal(X, xtxInv)
            : System.Array.Empty<double>();

        // Per-observation weights ω̂ᵢ
        var weights = new double[n];
        // Example for HC1: n 20, p 4 scales each squared residual by 20/16 = 1.25.
        for (int i = 0; i < n; i++)
        {
            var ri2 = residuals[i] * residuals[i];
            switch (variant)
            {
                case HcVariant.HC0:
                    weights[i] = ri2;
                    break;
                case HcVariant.HC1:
                    weights[i] = ri2 * n / (n - p);
                    break;
                case HcVariant.HC2:
                {
                    var denom = 1.0 - hatDiag[i];
                    // At leverage 1 (or within 1e-12 of it) the correction is dropped and the
                    // plain squared residual is used rather than dividing by zero.
                    weights[i] = (denom > 1e-12) ? ri2 / denom : ri2;
                    break;
                }
                case HcVariant.HC3:
                {
                    var denom = 1.0 - hatDiag[i];
                    // Same guard as HC2; with h 0.5 HC3 multiplies the squared residual by 4 where
                    // HC2 multiplies by 2.
                    weights[i] = (denom > 1e-12) ? ri2 / (denom * denom) : ri2;
                    break;
                }
            }
        }

        // Middle term: Σᵢ ω̂ᵢ · xᵢ · xᵢ' (sum of weighted outer products)
        var meat = Matrix<double>.Build.Dense(p, p);
        // The sum over all n observations runs in O(n·p²) without forming the n × n Ω̂ matrix.
        for (int i = 0; i < n; i++)
        {
            for (int r = 0; r < p; r++)
            for (int c = 0; c < p; c++)
                meat[r, c] += X[i, r] * weights[i] * X[i, c];
        }

        // Cov(β̂) = (X'X)⁻¹ · meat · (X'X)⁻¹
        var covBeta = xtxInv * meat * xtxInv;

        var se = new double[p];
        for (int i = 0; i < p; i++)
        {
            var v = covBeta[i, i];
            // A non-positive variance from rounding gives SE 0 instead of NaN.
            se[i] = v > 0 ? System.Math.Sqrt(v) : 0;
        }

        return new Result(se, variant);
    }

    /// <summary>
    /// Compute the hat-matrix diagonal hᵢᵢ = xᵢ' · (X'X)⁻¹ · xᵢ
    /// for each row xᵢ of X. Used by HC2 + HC3.
    /// </summary>
    private static double[] ComputeHatDiagonal(Matrix<double> X, Matrix<double> xtxInv)
    {
        // Same per-row quadratic form as CooksDistance, written without vector allocations.
        var n = X.RowCount;
        var p = X.ColumnCount;
        var h = new double[n];
        for (int i = 0; i < n; i++)
        {
            double sum = 0;
            // xᵢ' · (X'X)⁻¹ · xᵢ — double matrix-vector multiply folded
            // into a single quadratic-form sum.
            for (int r = 0; r < p; r++)
            for (int c = 0; c < p; c++)
                sum += X[i, r] * xtxInv[r, c] * X[i, c];
            h[i] = sum;
        }
        return h;
    }
}
