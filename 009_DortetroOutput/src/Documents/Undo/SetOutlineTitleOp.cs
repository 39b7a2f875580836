using System;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Wijzigt het <see cref="OutputBlock.OutlineTitle"/>-veld van een willekeurig blok
/// (niet alleen <see cref="SectionHeaderBlock"/>). Gebruikt de opgeslagen oude
/// waarde voor undo; redo gebruikt de nieuwe. De oude titel mag null zijn,
/// de nieuwe niet.
/// </summary>
public sealed class SetOutlineTitleOp : IOutputDocumentOp
{
    private readonly OutputBlock _block;
    private readonly string? _oldTitle;
    private readonly string? _newTitle;

    public SetOutlineTitleOp(OutputBlock block, string? oldTitle, string? newTitle)
    {
        _block = block ?? throw new ArgumentNullException(nameof(block));
        // The old title may be null because untitled blocks keep a null OutlineTitle, and undo
        // restores that null.
        _oldTitle = oldTitle;
        _newTitle = newTitle ?? throw new ArgumentNullException(nameof(newTitle));
    }

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        _block.OutlineTitle = _oldTitle;
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        _block.OutlineTitle = _newTitle;
    }
}
