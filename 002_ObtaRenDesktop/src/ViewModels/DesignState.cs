using ObtaRen.Core.Generators;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The builder's last generated design: the design itself and, for a split-plot design, its
/// whole-plot and sub-plot groups with the names of their table columns.
/// </summary>
internal sealed class DesignState
{
    public DesignResult? LastDesign { get; set; }

    public bool LastWasSplitPlot { get; set; }

    public int[]? LastBlocks { get; set; }

    public int[]? LastBlocks2 { get; set; }

    public string GroupColumnName { get; set; } = string.Empty;

    public string Group2ColumnName { get; set; } = string.Empty;
}
