/*
 * Stores a section header's title and level from before and after an edit. Undo and Redo write the
 * matching title and level back onto the same header block together.
 */
using System;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Documents.Undo
{
    public sealed class SetSectionHeaderOp : IOutputDocumentOp
    {
        private readonly SectionHeaderBlock _header;
        private readonly string _oldTitle;
        private readonly string _newTitle;
        private readonly int _oldLevel;
        private readonly int _newLevel;

        public SetSectionHeaderOp(SectionHeaderBlock header, string oldTitle, string newTitle, int oldLevel, int newLevel)
        {
            _header = header ?? throw new ArgumentNullException(nameof(header));
            _oldTitle = oldTitle ?? throw new ArgumentNullException(nameof(oldTitle));
            _newTitle = newTitle ?? throw new ArgumentNullException(nameof(newTitle));
            // Levels are not range-checked here; any int is stored and written back unchanged.
            _oldLevel = oldLevel;
            _newLevel = newLevel;
        }

        public void Undo(OutputDocument document)
        {
            _header.Text = _oldTitle;
            _header.Level = _oldLevel;
        }

        public void Redo(OutputDocument document)
        {
            _header.Text = _newTitle;
            _header.Level = _newLevel;
        }
    }
}
