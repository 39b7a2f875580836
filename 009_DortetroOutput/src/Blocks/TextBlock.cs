using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Short narrative paragraph, usually explaining the block that follows.
/// </summary>
public sealed class TextBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Text;
    /// <summary>
    /// Starts empty, not null. Plain wraps the whole text in one run.
    /// </summary>
    public List<InlineRun> Content { get; set; } = [];
    public TextBlockStyle Style { get; set; }

    /// <summary>Plain-text paragraph with no inline markup. ID defaults to empty.</summary>
    public static TextBlock Plain(string text, string blockId = "")
        => new() { BlockId = blockId, Content = [new InlineRun { Text = text }] };
}
