/*
 * Builds scatter series for one chosen X/Y measure pair of a scagnostics input. Both axes are
 * looked up through SelectMeasure, pairs whose value on either axis is null or NaN are dropped,
 * and the remaining points are grouped into one series per group label. Each point keeps its pair
 * index.
 */
using System;
using System.Collections.Generic;
using Dortetro.GraphicPlots.Plotting.Scagnostics;

namespace Dortetro.GraphicPlots.Plotting.Scagnostics;

/// <summary>
/// Baut einzelne <see cref="ScatterPointSeries"/> aus einem
/// <see cref="ScagnosticsMapPlotInput"/> und zwei ausgewählten
/// <see cref="ScagnosticsMeasure"/>-Achsen.
/// Behandelt null- und NaN-Werte als „ungültig" und überspringt sie.
/// </summary>
public static class ScagnosticsSingleScatterBuilder
{
    /// <summary>
    /// Liefert die Serien für die aktuell gewählten X/Y-Achsen. Pro eindeutigem
    /// Gruppenlabel entsteht eine eigene Serie (Legend-Einträge); ohne
    /// Gruppenlabels liegt alles in einer einzigen Serie. Punkte mit null/NaN
    /// fallen raus.
    /// </summary>
    public static IReadOnlyList<ScatterPointSeries> Build(
        ScagnosticsMapPlotInput input,
        ScagnosticsMeasure xAxis,
        ScagnosticsMeasure yAxis)
    {
        ArgumentNullException.ThrowIfNull(input);

        // The pair count n comes from PairLabels, and both measure lists are read at indices 0 to
        // n-1, so each must hold at least n entries.
        int n = input.PairLabels.Count;
        if (input.GroupLabels is not null && input.GroupLabels.Count != n)
        {
            throw new ArgumentException(
                $"GroupLabels.Count ({input.GroupLabels.Count}) muss gleich PairLabels.Count ({n}) sein.",
                nameof(input));
        }

        IReadOnlyList<double?> xs = SelectMeasure(input, xAxis);
        IReadOnlyList<double?> ys = SelectMeasure(input, yAxis);

        Dictionary<string, List<ScatterPoint>> buckets = new(StringComparer.Ordinal);

        for (int i = 0; i < n; i++)
        {
            double? x = xs[i];
            double? y = ys[i];
            // A pair is dropped if either axis is missing. For example, x = 0.4 with y = null
            // produces no point.
            if (x is null || y is null) continue;
            double xv = x.Value, yv = y.Value;
            if (double.IsNaN(xv) || double.IsNaN(yv)) continue;

            // Without group labels, every point falls into one series named "Pairs". With labels
            // ["A","B","A"], two series result: A holds pairs 0 and 2, and B holds pair 1.
            string group = input.GroupLabels is null ? "Pairs" : input.GroupLabels[i];
            if (!buckets.TryGetValue(group, out List<ScatterPoint>? bucket))
            {
                bucket = new List<ScatterPoint>();
                buckets[group] = bucket;
            }
            // Storing the index i lets a point be traced back to its entry in PairLabels. The four
            // trailing values are left as NaN here.
            bucket.Add(new ScatterPoint(xv, yv, i, double.NaN, double.NaN, double.NaN, double.NaN));
        }

        List<ScatterPointSeries> result = new(buckets.Count);
        foreach (KeyValuePair<string, List<ScatterPoint>> kv in buckets)
        {
            result.Add(new ScatterPointSeries(kv.Key, kv.Value));
        }
        return result;
    }

    /// <summary>
    /// Maps each measure to its matching input list. Any enum value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static IReadOnlyList<double?> SelectMeasure(ScagnosticsMapPlotInput input, ScagnosticsMeasure measure) =>
        measure switch
        {
            ScagnosticsMeasure.Outlying  => input.Outlying,
            ScagnosticsMeasure.Skewed    => input.Skewed,
            ScagnosticsMeasure.Sparse    => input.Sparse,
            ScagnosticsMeasure.Clumpy    => input.Clumpy,
            ScagnosticsMeasure.Striated  => input.Striated,
            ScagnosticsMeasure.Monotonic => input.Monotonic,
            ScagnosticsMeasure.Stringy   => input.Stringy,
            ScagnosticsMeasure.Convex    => input.Convex,
            ScagnosticsMeasure.Skinny    => input.Skinny,
            _ => throw new ArgumentOutOfRangeException(nameof(measure), measure, "Unbekannter ScagnosticsMeasure-Eintrag."),
        };
}
