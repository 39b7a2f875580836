using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Simulation;

/// <summary>
/// A user-entered simulation model: a polynomial equation written in the project's own convention, over
/// natural factor values — exactly the string a user would write next to a response column. The
/// parsing and evaluation are the existing constraint-polynomial machinery; this type is that
/// contract given a name, with the factor order it was parsed against.
/// </summary>
/// <remarks><para>Evaluation is a pure function of a point and the model, so:</para>
/// <list type="bullet">
/// <item><description>a replay with the same <see cref="Display"/> and a compatible design reproduces
/// the predicted response exactly;</description></item>
/// <item><description>a compatible other design evaluates the model at ITS matching sample — difference
/// estimation, the DoE treatment of a changed design;</description></item>
/// <item><description>an incompatible design yields points outside the model's factor names — shown,
/// never guessed.</description></item>
/// </list></remarks>
public sealed class ModelEquation
{
    private readonly IReadOnlyList<ConstraintTerm> _terms;

    private ModelEquation(IReadOnlyList<ConstraintTerm> terms, string display)
    {
        _terms = terms;
        Display = display;
    }

    /// <summary>The equation as the user wrote it (the right-hand side of one, when an "=" was present).</summary>
    public string Display { get; }

    /// <summary>The distinct factor names the model references, in first-appearance order.</summary>
    public IReadOnlyList<string> Names =>
        _terms.SelectMany(t => t.Powers.Keys).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The total degree of the model (the highest term degree); 0 for an empty model.</summary>
    public int Degree => _terms.Count == 0 ? 0 : _terms.Max(t => t.Degree);

    /// <summary>
    /// Parse the constraint-expression text. An optional leading "name =" sets the display (the caller
    /// decides what the left-hand side means — callers that require "y = …" enforce that themselves).
    /// Unknown factor names are rejected by the parser; model-less caller-validated strictness lives
    /// with the caller, because only it knows the model's intended name.
    /// </summary>
    public static bool TryParse(string text, IReadOnlyList<string> factorNames, out ModelEquation? equation, out string? error)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        equation = null;
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = CoreMessages.Localized("Equation.Empty");
            return false;
        }

        var rhsText = text;
        var equals = text.IndexOf('=');
        // Greater than zero, not zero or more: a text starting with "=" has an empty name, so the
        // whole text goes to the parser unchanged.
        if (equals > 0)
        {
            // "name = rhs": the name must be able to BE a model (anything but a factor — a factor on
            // the left of an equation is a typo the user should hear about).
            var lhs = text[..equals].Trim();
            // Both sides are trimmed and compared ignoring case, so " Temp" or "TEMP" on the left
            // is refused when a factor is named "temp".
            if (factorNames.Any(n => string.Equals(n.Trim(), lhs, StringComparison.OrdinalIgnoreCase)))
            {
                error = CoreMessages.Localized("Equation.FactorOnLeft", lhs);
                return false;
            }
            // Only the first "=" splits; any later "=" stays in the right-hand side for the parser
            // to reject.
            rhsText = text[(equals + 1)..];
        }

        if (!ConstraintExpressionParser.TryParse(rhsText, factorNames, out var poly, out _, out error))
            return false;

        // The constant is carried as a term with no powers, so Evaluate needs no separate
        // intercept.
        var terms = poly!.VariableTerms.ToList();
        // An equation with no variable terms still gets one term, so Degree is 0 and Evaluate
        // returns the constant, 0 for "y = 0", rather than an empty sum.
        if (Math.Abs(poly.ConstantPart) > 0 || terms.Count == 0)
            terms.Add(new ConstraintTerm(new Dictionary<string, int>(StringComparer.Ordinal), poly.ConstantPart));

        // The written text is the display; the parser's rendered display does not replace it.
        equation = new ModelEquation(terms, rhsText.Trim());
        return true;
    }

    /// <summary>Evaluate the polynomial at a point of NATURAL factor values, keyed by factor name.</summary>
    /// <remarks>Every model factor must be present in the dictionary; the replay/compatibility checks
    /// above this operate on names, so a missing one is a bug in the caller, not in user input.</remarks>
    public double Evaluate(IReadOnlyDictionary<string, double> naturalValues)
    {
        ArgumentNullException.ThrowIfNull(naturalValues);
        // Each term looks up its own factors; an empty dictionary is accepted only by a
        // constant-only model.
        return _terms.Sum(t => t.Evaluate(naturalValues));
    }

    /// <summary>
    /// Evaluate at a CODED design point by converting each factor to its natural value first — the
    /// common case for simulating a design row (the model's won't-match bands must be read in
    /// natural units, since that is what a user measures).
    /// </summary>
    public double EvaluateCoded(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        ArgumentNullException.ThrowIfNull(factors);
        var natural = new Dictionary<string, double>(StringComparer.Ordinal);
        // Pairs coded values with factors by position and stops at the shorter list, so surplus
        // coordinates or factors are ignored.
        for (var i = 0; i < factors.Count && i < codedPoint.Count; i++)
            natural[factors[i].Name] = factors[i].ToNatural(codedPoint[i]) is double d ? d : codedPoint[i];
        return Evaluate(natural);
    }
}
