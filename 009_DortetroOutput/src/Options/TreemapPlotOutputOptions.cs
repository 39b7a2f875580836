/*
 * Holds treemap chart settings as auto-properties over BasePresentationOptions, grouped by
 * Category keys and named by Display keys. Labels default on, while values inside labels and the
 * legend default off because those bools have no initializer.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class TreemapPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Kacheln")]
    [Display(Name = "OutOpts.TreemapPlot.ShowLabels")]
    public bool ShowLabels { get; set; } = true;

    [Category("OutOpts.Cat.Kacheln")]
    [Display(Name = "OutOpts.TreemapPlot.ShowValuesInLabel")]
    public bool ShowValuesInLabel { get; set; }

    [Category("OutOpts.Cat.Kacheln")]
    [Display(Name = "OutOpts.TreemapPlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.TreemapPlot.ShowLegend")]
    public bool ShowLegend { get; set; }

    /// <summary>
    /// Starts at the LegendPosition member with underlying value zero, and keeps its value even
    /// while ShowLegend is false.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.TreemapPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.TreemapPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
