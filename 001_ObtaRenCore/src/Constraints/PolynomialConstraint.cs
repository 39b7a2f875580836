using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// A polynomial constraint of the form <c>f(x) op bound</c>, where <c>f</c> is a
/// multivariate polynomial in the design variables.
/// </summary>
/// <remarks>
/// <para>
/// Unlike a simple limit or a linear expression, a polynomial constraint can carry
/// arbitrary powers and cross-terms.
/// </para>
/// <para>
/// Variables are addressed by factor name, so the term powers and any cross-terms
/// are explicit. Evaluate at a point with either <see cref="IsSatisfied(IReadOnlyList{Double},IReadOnlyList{Factor})"/>
/// (a hard yes / no) or <see cref="Margin(IReadOnlyList{Double},IReadOnlyList{Factor})"/>
/// (how far inside the boundary the point is — positive satisfied, larger further in).
/// </para>
/// </remarks>
public sealed class PolynomialConstraint : IMarginConstraint
{
    /// <summary>
    /// This absolute tolerance widens &lt;= and &gt;= by 1e-9 and makes "=" pass within ±1e-9.
    /// Margin does not apply it, so a point with a margin of -5e-10 still counts as satisfied.
    /// </summary>
    private const double Tol = 1e-9;

    private readonly IReadOnlyList<ConstraintTerm> _terms;

    /// <param name="terms">Collection of monomial terms.</param>
    /// <param name="op">Comparison operator (<c>&lt;=</c>, <c>&gt;=</c>, or <c>=</c>).</param>
    /// <param name="bound">Right-hand side of the comparison.</param>
    /// <param name="display">Human-readable form, used in violation messages and reports.</param>
    /// <param name="space">How the polynomial's variables are expressed. Natural (default) — the
    /// variables are engineering (natural / actual) values, and
    /// <see cref="IsSatisfied(IReadOnlyList{Double},IReadOnlyList{Factor})"/> /
    /// <see cref="Margin(IReadOnlyList{Double},IReadOnlyList{Factor})"/> convert each coordinate to
    /// natural using the matching factor's <c>ToNatural</c> before evaluation; Coded — the variables
    /// are the coded coordinates, used as given.</param>
    public PolynomialConstraint(IReadOnlyList<ConstraintTerm> terms, ComparisonOperator op, double bound, string display, UnitSpace space = UnitSpace.Natural)
    {
        // The term list is stored by reference and is not copied.
        ArgumentNullException.ThrowIfNull(terms);
        ArgumentNullException.ThrowIfNull(display);
        _terms = terms;
        Operator = op;
        Bound = bound;
        Display = display;
        Space = space;
    }

    /// <summary>The polynomial's monomial terms.</summary>
    public IReadOnlyList<ConstraintTerm> Terms => _terms;

    /// <inheritdoc/>
    public ComparisonOperator Operator { get; }

    /// <inheritdoc/>
    public double Bound { get; }

    /// <inheritdoc/>
    public string Display { get; }

    /// <inheritdoc/>
    public UnitSpace Space { get; }

    /// <summary>The maximum total degree of any term (0 when there are no terms).</summary>
    public int Degree => _terms.Count == 0 ? 0 : _terms.Max(t => t.Degree);

    /// <inheritdoc/>
    public bool IsSatisfied(IReadOnlyList<double> codedPoint, IReadOnlyList<Factor> factors) => Operator switch
    {
        ComparisonOperator.LessOrEqual => Value(codedPoint, factors) <= Bound + Tol,
        ComparisonOperator.GreaterOrEqual => Value(codedPoint, factors) >= Bound - Tol,
        _ => Math.Abs(Value(codedPoint, factors) - Bound) <= Tol,
    };

    /// <inheritdoc/>
    public double Margin(IReadOnlyList<double> point, IReadOnlyList<Factor> factors)
    {
        double v = Value(point, factors);
        // The margin is positive when the point satisfies the limit and negative when it violates
        // it. For "=" it is never positive: a value 0.3 from the bound gives -0.3.
        return Operator switch
        {
            ComparisonOperator.LessOrEqual => Bound - v,
            ComparisonOperator.GreaterOrEqual => v - Bound,
            _ => -Math.Abs(v - Bound),
        };
    }

    // Evaluate the polynomial at a point. Each coordinate is keyed by its factor's name; for a Natural constraint it is
    // first converted with the factor's ToNatural (falling back to the coded value when that yields no number).
    private double Value(IReadOnlyList<double> point, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(factors);

        var values = new Dictionary<string, double>(StringComparer.Ordinal);

        // Factors and coordinates are paired by position, and the loop stops at the shorter list.
        // Any extra coordinates or factors are ignored, so a name missing from the map is left to
        // ConstraintTerm.Evaluate.
        for (int i = 0; i < factors.Count && i < point.Count; i++)
        {
            // For a Natural constraint the coordinate is passed through ToNatural; when that gives
            // no number, the coded value is used unchanged rather than failing.
            values[factors[i].Name] = Space == UnitSpace.Natural
                ? (factors[i].ToNatural(point[i]) is double d ? d : point[i])
                : point[i];
        }

        return _terms.Sum(t => t.Evaluate(values));
    }
}

internal sealed class Polynomial
{
    private readonly Dictionary<string, ConstraintTerm> _terms = new(StringComparer.Ordinal);

    public static Polynomial Constant(double value)
    {
        var p = new Polynomial();
        p.AddTerm(new Dictionary<string, int>(StringComparer.Ordinal), value);
        return p;
    }

    public static Polynomial Variable(string name)
    {
        var p = new Polynomial();
        p.AddTerm(new Dictionary<string, int>(StringComparer.Ordinal) { [name] = 1 }, 1.0);
        return p;
    }

    public int Degree => _terms.Count == 0 ? 0 : _terms.Values.Max(t => t.Degree);

    public double ConstantPart => _terms.Values
        .Where(t => t.Powers.Count == 0)
        .Sum(t => t.Coefficient);

    public IReadOnlyList<ConstraintTerm> VariableTerms => _terms.Values
        .Where(t => t.Powers.Count > 0 && Math.Abs(t.Coefficient) > 1e-15)
        .ToList();

    public IReadOnlyDictionary<string, double> LinearCoefficients => VariableTerms
        .ToDictionary(t => t.Powers.Keys.First(), t => t.Coefficient, StringComparer.Ordinal);

    public IEnumerable<string> Names => _terms.Values
        .SelectMany(t => t.Powers.Keys)
        .Distinct(StringComparer.Ordinal);

    public Polynomial Add(Polynomial other)
    {
        var result = new Polynomial();

        foreach (var term in _terms.Values.Concat(other._terms.Values))
        {
            result.AddTerm(term.Powers, term.Coefficient);
        }

        return result;
    }

    public Polynomial Scale(double factor)
    {
        var result = new Polynomial();

        foreach (var term in _terms.Values)
        {
            result.AddTerm(term.Powers, term.Coefficient * factor);
        }

        return result;
    }

    public Polynomial Multiply(Polynomial other)
    {
        var result = new Polynomial();

        foreach (var left in _terms.Values)
        {
            foreach (var right in other._terms.Values)
            {
                // Each product term gets a fresh copy of the left powers, so adding exponents
                // never changes a stored term. For example, (x^1*y^1)·(x^2) gives x^3*y^1.
                var powers = new Dictionary<string, int>(left.Powers, StringComparer.Ordinal);

                foreach (var (name, exponent) in right.Powers)
                {
                    powers[name] = powers.GetValueOrDefault(name) + exponent;
                }

                result.AddTerm(powers, left.Coefficient * right.Coefficient);
            }
        }

        return result;
    }

    public Polynomial Pow(int exponent)
    {
        // The loop starts from the constant 1, so exponent 0 gives 1 and a negative exponent also
        // gives 1, because the loop never runs.
        var result = Constant(1.0);

        for (int i = 0; i < exponent; i++)
        {
            result = result.Multiply(this);
        }

        return result;
    }

    public bool TryAsConstant(out double value)
    {
        value = ConstantPart;
        // Any term with variables and a coefficient above 1e-15 in magnitude makes this false. The
        // out value is still the summed constant part either way.
        return VariableTerms.Count == 0;
    }

    private void AddTerm(IReadOnlyDictionary<string, int> powers, double coefficient)
    {
        // Zero exponents are dropped, so x^0*y^1 and y^1 share the key "y^1", and a term whose
        // powers are all zero becomes the constant term with key "".
        var normalized = powers
            .Where(kv => kv.Value != 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        // Terms are keyed by their sorted power list (e.g. "x^2*y^1"); like terms combine their coefficients.
        var key = string.Join("*", normalized
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}^{kv.Value}"));

        // Like terms merge by adding coefficients, so a term can be left with a zero coefficient
        // instead of being removed. VariableTerms filters such near-zero terms out, but Degree and
        // Names still count them.
        _terms[key] = _terms.TryGetValue(key, out var existing)
            ? existing with { Coefficient = existing.Coefficient + coefficient }
            : new ConstraintTerm(normalized, coefficient);
    }
}
