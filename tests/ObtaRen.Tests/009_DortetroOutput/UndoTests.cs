using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Xunit;

namespace ObtaRen.Tests.Output;

public class UndoTests
{
    [Fact]
    public void Delete_move_and_rename_undo_and_redo_in_order()
    {
        var doc = new OutputDocumentBuilder("d")
            .Text("one").Text("two").Text("three")
            .Build();
        OutputBlock one = doc.Blocks[0], two = doc.Blocks[1], three = doc.Blocks[2];

        // Both blocks go in one call, so the single Undo below restores both at once and at their
        // old positions.
        Assert.Equal(2, OutputDocumentBlockEditor.DeleteBlocks(doc, [one, three]));
        Assert.Equal(new[] { two }, doc.Blocks);

        doc.UndoManager.Undo();
        Assert.Equal(new[] { one, two, three }, doc.Blocks);

        Assert.True(OutputDocumentBlockEditor.MoveBlock(doc, three, 0));
        // A new edit after an undo discards the redo history.
        Assert.False(doc.UndoManager.CanRedo);
        Assert.True(OutputDocumentBlockEditor.RenameBlock(doc, two, "renamed"));
        Assert.Equal("renamed", two.OutlineTitle);

        // The two undos revert the rename first, then the move.
        doc.UndoManager.Undo();
        doc.UndoManager.Undo();
        Assert.Equal(new[] { one, two, three }, doc.Blocks);
        Assert.NotEqual("renamed", two.OutlineTitle);

        // Redo reapplies only the older of the two undone edits, the move of three to the front.
        doc.UndoManager.Redo();
        Assert.Equal(new[] { three, one, two }, doc.Blocks);
    }
}
