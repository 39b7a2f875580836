using System;
using System.Collections.Generic;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Gebundelde mutatie over meerdere bewerkingen. Bijvoorbeeld het
/// verwijderen van een aantal blokken uit hun parents. Undo draait de ops in
/// omgekeerde volgorde terug, Redo in normale volgorde.
/// </summary>
/// <param name="ops">De te groeperen operaties (oudste eerst).</param>
public sealed class CompositeOutputDocumentOp(IReadOnlyList<IOutputDocumentOp> ops) : IOutputDocumentOp
{
    private readonly IReadOnlyList<IOutputDocumentOp> _ops = ops ?? throw new ArgumentNullException(nameof(ops));

    /// <summary>Aantal gebundelde operaties — handig voor logging/tests.</summary>
    public int Count => _ops.Count;

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        // Omgekeerde volgorde zodat latere ops eerst worden teruggedraaid.
        for (int i = _ops.Count - 1; i >= 0; i--)
        {
            // Reverse order lets each op see the list state it left behind. For removals sorted by
            // descending index, this reinserts the lowest index first.
            _ops[i].Undo(document);
        }
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        for (int i = 0; i < _ops.Count; i++)
        {
            _ops[i].Redo(document);
        }
    }
}
