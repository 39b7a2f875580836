/*
 * Passing–Bablok output: slope and intercept with confidence bounds, plus a CUSUM linearity
 * statistic; CUSUMPValue starts as NaN, so an unset value reads NaN.
 */
namespace Dortetro.Analysis.BlandAltman;

public class PassingBablokResult
{
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double SlopeCILower { get; set; }
    public double SlopeCIUpper { get; set; }
    public double InterceptCILower { get; set; }
    public double InterceptCIUpper { get; set; }
    public double CUSUMStat { get; set; }
    public double CUSUMPValue { get; set; } = double.NaN;
    public bool LinearityHolds { get; set; }
}
