/*
 * Turns a text constraint into a LinearExpressionConstraint. The first comparison operator splits
 * the text, and the right side must be a plain number. The left side goes through
 * ConstraintExpressionParser and is rejected if it has no factor term or its degree exceeds one.
 * Any left-hand constant is moved into the bound, and a normalized display string is rebuilt from
 * the coefficients.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Parses user-entered linear factor constraints — e.g.
/// <c>0.8*Temperature + 0.5*Time &lt;= 1</c> in a factor's coded <c>[-1, +1]</c> units, or read
/// in its <see cref="UnitSpace.Natural"/> units. The left-hand side goes through
/// <see cref="ConstraintExpressionParser"/>; an expression of degree two or more is rejected.
/// </summary>
public static class LinearConstraintParser
{
    /// <summary>
    /// Two-character operators come first in the alternation, so "&lt;=" is not read as "&lt;"
    /// followed by "=".
    /// </summary>
    private static readonly Regex OperatorPattern = new(
        @"(<=|>=|≤|≥|=|<|>)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A multiplicative term's numeric prefix (<c>2*</c>, <c>1.37e-3*</c>) and the rest of
    /// the term.
    /// </summary>
    private static readonly Regex CoefficientPattern = new(
        @"^\s*(\d*[.,]?\d+(?:[eE][+-]?\d+)?)\s*\*?\s*(.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Throwing wrapper over TryParse: the localized error becomes the FormatException message.
    /// </summary>
    public static LinearExpressionConstraint Parse(
        string text,
        IReadOnlyList<string> factorNames,
        UnitSpace space = UnitSpace.Coded)
    {
        if (!TryParse(text, factorNames, space, out var constraint, out var error))
        {
            throw new FormatException(error);
        }

        return constraint!;
    }

    public static bool TryParse(
        string text,
        IReadOnlyList<string> factorNames,
        UnitSpace space,
        out LinearExpressionConstraint? constraint,
        out string? error)
    {
        constraint = null;
        error = null;
        // A null factor list throws, while null or blank text only reports an error.
        ArgumentNullException.ThrowIfNull(factorNames);
        if (string.IsNullOrWhiteSpace(text))
        {
            error = CoreMessages.Localized("Constraint.Empty");
            return false;
        }

        var match = OperatorPattern.Match(text);
        if (!match.Success)
        {
            error = CoreMessages.Localized("Constraint.NoOperator", text.Trim());
            return false;
        }

        // Strict < and > are treated as non-strict ≤ and ≥; plain = becomes an equality.
        var op = match.Value switch
        {
            "<=" or "<" or "≤" => ComparisonOperator.LessOrEqual,
            ">=" or ">" or "≥" => ComparisonOperator.GreaterOrEqual,
            _ => ComparisonOperator.Equal,
        };

        // Only the first operator splits the text. A second operator stays in the right side and
        // makes the number check fail.
        var left = text[..match.Index];
        var right = text[(match.Index + match.Length)..];
        // The right side is checked before the left, so a bad bound is reported even when the
        // expression is also bad.
        if (!TryNumber(right, out var bound))
        {
            error = CoreMessages.Localized("Constraint.RhsNotNumber", right.Trim());
            return false;
        }

        // Degree ≤ 1 builds the linear constraint; a product of two or more factor terms
        // (degree ≥ 2) is rejected as not linear.
        if (!ConstraintExpressionParser.TryParse(left, factorNames, out var polynomial, out _, out error))
        {
            // The error set by ConstraintExpressionParser is passed through unchanged.
            return false;
        }

        // A left side of only constants, such as "2 <= 3", has no factor to constrain and is
        // rejected.
        if (polynomial.VariableTerms.Count == 0)
        {
            error = CoreMessages.Localized("Constraint.NoComponent", text.Trim());
            return false;
        }

        if (polynomial.Degree > 1)
        {
            error = CoreMessages.Localized("Constraint.NotLinear", text.Trim());
            return false;
        }

        var coefficients = polynomial.LinearCoefficients;
        // A left-hand constant c moves to the right: "0.5*Time + 0.2 <= 1" becomes 0.5·Time ≤ 0.8.
        bound -= polynomial.ConstantPart;
        var display = BuildDisplay(coefficients, op, bound);
        constraint = new LinearExpressionConstraint(coefficients, op, bound, display, space);
        return true;
    }

    /// <summary>
    /// Every comma becomes a decimal point, so "0,8" reads as 0.8 but "1,000" reads as 1.0.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(
            text.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);

    private static string BuildDisplay(
        IReadOnlyDictionary<string, double> coefficients,
        ComparisonOperator op,
        double bound)
    {
        var culture = CultureInfo.InvariantCulture;
        var parts = new List<string>();
        var first = true;
        foreach (var (name, coefficient) in coefficients)
        {
            // Negative terms get the "−" glyph. The first term gets no "+", and the Trim at 508
            // drops the space that leaves.
            var sign = coefficient < 0 ? "−" : first ? string.Empty : "+";
            var value = Math.Abs(coefficient);
            // A coefficient within 1e-12 of ±1 is omitted, and others are rounded to at most three
            // decimals. Example: {Temperature: 0.8, Time: -1} with ≤ 1 gives "0.8·Temperature −
            // Time ≤ 1".
            var factor = Math.Abs(value - 1.0) < 1e-12 ? string.Empty : value.ToString("0.###", culture) + "·";
            parts.Add($"{sign} {factor}{name}".Trim());
            first = false;
        }

        var comparison = op switch
        {
            ComparisonOperator.LessOrEqual => "≤",
            ComparisonOperator.GreaterOrEqual => "≥",
            _ => "=",
        };
        return $"{string.Join(" ", parts)} {comparison} {bound.ToString("0.###", culture)}";
    }
}
