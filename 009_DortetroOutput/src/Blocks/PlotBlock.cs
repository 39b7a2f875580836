using System.Collections.Generic;
using Dortetro.Output.Plots;

namespace Dortetro.Output.Blocks;

/// <summary>
/// In-report block holding a plot output:
///
///   * <see cref="PlotRef"/> — a <see cref="PlotReference"/> with the
///     plot's logical data source and view.
///   * <see cref="MiniPreview"/> — a <see cref="MiniPlotData"/> for the
///     compact inline thumbnail.
/// </summary>
public sealed class PlotBlock : OutputBlock
{
    /// <summary>
    /// EffectiveTitle here puts the engine's PlotTypeHint ahead of BlockId, unlike the base order.
    /// It ends at the literal "Plot" instead of Kind.ToString(). The null-conditional on PlotRef
    /// matters because the setter accepts null even though it starts as a new instance.
    /// UserSettings starts as an empty dictionary, not null.
    /// </summary>
    public override BlockKind Kind => BlockKind.Plot;

    /// <summary>
    /// Logical identity of the plot — data source + view, no UI state,
    /// no runtime handle. See <see cref="PlotReference"/>.
    /// </summary>
    public PlotReference PlotRef { get; set; } = new();

    /// <summary>
    /// Initial pixel height. Renderers may size larger.
    /// </summary>
    public double PreferredHeight { get; set; }

    /// <summary>
    /// Initial pixel width. Hosts may treat 0 as "stretch to parent width".
    /// </summary>
    public double PreferredWidth { get; set; }

    /// <summary>
    /// Layout sizing policy: hosts should stretch the surface to the parent
    /// width instead of using the preferred width. The shared model stays
    /// renderer-agnostic.
    /// </summary>
    public bool StretchToParentWidth { get; set; }

    /// <summary>
    /// Identifier into the engine-supplied help topic catalog; null if
    /// the engine didn't emit one for this plot.
    /// </summary>
    public string? HelpId { get; set; }

    /// <summary>
    /// Outline label. Priority order:
    ///   1. <see cref="OutlineTitle"/> — CLI <c>settitle</c> user override.
    ///   2. <see cref="PlotReference.PlotTypeHint"/> — engine-supplied
    ///      human label for the plot type.
    ///   3. <see cref="OutputBlock.BlockId"/> — if the engine also
    ///      supplied one.
    ///   4. <c>"Plot"</c> — last-resort fallback.
    /// </summary>
    public override string EffectiveTitle =>
        !string.IsNullOrWhiteSpace(OutlineTitle)
            ? OutlineTitle
            : !string.IsNullOrWhiteSpace(PlotRef?.PlotTypeHint)
                ? PlotRef.PlotTypeHint!
                : !string.IsNullOrWhiteSpace(BlockId) ? BlockId : "Plot";

    /// <summary>
    /// Display data for the compact inline thumbnail; <c>null</c> when the
    /// producer supplied none (renderers fall back to a static glyph).
    /// </summary>
    public MiniPlotData? MiniPreview { get; set; }

    /// <summary>
    /// Runtime UI settings as string keys with string-encoded values.
    /// Empty when the block carried none.
    /// </summary>
    public Dictionary<string, string> UserSettings { get; set; } = [];
}
