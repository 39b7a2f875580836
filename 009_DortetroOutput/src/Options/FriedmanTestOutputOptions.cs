using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Output sections for the Friedman rank sum test.
/// </summary>
public sealed class FriedmanTestOutputOptions : BasePresentationOptions
{
    /// <summary>Main test summary. Primary block, always visible.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FriedmanTest.Summary")]
    public BlockVisibility Summary { get; set; }

    /// <summary>Rank-sum table per group. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FriedmanTest.RankTable")]
    public BlockVisibility RankTable { get; set; }

    /// <summary>Tie correction applied. Primary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FriedmanTest.TieCorrection")]
    public BlockVisibility TieCorrectionNote { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Post-hoc / multiple comparisons.</summary>
    [Category("OutOpts.Cat.PostHoc")]
    [Display(Name = "OutOpts.FriedmanTest.PostHoc")]
    public BlockVisibility PostHoc { get; set; }

    /// <summary>Warnings and sanity checks.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.FriedmanTest.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;
}
