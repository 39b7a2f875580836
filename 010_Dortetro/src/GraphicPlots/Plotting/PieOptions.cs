using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Options for building a pie plot. Labels are the default — pie without labels
/// is hard to read. `{VP:P0}` is the value-percent token (the fraction of the total
/// plotted value), formatted as a 0-decimal percentage.
/// </summary>
public sealed record PieOptions(
    bool ShowLabels = true,
    string LabelPattern = "{A}: {VP:P0}");
