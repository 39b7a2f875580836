namespace ObtaRen.Core.Models;

/// <summary>
/// A fitted polynomial model: a <see cref="ModelSpec"/> plus one coefficient
/// per column of its expanded design matrix (intercept first when present).
/// <para>
/// Coefficients map one-to-one onto <see cref="ModelSpec.Expand"/> columns.
/// </para>
/// </summary>
public sealed class PolynomialModel
{
    private readonly double[] _coefficients;

    /// <summary>Creates a model. <paramref name="coefficients"/> must have exactly <see cref="ModelSpec.ParameterCount"/> entries.</summary>
    public PolynomialModel(ModelSpec spec, IReadOnlyList<double> coefficients)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(coefficients);
        // The count must match exactly, since Evaluate multiplies coefficient j with column j of
        // the expanded row.
        if (coefficients.Count != spec.ParameterCount)
            throw new ArgumentException(
                $"Expected {spec.ParameterCount} coefficients (intercept + terms) but got {coefficients.Count}.",
                nameof(coefficients));
        Spec = spec;
        // The copy keeps later changes to the caller's list from altering the stored coefficients.
        _coefficients = coefficients.ToArrayCopy();
    }

    /// <summary>The model structure whose columns the coefficients belong to.</summary>
    public ModelSpec Spec { get; }

    /// <summary>Coefficients in the same column order as <see cref="ModelSpec.Expand"/>.</summary>
    public IReadOnlyList<double> Coefficients => _coefficients;

    /// <summary>Predicted response for a coded point.</summary>
    public double Evaluate(IReadOnlyList<double> codedPoint)
    {
        var row = Spec.Expand(codedPoint);
        double y = 0;
        // A linear model: the prediction is the dot product of the expanded row and the
        // coefficients, e.g. row {1, 0.5} with coefficients {2, 4} gives 4.
        for (int j = 0; j < row.Length; j++) y += row[j] * _coefficients[j];
        return y;
    }
}

/// <summary>Small helpers for defensive coefficient copies.</summary>
internal static class ListCopyExtensions
{
    public static double[] ToArrayCopy(this IReadOnlyList<double> source)
    {
        var copy = new double[source.Count];
        for (int i = 0; i < source.Count; i++) copy[i] = source[i];
        return copy;
    }
}
