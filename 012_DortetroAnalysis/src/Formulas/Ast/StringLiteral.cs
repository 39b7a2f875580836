namespace Dortetro.Analysis.Formulas;

/// <summary>A quoted text, broadcast to every row.</summary>
public sealed record StringLiteral(string Value) : VectorExpr;
