namespace Dortetro.Analysis.Formulas;

/// <summary>Op Operand (only "-").</summary>
public sealed record UnaryOp(string Op, VectorExpr Operand) : VectorExpr;
