namespace Dortetro.DataTable.Operations;

/// <summary>Which columns of one join side go into the result.</summary>
public enum JoinColumnSelectionMode
{
    All,
    Selected,
}
