namespace Dortetro.Analysis.Formulas;

/// <summary>A node of the syntax tree that the parser builds and the evaluator walks.</summary>
public abstract record VectorExpr;
