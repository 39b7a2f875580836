using System;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Wijzigt het <see cref="AnnotationBlock.Note"/>-veld. Gebruikt de opgeslagen
/// oude waarde voor undo; redo gebruikt de nieuwe.
/// Geen null toelaatbaar voor beide waarden.
/// </summary>
public sealed class SetAnnotationNoteOp : IOutputDocumentOp
{
    private readonly AnnotationBlock _annotation;
    private readonly string _oldNote;
    private readonly string _newNote;

    public SetAnnotationNoteOp(AnnotationBlock annotation, string oldNote, string newNote)
    {
        _annotation = annotation ?? throw new ArgumentNullException(nameof(annotation));
        // Neither note may be null, unlike SetOutlineTitleOp, where the old value may be null.
        _oldNote = oldNote ?? throw new ArgumentNullException(nameof(oldNote));
        _newNote = newNote ?? throw new ArgumentNullException(nameof(newNote));
    }

    /// <inheritdoc />
    public void Undo(OutputDocument document)
    {
        _annotation.Note = _oldNote;
    }

    /// <inheritdoc />
    public void Redo(OutputDocument document)
    {
        _annotation.Note = _newNote;
    }
}
