using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dortetro.GraphicPlots.Plotting;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Extensions on <see cref="PlotlySpec"/> for Snapshot identity injection.
/// Identity injection assigns 0..N-1 as row indices for renderers that don't
/// have filtered-row mapping (generators etc.).
/// </summary>
public static class PlotlySpecCustomDataExtensions
{
    /// <summary>
    /// For each trace that does not already have <c>CustomData</c>, inject
    /// identity row indices [0, 1, ..., N-1] where N is derived from the trace's
    /// X or Y array length. If a trace has no data arrays, skips it.
    /// </summary>
    public static void InjectIdentityRowIndices(this PlotlySpec? spec)
    {
        if (spec is null)
            return;

        foreach (var trace in spec.Data)
        {
            if (trace is null)
                continue;

            if (trace.CustomData is not null)
                continue; // Already has mapping

            var pointCount = TryGetPointCount(trace);
            // A count of zero means no usable X or Y, so the trace is left untouched.
            if (pointCount > 0)
            {
                trace.SetIdentityRowIndexCustomData(pointCount);
            }
        }
    }

    /// <summary>
    /// For each trace, set CustomData from the provided per-trace row-index mapping.
    /// The mapping list index corresponds to the trace index in spec.Data.
    /// If the list is empty or short, only traces with matching indices are modified.
    /// </summary>
    public static void InjectRowIndices(this PlotlySpec? spec, IReadOnlyList<IReadOnlyList<int>>? rowIndicesPerTrace)
    {
        if (spec is null || rowIndicesPerTrace is null)
            return;

        for (var traceIdx = 0; traceIdx < spec.Data.Count; traceIdx++)
        {
            var trace = spec.Data[traceIdx];
            // A null trace is skipped before the length check, yet it still uses up its mapping
            // slot, because slots are matched by position.
            if (trace is null)
                continue;

            // Unlike the row-mapping overload, this stops at the first trace without a mapping,
            // and it overwrites existing CustomData.
            if (traceIdx >= rowIndicesPerTrace.Count)
                break;

            trace.SetRowIndexCustomData(rowIndicesPerTrace[traceIdx].ToArray());
        }
    }

    /// <summary>
    /// Derive point count from the trace's X array (or Y array if X is absent).
    /// </summary>
    private static int TryGetPointCount(PlotlyTrace trace)
    {
        // Try X array length first, then Y array length
        var xLen = ArrayLength(trace.X);
        // Y is used only when X is missing, empty or not an array or collection.
        if (xLen > 0) return xLen;

        return ArrayLength(trace.Y);
    }

    /// <summary>
    /// Returns the length of an object that is an array or list,
    /// or 0 if not array/list-like.
    /// </summary>
    private static int ArrayLength(object? value)
    {
        // Strings and other non-collection values count as 0, so they never produce indices.
        return value switch
        {
            Array arr => arr.Length,
            ICollection collection => collection.Count,
            _ => 0
        };
    }

    /// <summary>
    /// Inject CustomData on every trace from a <see cref="PlotSpecRowMapping"/>.
    /// Single-row traces (where every bucket has count 0 or 1) receive an <c>int[]</c>;
    /// multi-row traces (any bucket count ≥ 2) receive a <c>int[][]</c>. Traces that
    /// already have CustomData are left alone — the renderer's own CustomData wins
    /// over Snapshot's injection.
    /// </summary>
    public static void InjectFromRowMapping(this PlotlySpec? spec, PlotSpecRowMapping? mapping)
    {
        if (spec is null || mapping is null)
            return;

        // The counter advances on every path, including skips, so it always stays equal to the
        // trace's position in spec.Data.
        var traceIdx = 0;
        foreach (var trace in spec.Data)
        {
            if (trace is null)
            {
                traceIdx++;
                continue;
            }

            // Traces past the end of the mapping are skipped, not treated as an error.
            if (traceIdx >= mapping.TraceToRows.Count)
            {
                traceIdx++;
                continue;
            }

            if (trace.CustomData is not null)
            {
                traceIdx++;
                continue; // Renderer already provided its own mapping — don't overwrite.
            }

            var rows = mapping.TraceToRows[traceIdx];
            var hasMultiRow = false;
            for (var i = 0; i < rows.Count; i++)
            {
                if (rows[i] is { Count: > 1 })
                {
                    hasMultiRow = true;
                    break;
                }
            }

            if (!hasMultiRow)
            {
                var flat = new int[rows.Count];
                for (var i = 0; i < rows.Count; i++)
                    flat[i] = rows[i].Count == 0 ? -1 : rows[i][0];
                trace.SetRowIndexCustomData(flat);
            }
            else
            {
                // One bucket holding two or more rows forces the nested form for the whole trace,
                // so every point keeps its full row list.
                var nested = new int[rows.Count][];
                // An int[] bucket is reused as it is; any other list is copied with ToArray.
                for (var i = 0; i < rows.Count; i++)
                    nested[i] = rows[i] is int[] arr ? arr : rows[i].ToArray();
                trace.SetBucketRowIndicesCustomData(nested);
            }
            traceIdx++;
        }
    }
}
