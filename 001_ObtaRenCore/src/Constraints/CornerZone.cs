namespace ObtaRen.Core.Constraints;

/// <summary>
/// Eén zone aan het lage of hoge uiteinde van een factorbereik.
/// </summary>
public sealed record CornerZone(double Min, double Max, double Share, bool AtHighEnd) {
    /// <summary>
    /// Maakt een zone die <paramref name="share"/> (begrensd tot 0..1) van de breedte van het bereik beslaat,
    /// vanaf het lage of het hoge uiteinde.
    /// </summary>
    public static CornerZone For(double rangeMin, double rangeMax, double share, bool atHighEnd) {
        // Clamping keeps the zone from extending past the range.
        double share01 = Math.Clamp(share, 0.0, 1.0);
        // Example: range 0..10 with share 0.25 gives width 2.5, so the high zone is 7.5..10.
        double width = Math.Abs(rangeMax - rangeMin) * share01;
        return atHighEnd
            ? new CornerZone(rangeMax - width, rangeMax, share01, AtHighEnd: true)
            : new CornerZone(rangeMin, rangeMin + width, share01, AtHighEnd: false);
    }

    /// <summary>
    /// Test of <paramref name="value"/> binnen deze zone valt, met een kleine tolerantie.
    /// </summary>
    public bool Contains(double value) => value >= Min - Tol && value <= Max + Tol;

    /// <summary>
    /// Lets boundary values count as inside despite rounding in the computed edge.
    /// </summary>
    private const double Tol = 1e-9;
}
