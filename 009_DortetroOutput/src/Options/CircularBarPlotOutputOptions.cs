/*
 * Holds the display settings for a circular bar plot as plain auto-properties with defaults.
 * Category and Display attributes group and label each property. The class does not validate or
 * link any values.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Dortetro.Output.Options;

public sealed class CircularBarPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.CircularBarPlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.CircularBarPlot.BarOpacity")]
    public double BarOpacity { get; set; } = 0.9;

    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.CircularBarPlot.Clockwise")]
    public bool Clockwise { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.CircularBarPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.CircularBarPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.CircularBarPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.CircularBarPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.CircularBarPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
