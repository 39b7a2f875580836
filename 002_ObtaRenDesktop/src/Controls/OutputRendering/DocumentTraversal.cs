/*
 * Visits every GroupBlock in a document depth-first, parent before its children, calling apply on
 * each; a null document does nothing.
 */
using System;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;

namespace ObtaRen.Desktop.Controls.OutputRendering;

public static class DocumentTraversal
{
    public static void WalkGroups(OutputDocument? document, Action<GroupBlock> apply)
    {
        if (document is null)
        {
            return;
        }

        foreach (var b in document.Blocks)
        {
            WalkBlock(b, apply);
        }
    }

    /// <summary>
    /// Only groups are descended into, since non-group blocks are skipped along with anything they
    /// might contain.
    /// </summary>
    private static void WalkBlock(OutputBlock block, Action<GroupBlock> apply)
    {
        if (block is GroupBlock g)
        {
            apply(g);

            foreach (var child in g.Children)
            {
                WalkBlock(child, apply);
            }
        }
    }
}
