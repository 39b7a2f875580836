using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Angular axis of a polar layout.
/// </summary>
public class PlotlyAngularAxis
{
   /// <summary>
   /// Plotly.js takes "clockwise" or "counterclockwise"; Rotation is the start position of the
   /// angular axis, in degrees.
   /// </summary>
   [JsonPropertyName("direction")]
   public string? Direction { get; set; }

   [JsonPropertyName("rotation")]
   public double? Rotation { get; set; }

   [JsonPropertyName("type")]
   public string? Type { get; set; }

   [JsonPropertyName("showgrid")]
   public bool? ShowGrid { get; set; }

   [JsonPropertyName("gridcolor")]
   public string? GridColor { get; set; }

   [JsonPropertyName("showticklabels")]
   public bool? ShowTickLabels { get; set; }
}
