/*
 * Immutable records for a box-plot series: a named list of subgroups, each holding raw values at
 * one argument position.
 */
using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting
{
    public sealed record BoxNumericalSeries(string Name, IReadOnlyList<BoxSubGroup> SubGroups);
    /// <summary>
    /// SourceRowIndices and Statistics are optional and default to null.
    /// </summary>
    public sealed record BoxSubGroup(double Argument, IReadOnlyList<double> Values, IReadOnlyList<int>? SourceRowIndices = null, BoxStatistics? Statistics = null);
    public sealed record BoxStatistics(double Min, double Max, double Quartile1, double Quartile3, double Median, double Mean, IReadOnlyList<double> Outliers);
}
