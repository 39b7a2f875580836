namespace ObtaRen.Core.Undo;

/// <summary>
/// One step in the project undo history: the project serialized as JSON before an edit, plus a
/// short human-readable label for the Edit menu. Storing the whole project JSON (not a diff) keeps
/// the history store trivially simple.
/// </summary>
/// <param name="Json">The serialized project before the edit.</param>
/// <param name="Description">A short human-readable name for the edit (e.g. "Delete column Price").</param>
public sealed record UndoEntry(string Json, string Description);

/// <summary>
/// The two stacks of a project history, handed back so the caller can persist the updated pair
/// into its own session.
/// </summary>
/// <param name="UndoStack">The undo stack, oldest first (top of the stack is the last element).</param>
/// <param name="RedoStack">The redo stack, oldest first (top of the stack is the last element).</param>
public sealed record ProjectHistoryState(
    IReadOnlyList<UndoEntry> UndoStack,
    IReadOnlyList<UndoEntry> RedoStack);
