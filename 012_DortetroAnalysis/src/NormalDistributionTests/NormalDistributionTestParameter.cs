using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;

namespace Dortetro.Analysis.NormalDistributionTests;

public class NormalDistributionTestParameter
{
    public double[] Residuals { get; set; }
    /// <summary>
    /// Significance level NormalDistributionTestComputation judges each test against.
    /// </summary>
    public double Alpha { get; set; }
}
