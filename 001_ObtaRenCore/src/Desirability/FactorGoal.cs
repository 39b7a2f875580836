/*
 * Holds one mixture component's goal settings as an immutable record. Its constructor and matching
 * Deconstruct let it be built and unpacked positionally, and with-expressions can change any
 * property through its init accessors.
 */
namespace ObtaRen.Core.Desirability;

/// <summary>
/// Goal and weighting for one component in mixture desirability optimization.
/// </summary>
public sealed record FactorGoal
{
    /// <summary>
    /// Stores every argument without checking it. Bounds default to NaN, which compares false
    /// against any number, and Target defaults to null. Weights and importance default to 1.0.
    /// </summary>
    public FactorGoal(
        string FactorName,
        FactorGoalKind Kind = FactorGoalKind.InRange,
        double Lower = double.NaN,
        double Upper = double.NaN,
        double? Target = null,
        double WeightS = 1.0,
        double WeightT = 1.0,
        double Importance = 1.0)
    {
        this.FactorName = FactorName;
        this.Kind = Kind;
        this.Lower = Lower;
        this.Upper = Upper;
        this.Target = Target;
        this.WeightS = WeightS;
        this.WeightT = WeightT;
        this.Importance = Importance;
    }

    public string FactorName { get; init; }
    public FactorGoalKind Kind { get; init; }
    public double Lower { get; init; }
    public double Upper { get; init; }
    public double? Target { get; init; }
    public double WeightS { get; init; }
    public double WeightT { get; init; }
    public double Importance { get; init; }

    /// <summary>
    /// True for every kind except None.
    /// </summary>
    public bool ContributesToOverall => Kind != FactorGoalKind.None;

    /// <summary>
    /// Returns the eight values in constructor order, so positional patterns and tuple
    /// deconstruction line up with the constructor's parameters.
    /// </summary>
    public void Deconstruct(
        out string FactorName,
        out FactorGoalKind Kind,
        out double Lower,
        out double Upper,
        out double? Target,
        out double WeightS,
        out double WeightT,
        out double Importance)
    {
        FactorName = this.FactorName;
        Kind = this.Kind;
        Lower = this.Lower;
        Upper = this.Upper;
        Target = this.Target;
        WeightS = this.WeightS;
        WeightT = this.WeightT;
        Importance = this.Importance;
    }
}
