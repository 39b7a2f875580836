namespace ObtaRen.Core.Analysis;

/// <summary>
/// A response over a three-component mixture simplex, sampled on a triangular grid of
/// <see cref="Resolution"/> steps per edge: the vertex (ct, dk) with ct + dk ≤ Resolution. A
/// negative <see cref="Margin"/> marks a vertex that violates the constraints.
/// </summary>
public sealed class TernarySurfaceData
{
    private readonly double[,] _values;
    private readonly double[,]? _margins;

    /// <param name="resolution">Grid steps per simplex edge (at least 1).</param>
    /// <param name="values">Values [ct, dk], at least (resolution + 1)², read where ct + dk ≤ resolution.</param>
    /// <param name="margins">Constraint margins laid out like the values, or null when all vertices are feasible.</param>
    /// <param name="pseudo">True when the axes are pseudo-components.</param>
    public TernarySurfaceData(int resolution, double[,] values, double[,]? margins = null, bool pseudo = false)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (resolution < 1)
            throw new ArgumentOutOfRangeException(nameof(resolution), "At least one grid step is needed.");
        if (values.GetLength(0) <= resolution || values.GetLength(1) <= resolution)
            throw new ArgumentException("The value grid is smaller than the resolution.", nameof(values));
        if (margins is not null && (margins.GetLength(0) <= resolution || margins.GetLength(1) <= resolution))
            throw new ArgumentException("The margin grid is smaller than the resolution.", nameof(margins));

        Resolution = resolution;
        Pseudo = pseudo;
        _values = values;
        _margins = margins;

        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        for (int ct = 0; ct <= resolution; ct++)
        {
            for (int dk = 0; ct + dk <= resolution; dk++)
            {
                double v = values[ct, dk];
                if (double.IsFinite(v))
                {
                    min = Math.Min(min, v);
                    max = Math.Max(max, v);
                }
                if (margins is not null && margins[ct, dk] < 0)
                    HasInfeasible = true;
            }
        }
        Min = double.IsFinite(min) ? min : 0;
        Max = double.IsFinite(max) ? max : 0;
    }

    public int Resolution { get; }

    /// <summary>The smallest finite value on the grid.</summary>
    public double Min { get; }

    /// <summary>The largest finite value on the grid.</summary>
    public double Max { get; }

    public bool Pseudo { get; }

    /// <summary>True when some grid vertex violates the constraints.</summary>
    public bool HasInfeasible { get; }

    public double Value(int ct, int dk) => _values[ct, dk];

    /// <summary>The constraint margin at a vertex: positive inside, negative outside.</summary>
    public double Margin(int ct, int dk) => _margins?[ct, dk] ?? double.PositiveInfinity;
}
