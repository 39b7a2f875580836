namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// One node in a hierarchical dataset. Hierarchies are declared via
/// <c>Parent</c> (the label of the parent node, or empty for
/// top-level nodes).
/// </summary>
public sealed record TreemapNode(
    string Label,
    double Value,
    string Parent = "",
    IReadOnlyList<int>? SourceRowIndices = null);
