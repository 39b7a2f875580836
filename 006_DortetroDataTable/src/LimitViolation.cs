namespace Dortetro.DataTable;

/// <summary>Which limit tier of a <see cref="ColumnMetadata"/> a value falls outside of.</summary>
public enum LimitViolation
{
    None,
    Plausibility,
    Detection,
    Spec,
}
