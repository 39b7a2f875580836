/*
 * An undoable operation that is handed the target OutputDocument on each Undo and Redo call.
 */
namespace Dortetro.Output.Documents.Undo;

public interface IOutputDocumentOp
{
    void Undo(OutputDocument document);
    void Redo(OutputDocument document);
}
