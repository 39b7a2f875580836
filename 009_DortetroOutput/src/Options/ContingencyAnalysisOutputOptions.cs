using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Output sections for contingency analysis (cross-tabulation with independence tests).
/// </summary>
public sealed class ContingencyAnalysisOutputOptions : BasePresentationOptions
{
    /// <summary>Observed frequencies table. Primary.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ObservedFrequencies")]
    public BlockVisibility ObservedFrequencies { get; set; }

    /// <summary>Chi-squared test result. Inference.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ChiSquaredTest")]
    public BlockVisibility ChiSquaredTest { get; set; }

    /// <summary>Fisher exact test result. Inference.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.FisherExact")]
    public BlockVisibility FisherExact { get; set; }

    /// <summary>Effect sizes (Φ, Cramér's V, odds ratio). Primary.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.EffectSizes")]
    public BlockVisibility EffectSizes { get; set; }

    /// <summary>Diagnostic measures. Diagnostics.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ContingencyAnalysis.DiagnosticMeasures")]
    public BlockVisibility DiagnosticMeasures { get; set; }

    /// <summary>Expected frequencies table. Primary.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ExpectedFrequencies")]
    public BlockVisibility ExpectedFrequencies { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Cohen's kappa. Primary.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.CohensKappa")]
    public BlockVisibility CohensKappa { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Show Cohen's kappa result (ShowCohensKappa switch).</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowCohensKappa")]
    public bool ShowCohensKappa { get; set; }

    /// <summary>McNemar test result. Inference.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.McNemar")]
    public BlockVisibility McNemar { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Cochran–Mantel–Haenszel test is run.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PerformCMH")]
    public bool PerformCMH { get; set; }

    /// <summary>Stuart–Maxwell test is run.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PerformStuartMaxwell")]
    public bool PerformStuartMaxwell { get; set; }

    /// <summary>Cochran's Q test is run for paired binary data.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PerformCochranQ")]
    public bool PerformCochranQ { get; set; }

    /// <summary>Correspondence analysis is run. Diagnostics.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PerformCorrespondenceAnalysis")]
    public bool PerformCorrespondenceAnalysis { get; set; }

    /// <summary>Show Goodman and Kruskal's gamma result (ShowGK switch).</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowGoodmanKruskal")]
    public bool ShowGoodmanKruskal { get; set; }

    /// <summary>Bootstrap CI for Cramér's V / Φ. Inference.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ComputeBootstrapCramersV")]
    public bool ComputeBootstrapCramersV { get; set; }

    /// <summary>Freeman–Halton exact test is run.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PerformFreemanHalton")]
    public bool PerformFreemanHalton { get; set; }

    /// <summary>Pairwise contingency table comparisons (three-way only). Inference.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.ContingencyAnalysis.PairwiseComparisons")]
    public BlockVisibility PairwiseComparisons { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Mosaic data: observed, expected, std. residuals per cell (ShowMosaicData switch).</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowMosaicData")]
    public bool ShowMosaicData { get; set; }

    /// <summary>R / Python code block for reproducibility. Code.</summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>Warnings about rare outcomes, small expected counts. Sanity.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.ContingencyAnalysis.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Show assumption summary.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>Show APA interpretation summary.</summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>Show Omnibus cross-cutting summary (interpretation + post-hoc corrections merged).</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.ContingencyAnalysis.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;
}
