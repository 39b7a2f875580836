using System.Collections.Generic;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Outline;

/// <summary>
/// A single node of the document-outline tree.
/// <para>
/// Flattening rules for the tree:
/// </para>
/// <list type="bullet">
///   <item>Groups with <see cref="GroupBlock.ShowChrome"/> = false are transparent
///   (their children surface at the parent level).</item>
///   <item>Groups with chrome are always shown; their children sit at depth+1.</item>
/// </list>
/// </summary>
public sealed class OutlineNode
{
    /// <summary>Reference to the block the node is derived from.</summary>
    public required OutputBlock Block { get; init; }

    /// <summary>Display name; <see cref="OutputBlock.OutlineTitle"/> when set, otherwise an automatic title.</summary>
    public required string Title { get; init; }

    /// <summary>Resolved icon kind; resolved against the <see cref="OutputBlock.OutlineIconKind"/> override and the defaults.</summary>
    public required OutlineIconKind Icon { get; init; }

    /// <summary>Nesting depth: 1 = top level, 2 = within a group, etc.</summary>
    public required int Depth { get; init; }

    /// <summary>Child nodes, in display order. Empty for leaf blocks.</summary>
    public List<OutlineNode> Children { get; init; } = new();
}
