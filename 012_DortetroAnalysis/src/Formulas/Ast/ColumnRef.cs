namespace Dortetro.Analysis.Formulas;

/// <summary>A [bracketed] column name.</summary>
public sealed record ColumnRef(string Name) : VectorExpr;
