namespace Dortetro.Analysis.Wizard;

/// <summary>
/// Declares the allowed values for a wizard-decorated string or string[]
/// property. When applied, the view layer is expected to render the
/// property as a single/multi-select combobox (see PropertyMapping
/// metadata key "choices" for the baked-in form).
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SelectableValuesAttribute : Attribute
{
    public string[] Values { get; }

    public SelectableValuesAttribute(params string[] values)
    {
        // A null array passed explicitly becomes an empty list, so Values is never null.
        Values = values ?? Array.Empty<string>();
    }
}
