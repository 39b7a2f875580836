using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Dortetro.Output.Options;

/// <summary>
/// Sections and chart settings for the share-of-total report. Summary, ParetoPlot, PiePlot and
/// CountsTable have no initializer, so they hold BlockVisibility's zero value, while CITable and
/// Warnings start collapsed. SortMode holds ParetoSortMode's zero value unless it is set. The 80%
/// reference line and the count labels both start on, and count labels add to the percentages
/// rather than replacing them.
/// </summary>
public sealed class FractionOfTotalOutputOptions : BasePresentationOptions
{
    /// <summary>Summary block.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FractionOfTotal.Summary")]
    public BlockVisibility Summary { get; set; }

    /// <summary>Pareto Chart plot.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FractionOfTotal.ParetoPlot")]
    public BlockVisibility ParetoPlot { get; set; }

    /// <summary>Kreisdiagramm plot.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "Kreisdiagramm")]
    public BlockVisibility PiePlot { get; set; }

    /// <summary>Counts per category table.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FractionOfTotal.CountsTable")]
    public BlockVisibility CountsTable { get; set; }

    /// <summary>Confidence intervals table.</summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.FractionOfTotal.CITable")]
    public BlockVisibility CITable { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>Sort mode for categories in output.</summary>
    [Category("OutOpts.Cat.PostHoc")]
    [Display(Name = "OutOpts.FractionOfTotal.SortMode")]
    public ParetoSortMode SortMode { get; set; }

    /// <summary>Whether the 80% reference line is drawn on the Pareto chart.</summary>
    [Category("OutOpts.Cat.PostHoc")]
    [Display(Name = "OutOpts.FractionOfTotal.ShowEightyLine")]
    public bool ShowEightyPercentLine { get; set; } = true;

    /// <summary>Whether bar labels show counts in addition to percentages.</summary>
    [Category("OutOpts.Cat.PostHoc")]
    [Display(Name = "OutOpts.FractionOfTotal.ShowCountLabels")]
    public bool ShowCountLabels { get; set; } = true;

    /// <summary>Warnings and data quality notes.</summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.FractionOfTotal.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;
}
