namespace Dortetro.Analysis.Wizard;

/// <summary>
/// Marks a <c>List&lt;string&gt;</c> property as a column selection slot.
/// The view renders the property as a multi-select column picker with
/// add/remove/order buttons, scoped by <see cref="Mode"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class ColumnListSelectAttribute : Attribute
{
    /// <summary>
    /// Selection source preset. <see cref="ColumnListSelectMode.Columns"/>
    /// (the default) generates row-direction calculation slots in
    /// .razor/.xaml; <see cref="ColumnListSelectMode.Rows"/> generates
    /// column-direction calculation slots. Runtime validation is identical.
    /// </summary>
    public ColumnListSelectMode Mode { get; }

    /// <summary>
    /// Defaults to Columns when no mode is given.
    /// </summary>
    public ColumnListSelectAttribute(ColumnListSelectMode mode = ColumnListSelectMode.Columns)
    {
        Mode = mode;
    }
}
