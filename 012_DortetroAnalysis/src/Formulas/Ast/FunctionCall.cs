namespace Dortetro.Analysis.Formulas;

/// <summary>name(args...), with a lowercased name.</summary>
public sealed record FunctionCall(string Name, VectorExpr[] Args) : VectorExpr;
