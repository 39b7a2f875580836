using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>One group's mean with its confidence interval.</summary>
public sealed record GroupMean(string Group, double Mean, double CILower, double CIUpper);

/// <summary>Effect-size point with a confidence interval and a reference null value.</summary>
public sealed record EffectForestData(
    double Effect,
    double CILower,
    double CIUpper,
    double NullValue = 0.0) : MiniPlotData;

/// <summary>Scatter points with a fitted line.</summary>
public sealed record ScatterFitData(
    IReadOnlyList<ScatterFitPoint> Points,
    double Intercept,
    double Slope) : MiniPlotData;

/// <summary>One (X, Y) observation for the scatter-with-fit plot.</summary>
public sealed record ScatterFitPoint(double X, double Y);

/// <summary>Residual scatter points.</summary>
public sealed record ResidualScatterData(
    IReadOnlyList<ResidualScatterPoint> Points) : MiniPlotData;

/// <summary>One (X, residual) observation.</summary>
public sealed record ResidualScatterPoint(double X, double Residual);

/// <summary>Labelled matrix of values for a heatmap.</summary>
public sealed record HeatmapData(
    IReadOnlyList<string> Labels,
    double[,] Matrix) : MiniPlotData;

/// <summary>Multi-group histogram — one row of bins per group.</summary>
public sealed record GroupedHistogramData(
    IReadOnlyList<GroupHistogram> Groups) : MiniPlotData;

/// <summary>One group's histogram with optional raw values.</summary>
public sealed record GroupHistogram(
    string Group,
    IReadOnlyList<HistogramBin> Bins,
    IReadOnlyList<double>? RawValues = null);
