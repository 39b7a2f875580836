using MathNet.Numerics;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// D'Agostino-Pearson omnibus K² test for normality.
/// 
/// Skewness and kurtosis are each transformed to an approximately standard
/// normal score; the sum of their squares is compared against a chi-squared
/// distribution with 2 degrees of freedom.
/// 
/// Null hypothesis (H0): The data follow a normal distribution
/// Alternative hypothesis (H1): The data do not follow a normal distribution
/// </summary>
public class DAgostinoTest
{
    /// <summary>
    /// Expects a sample of at least about 8: below that, several denominators reach zero or go
    /// negative. Constant data gives bn = 0 and NaN results.
    /// </summary>
    public DAgostinoTest(double[] sample)
    {

        var meanX = sample.Average();

        //Populations standard standard deviation
        var bn = Math.Sqrt(sample.Average(xi => Math.Pow(xi - meanX, 2)));
        
        //Skewness
        var b1 = sample.Average(xi => Math.Pow(xi - meanX, 3)) / Math.Pow(bn, 3);
        
        //Kurtosis
        var b2 = sample.Average(xi => Math.Pow(xi - meanX, 4)) / Math.Pow(bn, 4);

        //Sampling size
        double n = sample.Length;

        //Standard deviation of the skewness
        double varB1 = Math.Sqrt(6 * (n - 2) / ((n + 1) * (n + 3)));

        //Standard deviation of the kurtosis
        double varB2 = Math.Sqrt(24 * (n - 2) * (n - 3) * n / (Math.Pow(n + 1, 2) * (n + 3) * (n + 5)));
        
        //Standardized skewness
        double Zb1 = b1 / varB1;
       
        //Standardized kurtosis
        double b2Expectation = (b2 - 3 + 6 / (n + 1)) / varB2;
               
        // These steps follow the D'Agostino transformation of skewness to an approximately normal
        // score.
        double bBeta = 3 * (Math.Pow(n, 2) + 27 * n - 70) * (n + 1) * (n + 3) / ((n - 2) * (n + 5) * (n + 7) * (n + 9));
        double w2 = Math.Sqrt(2 * (bBeta - 1)) - 1;
        double delta = 1 / Math.Sqrt(Math.Log(Math.Sqrt(w2)));
        double a = Math.Sqrt(2 / (w2 - 1));
        double Zb1norm = delta * Math.Log(Zb1 / a + Math.Sqrt(Math.Pow(Zb1 / a, 2) + 1));
        // These steps follow the Anscombe-Glynn transformation of kurtosis to an approximately
        // normal score.
        double v = 6 * (Math.Pow(n, 2) - 5 * n + 2) / ((n + 7) * (n + 9)) * Math.Sqrt(6 * (n + 3) * (n + 5) / (n * (n - 2) * (n - 3)));
        double b3 = 6 + 8 / v * (2 / v + Math.Sqrt(1 + 4 / Math.Pow(v, 2)));
        double squareb3 = Math.Sqrt(2 / (9 * b3));
        double overb12 = Math.Cbrt((1 - 2 / b3) / (1 + b2Expectation * Math.Sqrt(2 / (b3 - 4))));
        double b2starr = (1 - 2 / (9 * b3) - overb12) / squareb3;

        TestStatistic = Math.Pow(Zb1norm, 2) + Math.Pow(b2starr, 2);

        var chiSquare = new ChiSquared(2);
        // Upper tail of χ² with 2 degrees of freedom; a small p indicates non-normality.
        PValue = 1-chiSquare.CumulativeDistribution(TestStatistic);
    }

    public double PValue { get; set; }
    public double TestStatistic { get; set; }
}
