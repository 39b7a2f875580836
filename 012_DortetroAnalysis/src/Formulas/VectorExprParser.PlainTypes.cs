/*
 * Defines a message-only exception that VectorExprParser throws for empty formulas, syntax errors
 * and unsupported identifiers or operators.
 */
namespace Dortetro.Analysis.Formulas;

public class FormulaParseException : Exception {
  public FormulaParseException(string message) : base(message) { }
}
