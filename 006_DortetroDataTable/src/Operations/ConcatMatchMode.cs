namespace Dortetro.DataTable.Operations;

/// <summary>How <see cref="ConcatOperation"/> lines up the columns of its inputs.</summary>
public enum ConcatMatchMode
{
    ByName,
    ByPosition,
}
