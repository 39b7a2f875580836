/*
 * Immutable row pairing a variable name with its per-group summaries, a comparison test name and
 * optional statistics that may be null.
 */
using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

public sealed record BulkDescriptiveGroupedRow(
    string VarName,
    IReadOnlyList<BulkDescriptiveGroupSummary> Groups,
    string ComparisonTest,
    double? ComparisonP,
    double? EtaSquared,
    double? VarianceComparisonP,
    double? MedianComparisonP,
    double? BalanceP);
