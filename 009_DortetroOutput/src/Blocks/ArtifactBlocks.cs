using System.Text.Json.Serialization;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Classifies what a result table holds; Generic is the first member and so the default value of an
/// unset field.
/// </summary>
public enum TableRole
{
    /// <summary>
    /// Unknown / unspecified.
    /// </summary>
    Generic,

    /// <summary>
    /// Descriptive statistics per group (mean, SD, n).
    /// </summary>
    DescriptiveSummary,

    /// <summary>
    /// ANOVA summary: Source / df / SS / MS / F / p.
    /// </summary>
    AnovaSummary,

    /// <summary>
    /// Regression coefficients: variable / estimate / SE / t / p + effect columns.
    /// </summary>
    RegressionCoefficients,

    /// <summary>
    /// Post-hoc comparison table (Tukey / Bonferroni / Scheffé).
    /// </summary>
    PostHocComparisons,

    /// <summary>
    /// Confidence interval table: lower bound / upper bound / level.
    /// </summary>
    ConfidenceIntervals,

    /// <summary>
    /// Goodness-of-fit test outputs.
    /// </summary>
    GoodnessOfFit,

    /// <summary>
    /// Effect size summary (Cohen's d, eta², omega²).
    /// </summary>
    EffectSizes,

    /// <summary>
    /// Survival analysis table.
    /// </summary>
    SurvivalTable,

    /// <summary>
    /// Contingency / cross-tabulation.
    /// </summary>
    ContingencyTable,

    /// <summary>
    /// Cluster assignment table (PAM, k-means, etc.).
    /// </summary>
    ClusterAssignments,

    /// <summary>
    /// PCA loadings table — variable * PC matrix.
    /// </summary>
    PcaLoadings,
}

/// <summary>
/// Visual style for a text block; Body is the first member and so the default value.
/// </summary>
public enum TextBlockStyle
{
    /// <summary>
    /// Default body text.
    /// </summary>
    Body,

    /// <summary>
    /// Small note (e.g. legend, footnote).
    /// </summary>
    Note,

    /// <summary>
    /// Warning text.
    /// </summary>
    Warning,

    /// <summary>
    /// Italic body — e.g. result interpretation.
    /// </summary>
    Italic,

    /// <summary>
    /// Summary body — section opener.
    /// </summary>
    Summary,

    /// <summary>
    /// Error text.
    /// </summary>
    Error,
}

/// <summary>
/// Icon shown for a block in the outline; Auto is the default value.
/// </summary>
public enum OutlineIconKind
{
    Auto,
    Section,
    Table,
    Plot,
    Text,
    Code,
    Note,
}
