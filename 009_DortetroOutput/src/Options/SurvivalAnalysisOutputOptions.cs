/*
 * Collects the switches that decide which parts of a survival analysis report appear and how, as
 * auto-properties over BasePresentationOptions. Two kinds are mixed: BlockVisibility members set
 * how a report block is shown, and bool members turn a computation or display on or off. The class
 * links none of them, so a bool and a same-topic BlockVisibility, such as ComputeNRI and NRI, are
 * set independently and a reader must consult both. Declaration order does not follow the Category
 * keys, so a categorized property editor regroups them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class SurvivalAnalysisOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// The first five BlockVisibility members have no initializer and start at the enum member with
    /// underlying value zero, whereas the later ones start at CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.KaplanMeier")]
    public BlockVisibility KaplanMeier { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.LogRank")]
    public BlockVisibility LogRank { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.MedianSurvival")]
    public BlockVisibility MedianSurvival { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.RMST")]
    public BlockVisibility RMST { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.CoxProportionalHazards")]
    public BlockVisibility CoxProportionalHazards { get; set; }

    /// <summary>
    /// None of these bools has an initializer, so a fresh instance leaves every one of them false,
    /// from here down to ShowModelComparison.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.PerformStepwise")]
    public bool PerformStepwise { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.UseFirthPenalization")]
    public bool UseFirthPenalization { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowAFTModel")]
    public bool ShowAFTModel { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ComputeTimeDependentAUC")]
    public bool ComputeTimeDependentAUC { get; set; }

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ComputeBootstrapHR")]
    public bool ComputeBootstrapHR { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowAdjustedSurvival")]
    public bool ShowAdjustedSurvival { get; set; }

    /// <summary>
    /// Pairs by topic with the NRI visibility member further down; the flag and that member are
    /// separate values, and nothing here keeps them consistent.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ComputeNRI")]
    public bool ComputeNRI { get; set; }

    /// <summary>
    /// Likewise paired by topic with UnoCStatistic, and likewise independent of it.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ComputeUnoCStatistic")]
    public bool ComputeUnoCStatistic { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowParametricGOF")]
    public bool ShowParametricGOF { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowDiagnosticPlotData")]
    public bool ShowDiagnosticPlotData { get; set; }

    /// <summary>
    /// Shares its category key with ApaFormat, RCode, PythonCode and ShowAPAFormat; each is a
    /// separate property, so the RCode and PythonCode visibilities are stored apart from this flag.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowRiskScoreDeciles")]
    public bool ShowRiskScoreDeciles { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowCalibrationPlot")]
    public bool ShowCalibrationPlot { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowModelComparison")]
    public bool ShowModelComparison { get; set; }

    /// <summary>
    /// From here to Warnings, each BlockVisibility starts as CollapsedByDefault rather than at the
    /// zero member used by the first five.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.Wilcoxon")]
    public BlockVisibility Wilcoxon { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.TaroneWare")]
    public BlockVisibility TaroneWare { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.LogRankTrend")]
    public BlockVisibility LogRankTrend { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.PairwiseLogRank")]
    public BlockVisibility PairwiseLogRank { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.SchoenfeldDiagnostics")]
    public BlockVisibility SchoenfeldDiagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Shares its topic with ShowExtendedCompetingRisks and GrayTest, and all three values are held
    /// separately.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.CompetingRisks")]
    public BlockVisibility CompetingRisks { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.GrayTest")]
    public BlockVisibility GrayTest { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.NRI")]
    public BlockVisibility NRI { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.SurvivalAnalysis.UnoCStatistic")]
    public BlockVisibility UnoCStatistic { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.CureRate")]
    public BlockVisibility CureRate { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ParametricModels")]
    public BlockVisibility ParametricModels { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// AssumptionSummary and ShowAssumptionSummary below share a category key and a topic but are
    /// stored as distinct members.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.SurvivalAnalysis.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The casing ApaFormat differs from ShowAPAFormat further down, so any lookup by property name
    /// must use the exact spelling of each.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.SurvivalAnalysis.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.SurvivalAnalysis.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Uses the Datenqualität category key; it is the only member in this class under that key.
    /// </summary>
    [Category("OutOpts.Cat.Datenqualität")]
    [Display(Name = "OutOpts.SurvivalAnalysis.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// The four bools from here to the end start true, unlike the earlier flags that default to
    /// false.
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.SurvivalAnalysis.StepwiseIncludeInteractions")]
    public bool StepwiseIncludeInteractions { get; set; } = true;

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowExtendedCompetingRisks")]
    public bool ShowExtendedCompetingRisks { get; set; } = true;

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.SurvivalAnalysis.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;
}
