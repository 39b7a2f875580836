using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// The mixture axis: keep the composition on the simplex. A component on a
/// mixture axis never moves alone — raising one lowers another, which is the
/// whole meaning of a blend. The trace plot drives a blend through this one
/// rule.
/// </summary>
public static class MixtureBlend
{
    private const double Tol = 1e-12;

    /// <summary>Coded indices of the mixture components, in factor order.</summary>
    public static IReadOnlyList<int> ComponentIndices(IReadOnlyList<Factor>? factors)
    {
        if (factors is null) { return Array.Empty<int>(); }
        var idx = new List<int>();
        for (int i = 0; i < factors.Count; i++) { if (factors[i] is MixtureComponent) { idx.Add(i); } }
        // A single component cannot be rebalanced against anything, so fewer than two counts as no
        // mixture at all and callers see an empty list.
        return idx.Count >= 2 ? idx : Array.Empty<int>();
    }

    /// <summary>The coded sub-range <paramref name="moved"/> may reach while
    /// the blend stays feasible: downwards it gives up at most its own
    /// headroom to its lower bound and at most the room the others leave
    /// below their upper bounds; upwards it takes at most what the others
    /// may release.</summary>
    public static (double Lo, double Hi) ReachableRange(IReadOnlyList<double> blend,
                                                        IReadOnlyList<Factor> factors,
                                                        IReadOnlyList<int> componentIndices,
                                                        int moved,
                                                        MixtureDirection direction = MixtureDirection.Piepel)
    {
        ArgumentNullException.ThrowIfNull(blend); ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(componentIndices);

        // A non-mixture factor, or a component outside the given index set, moves freely across
        // its whole coded range.
        if (factors[moved] is not MixtureComponent mc || !componentIndices.Contains(moved))
        { return (factors[moved].CodedMin, factors[moved].CodedMax); }

        var others = componentIndices.Where(i => i != moved).ToList();
        double v = blend[moved];

        // What the others may release: their summed free headroom under the
        // default rule, a proportional release otherwise.
        double frac = direction == MixtureDirection.Piepel
            ? others.Sum(i => Free(blend, factors, i))
            : ProportionalHeadroom(blend, factors, others);
        double headroomRoom = Math.Max(0, v - mc.Lower);                 // gives up its own headroom
        double roomOthers   = others.Sum(i => Room(blend, factors, i));  // takes their room
        // Lowering this component is limited both by its own lower bound and by how much the
        // others can absorb below their upper bounds; for example v = 0.5, lower 0.2 and partner
        // room 0.1 give lo = 0.4.
        double lo = v - Math.Min(headroomRoom, roomOthers);
        double hi = Math.Min(mc.Upper, v + Math.Max(0, frac));
        // When bounds are infeasible for the current blend, lo can exceed hi; the component is
        // then pinned at its current value instead of returning an inverted range.
        return lo <= hi ? (lo, hi) : (v, v);                             // clamped blend is pinned
    }

    /// <summary>Set <paramref name="moved"/> to <paramref name="value"/> and
    /// give the difference back proportionally across the mixture
    /// components — by release weight when the others give up mass, by room
    /// when they take it up — then hand any residue to the largest partner
    /// so the blend sums to 1. Non-mixture coordinates are left untouched.
    /// The returned value may be clamped into <see cref="ReachableRange"/>.</summary>
    public static double[] Rebalance(IReadOnlyList<double> blend, IReadOnlyList<Factor> factors,
                                     IReadOnlyList<int> componentIndices, int moved, double value,
                                     MixtureDirection direction = MixtureDirection.Piepel)
    {
        ArgumentNullException.ThrowIfNull(blend);
        var result = blend.ToArray();

        if (factors[moved] is not MixtureComponent || !componentIndices.Contains(moved))
        { result[moved] = factors[moved].SnapCoded(value); return result; }

        var (reachLo, reachHi) = ReachableRange(blend, factors, componentIndices, moved, direction);
        // Clamping first keeps the partners' redistribution within what they can actually release
        // or absorb.
        double clamped = Math.Clamp(value, reachLo, reachHi);
        double delta = clamped - blend[moved];     // uptake taken (+), given back (-)
        result[moved] = clamped;
        // A move below the tolerance returns the blend unchanged, avoiding a division by a
        // near-zero weight sum.
        if (Math.Abs(delta) < Tol) { return result; }

        var others = componentIndices.Where(i => i != moved).ToList();

        // Partners give up mass by their release weight and take it up by
        // their room below the upper bound.
        var weight = others.ToDictionary(i => i, i =>
            delta > 0
                ? ReleaseWeight(blend, factors, i, direction)
                : Room(blend, factors, i));

        double weightSum = weight.Values.Sum();
        // With no partner able to give or take, the moved component is restored so the blend still
        // sums as before.
        if (weightSum <= Tol)                       // nothing left / no room to give
        { result[moved] = blend[moved]; return result; }

        foreach (int i in others)
        { result[i] = blend[i] - delta * weight[i] / weightSum; }

        // Hand any residue to the largest component among this one's
        // partners, so the blend sums to 1.
        double drift = 1 - result.Where((_, i) => componentIndices.Contains(i)).Sum();
        if (Math.Abs(drift) > Tol)
        { int g = others.OrderByDescending(i => result[i]).First(); result[g] += drift; }

        return result;
    }

    /// <summary>Free headroom of a coded component (0 for non-mixture).</summary>
    private static double Free(IReadOnlyList<double> blend, IReadOnlyList<Factor> factors, int i)
        => factors[i] is MixtureComponent mc ? Math.Max(0, blend[i] - mc.Lower) : 0;

    private static double Room(IReadOnlyList<double> blend, IReadOnlyList<Factor> factors, int i)
        => factors[i] is MixtureComponent mc ? Math.Max(0, mc.Upper - blend[i]) : 0;

    /// <summary>Release weight of a partner: its free headroom under the
    /// default rule, its own share of the blend under the others.</summary>
    private static double ReleaseWeight(IReadOnlyList<double> blend, IReadOnlyList<Factor> factors,
                                        int i, MixtureDirection direction)
        => direction != MixtureDirection.Piepel ? Math.Max(0, blend[i]) : Free(blend, factors, i);

    /// <summary>Fraction of the interval a move in one coordinate may cover
    /// without any partner being driven past its own fractional headroom.</summary>
    private static double ProportionalHeadroom(IReadOnlyList<double> blend, IReadOnlyList<Factor> factors,
                                               IReadOnlyList<int> others)
    {
        double total = others.Sum(i => Math.Max(0, blend[i]));
        // With all partners at zero or below, nothing can be released proportionally.
        if (total <= Tol) { return 0; }
        double min = double.PositiveInfinity;
        foreach (int i in others)
        {
            double share = Math.Max(0, blend[i]) / total;
            // Each partner with a positive share limits the move to free/share, the total move at
            // which that partner would reach its lower bound; the smallest such limit wins.
            if (!(share <= Tol)) { min = Math.Min(min, Free(blend, factors, i) / share); }
        }
        // If no partner had a share above the tolerance, the summed blend of the partners is the
        // bound.
        return double.IsFinite(min) ? min : total;
    }
}
