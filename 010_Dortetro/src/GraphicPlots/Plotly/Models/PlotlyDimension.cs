using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// One dimension (axis) of a parallel-coordinates or scatter-matrix trace.
/// </summary>
public class PlotlyDimension
{
   [JsonPropertyName("label")]
   public string? Label { get; set; }

   [JsonPropertyName("values")]
   public object? Values { get; set; }

   [JsonPropertyName("range")]
   public List<double>? Range { get; set; }
}
