namespace Dortetro.Analysis.BlandAltman;

/// <summary>
/// Result of a Deming regression analysis.
/// <list type="number">
///   <item>Slope close to 1 and intercept close to 0 = good agreement</item>
///   <item>λ = 1 gives orthogonal regression; λ ≠ 1 weights errors differently</item>
///   <item>R² reflects proportional correlation between methods</item>
/// </list>
///
/// <para><b>Deming</b> regression accounts for measurement error in BOTH X and Y variables
/// (unlike OLS which assumes X is error-free). Use Deming when:
/// <list type="bullet">
///   <item>Both methods have similar precision and repeatability</item>
///   <item>Neither method is considered a "gold standard"</item>
///   <item>You want unbiased slope/intercept comparison estimates</item>
/// </list>
///
/// <para><b>λ (variance ratio)</b>: Default λ=1 assumes equal error variance in X and Y.
/// If method X has known error variance σ²_X and Y has σ²_Y, use <c>λ = σ²_Y / σ²_X</c>.
/// When λ=1, results are identical to orthogonal regression.
///
/// <para><b>Proportional bias</b>: Slope differs from 1.0 — one method consistently
/// reports higher values than the other. Always check slope.
///
/// <para><b>Fixed bias</b>: Intercept differs from 0 — one method has a constant offset
/// (e.g., always 2mg/dL higher). Check intercept.
/// </summary>
public class DemingRegressionResult
{
    /// <summary>Number of paired observations used.</summary>
    public int N { get; set; }

    /// <summary>Variance ratio lambda (Y error variance / X error variance).</summary>
    public double Lambda { get; set; }

    /// <summary>Deming regression slope (ideal: close to 1.0).</summary>
    public double Slope { get; set; }

    /// <summary>Deming regression intercept (ideal: close to 0.0).</summary>
    public double Intercept { get; set; }

    /// <summary>Jackknife standard error of slope.</summary>
    public double SESlope { get; set; }

    /// <summary>Jackknife standard error of intercept.</summary>
    public double SEIntercept { get; set; }

    /// <summary>Lower CI bound for slope.</summary>
    public double SlopeCILower { get; set; }

    /// <summary>Upper CI bound for slope.</summary>
    public double SlopeCIUpper { get; set; }

    /// <summary>Lower CI bound for intercept.</summary>
    public double InterceptCILower { get; set; }

    /// <summary>Upper CI bound for intercept.</summary>
    public double InterceptCIUpper { get; set; }

    /// <summary>Pearson correlation coefficient between methods.</summary>
    public double PearsonR { get; set; }

    /// <summary>Coefficient of determination (R²). Measures proportion of variance explained.</summary>
    public double R2 { get; set; }

    /// <summary>Mean of X values.</summary>
    public double MeanX { get; set; }

    /// <summary>Mean of Y values.</summary>
    public double MeanY { get; set; }

    /// <summary>Original X values used in regression.</summary>
    public double[] X { get; set; }

    /// <summary>Original Y values used in regression.</summary>
    public double[] Y { get; set; }

    /// <summary>Fitted Y values using the Deming regression line.</summary>
    public double[] Fitted { get; set; }

    /// <summary>Perpendicular residuals from the fitted regression line.</summary>
    public double[] Residuals { get; set; }

    /// <summary>OLS slope for comparison.</summary>
    public double OLSSlope { get; set; }

    /// <summary>OLS intercept for comparison.</summary>
    public double OLSIntercept { get; set; }

    // ==================== Model selection criteria (ML) ====================

    /// <summary>ML variance of Y errors (from Deming log-likelihood). NaN if not computed.</summary>
    public double Sigma2Y { get; set; } = double.NaN;

    /// <summary>Log-likelihood of the Deming model (ML estimate). NaN if not computed.</summary>
    public double LogLikelihood { get; set; } = double.NaN;

    /// <summary>Akaike Information Criterion (AIC = −2logL + 2k, k=3). NaN if not computed.</summary>
    public double AIC { get; set; } = double.NaN;

    /// <summary>Bayesian Information Criterion (BIC = −2logL + k·logN, k=3). NaN if not computed.</summary>
    public double BIC { get; set; } = double.NaN;
}
