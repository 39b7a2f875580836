namespace ObtaRen.Core.Import;

/// <summary>What a cell of an imported table holds.</summary>
public enum TabularCellKind
{
    Empty,
    Number,
    Text,
    Date,
}
