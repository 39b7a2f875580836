namespace Dortetro.Output.Documents.Undo;

/// <summary>
/// Workspace-level undo operation. Unlike IOutputDocumentOp, workspace ops are
/// not paired with a document.
/// </summary>
public interface IWorkspaceUndoOp
{
    /// <summary>Human-readable label for UI (e.g., "Edit cell A3").</summary>
    string Label { get; }

    /// <summary>Undo the operation (restore to state before).</summary>
    void Undo();

    /// <summary>Redo the operation (apply the change again).</summary>
    void Redo();
}
