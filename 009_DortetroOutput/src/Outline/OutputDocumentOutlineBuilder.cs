using System;
using System.Collections.Generic;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;

namespace Dortetro.Output.Outline;

/// <summary>
/// Builds the document-outline tree from an <see cref="OutputDocument"/>.
/// Flattening rules:
/// <list type="bullet">
///   <item>A <see cref="GroupBlock"/> with <see cref="GroupBlock.ShowChrome"/> = true becomes its own node;
///   its children line its <see cref="OutlineNode.Children"/>.</item>
///   <item>A <see cref="GroupBlock"/> with <see cref="GroupBlock.ShowChrome"/> = false is transparent:
///   its children are promoted to the parent level instead of becoming a node.</item>
///   <item>A group without outline-worthy children lists its leaf content blocks
///   (Table, KeyValue, Plot, MiniPlot) instead.</item>
///   <item>Other blocks become leaf nodes when they are structurally relevant or carry an outline title.</item>
/// </list>
/// </summary>
public static class OutputDocumentOutlineBuilder
{
    /// <summary>
    /// Returns the outline entries of a document as a list of top-level nodes.
    /// </summary>
    public static IReadOnlyList<OutlineNode> Build(OutputDocument? doc)
    {
        if (doc is null) return Array.Empty<OutlineNode>();
        var results = new List<OutlineNode>();
        foreach (var b in doc.Blocks)
        {
            // Only one level is promoted here: a transparent group inside this one goes through
            // ToNode and becomes a node of its own.
            if (b is GroupBlock topG && !topG.ShowChrome)
            {
                // Transparent top-level group → promote its children
                foreach (var child in topG.Children)
                {
                    // Promoted children keep depth 1 because the transparent group takes up no
                    // level.
                    var node = ToNode(child, depth: 1);
                    if (node is not null) results.Add(node);
                }
                continue;
            }
            var topNode = ToNode(b, depth: 1);
            if (topNode is not null) results.Add(topNode);
        }
        return results;
    }

    /// <summary>True when a block is worth showing in the outline (structurally relevant).</summary>
    private static bool IsOutlineWorthy(OutputBlock block) => block switch
    {
        GroupBlock => true,
        SectionHeaderBlock => true,
        PlotBlock => true,
        CodeBlock => true,
        _ => !string.IsNullOrEmpty(block.OutlineTitle),
    };

    /// <summary>Recursive block→node conversion. Groups/children as described in the class summary.</summary>
    private static OutlineNode? ToNode(OutputBlock? block, int depth)
    {
        if (block is null) return null;

        // Groups, including transparent ones reached through ToNode, always produce a node, even
        // with no children.
        if (block is GroupBlock group)
        {
            var resolvedIcon = block.OutlineIconKind == OutlineIconKind.Auto
                ? DefaultIcon(block)
                : block.OutlineIconKind;
            var node = new OutlineNode
            {
                Block = block,
                Title = ResolveTitle(block),
                Icon = resolvedIcon,
                Depth = depth,
            };

            // Recurse into children (transparent groups → promote their children).
            foreach (var child in group.Children)
            {
                // A child transparent group → its children are promoted
                if (child is GroupBlock childGroup && !childGroup.ShowChrome)
                {
                    // Grandchildren go to depth+1, the same level as direct children, because the
                    // transparent group adds no level.
                    foreach (var childChild in childGroup.Children)
                    {
                        var n = ToNode(childChild, depth + 1);
                        if (n is not null) node.Children.Add(n);
                    }
                    continue;
                }

                // A transparent group nested two levels down reaches this line through the branch
                // above and so becomes a visible node here.
                var sub = ToNode(child, depth + 1);
                if (sub is not null) node.Children.Add(sub);
            }

            // No outline-worthy children → list the group's leaf content blocks instead.
            if (node.Children.Count == 0)
                AddLeafContentChildren(group, node, depth + 1);

            return node;
        }

        // Tables, KeyValue and MiniPlot blocks without an outline title are dropped here; they
        // appear only through AddLeafContentChildren.
        if (!IsOutlineWorthy(block)) return null;

        var resolvedIconForLeaf = block.OutlineIconKind == OutlineIconKind.Auto
            ? DefaultIcon(block)
            : block.OutlineIconKind;
        return new OutlineNode
        {
            Block = block,
            Title = ResolveTitle(block),
            Icon = resolvedIconForLeaf,
            Depth = depth,
        };
    }

    /// <summary>
    /// Recurses through chrome-less (anonymous) sub-groups and adds any contained
    /// leaf content block (Table, KeyValue, Plot, MiniPlot) as a child
    /// of <paramref name="node"/>. The recursion stops at chrome-showing child
    /// groups, since those own their own outline node.
    /// </summary>
    private static void AddLeafContentChildren(GroupBlock group, OutlineNode node, int depth)
    {
        foreach (var child in group.Children)
        {
            if (child is GroupBlock childGroup)
            {
                // A chrome group was skipped or empty in ToNode, so it is not listed again here.
                if (childGroup.ShowChrome) continue;
                // Children of transparent sub-groups keep the same depth and are added flat under
                // the node.
                AddLeafContentChildren(childGroup, node, depth);
                continue;
            }

            switch (child)
            {
                case TableBlock or KeyValueBlock or PlotBlock or MiniPlotBlock:
                    node.Children.Add(new OutlineNode
                    {
                        Block = child,
                        Title = ResolveLeafTitle(child),
                        Icon = child.OutlineIconKind == OutlineIconKind.Auto
                            ? DefaultIcon(child)
                            : child.OutlineIconKind,
                        Depth = depth,
                    });
                    break;
                default:
                    // Other block kinds are skipped.
                    break;
            }
        }
    }

    /// <summary>
    /// Resolves the display title for a leaf child using the block's
    /// <see cref="OutputBlock.OutlineTitle"/> when set, otherwise
    /// <see cref="ResolveTitle"/>.
    /// </summary>
    private static string ResolveLeafTitle(OutputBlock b) =>
        b.OutlineTitle is { } t && !string.IsNullOrEmpty(t) ? t
            : b switch
            {
                TableBlock => Dortetro.Preferences.Loc.T("Output.Outline.Table"),
                KeyValueBlock => Dortetro.Preferences.Loc.T("Output.Outline.Parameters"),
                PlotBlock => Dortetro.Preferences.Loc.T("Output.Outline.Plot"),
                MiniPlotBlock => Dortetro.Preferences.Loc.T("Output.Outline.Plot"),
                _ => ResolveTitle(b),
            };

    /// <summary>
    /// Resolves the display title for the outline tree: explicit
    /// <see cref="OutputBlock.OutlineTitle"/> first, then per-block
    /// auto title (<c>group.Title</c>, section text, or localized kind label).
    /// </summary>
    private static string ResolveTitle(OutputBlock b)
    {
        if (b.OutlineTitle is { } t && !string.IsNullOrEmpty(t)) return t;

        return b switch
        {
            GroupBlock g => string.IsNullOrEmpty(g.Title) ? Dortetro.Preferences.Loc.T("Output.Outline.Group") : g.Title,
            SectionHeaderBlock s => string.IsNullOrEmpty(s.Text) ? Dortetro.Preferences.Loc.T("Output.Outline.Section") : s.Text,
            TableBlock => Dortetro.Preferences.Loc.T("Output.Outline.Table"),
            PlotBlock => Dortetro.Preferences.Loc.T("Output.Outline.Plot"),
            CodeBlock => Dortetro.Preferences.Loc.T("Output.Outline.Code"),
            KeyValueBlock => Dortetro.Preferences.Loc.T("Output.Outline.Parameters"),
            TextBlock => Dortetro.Preferences.Loc.T("Output.Outline.Text"),
            AnnotationBlock => Dortetro.Preferences.Loc.T("Output.Outline.Note"),
            _ => b.Kind.ToString(),
        };
    }

    /// <summary>Default icon per block kind (fallback if <see cref="OutputBlock.OutlineIconKind"/> = Auto).</summary>
    private static OutlineIconKind DefaultIcon(OutputBlock b) => b switch
    {
        GroupBlock => OutlineIconKind.Section,
        SectionHeaderBlock => OutlineIconKind.Section,
        TableBlock => OutlineIconKind.Table,
        PlotBlock => OutlineIconKind.Plot,
        MiniPlotBlock => OutlineIconKind.Plot,
        CodeBlock => OutlineIconKind.Code,
        AnnotationBlock => OutlineIconKind.Note,
        _ => OutlineIconKind.Text,
    };
}
