namespace Dortetro.Analysis.ClusterValidation;

/// <summary>The 2×2 classification counts of a binary classifier at one threshold.</summary>
public class OperatingPointResult
{
    public double Threshold { get; set; }
    public int TruePositives { get; set; }
    public int FalsePositives { get; set; }
    public int TrueNegatives { get; set; }
    public int FalseNegatives { get; set; }
}
