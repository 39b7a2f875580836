using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Options for building a doughnut plot. <see cref="HoleFraction"/> is the inner-to-outer
/// radius ratio (0.0 = pie, 0.5 = classic doughnut, &gt;0.7 starts to look like a thin ring).
/// Default <c>0.4</c> is a comfortable classic doughnut.
/// </summary>
public sealed record DoughnutOptions(
    double HoleFraction = 0.4,
    bool ShowLabels = true,
    string LabelPattern = "{A}: {VP:P0}");
