namespace Dortetro.DataTable.Enums;

/// <summary>Plot marker shape for spec-violating points.</summary>
public enum MarkerShape
{
    None,
    Circle,
}
