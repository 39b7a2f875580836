/*
 * Holds the output of an ROC curve analysis as plain data: a top-level result implementing
 * IAnalysisResult carries per-group results, optional pairwise comparisons and text fields, and
 * each group stores scalar statistics, curve arrays and an operating point. Nothing here computes
 * or checks values, so consistency rests with whoever fills them.
 */
using System.Collections.Generic;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using Dortetro.Analysis.ClusterValidation;

namespace Dortetro.Analysis.ROCCurve;

public class ROCCurveResult : IAnalysisResult
{
    /// <summary>
    /// Preset so the producer need not assign the analysis type.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.ROCCurve;

    /// <summary>
    /// Starts empty, like ValidationWarnings, so callers can add items directly.
    /// </summary>
    public List<ROCGroupResult> Groups { get; set; } = new List<ROCGroupResult>();

    /// <summary>
    /// Has no initializer, so it stays null until set and readers must check for null.
    /// </summary>
    public List<ROCPairComparison> PairComparisons { get; set; }

    public List<string> ValidationWarnings { get; set; } = new List<string>();

    public string APAText { get; set; }

    public string InterpretationText { get; set; }

    public string RCode { get; set; }

    public string PythonCode { get; set; }
}

public class ROCGroupResult
{
    public string GroupName { get; set; }
    public int N { get; set; }
    public int NPositive { get; set; }
    public int NNegative { get; set; }

    public double AUC { get; set; }
    /// <summary>
    /// Defaults to NaN, as do its bounds, while the other doubles default to 0, so an unset partial
    /// AUC is distinguishable from a computed zero.
    /// </summary>
    public double PartialAUC { get; set; } = double.NaN;
    public double PartialFPRLower { get; set; } = double.NaN;
    public double PartialFPRUpper { get; set; } = double.NaN;
    public double AUCSE { get; set; }
    public double AUCCILower { get; set; }
    public double AUCCIUpper { get; set; }
    public double AUCPValue { get; set; }

    public double OptimalCutoff { get; set; }
    public string CutoffMethodUsed { get; set; }
    public double YoudenIndex { get; set; }
    public double SensitivityAtCutoff { get; set; }
    public double SpecificityAtCutoff { get; set; }
    public double PPVAtCutoff { get; set; }
    public double NPVAtCutoff { get; set; }
    public double AccuracyAtCutoff { get; set; }
    public double FPRAtCutoff { get; set; }
    public double FNRAtCutoff { get; set; }
    public double FScore { get; set; }
    public double LRPositive { get; set; }
    public double LRNegative { get; set; }

    /// <summary>
    /// These arrays default to null, and nothing enforces equal lengths among them.
    /// </summary>
    public double[] Thresholds { get; set; }
    public double[] Sensitivities { get; set; }
    public double[] Specificities { get; set; }
    public double[] FPRs { get; set; }
    public double[] PPVs { get; set; }
    public double[] NPVs { get; set; }

    public double Prevalence { get; set; }

    public OperatingPointResult OperatingPointAtYouden { get; set; }
}

public class ROCPairComparison
{
    public string Group1 { get; set; }
    public string Group2 { get; set; }
    public double AUCDifference { get; set; }
    public double Z { get; set; }
    public double PValue { get; set; }
    /// <summary>
    /// Set independently of PValue; no threshold is applied here.
    /// </summary>
    public bool Significant { get; set; }
}
