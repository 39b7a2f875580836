using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting.Scagnostics
{
    /// <summary>
    /// Column-oriented input for the scagnostics-map plot (one row per group × plot in the current filter).
    /// </summary>
    public sealed record ScagnosticsMapPlotInput(
        IReadOnlyList<string> PairLabels,
        IReadOnlyList<string> GroupLabels,
        IReadOnlyList<double?> Outlying,
        IReadOnlyList<double?> Skewed,
        IReadOnlyList<double?> Sparse,
        IReadOnlyList<double?> Clumpy,
        IReadOnlyList<double?> Striated,
        IReadOnlyList<double?> Monotonic,
        IReadOnlyList<double?> Stringy,
        IReadOnlyList<double?> Convex,
        IReadOnlyList<double?> Skinny);
}
