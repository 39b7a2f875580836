using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Darstellungsoptionen für die multinomiale logistische Regression.
/// Die Sektionen verteilen sich auf die Tabs
/// (Hauptauswertung / Inferenz / Diagnostik / Annahmen / Reproduktionscode / Datenqualität).
/// </summary>
public sealed class MultinomialLogisticRegressionOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Koeffizienten-Tabelle (B, SE, Wald, p, OR, CI)
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.Coefficients")]
    public BlockVisibility Coefficients {get; set;}

    /// <summary>
    /// Model-Fit-Statistiken (LogLik, AIC, McFadden R²)
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ModelFit")]
    public BlockVisibility ModelFit {get; set;}

    /// <summary>
    /// Klassifikationstabelle (Konfusionsmatrix, Accuracy, Kappa)
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.Classification")]
    public BlockVisibility Classification {get; set;}

    /// <summary>
    /// Likelihood-Ratio-Test
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.LikelihoodRatioTest")]
    public BlockVisibility LikelihoodRatioTest { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Wald-Tests
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.WaldTest")]
    public BlockVisibility WaldTest { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Per-Prädiktor LR-Tests
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerPredictorLRTests")]
    public BlockVisibility PerPredictorLRTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Per-Kategorie-Metriken (Präzision, Sensitivität, F1, Support)
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerCategoryMetrics")]
    public BlockVisibility PerCategoryMetrics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Hosmer-Lemeshow-Anpassungstest
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.HosmerLemeshow")]
    public BlockVisibility HosmerLemeshow { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Kollinearität (VIF, Tolerance, Condition Index)
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.Collinearity")]
    public BlockVisibility Collinearity { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Kreuzvalidierung
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.CrossValidation")]
    public BlockVisibility CrossValidation { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Power-Analyse post-hoc
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PowerAnalysis")]
    public BlockVisibility PowerAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Annahmen-Zusammenfassung
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.AssumptionChecks")]
    public BlockVisibility AssumptionChecks { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Omnibus-Zusammenfassung
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.OmnibusSummary")]
    public BlockVisibility OmnibusSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Validierungswarnungen
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.Warnings")]
    public BlockVisibility Warnings {get; set;} = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// APA-Format
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ApaFormat")]
    public BlockVisibility ApaFormat {get; set;} = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// R-Code
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Python-Code
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// VIF berechnen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ComputeVIF")]
    public bool ComputeVIF { get; set; } = true;

    /// <summary>
    /// Power-Analyse durchführen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerformPowerAnalysis")]
    public bool PerformPowerAnalysis { get; set; } = true;

    /// <summary>
    /// Kreuzvalidierung durchführen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerformCrossValidation")]
    public bool PerformCrossValidation { get; set; }

    /// <summary>
    /// Predicted Probabilities zeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowPredictedProbabilities")]
    public bool ShowPredictedProbabilities { get; set; }

    /// <summary>
    /// Residual-Plot-Daten zeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; }

    /// <summary>
    /// Reproduktions-Code zeigen
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// Per-Kategorie-Metriken im Diagnostik-Reiter zeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowPerCategoryMetrics")]
    public bool ShowPerCategoryMetrics { get; set; } = true;

    /// <summary>
    /// Normalverteilungstests durchführen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerformNormalDistributionTests")]
    public bool PerformNormalDistributionTests { get; set; } = true;

    /// <summary>
    /// Hosmer-Lemeshow durchführen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.PerformHosmerLemeshow")]
    public bool PerformHosmerLemeshow { get; set; } = true;

    /// <summary>
    /// APA-Format zeigen
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    /// Assumption-Summary zeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>
    /// Omnibus-Summary zeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MultinomialLogisticRegression.ShowOmnibusSummary")]
    public bool ShowOmnibusSummary { get; set; } = true;
}
