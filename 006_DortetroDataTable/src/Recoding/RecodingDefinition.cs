namespace Dortetro.DataTable.Recoding;

/// <summary>
/// One semantic recoding attached to a single source column of an Arrow store.
/// A single column can carry several definitions side by side — the user
/// chooses which one to display.
/// </summary>
public sealed class RecodingDefinition
{
    /// <summary>
    /// Source column name on the Arrow store this definition recodes from.
    /// Stored by name (not by index) so the association survives reorders.
    /// </summary>
    public string SourceColumnName { get; set; } = string.Empty;

    /// <summary>
    /// The pipeline of rules to apply, in order, to every value of the source
    /// column to produce the recoded view.
    /// </summary>
    public RecodingPipeline Pipeline { get; set; } = new();

    /// <summary>
    /// When <c>true</c>, the recoded series is also materialised as a real
    /// column inserted into the store right next to its source — useful for
    /// downstream export or for hypothesis tests that need a stable column.
    /// </summary>
    public bool Materialized { get; set; }
}
