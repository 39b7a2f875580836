namespace Dortetro.DataTable.Enums;

/// <summary>Group of a <see cref="NumericFormat"/>: how its values are read and shown.</summary>
public enum NumericFormatGroup
{
    Plain,
    Date,
    DateTime,
    Time,
    Duration,
    Aggregation,
}
