using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents.Undo;

namespace Dortetro.Output.Documents;

/// <summary>
/// Structurele bewerkingen op de blok-boom van een <see cref="OutputDocument"/>.
/// Elke bewerking pusht een undo-entry op <see cref="OutputDocument.UndoManager"/>
/// zodat de frontend de bewerking ongedaan kan maken.
/// </summary>
public static class OutputDocumentBlockEditor
{
    /// <summary>
    /// Verwijdert de meegegeven blokken (top-level én geneste kinderen) en
    /// legt per verwijderd blok een <see cref="RemoveBlockOp"/> op de
    /// undo-stack. Geeft het aantal effectief verwijderde blokken terug;
    /// blokken die niet (meer) in het document voorkomen worden overgeslagen.
    /// </summary>
    /// <remarks>
    /// Deduplicatie is referentie-gebaseerd: twee afzonderlijke blokken die
    /// toevallig gelijk zijn (bv. lege <see cref="TextBlock"/>s) worden
    /// beide verwijderd. Elk blok kan hoogstens één keer verwijderd worden.
    /// </remarks>
    public static int DeleteBlocks(OutputDocument document, IEnumerable<OutputBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null block sequence counts as "nothing deleted", while a null document throws.
        if (blocks is null) return 0;

        // Stap 1 — filter op null, dedupeer op referentie en bepaal de
        // parent + index van elk block nog vóór er iets wordt verwijderd.
        var located = new List<(IList<OutputBlock> Parent, int Index, OutputBlock Block)>();
        // Deduplication compares references, not Equals, so blocks that are equal in value but
        // distinct objects are all removed.
        var seen = new HashSet<OutputBlock>(ReferenceEqualityComparer.Instance);
        foreach (var block in blocks)
        {
            if (block is null) continue;
            if (!seen.Add(block)) continue; // dubbel geselecteerd blok maar één keer verwijderen
            // Blocks that are not found anywhere in the tree are skipped quietly and do not count
            // towards the result.
            if (TryLocate(document.Blocks, block, out var parent, out var index))
            {
                located.Add((parent, index, block));
            }
        }

        if (located.Count == 0) return 0;

        // Stap 2 — aflopend op index sorteren en in die volgorde verwijderen.
        // Daardoor verschuiven resterende indexes nooit door het verwijderen
        // van een sibling vóór een nog te verwijderen block.
        located.Sort((x, y) => y.Index.CompareTo(x.Index));

        var ops = new List<IOutputDocumentOp>(located.Count);
        foreach (var (parent, index, block) in located)
        {
            // Guard: sla over als de lijst-state ondertussen niet meer klopt
            // met de eerder bepaalde positie.
            if (index >= parent.Count || !ReferenceEquals(parent[index], block))
                continue;
            parent.RemoveAt(index);
            ops.Add(new RemoveBlockOp(parent, index, block));
        }

        // Stap 3 — alle verwijderingen als één entry op de undo-stack.
        if (ops.Count == 0) return 0;
        // The removals are bundled into one composite entry, so a single Undo restores the whole
        // selection. The composite undoes its parts in reverse, reinserting the lowest indexes
        // first.
        document.UndoManager.Push(new CompositeOutputDocumentOp(ops));
        return ops.Count;
    }

    /// <summary>
    /// Verplaatst <paramref name="block"/> naar <paramref name="newIndex"/>
    /// binnen zijn parent-lijst. Eén undo-entry wordt op de stack gelegd.
    /// Retourneert <c>true</c> bij succes; een ongeldige index of een block
    /// dat niet (meer) bestaat retourneert <c>false</c>.
    /// </summary>
    public static bool MoveBlock(OutputDocument document, OutputBlock block, int newIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (block is null) return false;
        if (!TryLocate(document.Blocks, block, out var parent, out var oldIndex))
            return false;
        // newIndex counts positions in the list after the block has been removed. It must also be
        // less than Count, so a block cannot be moved past the last existing position.
        if (newIndex < 0 || newIndex >= parent.Count || newIndex == oldIndex)
            return false;

        parent.RemoveAt(oldIndex);
        parent.Insert(newIndex, block);
        document.UndoManager.Push(new ReorderBlockOp(parent, block, oldIndex, newIndex));
        return true;
    }

    /// <summary>
    /// Verplaatst <paramref name="block"/> met <paramref name="offset"/> posities binnen
    /// zijn huidige parent. positieve offset = naar einde, negatief = naar begin.
    /// Retourneert <c>true</c> bij succes, <c>false</c> bij geen parent of offset buiten
    /// de bestaande grenzen.
    /// </summary>
    public static bool MoveBlockByOffset(OutputDocument document, OutputBlock block, int offset)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (block is null) return false;
        // An offset of zero counts as a no-op failure and pushes no undo entry.
        if (offset == 0) return false;
        if (!TryLocate(document.Blocks, block, out var parent, out var oldIndex))
            return false;

        var newIndex = oldIndex + offset;
        // Offsets that would leave the list are rejected instead of clamped. For example, in a
        // list of 4 with the block at 3, offset +1 gives 4 and returns false.
        if (newIndex < 0 || newIndex >= parent.Count) return false;

        parent.RemoveAt(oldIndex);
        parent.Insert(newIndex, block);
        document.UndoManager.Push(new ReorderBlockOp(parent, block, oldIndex, newIndex));
        return true;
    }

    /// <summary>
    /// Verplaatst <paramref name="block"/> naast <paramref name="target"/> binnen dezelfde
    /// parent-lijst. <paramref name="placeAfter"/> = true plaatst erna, false ervoor.
    /// Retourneert <c>true</c> bij succes; <c>false</c> als het block en target geen siblings
    /// zijn of het block gelijk is aan target.
    /// </summary>
    public static bool MoveBlockRelativeTo(OutputDocument document, OutputBlock block, OutputBlock target, bool placeAfter)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (block is null || target is null) return false;
        if (ReferenceEquals(block, target)) return false;
        if (!TryLocate(document.Blocks, block, out var blockParent, out var oldIndex))
            return false;
        if (!TryLocate(document.Blocks, target, out var targetParent, out var targetIndex))
            return false;
        // Siblings: zelfde parent-lijst (dezelfde referentie).
        if (!ReferenceEquals(blockParent, targetParent))
            return false;

        var newIndex = placeAfter ? targetIndex + 1 : targetIndex;
        // Na het verwijderen schuift het target één omlaag als het block vóór target stond.
        if (oldIndex < newIndex) newIndex--;
        // Begrens de index; staat het block al op de gewenste plek, dan niets doen.
        if (newIndex < 0) newIndex = 0;
        if (newIndex >= blockParent.Count) newIndex = blockParent.Count - 1;
        if (newIndex == oldIndex) return false;

        blockParent.RemoveAt(oldIndex);
        blockParent.Insert(newIndex, block);
        document.UndoManager.Push(new ReorderBlockOp(blockParent, block, oldIndex, newIndex));
        return true;
    }

    /// <summary>
    /// Hernoemt een blok via inline-edit in de outline-tree. Titel wordt getrimd; lege
    /// titel wordt afgewezen. Voor <see cref="SectionHeaderBlock"/> wordt de
    /// <c>Text</c> (de header-tekst) aangepast; voor andere block-types valt het
    /// terug op <c>OutlineTitle</c>.
    /// Eén undo-entry per gelukte rename.
    /// </summary>
    public static bool RenameBlock(OutputDocument document, OutputBlock block, string newTitle)
    {
        if (document is null || block is null) return false;
        if (string.IsNullOrWhiteSpace(newTitle)) return false;

        var trimmed = newTitle.Trim();

        if (block is SectionHeaderBlock header)
        {
            if (string.Equals(header.Text, trimmed, StringComparison.Ordinal)) return false;
            // The level is passed as both old and new value, so this op only changes the text.
            var op = new SetSectionHeaderOp(header, header.Text, trimmed, header.Level, header.Level);
            // The op is built before the mutation so it captures the old text. Pushing happens
            // afterwards, and that push calls NotifyChanged.
            header.Text = trimmed;
            document.UndoManager.Push(op);
            return true;
        }

        if (string.Equals(block.OutlineTitle, trimmed, StringComparison.Ordinal))
            return false;

        // For non-header blocks, only OutlineTitle changes. A header block's OutlineTitle is never
        // touched by a rename.
        var titleOp = new SetOutlineTitleOp(block, block.OutlineTitle, trimmed);
        block.OutlineTitle = trimmed;
        document.UndoManager.Push(titleOp);
        return true;
    }

    /// <summary>
    /// Geeft <c>true</c> als <paramref name="a"/> en <paramref name="b"/> beide
    /// in dezelfde parent-lijst (referential) leven. Wordt door de GUI gebruikt
    /// om te bepalen of <see cref="MoveBlockRelativeTo"/> toepasbaar is.
    /// </summary>
    public static bool AreSiblings(OutputDocument document, OutputBlock a, OutputBlock b)
    {
        if (document is null || a is null || b is null) return false;
        if (!TryLocate(document.Blocks, a, out var aParent, out _)) return false;
        if (!TryLocate(document.Blocks, b, out var bParent, out _)) return false;
        return ReferenceEquals(aParent, bParent);
    }

    private static bool TryLocate(IList<OutputBlock> list, OutputBlock block,
        out IList<OutputBlock> parent, out int index)
    {
        // Depth-first search by reference. It returns the first match, descending into GroupBlock
        // children before continuing with later siblings.
        for (int i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], block)) { parent = list; index = i; return true; }
            if (list[i] is GroupBlock g && TryLocate(g.Children, block, out parent, out index))
                return true;
        }
        // On failure, parent is null despite its non-null type. Callers must check the return
        // value first.
        parent = default!;
        index = -1;
        return false;
    }
}
