namespace ObtaRen.Core.Desirability;

/// <summary>
/// One row of the per-factor ramp cascade (Kuhfeld 2010, Paper 2 §2.11): a
/// factor's coded value, the desirability of its current natural-unit setting,
/// and the preference shape that maps one to the other. A
/// <see cref="RampKind.Quantitative"/> row's <see cref="Shape"/> is a
/// piecewise-linear polyline over [Lower, Upper]; a
/// <see cref="RampKind.Categorical"/> row sets <see cref="IsDiscrete"/> true
/// and carries a single point whose y is the preference of the selected
/// <see cref="ValueLabel"/> — the JMP ramp's "single spike" for a level.
/// </summary>
/// <param name="Name">Factor name.</param>
/// <param name="Kind">Quantitative vs categorical.</param>
/// <param name="Lower">Lower factor bound — left edge of the ramp's x axis.</param>
/// <param name="Upper">Upper factor bound — right edge of the ramp's x axis.</param>
/// <param name="Value">Coded value in [−1, 1] of the current setting.</param>
/// <param name="Desirability">d_i of the current setting in [0, 1]; non-finite for a no-preference row.</param>
/// <param name="Shape">Preference polyline, vertices ascending in factor units. Two-sided (with apex) unless the preference is pinned to an end.</param>
/// <param name="IsDiscrete">True for a categorical factor's level row.</param>
/// <param name="ValueLabel">The categorical level's name; empty for a quantitative row.</param>
public sealed record RampRow(
    string Name,
    RampKind Kind,
    double Lower,
    double Upper,
    double Value,
    double Desirability,
    IReadOnlyList<(double X, double Y)> Shape,
    bool IsDiscrete = false,
    string ValueLabel = "")
{
    /// <summary>
    /// True when the factor carries a desirability preference, i.e. its
    /// <see cref="Desirability"/> is a finite number.
    /// </summary>
    public bool HasPreference => double.IsFinite(Desirability);

    /// <summary>
    /// Normalises a raw x onto the plot's [0, 1] span. A zero-width range
    /// (degenerate bounds passed through <see cref="ContinuousInterval"/>
    /// validation) collapses to the midline rather than dividing by zero.
    /// </summary>
    public double Normalize(double x) =>
        Upper > Lower ? Math.Clamp((x - Lower) / (Upper - Lower), 0.0, 1.0) : 0.5;
}
