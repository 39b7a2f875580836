/*
 * Holds the Plotly chart config block, with defaults from the property initialisers; each property
 * is written under its attribute's JSON name, and the mode-bar removal list is left out of the
 * JSON when set to null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

public class PlotlyConfig
{
   /// <summary>
   /// Defaults to false, so serialised specs turn the Plotly logo off unless a caller sets it.
   /// </summary>
   [JsonPropertyName("displaylogo")]
   public bool DisplayLogo { get; set; } = false;

   [JsonPropertyName("responsive")]
   public bool Responsive { get; set; } = true;

   [JsonPropertyName("displayModeBar")]
   public bool DisplayModeBar { get; set; } = true;

   [JsonPropertyName("scrollZoom")]
   public bool ScrollZoom { get; set; } = true;

   /// <summary>
   ///    Plotly "edits" configuration.
   /// </summary>
   [JsonPropertyName("edits")]
   public PlotlyEdits Edits { get; set; } = new();

   // Buttons hidden from the mode bar.
   [JsonPropertyName("modeBarButtonsToRemove")]
   [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
   public List<string> ModeBarButtonsToRemove { get; set; } = new()
   {
      "sendDataToCloud",
      "editInChartStudio",
      "lasso2d",
      "select2d"
   };
}
