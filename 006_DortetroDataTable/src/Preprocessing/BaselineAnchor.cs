namespace Dortetro.DataTable.Preprocessing;

/// <summary>Which value of a column <see cref="TransformSubtractBaseline"/> subtracts.</summary>
public enum BaselineAnchor
{
    First,
    Last,
    Min,
    Max,
    Mean,
    Median,
    MeanOfFirstN,
    MeanOfLastN,
    Custom,
}
