/*
 * Stores everything reported for one fitted polynomial regression. This covers the coefficients
 * and degree, the raw data and standardized residuals, per-term inference (t, p, confidence
 * bounds, standardized and robust values), the sums-of-squares breakdown, ANOVA rows, critical
 * points, VIF, cross-validation scores, degree comparison tables, the assumption summary and the
 * equation text. It only holds values; nothing here computes them.
 */
using System;
using System.Collections.Generic;
using Dortetro.Output;

namespace Dortetro.Analysis.Regression;

public class PolynomialRegressionResultEntry : RegressionResultEntryBase
{
    public double[] Coefficients { get; set; }
    public int Degree { get; set; }
    public double StandardErrorEstimate { get; set; }
    /// <summary>
    /// Scalar statistics that may not be computed default to NaN, which separates "not computed"
    /// from a genuine value of 0. Array and list members stay null until assigned.
    /// </summary>
    public double FStatistic { get; set; } = double.NaN;
    public double FPValue { get; set; } = double.NaN;

    public double[] XData { get; set; }
    public double[] YData { get; set; }
    public double[] StdResiduals { get; set; }

    /// <summary>
    /// Holds one row per tested degree with its information criteria, adjusted R² and
    /// cross-validated RMSE, the figures that RecommendedDegree is presented against.
    /// </summary>
    public List<(int Degree, double AIC, double BIC, double AdjustedR2, double CVRMSE)> DegreeComparison { get; set; }
    public int RecommendedDegree { get; set; }

    public double[] SplineKnots { get; set; }

    public List<(int Point, double Value, List<XYTuple> Curve)> FitComparisonCurves { get; set; }

    public double[] TStatistics { get; set; }
    public double[] PValues { get; set; }
    public double[] LowerCIs { get; set; }
    public double[] UpperCIs { get; set; }
    public double[] StandardizedCoefficients { get; set; }
    public int DfRegression { get; set; }
    public int DfError { get; set; }
    public double SSR { get; set; }
    public double SSE { get; set; }
    public double SST { get; set; }

    public List<(string Source, double SS, int DF, double MS, double F, double PValue)> ANOVATable { get; set; }
    public List<(double X, double Y, string Type)> CriticalPoints { get; set; }
    public double[] VIF { get; set; }
    public double CVRMSE { get; set; } = double.NaN;
    public double CVR2 { get; set; } = double.NaN;
    public double[] RobustTStatistics { get; set; }
    public double[] RobustPValues { get; set; }
    /// <summary>
    /// Each tuple pairs a degree with its F statistic, p-value and numerator and denominator
    /// degrees of freedom.
    /// </summary>
    public List<(int Degree, double FStatistic, double PValue, int DfNum, int DfDenom)> FTestComparison { get; set; }
    public List<(string Assumption, string Status, string Detail)> AssumptionSummary { get; set; }
    public string FittedEquation { get; set; }
}
