namespace Dortetro.Analysis.Formulas;

/// <summary>
/// public façade for the cross-table analysis formula engine. Consumers
/// should prefer this entry point over calling <see cref="VectorExprParser"/>
/// or the evaluator directly so the parser's AST shape doesn't leak into call
/// sites.
/// </summary>
public static class VectorFormulaEngine {
  /// <summary>
  /// Parsing runs first, so a bad formula throws FormulaParseException before any column is read.
  /// </summary>
  public static FormulaResult Evaluate(string formula, IColumnContext columns) =>
    VectorExprEvaluator.Evaluate(VectorExprParser.Parse(formula), columns);

  public static List<string> GetReferencedColumns(string formula) => VectorExprParser.GetReferencedColumns(formula);

  /// <summary>
  /// Tries to parse+evaluate the given formula against the provided column
  /// context and returns the message of any error raised, or <c>null</c> when
  /// the formula is well-formed. Used to surface problems before the formula
  /// is stored.
  /// </summary>
  public static string? Validate(string formula, IColumnContext columns) {
    // The whole evaluation is run only to surface errors, and the result is discarded.
    try {
      _ = VectorExprEvaluator.Evaluate(VectorExprParser.Parse(formula), columns);
      return null;
    } catch (Exception ex) {
      return ex.Message;
    }
  }
}
