using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    GenerationMode = JsonSourceGenerationMode.Metadata,
    Converters = new[] { typeof(SafeDoubleConverter), typeof(SafeNullableDoubleConverter) })]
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
internal sealed partial class PlotlyJsonContext : JsonSerializerContext;
