using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotting;

// =========================================================================
// SPLOM-SPECIFIC
// =========================================================================

/// <summary>
/// Options specific to Scatter Plot Matrix plots.
/// </summary>
public sealed record SplomOptions(
    bool ShowUpperHalf = true,
    bool ShowLowerHalf = true,
    bool ShowDiagonal = true,
    bool ShowCorrelation = true,
    double MarkerSize = 4.0,
    double MarkerOpacity = 0.6);

// =========================================================================
// SCATTER POINT SERIES MODEL
// =========================================================================

/// <summary>
/// A named series of scatter points for multi-series scatter plots.
/// </summary>
public sealed record ScatterPointSeries(
    string Name,
    IReadOnlyList<ScatterPoint> Points);

/// <summary>
/// A single point in a scatter series with X, Y, and source data row reference.
/// </summary>
public sealed record ScatterPoint(
    double X,
    double Y,
    int SourceRowIndex = -1,
    double PositiveErrorX = double.NaN,
    double NegativeErrorX = double.NaN,
    double PositiveErrorY = double.NaN,
    double NegativeErrorY = double.NaN);

// =========================================================================
// PARALLEL COORDINATES OPTIONS
// =========================================================================

/// <summary>
/// Options specific to Parallel Coordinates plots.
/// </summary>
public sealed record ParallelOptions(
    bool NormalizeValues = false,
    double LineOpacity = 0.3,
    double LineThickness = 1.0,
    string LineColorScale = "Viridis");

// =========================================================================
// RADAR OPTIONS
// =========================================================================

/// <summary>
/// Options specific to Radar (Spider) plots.
/// </summary>
public sealed record RadarOptions(
    bool NormalizeValues = false,
    double AreaOpacity = 0.3,
    double LineThickness = 2.0,
    bool ShowMarkers = true,
    double MarkerSize = 8.0);
