using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Voegt een blok op <c>_index</c> in de lijst <c>_parent</c>. Undo verwijdert
/// weer op dezelfde plek (identificeert per referentie). Redo voegt het blok
/// opnieuw in.
/// </summary>
public sealed class AddBlockOp : IOutputDocumentOp
{
    private readonly IList<OutputBlock> _parent;
    private readonly int _index;
    private readonly OutputBlock _block;

    public AddBlockOp(IList<OutputBlock> parent, int index, OutputBlock block)
    {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _block = block ?? throw new ArgumentNullException(nameof(block));

        // Index mag niet negatief zijn (0-based).
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        _index = index;
    }

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        // Undo only removes when the same instance is still at _index. If the list has changed
        // since, it does nothing.
        if (_index < _parent.Count && ReferenceEquals(_parent[_index], _block))
        {
            _parent.RemoveAt(_index);
        }
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        // Redo inserts without checking for duplicates. Only an index past the end is skipped.
        if (_index <= _parent.Count)
        {
            _parent.Insert(_index, _block);
        }
    }
}
