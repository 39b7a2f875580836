using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Verwijdert een blok op <c>_index</c> uit de lijst <c>_parent</c>.
/// Undo voegt terug toe op dezelfde plek; redo verwijdert opnieuw.
/// </summary>
public sealed class RemoveBlockOp : IOutputDocumentOp
{
    private readonly IList<OutputBlock> _parent;
    private readonly int _index;
    private readonly OutputBlock _block;

    public RemoveBlockOp(IList<OutputBlock> parent, int index, OutputBlock block)
    {
        _parent = parent ?? throw new ArgumentNullException(nameof(parent));
        _block = block ?? throw new ArgumentNullException(nameof(block));
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        _index = index;
    }

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        // Undo reinserts without a reference check. It only skips when the index now lies beyond
        // the end of the list.
        if (_index <= _parent.Count)
        {
            _parent.Insert(_index, _block);
        }
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        // Redo removes only if the same instance is at the recorded index, so a changed list
        // leaves it untouched.
        if (_index < _parent.Count && ReferenceEquals(_parent[_index], _block))
        {
            _parent.RemoveAt(_index);
        }
    }
}
