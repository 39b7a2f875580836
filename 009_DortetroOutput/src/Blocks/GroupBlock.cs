using CommunityToolkit.Mvvm.ComponentModel;
using Dortetro.Output.Blocks;

namespace Dortetro.Output.Blocks;

/// <summary>
/// Collapsible section of nested children.
/// </summary>
public sealed partial class GroupBlock : OutputBlock
{
    /// <summary>
    /// The group's own heading.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

    public override BlockKind Kind => BlockKind.Group;

    /// <summary>
    /// EffectiveColumnCount and EffectiveColumnsMinWidth are recomputed from Children.Count on
    /// every read, so adding or removing children changes them directly.
    /// </summary>
    public List<OutputBlock> Children { get; set; } = [];

    /// <summary>
    /// Chrome is on by default.
    /// </summary>
    public bool ShowChrome { get; set; } = true;

    // Help is shown by default.
    [ObservableProperty]
    private bool _showHelp = true;

    public string? HelpText { get; set; }

    public string? HelpId { get; set; }

    // Longer interpretation paragraph, kept separate from the short HelpText.
    public string? InterpretationText { get; set; }

    // Toggle state for the InterpretationText paragraph. Defaults to
    // false (hidden).
    [ObservableProperty]
    private bool _showInterpretation;

    // Marks a group that holds assumption-check tables.
    public bool IsAssumptionGroup { get; set; }

    // Pass/fail outcome of the assumption checks; null when indeterminate.
    public bool? AssumptionPassed { get; set; }

    // Detail for a failed assumption check.
    public string? FailedTestSummary { get; set; }

    /// <summary>
    /// When true the group's direct children are laid out side by side
    /// instead of stacked top-to-bottom. Default false.
    /// </summary>
    public bool HorizontalChildren { get; set; }

    /// <summary>
    /// When true the group's children are laid out as columns; drives
    /// <see cref="EffectiveColumnCount"/> and <see cref="EffectiveColumnsMinWidth"/>.
    /// </summary>
    public bool UseColumnLayout { get; set; }

    public bool ClassicViewContainer { get; set; }

    /// <summary>
    /// Per-child width used only by EffectiveColumnsMinWidth; default 360.
    /// </summary>
    public double ChildMinWidth { get; set; } = 360;

    // Derived column count and minimum total width for the column layout.
    public int EffectiveColumnCount => UseColumnLayout ? Children.Count : 0;

    /// <summary>
    /// Zero without column layout or below four children. For example, five children at the default
    /// 360 give 1800, and three children give 0.
    /// </summary>
    public double EffectiveColumnsMinWidth =>
        UseColumnLayout && Children.Count >= 4 ? Children.Count * ChildMinWidth : 0;

    /// <summary>
    /// Lightweight tag describing what this Group <i>means</i>.
    /// </summary>
    public BlockSignificance SignificanceState { get; set; }

    /// <summary>
    /// Optional text kept next to SignificanceState; null when not set.
    /// </summary>
    public string? SignificanceLabel { get; set; }

    // When set, the group is shown as an icon instead of its full content.
    [ObservableProperty]
    private bool _renderAsIcon;

    /// <summary>
    /// Title to display. Falls back to <see cref="OutlineTitle"/>, then
    /// to <see cref="OutputBlock.BlockId"/>, then to "Group" when the explicit
    /// <see cref="Title"/> property is empty.
    /// </summary>
    public override string EffectiveTitle =>
        string.IsNullOrWhiteSpace(Title)
            ? string.IsNullOrWhiteSpace(OutlineTitle) ? (string.IsNullOrWhiteSpace(BlockId) ? "Group" : BlockId) : OutlineTitle
            : Title;

    /// <summary>
    /// True when a title was set on this Group, either as <see cref="Title"/>
    /// or as <see cref="OutlineTitle"/>.
    /// </summary>
    public override bool HasUserTitle =>
        !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(OutlineTitle);
}
