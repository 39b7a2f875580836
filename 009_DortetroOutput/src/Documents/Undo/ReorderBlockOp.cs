using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Verplaatst een blok binnen zijn parent-lijst. Undo herstelt de
/// oude index; redo voert de nieuwe index opnieuw uit. Beide operaties
/// controleren via referentie of het blok op de verwachte positie staat.
/// </summary>
public sealed class ReorderBlockOp : IOutputDocumentOp
{
    private readonly IList<OutputBlock> _parent;
    private readonly OutputBlock _block;
    private readonly int _oldIndex;
    private readonly int _newIndex;

    public ReorderBlockOp(IList<OutputBlock> parent, OutputBlock block, int oldIndex, int newIndex)
    {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _block = block ?? throw new ArgumentNullException(nameof(block));
        ArgumentOutOfRangeException.ThrowIfNegative(oldIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(newIndex);
        _oldIndex = oldIndex;
        _newIndex = newIndex;
    }

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        // Reverteer door het blok van de huidige positie terug te plaatsen
        // op de positie vóór de reorder.
        Move(_newIndex, _oldIndex);
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        Move(_oldIndex, _newIndex);
    }

    private void Move(int from, int to)
    {
        if (from == to) return;
        if (from < 0 || from >= _parent.Count) return;
        // The block must still be at the from position. Otherwise the move is skipped, so the list
        // is never reordered around a different block.
        if (!ReferenceEquals(_parent[from], _block)) return;
        // to is checked against the current Count, which still includes the block. This matches
        // the index space used when the op was created.
        if (to < 0 || to >= _parent.Count) return;
        _parent.RemoveAt(from);
        _parent.Insert(to, _block);
    }
}
