/*
 * One flagged observation: its index, mean, difference and z-score.
 */
namespace Dortetro.Analysis.BlandAltman;

public class OutlierEntry
{
    public int Index { get; set; }
    public double MeanValue { get; set; }
    public double Difference { get; set; }
    public double ZScore { get; set; }
}
