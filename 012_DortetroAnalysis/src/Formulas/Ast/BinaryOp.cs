namespace Dortetro.Analysis.Formulas;

/// <summary>Left Op Right, with Op one of + - * / % ^ > < >= <= == !=.</summary>
public sealed record BinaryOp(VectorExpr Left, string Op, VectorExpr Right) : VectorExpr;
