namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// The layout's "margin" object; Plotly.js fills in its own default for each side not set.
/// </summary>
public class PlotlyMargin
{
}
