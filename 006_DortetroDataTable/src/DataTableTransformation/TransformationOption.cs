/*
 * Describes one selectable transformation; ToString shows DisplayName, or the TransformationType
 * name when DisplayName is not set.
 */
namespace Dortetro.DataTable.DataTableTransformation;

public sealed class TransformationOption
{
    public TransformationType TransformationType { get; set; }
    public bool IsEnabled { get; set; }
    public bool RequiresK { get; set; }
    public string? DisplayName { get; set; }

    public override string ToString() => DisplayName ?? TransformationType.ToString();
}
