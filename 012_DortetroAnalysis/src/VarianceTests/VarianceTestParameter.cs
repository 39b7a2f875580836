namespace Dortetro.Analysis.VarianceTests;

/// <summary>
/// Represents parameters required for ANOVA homogeneity of variance verification.
/// </summary>
public class VarianceTestParameter
{
    public double Alpha { get; set; }
    /// <summary>
    /// Each inner array holds one group's observations.
    /// </summary>
    public double[][]? GroupArrays { get; set; }

    /// <summary>
    /// Parameterless constructor for initializer or serializer use; both properties then keep their
    /// defaults.
    /// </summary>
    public VarianceTestParameter() { }

    public VarianceTestParameter(double alpha, double[][] groupArrays)
    {
        Alpha = alpha;
        GroupArrays = groupArrays;
    }
}
