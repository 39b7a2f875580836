/*
 * Collects the k-means output switches. Bool properties turn computations and plots on or off, and
 * BlockVisibility properties set how each report block is shown. Many topics have both kinds, for
 * example the elbow block and plot, silhouette per k and its plot, the omnibus and assumption
 * summaries, APA format and reproduction code. The class keeps each pair independent. Unlike the
 * hierarchical options, this class also has an OmnibusSummary block, and its assumption and
 * omnibus blocks sit under the Validierung category key.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// KMeansClustering-Renderer: Cluster-Scatter plus konfigurierbare Bloecke
/// (Cluster-Groessen, Mittelwerte, Elbow/Silhouette je k, Validierung, Randbedingungen,
/// Datenqualitaet, Reproduktionscode).
/// </summary>
public sealed class KMeansClusteringOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Starts true, matching Standardize in the hierarchical clustering options. The class only
    /// stores the value.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.KMeansClustering.Standardize")]
    public bool Standardize { get; set; } = true;

    // -------- Konfigurierbare Bloecke --------
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.KMeansClustering.ClusterSizes")]
    public BlockVisibility ClusterSizes { get; set; }

    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.KMeansClustering.ClusterCenters")]
    public BlockVisibility ClusterCenters { get; set; }

    /// <summary>
    /// ClusterSizes, ClusterCenters and this block have no initializer, so they start at
    /// BlockVisibility's zero value. Every other block in this class starts as CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.KMeansClustering.OverallMetrics")]
    public BlockVisibility OverallMetrics { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowConvergenceDiagnostics")]
    public bool    ShowConvergenceDiagnostics         { get; set; }

    /// <summary>
    /// Sets the display of the elbow block. ShowElbowPlot further down switches the plot and starts
    /// true, and neither setting changes the other.
    /// </summary>
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.KMeansClustering.ElbowOptimalK")]
    public BlockVisibility ElbowOptimalK           { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Independent of both ShowSilhouettePlot, which starts true, and ShowSilhouettePlotData, which
    /// starts false. Changing one leaves the other two as they are.
    /// </summary>
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.KMeansClustering.SilhouettePerK")]
    public BlockVisibility SilhouettePerK          { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ComputeStability")]
    public bool    ComputeStability                    { get; set; }

    /// <summary>
    /// Explicitly false, the same value the bool would have without an initializer.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.UseMahalanobis")]
    public bool    UseMahalanobis                      { get; set; } = false;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowWithinClusterCorrelations")]
    public bool    ShowWithinClusterCorrelations       { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowSilhouettePlotData")]
    public bool    ShowSilhouettePlotData              { get; set; }

    /// <summary>
    /// Starts false. As a plain bool it only records the choice and runs nothing by itself.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.RunKMedoids")]
    public bool    RunKMedoids                         { get; set; } 

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowDiagnosticPlotData")]
    public bool    ShowDiagnosticPlotData              { get; set; }

    /// <summary>
    /// Sets the display of the bootstrap stability block. The ComputeStability bool above is a
    /// separate setting that starts false.
    /// </summary>
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.KMeansClustering.BootstrapStability")]
    public BlockVisibility BootstrapStability          { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.KMeansClustering.OmnibusSummary")]
    public BlockVisibility OmnibusSummary          { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Grouped under Validierung, while ShowAssumptionSummary near the end is under Diagnostik.
    /// OmnibusSummary and ShowOmnibusSummary are split between the same two categories.
    /// </summary>
    [Category("OutOpts.Cat.Validierung")]
    [Display(Name = "OutOpts.KMeansClustering.AssumptionSummary")]
    public BlockVisibility AssumptionSummary       { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.KMeansClustering.Warnings")]
    public BlockVisibility Warnings                    { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.KMeansClustering.ApaFormat")]
    public BlockVisibility ApaFormat                   { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.KMeansClustering.RCode")]
    public BlockVisibility RCode                       { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.KMeansClustering.PythonCode")]
    public BlockVisibility PythonCode                  { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Starts false even though the RCode and PythonCode blocks start as CollapsedByDefault. The
    /// class does not combine them.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.KMeansClustering.ShowReproductionCode")]
    public bool    ShowReproductionCode                { get; set; }

    // -------- Visualisierungen --------
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.KMeansClustering.ShowClusterPlot")]
    public bool    ShowClusterPlot                     { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.KMeansClustering.ShowElbowPlot")]
    public bool    ShowElbowPlot                      { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.KMeansClustering.ShowSilhouettePlot")]
    public bool    ShowSilhouettePlot                 { get; set; } = true;

    /// <summary>
    /// From here to the end every bool starts true, as do the three plot switches above. They are
    /// spread across the Diagnostik and Reproduktionscode category keys.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowSeparationMatrix")]
    public bool    ShowSeparationMatrix               { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ComputeFeatureImportance")]
    public bool    ComputeFeatureImportance             { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowExtendedProfiles")]
    public bool    ShowExtendedProfiles                 { get; set; } = true;

    /// <summary>
    /// Covers the same topic as the ApaFormat block above. Each holds its own value.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.KMeansClustering.ShowAPAFormat")]
    public bool    ShowAPAFormat                       { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowAssumptionSummary")]
    public bool    ShowAssumptionSummary               { get; set; } = true;

    /// <summary>
    /// Covers the same topic as the OmnibusSummary block. The two values are stored separately and
    /// never reconciled here.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.KMeansClustering.ShowOmnibusSummary")]
    public bool    ShowOmnibusSummary                  { get; set; } = true;
}
