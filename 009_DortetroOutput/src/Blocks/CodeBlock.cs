/*
 * A Code-kind output block carrying source text, empty by default, and its language.
 */
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Blocks;

public sealed class CodeBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.Code;

    public CodeLanguage Language { get; set; }

    public string Source { get; set; } = string.Empty;
}
