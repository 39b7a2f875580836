namespace ObtaRen.Core.Optimal;

/// <summary>
/// Configuration for a split-plot design search: the whole-plot layout,
/// the subplot grouping, the variance ratios, the criterion and the search
/// settings.
/// </summary>
public sealed record SplitPlotOptions
{
    /// <summary>
    /// Total number of whole plots in the uniform layout. Defaults to 4.
    /// </summary>
    public int WholePlots { get; init; } = 4;
    /// <summary>Runs per whole plot. Defaults to 4.</summary>
    public int RunsPerWholePlot { get; init; } = 4;
    /// <summary>
    /// Optional non-uniform whole-plot size layout. Null (default) means a uniform layout of
    /// <see cref="WholePlots"/> whole plots of <see cref="RunsPerWholePlot"/> runs.
    /// </summary>
    public IReadOnlyList<int>? WholePlotSizes { get; init; }
    /// <summary>
    /// Number of subplot groups per whole plot. Default 2.
    /// </summary>
    public int SubplotsPerWholePlot { get; init; } = 2;
    /// <summary>
    /// Runs per subplot group. Default 2.
    /// </summary>
    public int RunsPerSubplot { get; init; } = 2;
    /// <summary>
    /// σ²_wp / σ²_sp. Default 1.0.
    /// </summary>
    public double VarianceRatio { get; init; } = 1.0;
    /// <summary>
    /// σ²_sp / σ², the split-subplot error ratio. Default 1.0.
    /// </summary>
    public double VarianceRatioSubplot { get; init; } = 1.0;
    /// <summary>Optimality criterion.</summary>
    public OptimalityCriterion Criterion { get; init; }
    /// <summary>
    /// Number of random restarts. Default 25.
    /// </summary>
    public int RandomStarts { get; init; } = 25;
    /// <summary>Maximum exchange passes per restart. Default 40.</summary>
    public int MaxPasses { get; init; } = 40;
    /// <summary>Grid density for the candidate set. Default 11.</summary>
    public int GridLevels { get; init; } = 11;
    /// <summary>Deterministic seed.</summary>
    public int Seed { get; init; }
    /// <summary>Cooperative cancellation.</summary>
    public CancellationToken CancellationToken { get; init; }
    /// <summary>
    /// Optional progress callback for the
    /// <see cref="RandomStarts"/> restarts.
    /// </summary>
    public Action<int, int>? StartProgress { get; init; }
}
