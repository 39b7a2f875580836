using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Output.Options;
using Dortetro.Output.Plots;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Base type for one renderable unit of analysis output. Concrete subclasses
/// (table, plot, text, ...) live alongside this file.
///
/// Renderers MUST tolerate <c>null</c> optional properties on a block.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$kind", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(ActionBlock), "action")]
[JsonDerivedType(typeof(AnnotationBlock), "annotation")]
[JsonDerivedType(typeof(BulkDescriptiveBlock), "bulkdescriptive")]
[JsonDerivedType(typeof(BulkDescriptiveGroupedBlock), "bulkdescriptive-grouped")]
[JsonDerivedType(typeof(BulkSummaryBlock), "bulksummary")]
[JsonDerivedType(typeof(CodeBlock), "code")]
[JsonDerivedType(typeof(ConversationBlock), "conversation")]
[JsonDerivedType(typeof(GroupBlock), "group")]
[JsonDerivedType(typeof(KeyValueBlock), "keyvalue")]
[JsonDerivedType(typeof(MiniPlotBlock), "miniplot")]
[JsonDerivedType(typeof(MiniPlotsRowBlock), "miniplots-row")]
[JsonDerivedType(typeof(PlotBlock), "plot")]
[JsonDerivedType(typeof(SectionHeaderBlock), "section")]
[JsonDerivedType(typeof(TableBlock), "table")]
[JsonDerivedType(typeof(TextBlock), "text")]
[JsonDerivedType(typeof(UnknownBlock), "unknown")]
public abstract partial class OutputBlock : ObservableObject
{
    /// <summary>
    /// Collapse state the user can toggle and that raises change notifications. CollapsedByDefault
    /// only seeds its first rendered value, so code reading the current state should use this
    /// field.
    /// </summary>
    [ObservableProperty] private bool _isCollapsed;
    /// <summary>
    /// Defaults to true. A block built in code, or read from JSON that lacks the field, therefore
    /// starts visible.
    /// </summary>
    [ObservableProperty] private bool _isVisible = true;

    /// <summary>
    /// Each subclass returns one fixed value, and renderers dispatch on it. The JSON "$kind"
    /// discriminator is separate and comes from the JsonDerivedType list above. Serializing a
    /// runtime subclass missing from that list throws, so a new block type needs an entry there as
    /// well as a Kind value. A whitespace-only OutlineTitle counts as unset in EffectiveTitle and
    /// HasUserTitle.
    /// </summary>
    public abstract BlockKind Kind { get; }

    /// <summary>
    /// Engine identifier of the block (e.g. "weibull.mle.fit"). Empty when the
    /// producer supplied none.
    /// </summary>
    public string BlockId { get; set; } = string.Empty;

    /// <summary>
    /// Optional outline-only label. When non-empty, outline surfaces
    /// display this instead of the block's derived title. Used by the CLI's
    /// <c>settitle</c> verb to brand blocks in the outline (e.g., "MANOVAw fit")
    /// without disturbing the title chrome rendered on block content.
    /// Empty / null = fall back to the derived title.
    /// </summary>
    public string OutlineTitle { get; set; }

    /// <summary>
    /// When set, overrides the auto-derived icon for the outline tree's
    /// tag-icon slot. Parallel to <see cref="OutlineTitle"/>.
    /// </summary>
    public OutlineIconKind OutlineIconKind { get; set; }

    /// <summary>
    /// Blocks marked with this renderer-hint render with
    /// <see cref="IsCollapsed"/>=<c>true</c> on first appearance. Once the user
    /// toggles <see cref="IsCollapsed"/> (or otherwise interacts with the block),
    /// the renderer SHOULD stop honouring this flag — the hint only governs
    /// the initial state. The flag is NOT data; AIs / tools ignore it.
    /// </summary>
    public bool CollapsedByDefault { get; set; }

    /// <summary>
    /// Output detail level below which this block hides. Null means
    /// "always visible" — the default for existing blocks.
    /// </summary>
    public OutputDepth? MinimumDepth { get; set; }

    /// <summary>
    /// Per-block depth override. When non-null, takes precedence over the
    /// block's <see cref="MinimumDepth"/> hint. Null = no override; rely on
    /// <c>MinimumDepth</c> + global.
    /// </summary>
    public OutputDepth? UserDepthOverride { get; set; }

    /// <summary>
    /// Where the analysis's input came from, as a human-readable string (e.g. a file
    /// path, or "pasted text fragment" / "CLI invocation" when the source isn't a
    /// concrete file).
    /// </summary>
    public string AnalysisScope { get; set; }

    /// <summary>
    /// Text shown as the outline label and help dialog header. Precedence:
    /// <see cref="OutlineTitle"/> when non-empty (CLI <c>settitle</c> verb);
    /// otherwise <see cref="BlockId"/>; as a final fallback, <see cref="Kind"/>.ToString().
    /// Subclasses may override with their own content title.
    /// </summary>
    [JsonIgnore]
    public virtual string EffectiveTitle =>
        string.IsNullOrWhiteSpace(OutlineTitle)
            ? (string.IsNullOrWhiteSpace(BlockId) ? Kind.ToString() : BlockId)
            : OutlineTitle;

    /// <summary>
    /// True when the block has a user-set title (the discriminator
    /// for inserting a divider between the title and type labels in
    /// outlines).
    /// </summary>
    [JsonIgnore]
    public virtual bool HasUserTitle => !string.IsNullOrWhiteSpace(OutlineTitle);

    /// <summary>
    /// Renderer-agnostic minimum height hint in DIPs. Null = renderer falls
    /// back to its natural-sizing default.
    /// </summary>
    public double? MinHeightHint { get; set; }
}
