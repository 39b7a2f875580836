/*
 * Carries the outputs of a contingency-table analysis: the table with margins and expected counts,
 * residuals, test statistics with p-values, effect sizes, agreement measures,
 * correspondence-analysis results and report text. Scalar statistics start as double.NaN, so an
 * unset value can be told apart from a real zero. Arrays, tuple lists and strings stay null until
 * assigned, and integer degrees of freedom stay 0. PairwiseChi2Result holds one entry of the
 * pairwise comparison list.
 */
using System.Collections.Generic;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.ContingencyAnalysis;

public class ContingencyAnalysisResult : IAnalysisResult
{
    /// <summary>
    /// The constructor sets this to ContingencyAnalysis, although the setter stays public.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; }

    // Contingency table
    public List<string> RowLabels { get; set; } = new();
    /// <summary>
    /// The label lists start empty, not null, unlike the count matrices and total arrays that
    /// follow them.
    /// </summary>
    public List<string> ColumnLabels { get; set; } = new();
    public int[,] ObservedCounts { get; set; }
    public double[,] ExpectedCounts { get; set; }
    public int[] RowTotals { get; set; }
    public int[] ColumnTotals { get; set; }
    public int GrandTotal { get; set; }
    /// <summary>
    /// Df is an int that defaults to 0, so whether it was set cannot be read from a NaN check the
    /// way it can for the statistics.
    /// </summary>
    public int Df { get; set; }

    // Validation warnings
    public List<string> ValidationWarnings { get; set; } = new();

    // Fisher/McNemar applicability
    public bool FisherApplicable { get; set; }
    public bool McNemarApplicable { get; set; }

    // Residuals
    public double[,] StandardizedResiduals { get; set; }
    public double[,] AdjustedResiduals { get; set; }

    // Pairwise χ² comparison
    public List<PairwiseChi2Result> PairwiseResults { get; set; }

    // Chi-Squared (Pearson) — NaN if not computed
    public double ChiSquared { get; set; } = double.NaN;
    /// <summary>
    /// The Yates-corrected statistic and its p-value each default to NaN on their own, independent
    /// of the uncorrected pair.
    /// </summary>
    public double ChiSquaredYates { get; set; } = double.NaN;
    public double ChiSquaredPValue { get; set; } = double.NaN;
    public double ChiSquaredYatesPValue { get; set; } = double.NaN;
    public double FisherPValue { get; set; } = double.NaN;

    // Effect sizes
    public double OddsRatio { get; set; } = double.NaN;
    /// <summary>
    /// The odds-ratio and relative-risk bounds default to NaN separately from their point
    /// estimates.
    /// </summary>
    public double OddsRatioLower { get; set; } = double.NaN;
    public double OddsRatioUpper { get; set; } = double.NaN;
    public double RelativeRisk { get; set; } = double.NaN;
    public double RelativeRiskLower { get; set; } = double.NaN;
    public double RelativeRiskUpper { get; set; } = double.NaN;
    public double Sensitivity { get; set; } = double.NaN;
    public double Specificity { get; set; } = double.NaN;
    public double PhiCoefficient { get; set; } = double.NaN;
    public double CramersV { get; set; } = double.NaN;

    // McNemar
    public double McNemarChi2 { get; set; } = double.NaN;
    public double McNemarPValue { get; set; } = double.NaN;

    // Likelihood ratio χ² (G²)
    public double LikelihoodRatioG2 { get; set; } = double.NaN;
    public double LikelihoodRatioPValue { get; set; } = double.NaN;

    // Cohen's Kappa
    public double CohensKappa { get; set; } = double.NaN;
    public double CohensKappaSE { get; set; } = double.NaN;
    public double CohensKappaPValue { get; set; } = double.NaN;

    // Weighted kappa (linear + quadratic)
    public double WeightedKappaLinear { get; set; } = double.NaN;
    public double WeightedKappaQuadratic { get; set; } = double.NaN;

    // Cochran-Mantel-Haenszel
    public double CMHChiSquared { get; set; } = double.NaN;
    public double CMHPValue { get; set; } = double.NaN;
    public double CMHCommonOR { get; set; } = double.NaN;
    public double CMHCommonORLower { get; set; } = double.NaN;
    public double CMHCommonORUpper { get; set; } = double.NaN;

    // Stuart-Maxwell extension
    public double StuartMaxwellChi2 { get; set; } = double.NaN;
    public double StuartMaxwellPValue { get; set; } = double.NaN;
    /// <summary>
    /// StuartMaxwellDf and CochranQDf default to 0, so whether a test was filled in shows only in
    /// the NaN state of its statistic, not in its df.
    /// </summary>
    public int StuartMaxwellDf { get; set; }

    // Cochran's Q extension
    public double CochranQ { get; set; } = double.NaN;
    public double CochranQPValue { get; set; } = double.NaN;
    public int CochranQDf { get; set; }

    // Correspondence Analysis
    public double[] CARowInertia { get; set; }
    public double[] CAColInertia { get; set; }
    /// <summary>
    /// The coordinate matrices, inertia arrays and singular values stay null until assigned. Only
    /// CATotalInertia uses the NaN default.
    /// </summary>
    public double[,] CARowCoordinates { get; set; }
    public double[,] CAColCoordinates { get; set; }
    public double CATotalInertia { get; set; } = double.NaN;
    public double[] CASingularValues { get; set; }
    public double[] CAExplainedInertia { get; set; }

    // Goodman-Kruskal measures
    public double GoodmanKruskalLambda { get; set; } = double.NaN;
    public double GoodmanKruskalTau { get; set; } = double.NaN;
    public double GoodmanKruskalGamma { get; set; } = double.NaN;
    public double SomersD { get; set; } = double.NaN;

    // Cramér's V CI
    public double CramersVCILower { get; set; } = double.NaN;
    public double CramersVCIUpper { get; set; } = double.NaN;

    // Freeman-Halton
    public double FreemanHaltonPValue { get; set; } = double.NaN;

    // McNemar variants
    public double McNemarExactPValue { get; set; } = double.NaN;
    /// <summary>
    /// The Edwards statistic and p-value are stored apart from McNemarChi2 and McNemarExactPValue,
    /// so each variant can be reported on its own.
    /// </summary>
    public double McNemarEdwardsChi2 { get; set; } = double.NaN;
    public double McNemarEdwardsPValue { get; set; } = double.NaN;

    // Assumption summary
    public List<(string Assumption, string Status, string Detail)> AssumptionSummary { get; set; }

    // APA format
    public string APAText { get; set; }

    // Mosaic/heatmap data
    public double[,] CellProportions { get; set; }

    // Omnibus summary
    public List<(string Test, string Statistic, int Df, double PValue, string Interpretation)> OmnibusSummary { get; set; }

    // Reproduction code
    public string RCode { get; set; }
    /// <summary>
    /// RCode and PythonCode stay null until assigned.
    /// </summary>
    public string PythonCode { get; set; }

    // Interpretation
    public string InterpretationText { get; set; }

    // Diagnostic metrics (2×2)
    public double PPV { get; set; } = double.NaN;
    /// <summary>
    /// The diagnostic scalars follow the same NaN default as the test statistics.
    /// </summary>
    public double NPV { get; set; } = double.NaN;
    public double Accuracy { get; set; } = double.NaN;
    public double F1Score { get; set; } = double.NaN;
    public double Prevalence { get; set; } = double.NaN;

    // Diagnostic robustness (2×2)
    public double YoudensJ { get; set; } = double.NaN;
    public double MCC { get; set; } = double.NaN;

    /// <summary>
    /// Sets AnalysisType at construction, so a newly created result already reports its analysis
    /// kind.
    /// </summary>
    public ContingencyAnalysisResult()
    {
        AnalysisType = AllAnalysisTypes.ContingencyAnalysis;
    }
}

/// <summary>
/// Result for a single pairwise comparison: χ²(i,j) test between category pairs.
/// </summary>
public class PairwiseChi2Result
{
    public string RowA { get; set; }
    public string RowB { get; set; }
    /// <summary>
    /// Chi2 and the p-values have no NaN default, so an unfilled PairwiseChi2Result shows 0 rather
    /// than NaN.
    /// </summary>
    public double Chi2 { get; set; }
    public int Df { get; set; }
    public double PValue { get; set; }
    public double AdjustedP { get; set; } // Bonferroni-corrected
    /// <summary>
    /// HolmP is kept next to AdjustedP, so both multiplicity corrections are available side by
    /// side. Significant is stored separately and is not derived from any of them in this class.
    /// </summary>
    public double HolmP { get; set; }
    public bool Significant { get; set; }
}
