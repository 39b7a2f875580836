namespace ObtaRen.Core.Constraints;

/// <summary>
/// One monomial of a polynomial: <c>Coefficient · Π name^power</c>. An empty power map is the
/// constant term.
/// </summary>
/// <param name="Powers">Exponent per variable name.</param>
/// <param name="Coefficient">The term's coefficient.</param>
public sealed record ConstraintTerm(IReadOnlyDictionary<string, int> Powers, double Coefficient)
{
    /// <summary>The total degree: the sum of the exponents.</summary>
    public int Degree => Powers.Values.Sum();

    /// <summary>The term's value at a point; every variable of the term must be in <paramref name="values"/>.</summary>
    public double Evaluate(IReadOnlyDictionary<string, double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        double result = Coefficient;
        foreach (var (name, power) in Powers)
        {
            if (!values.TryGetValue(name, out var value))
                throw new KeyNotFoundException($"No value for variable '{name}'.");
            result *= Math.Pow(value, power);
        }
        return result;
    }
}
