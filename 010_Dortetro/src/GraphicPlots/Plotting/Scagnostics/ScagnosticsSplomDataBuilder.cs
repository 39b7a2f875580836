using System;
using System.Collections.Generic;
using Dortetro.GraphicPlots.Plotting.Scagnostics;

namespace Dortetro.GraphicPlots.Plotting.Scagnostics;

/// <summary>
/// Baut einen <see cref="SplomData"/> aus einem
/// <see cref="ScagnosticsMapPlotInput"/>. Die 9 Dimensionen
/// folgen der Reihenfolge <see cref="ScagnosticsMeasure"/> — so sind Labels
/// und Spalten-Index stabil.
/// </summary>
/// <remarks>
/// Alle 9 Reihen müssen dieselbe Länge wie PairLabels haben — der Builder
/// verweigert sonst mit klarer Fehlermeldung.
/// Gruppenlabels werden unverändert an den SPLOM durchgereicht.
/// </remarks>
public static class ScagnosticsSplomDataBuilder
{
    public static SplomData Build(ScagnosticsMapPlotInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // All nine measure lists and the group labels must match PairLabels in length. This keeps
        // row i in every column the same pair. The checks run first, so a bad input throws before
        // anything is built.
        int n = input.PairLabels.Count;
        CheckLength("Outlying",  input.Outlying,  n);
        CheckLength("Skewed",    input.Skewed,    n);
        CheckLength("Sparse",    input.Sparse,    n);
        CheckLength("Clumpy",    input.Clumpy,    n);
        CheckLength("Striated",  input.Striated,  n);
        CheckLength("Monotonic", input.Monotonic, n);
        CheckLength("Stringy",   input.Stringy,   n);
        CheckLength("Convex",    input.Convex,    n);
        CheckLength("Skinny",    input.Skinny,    n);

        if (input.GroupLabels is not null && input.GroupLabels.Count != n)
        {
            throw new ArgumentException(
                $"ScagnosticsMapPlotInput.GroupLabels.Count ({input.GroupLabels.Count}) muss gleich PairLabels.Count ({n}) sein.",
                nameof(input));
        }

        // Column order follows the ScagnosticsMeasure order. Labels and column indexes therefore
        // stay the same between calls.
        List<SplomDimension> dims = new(9)
        {
            BuildDimension("Outlying",  input.Outlying),
            BuildDimension("Skewed",    input.Skewed),
            BuildDimension("Sparse",    input.Sparse),
            BuildDimension("Clumpy",    input.Clumpy),
            BuildDimension("Striated",  input.Striated),
            BuildDimension("Monotonic", input.Monotonic),
            BuildDimension("Stringy",   input.Stringy),
            BuildDimension("Convex",    input.Convex),
            BuildDimension("Skinny",    input.Skinny),
        };

        // Group labels are passed on as given, and may be null.
        return new SplomData(dims, input.GroupLabels);
    }

    /// <summary>
    /// SPLOM-Dimension aus nullable Werten; null wird zu NaN.
    /// </summary>
    private static SplomDimension BuildDimension(string label, IReadOnlyList<double?> values)
    {
        // Null becomes NaN instead of being removed. This keeps every column at length n and the
        // rows aligned across dimensions.
        double[] arr = new double[values.Count];
        for (int i = 0; i < values.Count; i++) arr[i] = values[i] ?? double.NaN;
        return new SplomDimension(label, arr);
    }

    private static void CheckLength(string fieldName, IReadOnlyList<double?> values, int expected)
    {
        if (values.Count != expected)
        {
            throw new ArgumentException(
                $"ScagnosticsMapPlotInput.{fieldName}.Count ({values.Count}) muss gleich PairLabels.Count ({expected}) sein.");
        }
    }
}
