namespace Dortetro.DataTable.DataTableTransformation;

/// <summary>The table transformations a <see cref="TransformationOption"/> can offer, one per table operation.</summary>
public enum TransformationType
{
    Sort,
    Join,
    Concat,
    Split,
    Stack,
    Unstack,
    MultiSeriesStack,
    Normalize,
    Baseline,
    CombineColumns,
    RandomSample,
}
