namespace ObtaRen.Desktop.Controls;

/// <summary>One line of a <see cref="MultiLinePlotControl"/>: its label, points and colour (hex, e.g. "#1f77b4").</summary>
public sealed record LineSeries(string Label, double[] X, double[] Y, string ColorHex);
