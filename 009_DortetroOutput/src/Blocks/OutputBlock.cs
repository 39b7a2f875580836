/*
 * Defines the tree of blocks that makes up an output document. An abstract base holds the id,
 * kind, depth, visibility and outline fields. Each concrete block sets its own Kind in its
 * constructor, so consumers can switch on Kind instead of testing types. GroupBlock nests blocks
 * through Children. TableBlock stores its values column by column and keys per-cell plots and
 * styles by a "row|column" string built by CellKey.
 */
using System.Text.Json.Serialization;
using System.Globalization;
using Dortetro.Output.Options;
using Dortetro.Output.Values;

namespace Dortetro.Output.Blocks;

public abstract class OutputBlock {

    /// <summary>
    /// The builder fills this with a prefix and a shared counter, such as "table-2";
    /// AnnotationBlock targets point at blocks through this id.
    /// </summary>
    public string BlockId { get; set; } = string.Empty;

    public OutputBlockKind Kind { get; set; }

    /// <summary>
    /// Stays null unless a builder call such as WithDepth, or a minDepth argument, sets it.
    /// </summary>
    public OutputDepth? MinimumDepth { get; set; }

    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// When this is null or empty at append time, the builder's AppendBlock may copy a pending
    /// section title into it.
    /// </summary>
    public string? OutlineTitle { get; set; }

    public OutlineIconKind OutlineIconKind { get; set; } = OutlineIconKind.None;

}

public sealed class GroupBlock : OutputBlock {

    /// <summary>
    /// Kind is settable, so it matches the runtime type only as long as no caller overwrites it
    /// after construction.
    /// </summary>
    public GroupBlock() {
        Kind = OutputBlockKind.Group;
    }

    public string Title { get; set; } = string.Empty;

    public int Level { get; set; }

    public bool IsCollapsed { get; set; }

    /// <summary>
    /// The builder sets IsCollapsed to this same value at creation, so a group starts in its
    /// default state.
    /// </summary>
    public bool CollapsedByDefault { get; set; }

    public List<OutputBlock> Children { get; set; } = [];

    public string? HelpText { get; set; }

    public string? InterpretationText { get; set; }

    public string? DataQualitySummary { get; set; }

    public bool ShowHelp { get; set; }

    public bool ShowInterpretation { get; set; }

    public bool IsAssumptionGroup { get; set; }

    /// <summary>
    /// Set together with IsAssumptionGroup and FailedTestSummary by the builder's WithAssumption;
    /// it stays null on ordinary groups.
    /// </summary>
    public bool? AssumptionPassed { get; set; }

    public string? FailedTestSummary { get; set; }

}

public sealed class SectionHeaderBlock : OutputBlock {

    public SectionHeaderBlock() {
        Kind = OutputBlockKind.SectionHeader;
    }

    public string Text { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

}

public sealed class KeyValueBlock : OutputBlock {

    public KeyValueBlock() {
        Kind = OutputBlockKind.KeyValue;
    }

    public List<KeyValuePairEntry> Pairs { get; set; } = [];

    /// <summary>
    /// Zero is the default when no width is suggested.
    /// </summary>
    public int LabelWidthHint { get; set; } = 0;

}

public enum KeyValueEmphasis {
    Normal,
    Strong,
    Warning,
    Deemphasized
}

public sealed class KeyValuePairEntry {
    public string Key { get; set; } = string.Empty;
    public OutputValue Value { get; set; }
    public KeyValueEmphasis Emphasis { get; set; } = KeyValueEmphasis.Normal;
    public string? HelpId { get; set; }
}

public enum BlockLayout {
    Vertical,
    Horizontal
}

public enum AnnotationKind {
    Note,
    Warning,
    Tip,
    UserComment,
    Cue
}

public sealed class TextBlock : OutputBlock {

    public TextBlock() {
        Kind = OutputBlockKind.Text;
    }

    public TextBlockStyle Style { get; set; } = TextBlockStyle.Body;

    public List<InlineRun> Content { get; set; } = [];

}

public sealed class TableBlock : OutputBlock {

    public TableBlock() {
        Kind = OutputBlockKind.Table;
    }

    /// <summary>
    /// The builder adds one Headers entry and one Columns entry per header, so the two lists stay
    /// parallel; row values live in each column's Values.
    /// </summary>
    public List<string> Headers { get; set; } = [];

    public List<OutputColumn> Columns { get; set; } = [];

    /// <summary>
    /// Holds one entry per row, empty string when untagged, so its Count serves as the row count
    /// for per-row plots and styles.
    /// </summary>
    public List<string> RowTags { get; set; } = [];

    public string? AnalysisScope { get; set; }

    public TableRole SemanticRole { get; set; } = TableRole.Generic;

    public string? SortableBy { get; set; }

    public Dictionary<string, MiniPlotBlock> CellPlots { get; set; } = new();

    public Dictionary<string, CellStyle> CellStyles { get; set; } = new();

    /// <summary>
    /// Parallel to RowTags; a null entry means the row has no help id.
    /// </summary>
    public List<string?> RowHelpIds { get; set; } = [];

    public bool SuppressSum { get; set; }

    /// <summary>
    /// Invariant culture keeps keys the same in every locale; row 2, column 5 gives "2|5".
    /// </summary>
    public static string CellKey(int rowIndex, int columnIndex)
        => rowIndex.ToString(CultureInfo.InvariantCulture) + "|" + columnIndex.ToString(CultureInfo.InvariantCulture);

}

public sealed class ActionBlock : OutputBlock {

    public ActionBlock() {
        Kind = OutputBlockKind.Action;
    }

    public string Label { get; set; } = string.Empty;

    public List<ActionButton> Buttons { get; set; } = [];

}

public enum OutputBlockKind {
    Group,
    SectionHeader,
    KeyValue,
    Text,
    Table,
    Annotation,
    Plot,
    Action,
    Code,
    MiniPlot,
    MiniPlotsRow,
    RecentChanges
}
