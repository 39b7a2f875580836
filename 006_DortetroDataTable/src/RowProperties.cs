/*
 * Holds a row's exclusion flag, color and marker; IsDefault is true only when all three are unset,
 * and Clone copies all three.
 */
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable;

public sealed class RowProperties
{
    public bool   IsExcluded { get; set; }
    public string? Color     { get; set; }
    public MarkerShape Marker { get; set; }
    public bool IsDefault => !IsExcluded && Color == null && Marker == MarkerShape.None;
    public RowProperties Clone() => new() { IsExcluded = IsExcluded, Color = Color, Marker = Marker };
}
