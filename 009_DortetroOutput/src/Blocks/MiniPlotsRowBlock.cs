using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>
///     Horizontal row of mini-plots with an optional title.
/// </summary>
public sealed class MiniPlotsRowBlock : OutputBlock {
    public override BlockKind Kind => BlockKind.Group;
    public string? Title { get; set; }

    /// <summary>
    /// Starts empty, so plots can be added without assigning a list.
    /// </summary>
    public List<MiniPlotBlock> Plots { get; set; } = new();
}
