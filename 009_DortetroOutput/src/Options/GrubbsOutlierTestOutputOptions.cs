using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Controls which result blocks are rendered by the Output for the Grubbs outlier test.
/// Default: <see cref="Summary"/> and <see cref="DetectedOutliers"/> are visible; the advanced
/// blocks default to <see cref="BlockVisibility.CollapsedByDefault"/>.
/// </summary>
public sealed class GrubbsOutlierTestOutputOptions : BasePresentationOptions
{
    /// <summary>Summary statistics per column. Primary block, always visible.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.PerColumn")]
    public BlockVisibility PerColumn { get; set; }

    /// <summary>Test statistic, critical value, and verdict. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.Summary")]
    public BlockVisibility Summary { get; set; }

    /// <summary>Iterative removal history. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.Iterations")]
    public BlockVisibility Iterations { get; set; }

    /// <summary>List of detected outlier values. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.DetectedOutliers")]
    public BlockVisibility DetectedOutliers { get; set; }

    /// <summary>Summary of data-quality warnings (heavy outliers, masking effect, etc.).</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Whether to run all method variants (default: false).</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunAllMethods")]
    public bool RunAllMethods { get; set; }

    /// <summary>Tietjen-Moore test for k known outliers. Secondary block.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunTietjenMoore")]
    public bool RunTietjenMoore { get; set; }

    /// <summary>Modified Z-Score (MAD-based) outlier method. Secondary block.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunModifiedZScore")]
    public bool RunModifiedZScore { get; set; } = true;

    /// <summary>Chauvenet criterion method. Secondary block.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunChauvenet")]
    public bool RunChauvenet { get; set; }

    /// <summary>Masking diagnostics (multiple outlier configurations). Secondary block.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunMaskingDiag")]
    public bool RunMaskingDiag { get; set; }

    /// <summary>Bootstrap method comparison table. Secondary block.</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.RunBootstrapOutlier")]
    public bool RunBootstrapOutlier { get; set; }

    /// <summary>Show the Tietjen-Moore result section (collapsed by default).</summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.TietjenMoore")]
    public BlockVisibility TietjenMoore { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Show the method comparison section (collapsed by default).</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.MethodComparison")]
    public BlockVisibility MethodComparison { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Show impact analysis (Grubbs vs robust method comparison). Shown by default.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowImpactAnalysis")]
    public bool ShowImpactAnalysis { get; set; } = true;

    /// <summary>Show robust descriptives table. Shown by default.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowRobustDescriptives")]
    public bool ShowRobustDescriptives { get; set; } = true;

    /// <summary>Show consensus outlier table (agreement across methods). Hidden by default.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowConsensusTable")]
    public bool ShowConsensusTable { get; set; }

    /// <summary>Show normality assumption comparison table. Shown by default.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowNormalityComparison")]
    public bool ShowNormalityComparison { get; set; } = true;

    /// <summary>Show assumption checking summary. Shown by default.</summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>Show R and Python reproduction code. Hidden by default.</summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.GrubbsOutlierTest.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }
}
