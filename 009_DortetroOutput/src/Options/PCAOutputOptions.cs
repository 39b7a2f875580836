/*
 * Holds the settings a principal-component analysis result view reads: a BlockVisibility for each
 * output block and bool switches for optional computations, plots and reproduction code. A new
 * instance from the registry factory carries the initializer defaults below. System.Text.Json
 * builds the object with its parameterless constructor and sets only the properties present, so a
 * stored body that omits a property keeps that default.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Per-section visibility, reproduction-code rendering and ShowXxx toggles for the Principal-component
/// analysis result view.
/// </summary>
public sealed class PCAOutputOptions : BasePresentationOptions
{
    // ── Block Visibility ──

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PCA.SamplingAdequacy")]
    public BlockVisibility SamplingAdequacy { get; set; }

    /// <summary>
    /// Like SamplingAdequacy, this property has no initializer, so it starts at BlockVisibility's
    /// default value rather than collapsed.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PCA.EigenvaluesVariance")]
    public BlockVisibility EigenvaluesVariance { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PCA.Loadings")]
    public BlockVisibility Loadings { get; set; }

    /// <summary>
    /// From here, the diagnostic, assumption, warning and reproduction blocks default to
    /// CollapsedByDefault. OutlierDetection is the exception.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.Communalities")]
    public BlockVisibility Communalities { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.RetentionCriteria")]
    public BlockVisibility RetentionCriteria { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.ResidualDiagnostics")]
    public BlockVisibility ResidualDiagnostics { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// This property has no initializer, so it starts at BlockVisibility's default value, unlike
    /// the other diagnostic blocks.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.OutlierDetection")]
    public BlockVisibility OutlierDetection { get; set; }

    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.PCA.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.PCA.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PCA.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PCA.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PCA.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    // ── ShowXxx toggles ──

    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.PCA.ComputeBootstrapCIs")]
    public bool ComputeBootstrapCIs { get; set; }

    /// <summary>
    /// ComputeBootstrapCIs and these diagnostic switches default to false, so a view built from
    /// defaults leaves them off until they are set.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.ComputeCongruence")]
    public bool ComputeCongruence { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.DetectOutliers")]
    public bool DetectOutliers { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.PCA.ShowDiagnosticPlotData")]
    public bool ShowDiagnosticPlotData { get; set; }

    /// <summary>
    /// All four plot switches in this category default to true.
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.PCA.ShowScreePlot")]
    public bool ShowScreePlot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.PCA.ShowLoadingsHeatmap")]
    public bool ShowLoadingsHeatmap { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.PCA.ShowBiplot")]
    public bool ShowBiplot { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.PCA.ShowCorrelationCircle")]
    public bool ShowCorrelationCircle { get; set; } = true;

    /// <summary>
    /// Defaults to false, while the ApaFormat, RCode and PythonCode blocks sit collapsed under the
    /// same category string.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.PCA.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// This is the only bool under the same category string as the main result blocks, and it
    /// defaults to true.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.PCA.Standardize")]
    public bool Standardize { get; set; } = true;
}
