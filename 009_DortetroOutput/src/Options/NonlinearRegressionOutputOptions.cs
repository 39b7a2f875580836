using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Steuert die im Nichtlinearen-Regression-Execution-Layer bereits
/// berechneten Analyse-Elemente für die Ausgabe.
/// </summary>
public sealed class NonlinearRegressionOutputOptions : BasePresentationOptions
{
    // ===== Hauptauswertung =====

    /// <summary>
    /// Modellgleichung.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.NonlinearRegression.Equation")]
    public BlockVisibility Equation { get; set; }

    /// <summary>
    /// Parameterschätzungen.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.NonlinearRegression.ParameterEstimates")]
    public BlockVisibility ParameterEstimates { get; set; }

    /// <summary>
    /// Anpassungsgüte.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.NonlinearRegression.GoodnessOfFit")]
    public BlockVisibility GoodnessOfFit { get; set; }

    /// <summary>
    /// Modellauswahl.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.NonlinearRegression.ModelSelection")]
    public BlockVisibility ModelSelection { get; set; }

    /// <summary>
    /// Parametervergleich zwischen Faktorstufen.
    /// </summary>
    [Category("OutOpts.Cat.GruppenVergleich")]
    [Display(Name = "OutOpts.NonlinearRegression.GroupParameterComparison")]
    public BlockVisibility GroupParameterComparison { get; set; }

    /// <summary>
    /// Vorschlag für eine erneute Anpassung.
    /// </summary>
    [Category("OutOpts.Cat.GruppenVergleich")]
    [Display(Name = "OutOpts.NonlinearRegression.RefitSuggestion")]
    public BlockVisibility RefitSuggestion { get; set; }

    /// <summary>
    /// Rohvorhersagen bei unbekannten Werten.
    /// </summary>
    [Category("OutOpts.Cat.UnbekannteWerte")]
    [Display(Name = "OutOpts.NonlinearRegression.UnknownsRaw")]
    public BlockVisibility UnknownsRaw { get; set; }

    /// <summary>
    /// Interpolierte unbekannte Werte.
    /// </summary>
    [Category("OutOpts.Cat.UnbekannteWerte")]
    [Display(Name = "OutOpts.NonlinearRegression.UnknownsInterpolated")]
    public BlockVisibility UnknownsInterpolated { get; set; }

    // ===== Visualisierungen =====

    /// <summary>
    /// Zeigt die Mittelwerte pro Replicate-Gruppe im Plot.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowReplicateMeans")]
    public bool ShowReplicateMeans { get; set; } = false;

    /// <summary>
    /// Residuen versus vorhergesagte Werte.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowResidualPlotData")]
    public bool ShowResidualPlotData { get; set; } = false;

    /// <summary>
    /// Einflussdiagnostik der Beobachtungen.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ComputeInfluenceDiagnostics")]
    public bool ComputeInfluenceDiagnostics { get; set; } = false;

    /// <summary>
    /// QQ-Plot der Residuen.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowQQPlot")]
    public bool ShowQQPlot { get; set; } = true;

    /// <summary>
    /// Box-Cox-Plot für Normalitätschecks.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowBoxCoxPlot")]
    public bool ShowBoxCoxPlot { get; set; } = true;

    /// <summary>
    /// Interaktionsplot.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowInteractionPlot")]
    public bool ShowInteractionPlot { get; set; } = true;

    /// <summary>
    /// Histogramm der Residuen.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.NonlinearRegression.ShowResidualsHistogram")]
    public bool ShowResidualsHistogram { get; set; } = true;

    // ===== Rechen-Optionen =====

    /// <summary>
    /// Konvergenz-Status.
    /// </summary>
    [Category("OutOpts.Cat.Modell")]
    [Display(Name = "OutOpts.NonlinearRegression.Convergence")]
    public BlockVisibility Convergence { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Parameter-Konfidenzintervalle via Bootstrap.
    /// </summary>
    [Category("OutOpts.Cat.KonfidenzIntervalle")]
    [Display(Name = "OutOpts.NonlinearRegression.BootstrapCI")]
    public BlockVisibility BootstrapCI { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Parameter-Konfidenzintervalle via Profile-Likelihood.
    /// </summary>
    [Category("OutOpts.Cat.KonfidenzIntervalle")]
    [Display(Name = "OutOpts.NonlinearRegression.ProfileLikelihoodCI")]
    public BlockVisibility ProfileLikelihoodCI { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Posterior-Verteilung der Parameter.
    /// </summary>
    [Category("OutOpts.Cat.KonfidenzIntervalle")]
    [Display(Name = "OutOpts.NonlinearRegression.BayesianPosterior")]
    public BlockVisibility BayesianPosterior { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Residuendiagnostik.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.ResidualDiagnostics")]
    public BlockVisibility ResidualDiagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Residuen-Tabelle.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.ResidualTable")]
    public BlockVisibility ResidualTable { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Korrelationsmatrix der Parameter.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.ParameterCorrelations")]
    public BlockVisibility ParameterCorrelations { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Hougaard-Statistik für Parameter-Skewness.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.HougaardSkewness")]
    public BlockVisibility HougaardSkewness { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Likelihood-Ratio-Test.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.LikelihoodRatioTest")]
    public BlockVisibility LikelihoodRatioTest { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Warnungen.
    /// </summary>
    [Category("OutOpts.Cat.Diagnose")]
    [Display(Name = "OutOpts.NonlinearRegression.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// ED50/EC50.
    /// </summary>
    [Category("OutOpts.Cat.Pharmakologie")]
    [Display(Name = "OutOpts.NonlinearRegression.Ed50Ec50")]
    public BlockVisibility Ed50Ec50 { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// EC50-Ratio-Tests zwischen Gruppen.
    /// </summary>
    [Category("OutOpts.Cat.Pharmakologie")]
    [Display(Name = "OutOpts.NonlinearRegression.Ec50RatioTests")]
    public BlockVisibility Ec50RatioTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Schild-Analyse.
    /// </summary>
    [Category("OutOpts.Cat.Pharmakologie")]
    [Display(Name = "OutOpts.NonlinearRegression.SchildAnalysis")]
    public BlockVisibility SchildAnalysis { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Abgeleitete Parameter.
    /// </summary>
    [Category("OutOpts.Cat.Pharmakologie")]
    [Display(Name = "OutOpts.NonlinearRegression.DerivedParameters")]
    public BlockVisibility DerivedParameters { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Paarweise Parametervergleiche zwischen Gruppen.
    /// </summary>
    [Category("OutOpts.Cat.GruppenVergleich")]
    [Display(Name = "OutOpts.NonlinearRegression.PairwiseGroupTests")]
    public BlockVisibility PairwiseGroupTests { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Mixed-Effects-Auswertung.
    /// </summary>
    [Category("OutOpts.Cat.MixedEffects")]
    [Display(Name = "OutOpts.NonlinearRegression.MixedEffects")]
    public BlockVisibility MixedEffects { get; set; } = BlockVisibility.CollapsedByDefault;
}
