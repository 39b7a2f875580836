using System;
using System.Collections.Generic;

namespace Dortetro.DataTable;

/// <summary>
/// Pure logic for the Limited-Value workflow. Takes numeric columns + per-column
/// <see cref="ColumnMetadata"/> and produces a fully populated
/// <see cref="LimitedValueReport"/>. No UI dependencies; safe to test in isolation
/// by feeding it synthetic columns and asserting on the report.
///
/// Per-column processing has four layers, all driven from
/// <see cref="ColumnMetadata"/>:
///
///   1. <b>Plausibility</b> — knowledge-driven hard limits. Always wins: a value
///      outside plausibility is set to NaN and counted as excluded. No later
///      layer sees the value.
///
///   2. <b>Statistical detection</b> — calibrated limits. Runs only on values
///      that pass plausibility. A value outside is re-pinned to the violated
///      limit and counted as imputed.
///
///   3. <b>Specification</b> — visualization-only. Does NOT modify the column.
///      Violations are recorded in <see cref="LimitedValueReport.OutsideSpecRows"/>
///      so the chart layer can paint them with <see cref="SpecStyle"/>'s color and
///      optionally draw USL/LSL guide lines.
///
///   4. <b>Outlier limit</b> — also does NOT modify the column. Violations are
///      recorded in <see cref="LimitedValueReport.OutsideOutlierRows"/>.
/// </summary>
public static class LimitedValueService
{
    /// <summary>
    /// Run the full workflow: read metadata per column, decide what to do, return
    /// the aggregated <see cref="LimitedValueReport"/>. <b>Never mutates the input
    /// dictionary or its column arrays</b> — when a layer excludes or clamps a
    /// value, a fresh <see cref="double"/>[] is allocated, the modified
    /// values are written to the clone, and the new array is exposed through the
    /// returned <see cref="LimitedValueApplyResult.NumericColumns"/> dictionary.
    /// The consumer (ViewModel) is responsible for swapping its own dictionary
    /// reference to point at the result.
    ///
    /// Empty values (<c>NaN</c>) are passed through untouched.
    ///
    /// Columns that end up unmodified share their input array reference
    /// verbatim (no clone needed).
    /// </summary>
    /// <remarks>
    /// Pure, immutable counterpart of <see cref="Apply"/>. Returns a NEW
    /// <see cref="LimitedValueReport"/> + the fresh-clone dictionary; the input
    /// <paramref name="numericColumns"/> is treated as read-only. This is the
    /// preferred API for new call sites.
    /// </remarks>
    public static LimitedValueApplyResult ApplyPure(
        IReadOnlyDictionary<string, double[]>? numericColumns,
        IReadOnlyDictionary<string, ColumnMetadata>? metadata)
    {
        // A null column map yields an empty report and an empty dictionary rather than throwing,
        // so callers can always read NumericColumns.
        if (numericColumns is null)
        {
            return new LimitedValueApplyResult(new LimitedValueReport(), new Dictionary<string, double[]>());
        }

        // Defensive copy so the inner mutator's COW path has a mutable target to
        // write into, leaving the input map untouched. Column arrays are only
        // reallocated when at least one row actually changes.
        Dictionary<string, double[]> working = new(numericColumns.Count);
        // Only array references are copied here; the column arrays themselves are shared until a
        // row in that column changes.
        foreach (KeyValuePair<string, double[]> kvp in numericColumns)
        {
            working[kvp.Key] = kvp.Value;
        }

        // With no metadata every column keeps its input array, so the result dictionary holds the
        // same references the caller passed in.
        if (metadata is null || metadata.Count == 0)
        {
            // No metadata → no policies → return an empty report + the
            // defensive copy (one Dictionary alloc; zero column copies).
            return new LimitedValueApplyResult(new LimitedValueReport(), working);
        }

        // Copy-on-write swaps cloned arrays into working, not into the caller's dictionary, which
        // is what keeps the input map unchanged.
        LimitedValueReport report = ApplyCore(working, metadata, copyOnWrite: true);
        return new LimitedValueApplyResult(report, working);
    }

    /// <summary>
    /// Legacy MUTATING entry point. Mutates the dictionary and the per-column
    /// <see cref="double"/>[] arrays in place. Callers should switch to
    /// <see cref="ApplyPure"/> which returns a new report + a fresh dictionary
    /// without touching the caller-owned collection.
    /// </summary>
    [Obsolete("Prefer ApplyPure(IReadOnlyDictionary, …) — same semantics, no in-place mutation, no defensive copy needed at the call site.")]
    public static LimitedValueReport Apply(
        IDictionary<string, double[]>? numericColumns,
        IReadOnlyDictionary<string, ColumnMetadata>? metadata)
    {
        // The mutating path returns an empty report on null or empty input and leaves the caller's
        // columns as they were.
        if (numericColumns is null)
        {
            return new LimitedValueReport();
        }

        if (metadata is null || metadata.Count == 0)
        {
            return new LimitedValueReport();
        }

        // With copyOnWrite false, excluded and clamped values are written straight into the
        // caller's arrays.
        return ApplyCore(numericColumns, metadata, copyOnWrite: false);
    }

    /// <summary>
    /// Shared workflow used by both <see cref="Apply"/> and
    /// <see cref="ApplyPure"/>. The caller decides whether <paramref name="numericColumns"/>
    /// is a defensive copy (<paramref name="copyOnWrite"/> = true) or the caller's
    /// own dictionary (copyOnWrite = false). When copy-on-write is on, the array
    /// reference identity of every column that ended up unaffected is preserved
    /// verbatim — only columns where at least one row was excluded or clamped
    /// get a fresh array allocated.
    /// </summary>
    private static LimitedValueReport ApplyCore(
        IDictionary<string, double[]> numericColumns,
        IReadOnlyDictionary<string, ColumnMetadata> metadata,
        bool copyOnWrite)
    {
        // Each map below gets one entry per processed column, even when its count is zero, so
        // readers can index by any name in ColumnNames.
        List<string> affected = new();
        Dictionary<string, int> belowCounts = new();
        Dictionary<string, int> aboveCounts = new();
        Dictionary<string, int> imputedBelow = new();
        Dictionary<string, int> imputedAbove = new();
        Dictionary<string, int> outsideSpecBelow = new();
        Dictionary<string, int> outsideSpecAbove = new();
        Dictionary<string, IReadOnlyList<int>> outsideSpecRows = new();
        Dictionary<string, SpecStyle> specStyles = new();
        Dictionary<string, int> outsideOutlierBelow = new();
        Dictionary<string, int> outsideOutlierAbove = new();
        Dictionary<string, IReadOnlyList<int>> outsideOutlierRows = new();

        // Keys are snapshotted into a list because the loop may replace a column's array in
        // numericColumns, and changing a dictionary while enumerating its keys throws.
        foreach (string columnName in new List<string>(numericColumns.Keys))
        {
            // Columns without a metadata entry, or with a null one, are left out of the report
            // entirely, not reported with zero counts.
            if (!metadata.TryGetValue(columnName, out ColumnMetadata? meta) || meta is null)
            {
                continue;
            }

            // Fast skip: columns with no effective limits can't produce any violations.
            if (!meta.HasPlausibility && !meta.HasDetection && !meta.HasSpec && !meta.HasOutlierLimit)
            {
                continue;
            }

            // The loop always reads from this original array, so a value written to the clone is
            // never read back as input for a later row.
            double[] values = numericColumns[columnName];
            int localExcludedBelow = 0;
            int localExcludedAbove = 0;
            int localImputedBelow = 0;
            int localImputedAbove = 0;
            int localSpecBelow = 0;
            int localSpecAbove = 0;
            List<int>? localSpecRows = null;
            int localOutlierBelow = 0;
            int localOutlierAbove = 0;
            List<int>? localOutlierRows = null;

            // Copy-on-write: only allocate a new array if at least one pass
            // actually wants to modify a value. Each iteration reads and
            // writes only its own index, so cloning lazily on the first
            // write is safe.
            double[]? workingColumn = copyOnWrite ? null : values;

            // Each row moves through the passes in a fixed order; a row excluded by plausibility
            // skips detection, spec and outlier checks, so it never shows up in the spec or
            // outlier lists.
            for (int rowIdx = 0; rowIdx < values.Length; rowIdx++)
            {
                double v = values[rowIdx];

                // Pass 1: empty values are passed through untouched.
                if (double.IsNaN(v))
                {
                    continue;
                }

                // Pass 2: Plausibility — knowledge-driven hard limits. Wins
                // over detection: a value outside plausibility is wrong by
                // definition, regardless of what the data says about itself.
                if (meta.HasPlausibility)
                {
                    // The comparisons rely on the Has flags: when a limit is null, a lifted
                    // comparison such as v < null is false, so that side is simply not checked.
                    if (v < meta.PlausibilityMin)
                    {
                        // The clone is made on the first change only; later changes in the same
                        // column reuse it, so there is at most one copy per column.
                        workingColumn ??= CloneArray(values);
                        workingColumn[rowIdx] = double.NaN;
                        localExcludedBelow++;
                        continue;
                    }

                    if (v > meta.PlausibilityMax)
                    {
                        workingColumn ??= CloneArray(values);
                        workingColumn[rowIdx] = double.NaN;
                        localExcludedAbove++;
                        continue;
                    }
                }

                // Pass 3: Statistical Detection — calibrated limits.
                // Runs only on values that passed plausibility. A violating
                // value is re-pinned to the limit and counted separately so
                // the audit can attribute disposition back to the limit that
                // triggered it.
                if (meta.HasDetection)
                {
                    if (v < meta.DetectionMin)
                    {
                        workingColumn ??= CloneArray(values);
                        // Pinning to the limit keeps the row in the data. For example, with
                        // DetectionMin 0.5, a value of 0.2 becomes 0.5 and adds one to
                        // ImputedBelow.
                        workingColumn[rowIdx] = meta.DetectionMin!.Value;
                        localImputedBelow++;
                        // v is reloaded so the spec and outlier checks see the pinned value. With
                        // SpecMin equal to DetectionMin, a pinned row is not flagged for spec.
                        v = workingColumn[rowIdx];
                    }
                    else if (v > meta.DetectionMax)
                    {
                        workingColumn ??= CloneArray(values);
                        workingColumn[rowIdx] = meta.DetectionMax!.Value;
                        localImputedAbove++;
                        v = workingColumn[rowIdx];
                    }
                }

                // Pass 4: Specification — does NOT modify the column. Just records
                // the row index for the chart layer to paint with SpecColor.
                // Runs on the post-Detection value.
                if (meta.HasSpec)
                {
                    // Below and above are checked as else-if, so a row is listed at most once,
                    // which keeps the row list length equal to the below count plus the above
                    // count.
                    if (v < meta.SpecMin)
                    {
                        localSpecBelow++;
                        (localSpecRows ??= new List<int>()).Add(rowIdx);
                    }
                    else if (v > meta.SpecMax)
                    {
                        localSpecAbove++;
                        (localSpecRows ??= new List<int>()).Add(rowIdx);
                    }
                }

                // Pass 5: OutlierLimit — records the row index but does NOT
                // modify the column.
                if (meta.HasOutlierLimit)
                {
                    // The outlier check is independent of the spec check; the same row may appear
                    // in both lists.
                    if (v < meta.OutlierLimitMin)
                    {
                        localOutlierBelow++;
                        (localOutlierRows ??= new List<int>()).Add(rowIdx);
                    }
                    else if (v > meta.OutlierLimitMax)
                    {
                        localOutlierAbove++;
                        (localOutlierRows ??= new List<int>()).Add(rowIdx);
                    }
                }
            }

            // In mutating mode workingColumn is the caller's own array, so nothing needs to be
            // swapped back.
            if (copyOnWrite && workingColumn != null && workingColumn != values)
            {
                numericColumns[columnName] = workingColumn;
            }

            affected.Add(columnName);
            belowCounts[columnName] = localExcludedBelow;
            aboveCounts[columnName] = localExcludedAbove;
            imputedBelow[columnName] = localImputedBelow;
            imputedAbove[columnName] = localImputedAbove;
            outsideSpecBelow[columnName] = localSpecBelow;
            outsideSpecAbove[columnName] = localSpecAbove;
            // Columns with no violations get a shared empty list rather than null, so chart code
            // can iterate without a null check.
            outsideSpecRows[columnName] = (IReadOnlyList<int>?)localSpecRows?.AsReadOnly() ?? Array.Empty<int>();
            outsideOutlierBelow[columnName] = localOutlierBelow;
            outsideOutlierAbove[columnName] = localOutlierAbove;
            outsideOutlierRows[columnName] = (IReadOnlyList<int>?)localOutlierRows?.AsReadOnly() ?? Array.Empty<int>();
            // A style is recorded for every processed column, even when HasSpec is false, so it
            // can carry null SpecMin or SpecMax values.
            specStyles[columnName] = new SpecStyle(
                meta.SpecViolationColor,
                meta.SpecViolationMarker,
                meta.SpecMin,
                meta.SpecMax,
                meta.ShowSpecLines);
        }

        return new LimitedValueReport
        {
            ColumnNames = affected,
            ExcludedBelowCounts = belowCounts,
            ExcludedAboveCounts = aboveCounts,
            ImputedBelowCounts = imputedBelow,
            ImputedAboveCounts = imputedAbove,
            OutsideSpecBelowCounts = outsideSpecBelow,
            OutsideSpecAboveCounts = outsideSpecAbove,
            OutsideSpecRows = outsideSpecRows,
            SpecStyles = specStyles,
            OutsideOutlierBelowCounts = outsideOutlierBelow,
            OutsideOutlierAboveCounts = outsideOutlierAbove,
            OutsideOutlierRows = outsideOutlierRows,
        };
    }

    /// <summary>
    /// IsOutside and Clamp treat a null bound as unbounded on that side. NaN compares false with
    /// every bound, so it counts as inside and is returned as it is.
    /// </summary>
    private static bool IsOutside(double value, double? min, double? max)
    {
        if (min.HasValue && value < min.Value)
        {
            return true;
        }

        if (max.HasValue && value > max.Value)
        {
            return true;
        }

        return false;
    }

    private static double Clamp(double value, double? min, double? max)
    {
        if (min.HasValue && value < min.Value)
        {
            return min.Value;
        }

        if (max.HasValue && value > max.Value)
        {
            return max.Value;
        }

        return value;
    }

    /// <summary>
    /// Plain double[] memcpy. Hoisted out of the inner loop so the COW path
    /// can call it once per affected column instead of per affected value.
    /// </summary>
    private static double[] CloneArray(double[] source)
    {
        // Array.Copy is used here as a flat element copy; the clone has the same length, so row
        // indices stay aligned with the source.
        double[] clone = new double[source.Length];
        Array.Copy(source, clone, source.Length);
        return clone;
    }
}
