/*
 * Defines an exception that carries only a message; VectorFormulaEngine.Validate returns the
 * message of any exception it catches.
 */
namespace Dortetro.Analysis.Formulas;

public class FormulaEvalException : Exception {
  public FormulaEvalException(string message) : base(message) { }
}
