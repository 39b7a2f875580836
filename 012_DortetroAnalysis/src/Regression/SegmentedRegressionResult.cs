/*
 * Plain property bag for a segmented regression outcome; nothing here computes values or checks
 * that the arrays agree in length.
 */
using System.Text.Json.Serialization;

namespace Dortetro.Analysis.Regression;

public class SegmentedRegressionResult
{
    public bool Converged { get; set; }

    public double[] Breakpoints { get; set; }
    public double[] Slopes { get; set; }
    public double[] Intercepts { get; set; }

    public double R2 { get; set; }
    /// <summary>
    /// Stays NaN unless a caller assigns a p-value.
    /// </summary>
    public double DaviesPValue { get; set; } = double.NaN;

    public double[] Predicted { get; set; }
    public double[] Residuals { get; set; }

    public RegressionFitResult PrimaryFit { get; set; }
    public double[] FullCoefficients { get; set; }

}
