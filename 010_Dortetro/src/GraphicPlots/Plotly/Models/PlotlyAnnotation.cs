using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// A text annotation of the layout.
/// </summary>
public class PlotlyAnnotation
{
   [JsonPropertyName("text")]
   public string? Text { get; set; }

   /// <summary>
   /// Object, as the position may be a number or a category name.
   /// </summary>
   [JsonPropertyName("x")]
   public object? X { get; set; }

   [JsonPropertyName("y")]
   public object? Y { get; set; }

   /// <summary>
   /// "paper" places X and Y as fractions of the plot area; an axis id like "x" uses data
   /// coordinates.
   /// </summary>
   [JsonPropertyName("xref")]
   public string? XRef { get; set; }

   [JsonPropertyName("yref")]
   public string? YRef { get; set; }

   [JsonPropertyName("showarrow")]
   public bool? ShowArrow { get; set; }

   [JsonPropertyName("font")]
   public PlotlyFont? Font { get; set; }

   [JsonPropertyName("bgcolor")]
   public string? BgColor { get; set; }

   [JsonPropertyName("bordercolor")]
   public string? BorderColor { get; set; }
}
