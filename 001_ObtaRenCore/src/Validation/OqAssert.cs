using System.Globalization;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Assertion helper for OQ checks: rich "erwartet/erhalten" failure messages, pure and
/// deterministic (no I/O, no clock). Scalar close + int/string equal.
/// </summary>
public static class OqAssert
{
    /// <summary>
    /// Asserts <paramref name="actual"/> is within <paramref name="tolerance"/> of
    /// <paramref name="expected"/>. NaN actuals fail. Throws
    /// <see cref="OqDeviationException"/> otherwise.
    /// </summary>
    public static void Close(double actual, double expected, double tolerance, string what)
    {
        var delta = Math.Abs(actual - expected);
        // Explicit NaN test is needed because any comparison with NaN is false, so "delta >
        // tolerance" alone would let a NaN actual pass; a NaN or infinite expected value is not
        // caught here.
        if (double.IsNaN(actual) || delta > tolerance)
        {
            // G9 gives enough digits to show differences near 1e-9, e.g. expected 0.012345678 vs
            // 0.012345691; invariant culture keeps the decimal point stable regardless of machine
            // locale.
            throw new OqDeviationException(Format(what, expected.ToString("G9", CultureInfo.InvariantCulture),
                actual.ToString("G9", CultureInfo.InvariantCulture),
                "|Δ| = " + delta.ToString("G3", CultureInfo.InvariantCulture) +
                " > " + tolerance.ToString("G3", CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>Asserts two long integers are exactly equal (e.g. residual-DoF counts).</summary>
    public static void Equal(long actual, long expected, string what)
    {
        if (actual != expected)
        {
            throw new OqDeviationException(Format(what, expected.ToString(CultureInfo.InvariantCulture),
                actual.ToString(CultureInfo.InvariantCulture), "exakte Gleichheit gefordert"));
        }
    }

    /// <summary>Asserts two strings are exactly equal (ordinal). Throws otherwise.</summary>
    public static void Equal(string actual, string expected, string what)
    {
        // Ordinal comparison ignores culture, so case and accent differences always count as a
        // deviation.
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new OqDeviationException(Format(what, expected, actual, "exakte Gleichheit gefordert"));
        }
    }

    /// <summary>Asserts a boolean condition holds. Throws if false.</summary>
    public static void True(bool condition, string what)
    {
        if (!condition)
        {
            throw new OqDeviationException(what + ": Bedingung nicht erfüllt.");
        }
    }

    /// <summary>
    /// Asserts two value lists have equal length and each element pair is within tolerance
    /// (e.g. effect estimates). Throws on length mismatch or out-of-tolerance element.
    /// </summary>
    public static void AllClose(IReadOnlyList<double> actual, IReadOnlyList<double> expected,
        double tolerance, string what)
    {
        // Length is checked first so the loop below can index expected safely; a mismatch reports
        // via the "(Länge)" label before any element.
        Equal(actual.Count, expected.Count, what + " (Länge)");
        for (var i = 0; i < actual.Count; i++)
        {
            // Stops at the first out-of-tolerance element; the index in the label, e.g.
            // "effects[3]", identifies it.
            Close(actual[i], expected[i], tolerance, $"{what}[{i}]");
        }
    }

    private static string Format(string what, string expected, string actual, string detail)
        => $"{what}: erwartet {expected}, erhalten {actual} ({detail}).";
}
