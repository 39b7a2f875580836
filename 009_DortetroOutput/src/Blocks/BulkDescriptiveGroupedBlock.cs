using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>Per-variable descriptive statistics split by group, with group comparisons.</summary>
public sealed class BulkDescriptiveGroupedBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.BulkDescriptiveGrouped;
    /// <summary>
    /// Starts as an empty list, so a new block holds no rows.
    /// </summary>
    public List<BulkDescriptiveGroupedRow> Rows { get; set; } = new();
}
