using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Per-trace options for the <see cref="IGraphicCartesianPlot.Density2D"/> trace.
/// </summary>
/// <param name="ColorScale">Named color scale. Default: Blues.</param>
/// <param name="NContours">Number of iso-density contours (default 20).</param>
/// <param name="ShowScale">Whether the color scale is shown.</param>
/// <param name="ShowScatterOverlay">When true, also emit a marker-only point trace so individual observations remain visible against the contour background.</param>
/// <param name="ScatterMarkerSize">Pixel diameter of the optional scatter overlay markers.</param>
/// <param name="ScatterMarkerOpacity">Opacity of the optional scatter overlay markers (0-1).</param>
/// <param name="ScatterPointColor">When <see cref="ShowScatterOverlay"/> is true, draws the overlay in this flat color. Default null.</param>
public sealed record Density2DOptions(
    string? ColorScale = "Blues",
    int NContours = 20,
    bool ShowScale = true,
    bool ShowScatterOverlay = false,
    int ScatterMarkerSize = 4,
    double ScatterMarkerOpacity = 0.5,
    RgbColor? ScatterPointColor = null);
