using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>
/// A row of clickable buttons under a label.
/// </summary>
public sealed class ActionBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Action;

    public string Label { get; set; } = string.Empty;

    public List<ActionButton> Buttons { get; set; } = [];
}
