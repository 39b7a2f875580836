using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Like <see cref="SafeDoubleConverter"/> for double?: null, NaN and ±Infinity are written as
/// JSON null.
/// </summary>
public sealed class SafeNullableDoubleConverter : JsonConverter<double?>
{
   public override bool HandleNull => true;

   public override double? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
      => reader.TokenType == JsonTokenType.Null ? null : reader.GetDouble();

   public override void Write(Utf8JsonWriter writer, double? value, JsonSerializerOptions options)
   {
      if (value is double d && double.IsFinite(d)) writer.WriteNumberValue(d);
      else writer.WriteNullValue();
   }
}
