namespace Dortetro.Analysis.ClusterValidation;

/// <summary>Ein Punkt auf der Validierungs-Kurve (z.B. Accuracy vs. K oder vs. Cut-Distance).</summary>
public sealed class ClusterValidationSweepEntry
{
    public int K { get; init; }
    public double CutDistance { get; init; }
    public double AdjustedRandIndex { get; init; }
    public double NormalizedMutualInformation { get; init; }
    public double Purity { get; init; }
    public double Accuracy { get; init; }
}
