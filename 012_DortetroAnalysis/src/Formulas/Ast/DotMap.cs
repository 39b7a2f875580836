namespace Dortetro.Analysis.Formulas;

/// <summary>Source.map({...}): each row's text looked up in Map.</summary>
public sealed record DotMap(VectorExpr Source, MapLiteral Map) : VectorExpr;
