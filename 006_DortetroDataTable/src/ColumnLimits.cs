namespace Dortetro.DataTable;

/// <summary>The six limit fields of a <see cref="ColumnMetadata"/>, edited together.</summary>
public sealed record ColumnLimits(
    double? SpecMin,
    double? SpecMax,
    double? PlausibilityMin,
    double? PlausibilityMax,
    double? OutlierMin,
    double? OutlierMax);
