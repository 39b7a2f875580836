using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>Per-variable descriptive statistics with histograms and normality tests.</summary>
public sealed class BulkDescriptiveBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.BulkDescriptive;
    /// <summary>
    /// Starts as an empty list, so a new block holds no rows.
    /// </summary>
    public List<BulkDescriptiveRow> Rows { get; set; } = new();
}
