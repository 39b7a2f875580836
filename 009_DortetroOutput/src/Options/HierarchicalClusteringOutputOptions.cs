/*
 * Collects the switches for the hierarchical clustering output. Bool properties turn a computation
 * or view on or off, and BlockVisibility properties set how a report block is shown. Several
 * topics have one of each: gap statistic, linkage comparison, assumption summary, APA format and
 * reproduction code. The class keeps no link between the two members of a pair, so whoever reads
 * these options has to look at both. Category keys group the properties into main results,
 * diagnostics, visualisations, assumptions, reproduction code and data quality.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// HierarchicalClustering-Renderer: Dendrogramm (als Visualisierung) plus konfigurierbare Bloecke.
/// </summary>
public sealed class HierarchicalClusteringOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Starts true. It is a plain auto-property like every other member here, so assigning it
    /// changes no other setting.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.HierarchicalClustering.Standardize")]
    public bool Standardize { get; set; } = true;

    // -------- Konfigurierbare Bloecke --------
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.HierarchicalClustering.ClusterSizes")]
    public BlockVisibility ClusterSizes { get; set; }

    /// <summary>
    /// ClusterSizes above and this block have no initializer, so both start at BlockVisibility's
    /// zero value. Every other block in this class is set explicitly to CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.HierarchicalClustering.ValidationMetrics")]
    public BlockVisibility ValidationMetrics { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ComputeInconsistency")]
    public bool    ComputeInconsistency                { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.MergeDistances")]
    public BlockVisibility MergeDistances              { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// This bool and the GapStatistic block further down are independent. Turning this off leaves
    /// GapStatistic at CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ComputeGapStatistic")]
    public bool ComputeGapStatistic                    { get; set; } = true;
    /// <summary>
    /// Covers the same topic as the CompareLinkageMethods bool below. Each keeps its own default:
    /// CollapsedByDefault here, true there.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.LinkageComparison")]
    public BlockVisibility LinkageComparison {
        get;
        set;
    } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowSeparationMatrix")]
    public bool ShowSeparationMatrix                   { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ComputeFeatureImportance")]
    public bool ComputeFeatureImportance               { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowExtendedProfiles")]
    public bool ShowExtendedProfiles                   { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.CompareLinkageMethods")]
    public bool CompareLinkageMethods                  { get; set; } = true;
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.GapStatistic")]
    public BlockVisibility GapStatistic {
        get;
        set;
    } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.BootstrapStability")]
    public BlockVisibility BootstrapStability          { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowWithinClusterCorrelations")]
    public bool ShowWithinClusterCorrelations          { get; set; }

    /// <summary>
    /// Explicitly set to false, which equals the bool default. Removing the initializer would
    /// therefore not change the starting value.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.UseMahalanobis")]
    public bool    UseMahalanobis                      { get; set; }  = false;

    /// <summary>
    /// Starts false, while the BootstrapStability block above starts as CollapsedByDefault. The two
    /// are stored separately.
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ComputeStability")]
    public bool    ComputeStability                   { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowSilhouettePlotData")]
    public bool    ShowSilhouettePlotData             { get; set; }

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowDiagnosticPlotData")]
    public bool    ShowDiagnosticPlotData             { get; set; }
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowDendrogram")]
    public bool    ShowDendrogram                     { get; set; } = true;

    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowCircularDendrogram")]
    public bool    ShowCircularDendrogram             { get; set; } = true;
    /// <summary>
    /// Sits under the Annahmen category key, but the matching ShowAssumptionSummary bool below is
    /// under Diagnostik. An editor that groups by category therefore shows them in different
    /// places.
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.HierarchicalClustering.AssumptionSummary")]
    public BlockVisibility AssumptionSummary {
        get;
        set;
    } = BlockVisibility.CollapsedByDefault;
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowAssumptionSummary")]
    public bool    ShowAssumptionSummary               { get; set; } = true;

    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowOmnibusSummary")]
    public bool    ShowOmnibusSummary                  { get; set; } = true;

    /// <summary>
    /// ApaFormat and ShowAPAFormat below cover the same topic with different types. The class does
    /// not derive either one from the other.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.HierarchicalClustering.ApaFormat")]
    public BlockVisibility ApaFormat                   { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowAPAFormat")]
    public bool    ShowAPAFormat                       { get; set; } = true;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.HierarchicalClustering.RCode")]
    public BlockVisibility RCode                       { get; set; } = BlockVisibility.CollapsedByDefault;

    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.HierarchicalClustering.PythonCode")]
    public BlockVisibility PythonCode                  { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Starts false even though RCode and PythonCode start as CollapsedByDefault. Nothing in this
    /// class ties these three together.
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.HierarchicalClustering.ShowReproductionCode")]
    public bool    ShowReproductionCode                { get; set; }

    /// <summary>
    /// Block for data-quality warnings. Like most blocks here, it starts as CollapsedByDefault.
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.HierarchicalClustering.Warnings")]
    public BlockVisibility Warnings                    { get; set; } = BlockVisibility.CollapsedByDefault;
}
