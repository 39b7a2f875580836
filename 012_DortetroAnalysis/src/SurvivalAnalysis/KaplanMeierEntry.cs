/*
 * Holds one time point's counts, survival probability and lower and upper bounds as plain settable
 * properties, with no checks.
 */
namespace Dortetro.Analysis.SurvivalAnalysis;

public class KaplanMeierEntry
{
    public double Time { get; set; }

    public int NAtRisk { get; set; }

    public int NEvents { get; set; }

    public int NCensored { get; set; }

    public double SurvivalProbability { get; set; }

    public double LowerCI { get; set; }

    public double UpperCI { get; set; }
}
