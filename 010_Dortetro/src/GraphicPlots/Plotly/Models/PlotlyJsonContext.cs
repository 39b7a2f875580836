namespace Dortetro.GraphicPlots.Plotly.Models
{
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated JSON serialization context for Plotly specifications and their data arrays.
    /// </summary>
    [JsonSourceGenerationOptions(
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        GenerationMode = JsonSourceGenerationMode.Metadata,
        Converters = [typeof(SafeDoubleConverter), typeof(SafeNullableDoubleConverter)]
    )]
    [JsonSerializable(typeof(PlotlySpec))]
    [JsonSerializable(typeof(double[]))]
    [JsonSerializable(typeof(List<double?>))]
    [JsonSerializable(typeof(double?[]))]
    [JsonSerializable(typeof(string[]))]
    [JsonSerializable(typeof(List<object>))]
    [JsonSerializable(typeof(object[]))]
    [JsonSerializable(typeof(List<object[]>))]
    [JsonSerializable(typeof(double[][]))]
    [JsonSerializable(typeof(List<double[]>))]
    [JsonSerializable(typeof(List<List<double>>))]
    [JsonSerializable(typeof(List<IReadOnlyList<double>>))]
    [JsonSerializable(typeof(IReadOnlyList<double>[]))]
    [JsonSerializable(typeof(List<int>))]
    [JsonSerializable(typeof(int[]))]
    [JsonSerializable(typeof(int[][]))]
    [JsonSerializable(typeof(int[][][]))]
    internal sealed partial class PlotlyJsonContext : JsonSerializerContext
    {
    }
}
