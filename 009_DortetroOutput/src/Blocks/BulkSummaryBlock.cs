/*
 * An output block tagged BulkSummary that carries a settable, initially empty list of per-variable
 * summary rows.
 */
using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>Per-variable descriptive statistics.</summary>
public sealed class BulkSummaryBlock : OutputBlock
{
    public override BlockKind Kind => BlockKind.BulkSummary;
    public List<BulkSummaryRow> Rows { get; set; } = new();
}
