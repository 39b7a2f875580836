namespace Dortetro.GraphicPlots.Enums;

/// <summary>
/// How a multi-selection of categorical columns maps onto plot axes and groups.
/// </summary>
public enum MultiCategoriesAxisAssignments
{
    /// <summary>The categories are mixed into one axis (the default).</summary>
    MixDefault,
}
