/*
 * Defines small immutable types for the data table: a column reference that formats to the header
 * text "ref : name - type" and parses that text back, plus records that group chart spec styling
 * and the result of applying limited values. The static helpers work on raw header strings and
 * fall back when the text does not match the pattern.
 */
using Dortetro.DataTable.Enums;
using System;
using System.Collections.Generic;

namespace Dortetro.DataTable;

public readonly record struct ColumnReference(string ExcelRef, string ColumnName, string DataType)
{
    public override string ToString() => $"{ExcelRef} : {ColumnName} - {DataType}";

    public string ToFormattedHeader() => ToString();

    public static ColumnReference? TryParse(string formatted)
    {
        if (string.IsNullOrWhiteSpace(formatted)) return null;

        var colonIdx = formatted.IndexOf(" : ", StringComparison.Ordinal);
        if (colonIdx < 0) return null;

        var excelRef = formatted[..colonIdx];
        var rest = formatted[(colonIdx + 3)..];

        // The last " - " is used so a column name may itself contain " - "; "A : Temp - Max -
        // Numerical" yields name "Temp - Max" and type "Numerical".
        var dashIdx = rest.LastIndexOf(" - ", StringComparison.Ordinal);
        if (dashIdx < 0) return null;

        var columnName = rest[..dashIdx].Trim();
        var dataType = rest[(dashIdx + 3)..].Trim();

        return new ColumnReference(excelRef, columnName, dataType);
    }

    public static ColumnReference Parse(string formatted)
        => TryParse(formatted) ?? throw new FormatException($"Invalid column reference format: '{formatted}'");

    /// <summary>
    /// Text that does not parse comes back unchanged, so a plain column name passes straight
    /// through.
    /// </summary>
    public static string ExtractColumnName(string formatted)
        => TryParse(formatted)?.ColumnName ?? formatted;

    public static string ExtractDataType(string formatted)
        => TryParse(formatted)?.DataType ?? "";

    /// <summary>
    /// Matches the enum member's name, ignoring case, so "numerical" counts too.
    /// </summary>
    public static bool IsNumerical(string formatted)
        => string.Equals(ExtractDataType(formatted), nameof(ColumnDataTypes.Numerical), StringComparison.OrdinalIgnoreCase);

    public static bool IsCategorical(string formatted)
        => string.Equals(ExtractDataType(formatted), nameof(ColumnDataTypes.Categorical), StringComparison.OrdinalIgnoreCase);

    public bool IsNumericalType => string.Equals(DataType, nameof(ColumnDataTypes.Numerical), StringComparison.OrdinalIgnoreCase);
    public bool IsCategoricalType => string.Equals(DataType, nameof(ColumnDataTypes.Categorical), StringComparison.OrdinalIgnoreCase);
}

public sealed record SpecStyle(
    string Color,
    MarkerShape Marker,
    double? SpecMin,
    double? SpecMax,
    bool ShowSpecLines = true);

public sealed record LimitedValueApplyResult(
    LimitedValueReport Report,
    IReadOnlyDictionary<string, double[]> RewrittenColumns);
