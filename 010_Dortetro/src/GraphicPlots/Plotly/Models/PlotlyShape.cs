using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// A shape of the layout (e.g. a line).
/// </summary>
public class PlotlyShape
{
   [JsonPropertyName("type")]
   public string? Type { get; set; }

   [JsonPropertyName("x0")]
   public double? X0 { get; set; }

   [JsonPropertyName("x1")]
   public double? X1 { get; set; }

   [JsonPropertyName("y0")]
   public double? Y0 { get; set; }

   [JsonPropertyName("y1")]
   public double? Y1 { get; set; }

   /// <summary>
   /// With "paper", X0 and X1 are fractions of the plot width (0 to 1); with "x", they are data
   /// values. YRef works likewise.
   /// </summary>
   [JsonPropertyName("xref")]
   public string? XRef { get; set; }

   [JsonPropertyName("yref")]
   public string? YRef { get; set; }

   [JsonPropertyName("line")]
   public PlotlyShapeLine? Line { get; set; }
}
