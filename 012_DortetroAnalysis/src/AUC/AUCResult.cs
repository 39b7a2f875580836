/*
 * Gathers what one AUC run returns: warnings, per-group results, and optional subject, comparison,
 * assumption, text and code outputs.
 */
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.AUC;

public class AUCResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.AUC;
    public List<string> ValidationWarnings { get; set; } = new();
    public List<AUCGroupResult> Groups { get; set; } = new();
    /// <summary>
    /// Unlike Groups, these start null, so null means never set rather than empty.
    /// </summary>
    public List<SubjectAUCEntry>? SubjectAUCs { get; set; }
    public List<AUCPairComparison>? PairComparisons { get; set; }
    public List<(string Check, string Status, string Note)>? AssumptionSummary { get; set; }
    public string? APAText { get; set; }
    public string? RCode { get; set; }
    public string? PythonCode { get; set; }
    public string? InterpretationText { get; set; }
}
