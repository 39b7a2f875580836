using System;
using System.Globalization;

namespace Dortetro.Output.Values;

/// <summary>
/// A strongly-typed scalar value carried by an <see cref="OutputRecord"/>.
/// Provided as an alternative to an <c>object?</c> carrier so that
/// downstream formatters do not have to pattern-match over the runtime type.
///
/// Semantics regarding missing values: the factories refuse NaN doubles and
/// null strings and produce <see cref="OutputValue.Missing"/> instead.
/// </summary>
public readonly struct OutputValue : IEquatable<OutputValue>
{
    /// <summary>The "no value" sentinel.</summary>
    public static readonly OutputValue Missing = default;

    /// <summary>
    /// Polarity defaults to SignificantIsGood, so only FromAssumptionPValue produces
    /// SignificantIsBad.
    /// </summary>
    private OutputValue(OutputValueKind kind, double d, long l, string? s, bool b, double alpha, string? hint = null,
        PValuePolarity polarity = PValuePolarity.SignificantIsGood)
    {
        Kind = kind;
        Double = d;
        Long = l;
        String = s;
        Bool = b;
        PValueAlpha = alpha;
        Hint = hint;
        Polarity = polarity;
    }

    /// <summary>Discriminator that tells which of the packed fields is meaningful.</summary>
    public OutputValueKind Kind { get; }

    /// <summary>Backing storage for <see cref="OutputValueKind.Double"/> and <see cref="OutputValueKind.PValue"/>.</summary>
    public double Double { get; }

    /// <summary>Backing storage for <see cref="OutputValueKind.Long"/>.</summary>
    public long Long { get; }

    /// <summary>Backing storage for <see cref="OutputValueKind.String"/>.</summary>
    public string? String { get; }

    /// <summary>Backing storage for <see cref="OutputValueKind.Bool"/>.</summary>
    public bool Bool { get; }

    /// <summary>Significance threshold for <see cref="OutputValueKind.PValue"/>.</summary>
    public double PValueAlpha { get; }

    /// <summary>
    /// Optional human-readable hint attached to the value. Null when no hint applies.
    /// </summary>
    public string? Hint { get; }

    /// <summary>How a significant P-value is judged: good (the baseline) or bad (assumption tests).</summary>
    public PValuePolarity Polarity { get; }

    // ----- Factories -----

    /// <summary>Wraps a double value. NaN collapses to <see cref="Missing"/>.</summary>
    public static OutputValue FromDouble(double value)
    {
        // Only NaN collapses; infinities are kept as Double values. Unused fields stay zero, so
        // equality between two doubles depends only on the number.
        return double.IsNaN(value) ? Missing : new OutputValue(OutputValueKind.Double, value, 0, null, false, 0);
    }

    /// <summary>Wraps a long value. Cannot fail; LongValues are encoded directly.</summary>
    public static OutputValue FromLong(long value)
    {
        // The value is stored in both Long and Double, so the Double copy is inexact past 2^53:
        // 9007199254740993 becomes 9007199254740992 there. Read Long for the exact number.
        return new OutputValue(OutputValueKind.Long, value, value, null, false, 0);
    }

    /// <summary>Wraps a string value. Null collapses to <see cref="Missing"/>.</summary>
    public static OutputValue FromString(string? value)
    {
        // An empty string is kept as a String value; only null collapses.
        return value is null ? Missing : new OutputValue(OutputValueKind.String, 0, 0, value, false, 0);
    }

    /// <summary>Wraps a boolean value. Does not collapse to Missing for false (false is a meaningful value).</summary>
    public static OutputValue FromBool(bool value)
    {
        // false keeps the Bool kind, so IsMissing is false for it.
        return new OutputValue(OutputValueKind.Bool, 0, 0, null, value, 0);
    }

    /// <summary>Wraps a P-value with an explicit alpha threshold. NaN collapses to Missing.</summary>
    public static OutputValue FromPValue(double raw, double alpha = 0.05)
    {
        // Alpha is stored as given without a range check. Polarity takes the constructor default,
        // SignificantIsGood.
        return double.IsNaN(raw) ? Missing : new OutputValue(OutputValueKind.PValue, raw, 0, null, false, alpha);
    }

    /// <summary>
    /// Wraps an assumption-test P-value (e.g. normality or equal-variance tests).
    /// The assumption hypotheses are the inverse of the usual ones:
    /// p &lt; alpha means the assumption is REJECTED, so the value carries
    /// <see cref="PValuePolarity.SignificantIsBad"/>. Distinct from <see cref="FromPValue"/>
    /// so the renderer can colour it by polarity.
    /// </summary>
    public static OutputValue FromAssumptionPValue(double raw, double alpha = 0.05, string? hint = null)
    {
        // This uses the same kind as FromPValue and differs only in polarity. Because equality
        // includes polarity, the same p and alpha from the two factories compare unequal.
        return double.IsNaN(raw) ? Missing : new OutputValue(OutputValueKind.PValue, raw, 0, null, false, alpha, hint, PValuePolarity.SignificantIsBad);
    }

    /// <summary>
    /// Wraps a P-value that should also carry a contextual note.
    /// </summary>
    /// <param name="raw">Raw p-value; NaN collapses to <see cref="Missing"/>.</param>
    /// <param name="alpha">Significance threshold for the verdict.</param>
    /// <param name="hint">Free-form note rendered alongside the formatted p.</param>
    public static OutputValue FromPValueWithWarning(double raw, double alpha, string hint)
    {
        // Polarity stays SignificantIsGood; only the hint differs from FromPValue.
        return double.IsNaN(raw) ? Missing : new OutputValue(OutputValueKind.PValue, raw, 0, null, false, alpha, hint);
    }

    /// <summary>
    /// Wraps a nullable double, collapsing null to <see cref="Missing"/>.
    /// Useful at marshalling boundaries that still speak in nullables.
    /// </summary>
    public static OutputValue FromNullable(double? value)
    {
        // This goes through FromDouble, so a non-null NaN also becomes Missing, the same as null.
        return value.HasValue ? FromDouble(value.Value) : Missing;
    }

    /// <summary>True when the value carries no payload.</summary>
    public bool IsMissing => Kind == OutputValueKind.Missing;

    /// <summary>
    /// Best-effort read back as a double. Only defined for numeric and boolean kinds;
    /// returns false (and sets <paramref name="value"/> to NaN) otherwise.
    /// </summary>
    public bool TryGetDouble(out double value)
    {
        switch (Kind)
        {
            case OutputValueKind.Double:
            case OutputValueKind.PValue:
                value = Double;
                // The factories never store NaN, so every Double or PValue they build reads back
                // as true.
                return !double.IsNaN(value);
            case OutputValueKind.Long:
                value = Long;
                return true;
            case OutputValueKind.Bool:
                // Bool reads back as 1.0 or 0.0, so a numeric formatter treats true like the
                // number one.
                value = Bool ? 1.0 : 0.0;
                return true;
            default:
                value = double.NaN;
                return false;
        }
    }

    /// <inheritdoc />
    public bool Equals(OutputValue other) =>
        Kind == other.Kind &&
        Double.Equals(other.Double) &&
        Long == other.Long &&
        String == other.String &&
        Bool == other.Bool &&
        PValueAlpha.Equals(other.PValueAlpha) &&
        Hint == other.Hint &&
        Polarity == other.Polarity;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is OutputValue other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine((int)Kind, Double, Long, String, Bool, PValueAlpha, Hint, (int)Polarity);

    /// <summary>Value equality, same as <see cref="Equals(OutputValue)"/>.</summary>
    public static bool operator ==(OutputValue left, OutputValue right) => left.Equals(right);

    /// <summary>Negated equality.</summary>
    public static bool operator !=(OutputValue left, OutputValue right) => !left.Equals(right);

    /// <summary>Diagnostic rendering. NOT user-culture friendly; intended for assertions and logs only.</summary>
    public override string ToString()
    {
        // Missing and an empty string both render as "", and alpha, hint and polarity are never
        // printed. Two values that compare unequal can therefore print the same text.
        return Kind switch
        {
            OutputValueKind.Missing => string.Empty,
            OutputValueKind.Double => Double.ToString("G", CultureInfo.InvariantCulture),
            OutputValueKind.Long => Long.ToString(CultureInfo.InvariantCulture),
            OutputValueKind.String => String ?? string.Empty,
            OutputValueKind.PValue => "p=" + Double.ToString("G", CultureInfo.InvariantCulture),
            OutputValueKind.Bool => Bool ? "true" : "false",
            _ => string.Empty
        };
    }
}
