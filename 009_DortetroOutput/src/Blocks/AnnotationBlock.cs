using Dortetro.Output.References;

namespace Dortetro.Output.Blocks;

/// <summary>
/// A note attached to another block of the document.
/// </summary>
public sealed class AnnotationBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Annotation;

    public BlockRef Target { get; set; }

    public string Note { get; set; } = string.Empty;
}
