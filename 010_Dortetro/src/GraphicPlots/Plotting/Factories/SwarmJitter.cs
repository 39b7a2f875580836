namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Deterministic horizontal jitter for a beeswarm point plot: maps a row's index to a stable
/// offset so each row keeps the same x position across redraws (no animated re-layout) — a pure
/// function of the row index. A fixed integer hash is used instead of a random generator so the
/// output is reproducible across environments.
/// </summary>
public static class SwarmJitter
{
    /// <summary>Half-width of the horizontal jitter band, in categorical units (a full column
    /// slot is 1.0, centered on the integer category position; the jitter spans
    /// <c>[center - HalfWidth, center + HalfWidth]</c>, i.e. 0.8 wide).</summary>
    public const double HalfWidth = 0.4;

    /// <summary>Deterministic jitter in <c>[-HalfWidth, +HalfWidth]</c> from a row's index — a
    /// stable per-row offset, so each row keeps the same x position across redraws (no animated
    /// re-layout; a pure function of the row).</summary>
    public static double Offset(int rowIndex)
    {
        // Multiplying wraps on overflow; unchecked keeps it from throwing in a checked build.
        int h = unchecked(rowIndex * unchecked((int)0x9E3779B1)); // Knuth multiplicative hash
        h ^= (int)((uint)h >> 15);
        h = unchecked(h * unchecked((int)0x85EBCA77));
        // The low 24 bits divided by 2^24 give u in [0, 1), so the offset stays in [-0.4, 0.4).
        double u = ((uint)(h ^ (int)((uint)h >> 13)) & 0xFFFFFF) / 16777216.0;
        return (u - 0.5) * (HalfWidth * 2.0);
    }
}
