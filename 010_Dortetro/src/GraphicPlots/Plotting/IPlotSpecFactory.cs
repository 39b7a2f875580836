using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Builds a portable plot specification for one plot type.
/// </summary>
public interface IPlotSpecFactory
{
    /// <summary>
    /// Identifies the plot type this factory builds specs for.
    /// </summary>
    PlotTypes PlotType { get; }

    /// <summary>
    /// Builds the portable spec for this factory's plot type from the given context.
    /// </summary>
    PlotSpec Build(PlotSpecContext context);
}
