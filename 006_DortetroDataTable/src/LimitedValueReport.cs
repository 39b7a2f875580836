using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.DataTable;

/// <summary>
/// Summary of boundary-limited values in a DataTable (MarkBelowAsLimit / MarkAboveAsLimit),
/// outlier-exclusion limits, and spec-violation counts.
///
/// Counts are keyed by column name. When nothing was recorded, the dictionaries are
/// empty (not null).
/// </summary>
public sealed class LimitedValueReport
{
    /// <summary>Columns covered by this report.</summary>
    public IReadOnlyList<string> ColumnNames { get; init; } = Array.Empty<string>();

    /// <summary>Count of values marked as below threshold per column (e.g. "&lt;0.5").</summary>
    public IReadOnlyDictionary<string, int> ExcludedBelowCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values marked as above threshold per column (e.g. ">360").</summary>
    public IReadOnlyDictionary<string, int> ExcludedAboveCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values imputed to the threshold value per column (below).</summary>
    public IReadOnlyDictionary<string, int> ImputedBelowCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values imputed to the threshold value per column (above).</summary>
    public IReadOnlyDictionary<string, int> ImputedAboveCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values flagged as spec-violations per column (below spec min).</summary>
    public IReadOnlyDictionary<string, int> OutsideSpecBelowCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values flagged as spec-violations per column (above spec max).</summary>
    public IReadOnlyDictionary<string, int> OutsideSpecAboveCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Distinct row indices containing a spec violation, per column (below + above combined).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> OutsideSpecRows { get; init; } = new Dictionary<string, IReadOnlyList<int>>();

    /// <summary>Count of values outside the outlier-exclusion lower limit per column.</summary>
    public IReadOnlyDictionary<string, int> OutsideOutlierBelowCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Count of values outside the outlier-exclusion upper limit per column.</summary>
    public IReadOnlyDictionary<string, int> OutsideOutlierAboveCounts { get; init; } = new Dictionary<string, int>();

    /// <summary>Row indices containing outlier-excluded values, per column.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> OutsideOutlierRows { get; init; } = new Dictionary<string, IReadOnlyList<int>>();

    /// <summary>Spec-violation display styles per column (key = column name).</summary>
    public IReadOnlyDictionary<string, SpecStyle> SpecStyles { get; init; } = new Dictionary<string, SpecStyle>();

    /// <summary>True if any column had at least one boundary, spec-violation or outlier value.</summary>
    public bool HasAnyViolation =>
        ExcludedBelowCounts.Values.Any(v => v > 0) ||
        ExcludedAboveCounts.Values.Any(v => v > 0) ||
        ImputedBelowCounts.Values.Any(v => v > 0) ||
        ImputedAboveCounts.Values.Any(v => v > 0) ||
        OutsideSpecBelowCounts.Values.Any(v => v > 0) ||
        OutsideSpecAboveCounts.Values.Any(v => v > 0) ||
        OutsideOutlierBelowCounts.Values.Any(v => v > 0) ||
        OutsideOutlierAboveCounts.Values.Any(v => v > 0);
}
