using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Writes NaN and ±Infinity as JSON null (Plotly.js leaves such points out as gaps); other
/// values are written as plain numbers.
/// </summary>
public sealed class SafeDoubleConverter : JsonConverter<double>
{
   public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
      => reader.TokenType == JsonTokenType.Null ? double.NaN : reader.GetDouble();

   public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
   {
      if (double.IsFinite(value)) writer.WriteNumberValue(value);
      else writer.WriteNullValue();
   }
}
