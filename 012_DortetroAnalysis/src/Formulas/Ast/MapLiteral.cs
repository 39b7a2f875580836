namespace Dortetro.Analysis.Formulas;

/// <summary>A {key: value} lookup table.</summary>
public sealed record MapLiteral(Dictionary<string, double> Entries) : VectorExpr;
