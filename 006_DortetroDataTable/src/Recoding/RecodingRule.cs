using System.Globalization;
using System.Text.Json.Serialization;

namespace Dortetro.DataTable.Recoding;

/// <summary>
/// Polymorphic single-step transformation of column values. The sealed
/// subclasses serialize with a <c>$type</c> discriminator so a
/// <see cref="RecodingPipeline"/> round-trips through JSON without losing
/// rule identity.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(ValueMapRule), "value-map")]
[JsonDerivedType(typeof(CaseTransformRule), "case-transform")]
[JsonDerivedType(typeof(RegexReplaceRule), "regex-replace")]
[JsonDerivedType(typeof(NumericBinRule), "numeric-bin")]
[JsonDerivedType(typeof(NumericTransformRule), "numeric-transform")]
public abstract class RecodingRule
{
    /// <summary>
    /// Which output projection this rule produces.
    /// </summary>
    [JsonIgnore]
    public abstract RecodingKind OutputKind { get; }

    /// <summary>
    /// Apply the rule to a categorical input value. Returns <c>null</c> when
    /// the rule is defined to drop or pass through that value.
    /// </summary>
    public virtual string? ApplyToString(string? value) => value;

    /// <summary>
    /// Apply the rule to a numeric input value. Returns <c>double.NaN</c>
    /// when the rule is defined to drop the value.
    /// </summary>
    public virtual double ApplyToDouble(double value) => value;

    /// <summary>
    /// Stringify a double for a downstream categorical rule (e.g. when a
    /// numeric series feeds a value-map). The default mirrors the column's
    /// invariant-culture round-trip representation.
    /// </summary>
    public virtual string DoubleToString(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);
}
