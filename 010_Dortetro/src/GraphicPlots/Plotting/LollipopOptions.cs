using System.Text.Json;
using Dortetro.ColorSchemes.Core;
using Dortetro.DataTableJson.Core;
using Dortetro.GraphicPlots.Enums;
using Dortetro.Output.Core;
using Dortetro.PlotSettings.Core;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Options for building a lollipop plot.
/// </summary>
public sealed record LollipopOptions(double StemWidth = 0.03, int DotSize = 14, double DotOpacity = 1.0);
