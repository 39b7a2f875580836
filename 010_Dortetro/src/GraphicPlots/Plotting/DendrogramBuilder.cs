using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting;

// -- Holding Output while Dendrogram calculation --------------
/// <summary>One V-shaped branch between two parent clusters.</summary>
public sealed record DendrogramLink(
    IReadOnlyList<double> X, // [x0, xL0, xL0, xR0, xR0, x1]
    IReadOnlyList<double> Y, // [y0, yL0, yMid, yMid, yR0, y1]
    string ColorHex = "" // per-link color hex from cluster membership
);

/// <summary>Result of BuildDendrogram: all links plus leaf tick positions.</summary>
public sealed record DendrogramData(
    IReadOnlyList<DendrogramLink> Links,
    IReadOnlyList<double> LeafTickValues,
    IReadOnlyList<string> LeafTickLabels
);
