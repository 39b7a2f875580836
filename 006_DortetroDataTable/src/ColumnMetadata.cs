using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dortetro.ColorSchemes.Domain;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable;

/// <summary>
/// Column-level metadata for display formatting and spec limits.
/// All fields are optional — defaults mean "no special treatment."
/// </summary>
public class ColumnMetadata
{
    /// <summary>SI unit symbol, e.g. "mmol/L", "kg", "%".</summary>
    public string? Unit { get; set; }

    /// <summary>Display format for numeric columns.</summary>
    public NumericFormat Format { get; set; }

    /// <summary>Logical column type. Defaults to Numerical.</summary>
    public ColumnDataTypes DataType { get; set; } = ColumnDataTypes.Numerical;

    /// <summary>.NET DateTime format string, e.g. "yyyy-MM-dd HH:mm".</summary>
    public string? DateTimeFormat { get; set; }

    /// <summary>When true, the column is hidden from the UI but preserved in exports.</summary>
    public bool Hidden { get; set; }

    /// <summary>Plausibility lower limit.</summary>
    public double? PlausibilityMin { get; set; }

    /// <summary>Plausibility upper limit.</summary>
    public double? PlausibilityMax { get; set; }

    /// <summary>Detection lower limit.</summary>
    public double? DetectionMin { get; set; }

    /// <summary>Detection upper limit.</summary>
    public double? DetectionMax { get; set; }

    /// <summary>Specification lower limit.</summary>
    public double? SpecMin { get; set; }

    /// <summary>Specification upper limit.</summary>
    public double? SpecMax { get; set; }

    /// <summary>CSS color name for spec violation markers (e.g. "red", "#ff0000"). Null = default red.</summary>
    public string? SpecViolationColor { get; set; }

    /// <summary>Marker shape for spec violations in plots.</summary>
    public MarkerShape SpecViolationMarker { get; set; }

    /// <summary>Whether to draw spec limit lines on the plot.</summary>
    public bool ShowSpecLines { get; set; } = true;

    /// <summary>Outlier exclusion lower limit. Values below this are removed from plots and statistics.</summary>
    public double? OutlierLimitMin { get; set; }

    /// <summary>Outlier exclusion upper limit. Values above this are removed from plots and statistics.</summary>
    public double? OutlierLimitMax { get; set; }

    /// <summary>Whether this column should be included in hover tooltips on plots.</summary>
    public bool ShowInPlotHover { get; set; }

    /// <summary>True when at least one plausibility limit is set.</summary>
    [JsonIgnore]
    public bool HasPlausibility => this.PlausibilityMin.HasValue || this.PlausibilityMax.HasValue;

    /// <summary>True when at least one detection limit is set.</summary>
    [JsonIgnore]
    public bool HasDetection => this.DetectionMin.HasValue || this.DetectionMax.HasValue;

    /// <summary>True when at least one spec limit is set.</summary>
    [JsonIgnore]
    public bool HasSpec => this.SpecMin.HasValue || this.SpecMax.HasValue;

    /// <summary>True when at least one outlier exclusion limit is set.</summary>
    [JsonIgnore]
    public bool HasOutlierLimit => this.OutlierLimitMin.HasValue || this.OutlierLimitMax.HasValue;

    /// <summary>Visualization encoding intent: which role and palette this column should use.</summary>
    public ColorAssignment? ColorAssignment { get; set; }

    /// <summary>True when a <see cref="ColorSchemes.Domain.ColorAssignment"/> is set.</summary>
    [JsonIgnore]
    public bool HasColorAssignment => ColorAssignment is not null;

    /// <summary>Optional explicit category order for categorical columns. Null means use natural (alphabetic) order.</summary>
    public IReadOnlyList<string>? CategoryOrder { get; set; }

    /// <summary>True when <see cref="CategoryOrder"/> contains at least one entry.</summary>
    [JsonIgnore]
    public bool HasCategoryOrder => CategoryOrder is { Count: > 0 };

    /// <summary>Optional per-category color overrides for categorical nominal columns.
    /// Key = category name, value = hex color string (e.g. "#FF0000").</summary>
    public IReadOnlyDictionary<string, string>? CategoryColor { get; set; }

    /// <summary>True when <see cref="CategoryColor"/> contains at least one entry.</summary>
    [JsonIgnore]
    public bool HasCategoryColor => CategoryColor is { Count: > 0 };

    /// <summary>
    /// Creates an independent deep copy of this metadata.
    /// Used when cloning a table so that metadata edits on the copy do not affect the original.
    /// </summary>
    public ColumnMetadata Clone() => new()
    {
        DataType               = DataType,
        Unit                   = Unit,
        DateTimeFormat         = DateTimeFormat,
        Hidden                 = Hidden,
        Format                 = Format,
        PlausibilityMin        = PlausibilityMin,
        PlausibilityMax        = PlausibilityMax,
        DetectionMin           = DetectionMin,
        DetectionMax           = DetectionMax,
        SpecMin                = SpecMin,
        SpecMax                = SpecMax,
        OutlierLimitMin        = OutlierLimitMin,
        OutlierLimitMax        = OutlierLimitMax,
        SpecViolationColor     = SpecViolationColor,
        SpecViolationMarker    = SpecViolationMarker,
        ShowSpecLines          = ShowSpecLines,
        ShowInPlotHover        = ShowInPlotHover,
        ColorAssignment        = ColorAssignment,   // immutable record — safe to share
        CategoryOrder          = CategoryOrder   is null ? null : new List<string>(CategoryOrder),
        CategoryColor          = CategoryColor   is null ? null : new Dictionary<string, string>(CategoryColor),
    };
}
