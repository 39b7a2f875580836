/*
 * Agreement statistics for one pair of named methods: bias, spread of differences, limits of
 * agreement, ICC and CCC.
 */
namespace Dortetro.Analysis.BlandAltman;

public class PairwiseBAEntry
{
    public string MethodA { get; set; }
    public string MethodB { get; set; }
    public double Bias { get; set; }
    public double SDDiff { get; set; }
    public double UpperLoA { get; set; }
    public double LowerLoA { get; set; }
    public double ICC { get; set; }
    public double CCC { get; set; }
}
