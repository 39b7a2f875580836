using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// The "diagonal" object of a scatter-matrix trace: whether the diagonal cells are drawn.
/// </summary>
public record PlotlyTraceDiagonal<T>([property: JsonPropertyName("visible")] T Visible);
