using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;

namespace Dortetro.Analysis.NormalDistributionTests;

public class NormalDistributionTestParameter
{
    public double[] Residuals { get; set; }
    /// <summary>
    /// Not read by NormalDistributionTestComputation, which uses 0.05.
    /// </summary>
    public double Alpha { get; set; }
}
