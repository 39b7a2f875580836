using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// The layout's "polar" object.
/// </summary>
public class PlotlyPolarLayout
{
   [JsonPropertyName("angularaxis")]
   public PlotlyAngularAxis? AngularAxis { get; set; }

   [JsonPropertyName("radialaxis")]
   public PlotlyRadialAxis? RadialAxis { get; set; }

   /// <summary>
   /// Share of the radius left empty at the centre, from 0 to 1.
   /// </summary>
   [JsonPropertyName("hole")]
   public double? Hole { get; set; }
}
