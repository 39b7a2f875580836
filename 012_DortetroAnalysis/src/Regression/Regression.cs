using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Dortetro.Analysis.Regression;

// Controls how categorical predictors are encoded and how their per-level
// contributions are reported. Dummy = R's default reference-level
// coding (one coefficient per non-reference level). Effect = sum-to-zero
// coding, plus LS-means / EMMeans per level.
public enum CategoricalCoding
{
    Dummy,
    Effect
}

// How the small LS-means / EMMeans table's per-level CI is computed:
// Pooled (one pass-wide df_error, the classic GLM-style CI) vs PerGroup
// (each level's own df-n, from the predicted value's variance).
public enum LsMeansCiMethod
{
    Pooled,
    PerGroup
}

public enum RegressionMethod
{
    [Display(Name = "Ordinary Least Squares")]
    OLS,

    [Display(Name = "Weighted Least Squares")]
    WLS,

    [Display(Name = "Robust (Huber M-estimation)")]
    Robust,

    [Display(Name = "Ridge (L2 regularization)")]
    Ridge,

    [Display(Name = "LASSO (L1 regularization)")]
    LASSO,

    [Display(Name = "Elastic Net (L1+L2)")]
    ElasticNet,

    [Display(Name = "Quantile Regression")]
    Quantile,

    [Display(Name = "Segmented (Breakpoint)")]
    Segmented,

    [Display(Name = "Generalized Least Squares")]
    GLS,
}

// Descriptor-based initial-value rules for nonlinear curve fitting.
[JsonConverter(typeof(StringOrIntConverter))]
public enum RegressionStartValueRules
{
    None,

    YMax, XMax,
    YMin, XMin,
    XMedian, YMedian,
    XAtYMid,
    YAtXMin, YAtXMax,

    XLeftOfExtremumAtHalfY,
    XRightOfExtremumAtHalfY,

    XAtYMax, XAtYMin,      // x-position of extreme y

    OneOverXMedian,        // 1/x
    /// <summary>
    /// For example, ymin = 2 and ymax = 10 give YSpan = 8 and HalfYSpan = 4.
    /// </summary>
    YSpan,                 // ymax - ymin
    HalfYSpan,             // (ymax - ymin)/2

    PeakWidthQuarterXSpan,
    MidFraction,
    MidPercent,
    SlopeSign,
}

// Selection-criterion enum for Multi-Factorial ANOVA
// forward / backward / mixed selection.
public enum SelectionCriterion
{
    /// <summary>Akaike Information Criterion — lower is better.</summary>
    Aic,

    /// <summary>Bayesian Information Criterion — lower is better.</summary>
    Bic,

    /// <summary>Adjusted R² — higher is better.</summary>
    AdjustedR2,
}

// Direction of stepwise factor selection.
public enum SelectionDirection
{
    /// <summary>Start from an empty model — factors enter if they improve
    /// the criterion.</summary>
    Forward,

    /// <summary>Start from the full model — factors that don't contribute get
    /// removed.</summary>
    Backward,

    /// <summary>Bidirectional — each step may either add or remove a factor.</summary>
    Mixed,
}
