/*
 * Keeps bounded undo and redo histories of workspace actions. WorkspaceUndoOp wraps a pair of
 * delegates as one undoable action. Push records a new action and clears the redo history. Undo,
 * Redo and UndoSpecific move an action between the two lists after running it. A flag is set while
 * an action runs, so any Push made from inside that action is ignored and the history is not
 * corrupted.
 */
using System;
using System.Collections.Generic;

namespace Dortetro.Output.Documents.Undo
{
    public sealed class WorkspaceUndoOp : IWorkspaceUndoOp
    {
        private readonly Action _undo;
        private readonly Action _redo;

        public WorkspaceUndoOp(string label, Action undo, Action redo)
        {
            // A null label becomes empty rather than throwing; only the two delegates are
            // required.
            Label = label ?? string.Empty;
            _undo = undo ?? throw new ArgumentNullException(nameof(undo));
            _redo = redo ?? throw new ArgumentNullException(nameof(redo));
        }

        public string Label { get; }

        public void Undo() => _undo();

        public void Redo() => _redo();
    }

    public sealed class WorkspaceUndoManager
    {
        public const int DefaultMaxStackSize = 100;

        private readonly int _maxStackSize;
        /// <summary>
        /// The last node is the top of each stack; the first node is the oldest and is dropped
        /// first once the limit is exceeded.
        /// </summary>
        private readonly LinkedList<IWorkspaceUndoOp> _undoStack = new();
        private readonly LinkedList<IWorkspaceUndoOp> _redoStack = new();
        private bool _isUndoRedo;

        public WorkspaceUndoManager() : this(DefaultMaxStackSize)
        {
        }

        public WorkspaceUndoManager(int maxStackSize)
        {
            if (maxStackSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(maxStackSize), "Stack size limit must be positive.");
            _maxStackSize = maxStackSize;
        }

        public int MaxStackSize => _maxStackSize;

        public bool IsUndoRedo => _isUndoRedo;

        public bool CanUndo => _undoStack.Count > 0;

        public bool CanRedo => _redoStack.Count > 0;

        public int UndoCount => _undoStack.Count;

        public int RedoCount => _redoStack.Count;

        public void Push(IWorkspaceUndoOp op)
        {
            if (op == null) throw new ArgumentNullException(nameof(op));
            // This drops pushes made from inside an op's own Undo or Redo, so reversing an action
            // is not recorded as a new action.
            if (_isUndoRedo) return;
            PushBounded(_undoStack, op);
            // A new action makes the redo history invalid, so it is discarded.
            _redoStack.Clear();
        }

        public void Push(string label, Action undo, Action redo)
            => Push(new WorkspaceUndoOp(label, undo, redo));

        public void Undo()
        {
            if (_undoStack.Count == 0) return;
            var op = _undoStack.Last!.Value;
            // The op is removed before it runs. If it throws, the finally block resets the flag,
            // but the op is never pushed onto the redo stack, so it leaves both histories.
            _undoStack.RemoveLast();
            _isUndoRedo = true;
            try { op.Undo(); }
            finally { _isUndoRedo = false; }
            PushBounded(_redoStack, op);
        }

        public void Redo()
        {
            if (_redoStack.Count == 0) return;
            var op = _redoStack.Last!.Value;
            _redoStack.RemoveLast();
            _isUndoRedo = true;
            try { op.Redo(); }
            finally { _isUndoRedo = false; }
            PushBounded(_undoStack, op);
        }

        public bool UndoSpecific(IWorkspaceUndoOp op)
        {
            if (op == null) throw new ArgumentNullException(nameof(op));

            var node = _undoStack.Last;
            // The search runs from newest to oldest and matches by reference only, not by
            // equality.
            while (node != null && !ReferenceEquals(node.Value, op))
                node = node.Previous;
            if (node == null)
                return false;

            // The op can come out of the middle of the stack; newer ops stay in place and the redo
            // stack is not cleared.
            _undoStack.Remove(node);
            _isUndoRedo = true;
            try { op.Undo(); }
            finally { _isUndoRedo = false; }
            PushBounded(_redoStack, op);
            return true;
        }

        public void ClearHistory()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }

        private void PushBounded(LinkedList<IWorkspaceUndoOp> stack, IWorkspaceUndoOp op)
        {
            stack.AddLast(op);
            // For example, with a limit of 3, adding a fourth op makes the count 4, so the oldest
            // op is removed and 3 remain.
            while (stack.Count > _maxStackSize)
                stack.RemoveFirst();
        }
    }
}
