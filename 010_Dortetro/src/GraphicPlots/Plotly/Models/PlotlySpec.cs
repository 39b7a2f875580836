/*
 * Bundles traces, layout and config into one Plotly figure and serialises it with one shared
 * options instance. Null values are omitted, and names default to camelCase unless an attribute
 * sets them. The source-generated context resolves types before reflection does, and doubles and
 * nullable doubles go through the two custom converters.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Dortetro.GraphicPlots.Plotly.Models;

public class PlotlySpec
{
   // ── Cached JsonSerializerOptions ─────────────────────────────────────────

   private static readonly JsonSerializerOptions _jsonOptions = new()
   {
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
      PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,

      // Use source-generated context first,
      // fall back to reflection for any uncovered types.
      TypeInfoResolver = JsonTypeInfoResolver.Combine(
         PlotlyJsonContext.Default,
         new DefaultJsonTypeInfoResolver()),

      Converters = { new SafeDoubleConverter(), new SafeNullableDoubleConverter() }
   };

   /// <summary>Serialises this spec to a Plotly JSON string.</summary>
   public string ToJson()
      => JsonSerializer.Serialize(this, _jsonOptions);

   // ── Properties ───────────────────────────────────────────────────────────

   [JsonPropertyName("data")]
   public List<PlotlyTrace> Data { get; set; } = new();

   /// <summary>
   /// Created non-null by default, so ToJson writes a layout entry even when no caller sets one.
   /// </summary>
   [JsonPropertyName("layout")]
   public PlotlyLayout Layout { get; set; } = new();

   /// <summary>
   /// Setting this to null drops the config key from the JSON because nulls are skipped.
   /// </summary>
   [JsonPropertyName("config")]
   public PlotlyConfig Config { get; set; } = new();
}
