using System.Globalization;

namespace Dortetro.DataTable.Recoding;

/// <summary>
/// One bin in a <see cref="NumericBinRule"/>. The label is the categorical
/// output for any value in <c>[Low, High)</c> (last bin is closed at both ends).
/// </summary>
public sealed class BinDefinition
{
    public double Low { get; set; }
    public double High { get; set; }
    public string Label { get; set; } = string.Empty;
}

/// <summary>
/// Maps numeric values to the label of the bin they fall in.
/// Anything outside every bin maps to <see cref="NumericBinRule.OutOfRangeLabel"/>.
/// </summary>
public sealed class NumericBinRule : RecodingRule
{
    /// <summary>
    /// Bins in low-to-high order. The last bin is treated as right-closed so
    /// the column's maximum value lands in a bin.
    /// </summary>
    public List<BinDefinition> Bins { get; set; } = new();

    /// <summary>
    /// Label emitted for input values that fall outside every bin
    /// (NaN inputs, inputs below the lowest <c>Low</c>, inputs above the
    /// highest <c>High</c>).
    /// </summary>
    public string OutOfRangeLabel { get; set; } = "—";

    /// <summary>
    /// Strategy used to *generate* <see cref="Bins"/>. Not used at apply-time.
    /// </summary>
    public BinStrategy Strategy { get; set; }

    /// <summary>
    /// Bin count used by the generator when <see cref="Bins"/> is empty.
    /// </summary>
    public int BinCount { get; set; } = 5;

    public override RecodingKind OutputKind => RecodingKind.Categorical;

    /// <summary>
    /// Bins are checked in list order and the first match wins, which matters if bins overlap.
    /// Example: with [0,10) and [10,20], the value 10 gives the second label, 20 also gives the
    /// second label, and 20.5 gives OutOfRangeLabel.
    /// </summary>
    public override string DoubleToString(double value)
    {
        // With no bins, every value, NaN included, gets OutOfRangeLabel.
        if (double.IsNaN(value) || Bins.Count == 0) return OutOfRangeLabel;
        // Bin order is not checked, so an unsorted list can close a middle bin on the right.
        for (int i = 0; i < Bins.Count; i++)
        {
            var b = Bins[i];
            var inRange = i < Bins.Count - 1
                ? value >= b.Low && value < b.High
                : value >= b.Low && value <= b.High;
            if (inRange) return b.Label;
        }
        return OutOfRangeLabel;
    }

    /// <summary>
    /// Fallback for when the recoding is applied to an already-categorical
    /// input (e.g. this rule sits behind a stringify step). The numeric
    /// representation is parsed back and delegated.
    /// </summary>
    public override string? ApplyToString(string? value)
    {
        // Null stays null, while non-numeric text maps to OutOfRangeLabel.
        if (value is null) return null;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return DoubleToString(d);
        return OutOfRangeLabel;
    }
}

/// <summary>
/// Numeric → numeric transformation, e.g. log-scale or round to N digits.
/// Returns <c>double.NaN</c> for NaN inputs.
/// </summary>
public sealed class NumericTransformRule : RecodingRule
{
    /// <summary>
    /// The meaning depends on Op. Round uses ParamA as digits. Scale computes value*ParamA+ParamB.
    /// Clip keeps the value between ParamA and ParamB. Log uses ParamA as the base.
    /// </summary>
    public NumericOp Op { get; set; }
    public double ParamA { get; set; }
    public double ParamB { get; set; }

    public override RecodingKind OutputKind => RecodingKind.Numeric;

    public override double ApplyToDouble(double value)
    {
        if (double.IsNaN(value)) return double.NaN;
        // Round clamps negative digits to 0 and truncates fractions (2.7 gives 2); more than 15
        // digits throws. Clip throws when ParamA exceeds ParamB. Log with base 10 turns 100 into
        // 2, and a base of 0 or 1 falls back to the natural log. Zero gives -Infinity and
        // negatives give NaN.
        return Op switch
        {
            NumericOp.Round => Math.Round(value, (int)Math.Max(0, ParamA), MidpointRounding.AwayFromZero),
            NumericOp.Scale => value * ParamA + ParamB,
            NumericOp.Clip => Math.Clamp(value, ParamA, ParamB),
            NumericOp.Log => ParamA > 0 && ParamA != 1
                ? Math.Log(value) / Math.Log(ParamA)
                : Math.Log(value),
            _ => value,
        };
    }
}
