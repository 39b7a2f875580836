using System.Globalization;

namespace Dortetro.Analysis.Formulas;

/// <summary>
/// Abstraction over column data that the evaluator can read from.
/// </summary>
public interface IColumnContext {
  int RowCount { get; }
  bool HasNumericColumn(string name);
  bool HasCategoricalColumn(string name);
  double[] GetNumericValues(string name);
  string[] GetCategoricalValues(string name);

  /// <summary>
  /// A name counts as a column if it is either numeric or categorical.
  /// </summary>
  bool HasColumn(string name) => HasNumericColumn(name) || HasCategoricalColumn(name);
}

/// <summary>
/// Typed output of a vector expression: either numeric (<c>double[]</c>) or a string value
/// (<c>null</c> = missing row).
/// </summary>
public readonly struct FormulaResult {
  public double[]? NumericValues { get; }
  public string[]? StringValues { get; }
  public bool IsNumeric => NumericValues != null;
  public bool IsString => StringValues != null;

  private FormulaResult(double[]? numeric, string[]? strings) {
    NumericValues = numeric;
    StringValues = strings;
  }

  public static FormulaResult Numeric(double[] values) => new FormulaResult(values, null);
  public static FormulaResult Text(string[] values) => new FormulaResult(null, values);

  /// <summary>
  /// Returns the values as double[]. If the result was string-typed, parses
  /// each string as a number; non-numeric strings become NaN. Empty string
  /// becomes NaN (missing).
  /// </summary>
  public double[] AsNumeric() {
    if (NumericValues != null) {
      return NumericValues;
    }

    if (StringValues == null) {
      // Only the default struct reaches this branch, and it returns an empty array rather than
      // throwing.
      return Array.Empty<double>();
    }

    double[] result = new double[StringValues.Length];
    for (int i = 0; i < StringValues.Length; i++) {
      // Parsing uses NumberStyles.Any with the invariant culture, so "1,000" reads as 1000
      // whatever the user's locale.
      if (StringValues[i] != null
       && double.TryParse(StringValues[i], NumberStyles.Any, CultureInfo.InvariantCulture, out double d)) {
        result[i] = d;
      } else {
        result[i] = double.NaN;
      }
    }
    return result;
  }

  /// <summary>
  /// Returns the values as string[]. If the result was numeric, formats each
  /// number using invariant-culture; NaN becomes null.
  /// </summary>
  public string[]? AsStringArray(int rowCount) {
    if (StringValues != null) {
      return StringValues;
    }

    if (NumericValues == null) {
      // For the default struct, every row comes back as missing: an array of rowCount nulls.
      return new string[rowCount];
    }

    string[] result = new string[NumericValues.Length];
    for (int i = 0; i < NumericValues.Length; i++) {
      // NaN maps to null so it round-trips as a missing value, while infinities are formatted as
      // text.
      result[i] = double.IsNaN(NumericValues[i])
        ? null
        : NumericValues[i].ToString(CultureInfo.InvariantCulture);
    }
    return result;
  }
}
