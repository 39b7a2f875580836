namespace Dortetro.Output.Blocks;

/// <summary>
/// Pairwise-summary row: one record per ordered (Y variable, X variable) pair. It carries the
/// correlation and regression facts plus the diagnostic-bucket flags.
/// </summary>
public sealed record BulkSummaryRow(
    string YName,
    string XName,
    int N,
    double R,
    double PValue,
    double R2,
    double Slope,
    double Intercept,
    string Bucket,
    double? Outlying,
    double? Skewed,
    double? Sparse,
    double? Clumpy,
    double? Striated,
    double? Monotonic,
    double? Stringy,
    double? Convex,
    double? Skinny);
