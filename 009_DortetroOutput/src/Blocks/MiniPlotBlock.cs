namespace Dortetro.Output.Blocks;

/// <summary>
/// Small plot drawn alongside a result, with an optional caption.
/// </summary>
public sealed class MiniPlotBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Plot;

    public MiniPlotKind PlotKind { get; set; }

    public MiniPlotData Data { get; set; } = MiniPlotData.Empty;

    public string? Caption { get; set; }

    public string? Tooltip { get; set; }

    public double Width { get; set; } = 110;

    public double Height { get; set; } = 60;

    /// <summary>Block to scroll to when the plot is clicked; null when it does nothing.</summary>
    public string? OnClickBlockId { get; set; }
}
