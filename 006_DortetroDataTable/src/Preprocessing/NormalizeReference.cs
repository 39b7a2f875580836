namespace Dortetro.DataTable.Preprocessing;

/// <summary>Reference point for one end of a <see cref="NormalizeRange"/>.</summary>
public enum NormalizeReference
{
    First,
    Last,
    Min,
    Max,
    Mean,
    Median,
    Custom,
}
