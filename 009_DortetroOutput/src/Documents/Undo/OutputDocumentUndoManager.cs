using System;
using System.Collections.Generic;

namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Beheert undo-/redo-stacks voor document-ops. Elke nieuwe mutatie registreert
/// een undo-entry en wist de redo-stack; undo/redo verplaatst ops tussen beide stacks.
/// </summary>
/// <remarks>
/// Boven de geconfigureerde limiet worden de oudste entries verwijderd.
/// Dit type is niet thread-safe — gelijktijdig gebruik is een UI-concern.
/// </remarks>
public sealed class OutputDocumentUndoManager(OutputDocument document, int maxStackSize)
{
    public const int DefaultMaxStackSize = 100;

    private readonly OutputDocument _document = document ?? throw new ArgumentNullException(nameof(document));
    /// <summary>
    /// A zero or negative limit is rejected because PushBounded would otherwise empty every stack.
    /// </summary>
    private readonly int _maxStackSize = maxStackSize > 0
        ? maxStackSize
        : throw new ArgumentOutOfRangeException(nameof(maxStackSize), "Stack size limit must be positive.");
    private readonly LinkedList<IOutputDocumentOp> _undoStack = new();
    private readonly LinkedList<IOutputDocumentOp> _redoStack = new();
    private bool _isUndoRedo; // om recursive push te voorkomen

    public OutputDocumentUndoManager(OutputDocument document)
        : this(document, DefaultMaxStackSize)
    {
    }

    /// <summary>Stack-size-limit; oudste entries worden verwijderd bij overschrijden.</summary>
    public int MaxStackSize => _maxStackSize;

    /// <summary>Of de manager momenteel een undo/redo-operatie uitvoert (en daarom recursie negeert).</summary>
    public bool IsUndoRedo => _isUndoRedo;

    /// <summary>Heeft de undo-stack tenminste één entry?</summary>
    public bool CanUndo => _undoStack.Count > 0;

    /// <summary>Heeft de redo-stack tenminste één entry?</summary>
    public bool CanRedo => _redoStack.Count > 0;

    /// <summary>Aantal entries op de undo-stack.</summary>
    public int UndoCount => _undoStack.Count;

    /// <summary>Aantal entries op de redo-stack.</summary>
    public int RedoCount => _redoStack.Count;

    /// <summary>
    /// Registreert een nieuwe op-entry. Als <see cref="IsUndoRedo"/> al true is,
    /// wordt de push genegeerd (zo hoeven ops de stack-management niet zelf te kennen).
    /// </summary>
    public void Push(IOutputDocumentOp op)
    {
        if (op is null) throw new ArgumentNullException(nameof(op));
        if (_isUndoRedo) return;

        PushBounded(_undoStack, op);
        // Any new user mutation makes the redo history invalid, so it is cleared.
        _redoStack.Clear();
        _document.NotifyChanged();
    }

    /// <summary>
    /// Haalt de bovenste entry van de undo-stack, draait die terug en legt hem
    /// op de redo-stack. No-op bij lege undo-stack.
    /// </summary>
    public void Undo()
    {
        if (_undoStack.Count == 0) return;

        var op = _undoStack.Last!.Value;
        // The op is removed before it runs. If Undo throws, the entry is therefore lost from both
        // stacks, and the finally block still resets the guard.
        _undoStack.RemoveLast();

        // While the flag is set, any Push triggered by the op is ignored, so replaying does not
        // record new entries or clear the redo stack.
        _isUndoRedo = true;
        try
        {
            op.Undo(_document);
        }
        finally
        {
            _isUndoRedo = false;
        }

        PushBounded(_redoStack, op);
        _document.NotifyChanged();
    }

    /// <summary>
    /// Draait een specifieke operatie terug die op de <b>undo-stack</b>
    /// staat, ongeacht haar positie, en plaatst die op de redo-stack.
    /// </summary>
    /// <returns>
    /// true als <paramref name="op"/> op de undo-stack stond en dus teruggedraaid is;
    /// false als hij er niet op stond (bv. al teruggedraaid of overschreven).
    /// </returns>
    /// <remarks>
    /// Bewust O(n) over de stack: dit is een UI-handeling die alleen op een
    /// expliciete gebruikersactie wordt uitgevoerd, dus performance is niet
    /// kritisch. Staat de op niet meer op de stack, dan wordt false teruggegeven
    /// en blijft de caller verantwoordelijk voor de aanpak.
    /// </remarks>
    public bool UndoSpecific(IOutputDocumentOp op)
    {
        if (op is null) throw new ArgumentNullException(nameof(op));

        // Stap 1: vind 'm op de undo-stack (O(n)). Verwijderen is O(1) want
        // LinkedList.
        var node = _undoStack.Last;
        while (node is not null && !ReferenceEquals(node.Value, op))
            node = node.Previous;
        if (node is null) return false;

        _undoStack.Remove(node);

        _isUndoRedo = true;
        try
        {
            op.Undo(_document);
        }
        finally
        {
            _isUndoRedo = false;
        }

        // Like Undo and Redo, this calls NotifyChanged. Listeners of Changed are
        // told about this operation.
        PushBounded(_redoStack, op);
        _document.NotifyChanged();
        return true;
    }

    /// <summary>
    /// Haalt de bovenste entry van de redo-stack, redo't die en legt hem op de
    /// undo-stack. No-op bij lege redo-stack.
    /// </summary>
    public void Redo()
    {
        if (_redoStack.Count == 0) return;

        var op = _redoStack.Last!.Value;
        _redoStack.RemoveLast();

        _isUndoRedo = true;
        try
        {
            op.Redo(_document);
        }
        finally
        {
            _isUndoRedo = false;
        }

        PushBounded(_undoStack, op);
        _document.NotifyChanged();
    }

    /// <summary>Leegt beide stacks (bv. na "Save &amp; close" zonder undo-history te willen bewaren).</summary>
    public void ClearHistory()
    {
        _undoStack.Clear();
        _redoStack.Clear();
    }

    private void PushBounded(LinkedList<IOutputDocumentOp> stack, IOutputDocumentOp op)
    {
        stack.AddLast(op);
        // Trimming removes entries from the front, which holds the oldest entries. With the
        // default of 100, pushing a 101st entry drops the first one.
        while (stack.Count > _maxStackSize)
        {
            stack.RemoveFirst();
        }
    }
}
