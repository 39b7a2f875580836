namespace Dortetro.Analysis.Formulas;

/// <summary>A number, broadcast to every row.</summary>
public sealed record ScalarLiteral(double Value) : VectorExpr;
