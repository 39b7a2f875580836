/*
 * Plain holder pairing a Q array with an ActualNQmcSamples count.
 */
namespace Dortetro.Analysis.MultipleComparisons;

public class CbcLatticeResult
{
    public double[] Q { get; set; }

    public int ActualNQmcSamples { get; set; }

    public CbcLatticeResult()
    {
        
    }
}
