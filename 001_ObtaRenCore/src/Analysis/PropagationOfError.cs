using ObtaRen.Core.Factors;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// First-order delta-method propagation of per-factor control uncertainty
/// through a fitted response model: one operating point, one number.
/// </summary>
/// <remarks>
/// <para>
/// For the fitted model at a point <b>x</b>, the output standard deviation implied by the
/// stated per-factor control spreads is
/// <c>Var[f(x)] = Σ<sub>i</sub> (∂f/∂x<sub>i</sub>)² σ<sub>i</sub>² + s²</c>
/// where σ<sub>i</sub> is each factor's spread and <c>s</c> is the residual standard deviation.
/// </para>
/// <para>
/// Slopes are central differences of the prediction (<see cref="RsmModelFit.Predict"/>)
/// clamped to the coded range. For a mixture component the slope is read over its REACHABLE
/// leg, with the other components rebalanced.
/// </para>
/// </remarks>
public sealed class PropagationOfError
{
    /// <summary>Central-difference step in coded units.</summary>
    private const double Step = 0.0001;

    private readonly RsmModelFit _fit;
    private readonly IReadOnlyList<Factor> _factors;
    /// <summary>Per-factor σ, aligned with the factors (0 where there is no finite, positive spread).</summary>
    private readonly double[] _sigma;
    /// <summary>Indices of the mixture components — empty for a crossed design.</summary>
    private readonly IReadOnlyList<int> _components;

    /// <summary>
    /// Builds the propagator over a fitted response and the design's factors with their
    /// control spreads.
    /// </summary>
    /// <param name="fit">The fitted response.</param>
    /// <param name="factors">The design's factors in coded order.</param>
    /// <param name="variation">Per-factor spreads; absent factors carry no input spread.</param>
    /// <param name="residualStandardDeviation">Explicit residual sigma. Null falls back to the fit's RMS error.</param>
    public PropagationOfError(
        RsmModelFit fit,
        IReadOnlyList<Factor> factors,
        IReadOnlyList<FactorVariation> variation,
        double? residualStandardDeviation = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(variation);
        _fit = fit;
        _factors = factors;
        _components = MixtureBlend.ComponentIndices(factors);
        // ToDictionary throws on two variations with the same factor name, and names are matched
        // case-sensitively.
        Dictionary<string, double> byName = variation.ToDictionary(
            v => v.FactorName, v => v.Spread, StringComparer.Ordinal);
        // A missing, zero, negative, NaN or infinite spread becomes 0, and At then skips that
        // factor.
        _sigma = factors.Select(f =>
                byName.TryGetValue(f.Name, out double s) && double.IsFinite(s) && s > 0 ? s : 0d)
            .ToArray();
        // A non-finite or non-positive residual, given or taken from the fit, counts as no
        // residual term.
        double residual = residualStandardDeviation ?? fit.RootMeanSquareError;
        // An explicit residual sigma wins; the fit's RMS error is the fallback.
        ResidualStandardDeviation = double.IsFinite(residual) && residual > 0 ? residual : 0d;
    }

    /// <summary>The residual standard deviation s used (the fit's RMS error, or the override).</summary>
    public double ResidualStandardDeviation { get; }

    /// <summary>
    /// The direction a mixture move keeps the blend going — LEFT (toward Min) or RIGHT
    /// (toward Max).
    /// </summary>
    public MixtureDirection Direction { get; set; }

    /// <summary>Whether any factor carries a finite, positive spread to propagate.</summary>
    public bool HasInputVariation => _sigma.Any(s => s > 0);

    /// <summary>
    /// The response standard deviation propagated to <paramref name="coded"/>
    /// (one value per factor, in coded order). Always at least the residual standard deviation.
    /// </summary>
    public double At(IReadOnlyList<double> coded)
    {
        ArgumentNullException.ThrowIfNull(coded);
        double variance = ResidualStandardDeviation * ResidualStandardDeviation;
        // Zero-spread factors are skipped, so their slopes are never evaluated.
        for (int i = 0; i < _factors.Count && i < _sigma.Length; i++)
        {
            if (_sigma[i] <= 0)
            {
                continue;
            }
            double slope = Slope(coded, i);
            variance += slope * slope * _sigma[i] * _sigma[i];
        }
        // With s = 1, slope 2 and sigma 0.5, the variance is 1 + 4 * 0.25 = 2 and the result is
        // about 1.414.
        return Math.Sqrt(variance);
    }

    /// <summary>One factor's central-difference slope at <paramref name="coded"/>, step clamped to the factor's range.</summary>
    private double Slope(IReadOnlyList<double> coded, int index)
    {
        // A component's slope has to move the whole blend, because changing one proportion alone
        // would leave the point off the simplex.
        bool isComponent = _components.Count > 0 && _components.Contains(index);
        double lo, hi;
        if (!isComponent)
        {
            lo = _factors[index].CodedMin;
            hi = _factors[index].CodedMax;
        }
        else
        {
            (lo, hi) = MixtureBlend.ReachableRange(coded, _factors, _components,
                index, Direction);
        }
        double center = coded[index];
        // Near an edge the step becomes one-sided: at center 1 with max 1 the difference runs over
        // [0.9999, 1], so the step stays inside the fitted range.
        double low = Math.Max(lo, center - Step);
        double high = Math.Min(hi, center + Step);
        // A leg of near-zero width, such as a component pinned by the others, has no measurable
        // slope and adds nothing.
        if (high - low < 1e-12)
        {
            return 0;
        }
        return (PredictAt(high) - PredictAt(low)) / (high - low);

        double PredictAt(double value)
        {
            if (isComponent)
            {
                return _fit.Predict(MixtureBlend.Rebalance(coded, _factors, _components,
                    index, value, Direction));
            }
            // The probe is a copy, so the caller's point is not changed.
            double[] probe = coded.ToArray();
            probe[index] = value;
            return _fit.Predict(probe);
        }
    }
}
