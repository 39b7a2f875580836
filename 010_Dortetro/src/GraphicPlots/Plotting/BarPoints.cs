/*
 * Immutable records describe a named bar series and its points; error offsets default to NaN, the
 * source row index to -1.
 */
using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting;

public sealed record BarPointSeries(
    string Name,
    IReadOnlyList<BarPoint> Points,
    bool ShowErrorBars = false,
    string ErrorBarTypeName = null);

public sealed record BarPoint(
    double X,
    double Y,
    int SourceRowIndex = -1,
    double PositiveErrorY = double.NaN,
    double NegativeErrorY = double.NaN,
    string StatsHoverLine = null);
