using System.Collections.Generic;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.DataTable.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Plot kinds for graphic plots (distribution plot, scatter plot, ...)
/// </summary>
/// <param name="PlotType">Plot types of a graphic plot</param>
/// <param name="ColumnReferences">Referenced column names from data table (one entry per column to consume for this plot kind)</param>
/// <param name="MultiCategories">How a multi-selection of categorical columns maps onto plot axes / groups.</param>
/// <param name="Name">Name of the plot</param>
/// <param name="ColorColumnReferences">Optional secondary column selections used to drive coloring; null disables the slot.</param>
public sealed record GraphicPlotData(
    PlotTypes PlotType,
    IReadOnlyList<string> ColumnReferences,
    MultiCategoriesAxisAssignments MultiCategories,
    string Name,
    IReadOnlyList<string>? ColorColumnReferences = null)
{
}
