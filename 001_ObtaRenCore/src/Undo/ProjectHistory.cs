using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaRen.Core.Undo;

/// <summary>
/// A serialized project snapshot plus a human-readable label (e.g. "Faktor X hinzugefügt").
/// </summary>
public sealed record UndoEntry(string Json, string Description);

/// <summary>
/// Serializable representation of an undo/redo history, persisted alongside the project.
/// </summary>
/// <param name="UndoStack">Snapshots that can be undone, oldest first.</param>
/// <param name="RedoStack">Snapshots that can be redone, oldest first.</param>
public sealed record ProjectHistoryState(
    IReadOnlyList<UndoEntry>? UndoStack,
    IReadOnlyList<UndoEntry>? RedoStack);

/// <summary>
/// Undo/redo history of project state. The host serializes its state to JSON to take
/// and restore snapshots.
/// </summary>
public sealed class ProjectHistory
{
    /// <summary>Default maximum number of undoable snapshots (older ones are dropped).</summary>
    public const int DefaultMaxDepth = 100;

    /// <summary>
    /// Linked list gives cheap removal of the oldest entry when the depth limit is exceeded.
    /// </summary>
    private readonly LinkedList<UndoEntry> _undo = new();
    private readonly List<UndoEntry> _redo = new();

    /// <summary>Creates an empty history with a bounded depth.</summary>
    public ProjectHistory(int maxDepth = DefaultMaxDepth)
    {
        // Depth below 1 is raised to 1, so at least one step can always be undone.
        MaxDepth = maxDepth < 1 ? 1 : maxDepth;
    }

    /// <summary>Maximum number of undoable snapshots; older ones are discarded.</summary>
    public int MaxDepth { get; }

    /// <summary>True when an undo step is available.</summary>
    public bool CanUndo => _undo.Count > 0;

    /// <summary>True when a redo step is available.</summary>
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Number of undoable snapshots.</summary>
    public int UndoCount => _undo.Count;

    /// <summary>Label of the snapshot the next undo would restore, or <c>null</c>.</summary>
    public string? UndoDescription => _undo.Last?.Value.Description;

    /// <summary>Label of the snapshot the next redo would restore, or <c>null</c>.</summary>
    public string? RedoDescription => _redo.Count > 0 ? _redo[^1].Description : null;

    /// <summary>
    /// Records a snapshot of the state BEFORE a modification. Recording a snapshot also
    /// clears the redo stack (any redo future becomes invalid).
    /// </summary>
    public void Record(string beforeJson, string description)
    {
        // Redo is cleared first because a new change invalidates any redo future.
        _redo.Clear();
        _undo.AddLast(new UndoEntry(beforeJson, description));
        // Trims from the front so the oldest snapshots are dropped; with MaxDepth 100, the 101st
        // record discards the first.
        while (_undo.Count > MaxDepth)
        {
            _undo.RemoveFirst();
        }
    }

    /// <summary>
    /// Steps one change back. Returns <c>null</c> when nothing can be undone. The state
    /// currently held by the host is kept so it can be redone.
    /// </summary>
    public UndoEntry? Undo(string currentJson)
    {
        var node = _undo.Last;
        if (node is null)
        {
            return null;
        }
        var entry = node.Value;
        _undo.RemoveLast();
        // The current state is stored under the undone entry's label, so Redo shows the same
        // description as the step it re-applies.
        _redo.Add(new UndoEntry(currentJson, entry.Description));
        return entry;
    }

    /// <summary>
    /// Steps one change forward. Returns <c>null</c> when nothing can be redone. The
    /// current state is kept so the undo can be replayed.
    /// </summary>
    public UndoEntry? Redo(string currentJson)
    {
        if (_redo.Count == 0)
        {
            return null;
        }
        var entry = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Redo adds to the undo stack without trimming to MaxDepth, so repeated undo/redo can
        // never exceed the depth reached before.
        _undo.AddLast(new UndoEntry(currentJson, entry.Description));
        return entry;
    }

    /// <summary>Empties both stacks.</summary>
    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>Exports the stacks for persistence.</summary>
    public ProjectHistoryState ToState() => new(_undo.ToList(), _redo.ToList());

    /// <summary>Restores a history from persisted stacks (clamping undo to the max depth).</summary>
    public static ProjectHistory FromState(ProjectHistoryState? state, int maxDepth = DefaultMaxDepth)
    {
        var history = new ProjectHistory(maxDepth);
        if (state is null)
        {
            return history;
        }
        // Null entries and entries without JSON are skipped so a damaged persisted history still
        // loads.
        foreach (var entry in state.UndoStack ?? System.Array.Empty<UndoEntry>())
        {
            if (entry?.Json is not null)
            {
                history._undo.AddLast(entry);
            }
        }
        // Trimming after loading keeps the newest snapshots when the saved history exceeds the
        // current MaxDepth.
        while (history._undo.Count > history.MaxDepth)
        {
            history._undo.RemoveFirst();
        }
        // The redo stack is not bounded by MaxDepth and is restored in full.
        foreach (var entry in state.RedoStack ?? System.Array.Empty<UndoEntry>())
        {
            if (entry?.Json is not null)
            {
                history._redo.Add(entry);
            }
        }
        return history;
    }
}
