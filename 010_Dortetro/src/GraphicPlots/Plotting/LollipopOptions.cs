using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Options for building a lollipop plot.
/// </summary>
public sealed record LollipopOptions(double StemWidth = 0.03, int DotSize = 14, double DotOpacity = 1.0);
