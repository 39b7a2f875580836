namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Represents the sizes for a marker in a plot.
/// </summary>
/// <param name="Base">Base size of the marker.</param>
/// <param name="Selected">Size of the marker when selected.</param>
/// <param name="LineWidth">Width of the marker line.</param>
/// <param name="IsDensityReduced">Info about density reducing by shrinking or overlaying a new marker on the old one. True for shrinking.</param>
public readonly record struct MarkerSizes(double Base, double Selected, double LineWidth, bool IsDensityReduced);
