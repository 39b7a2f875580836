/*
 * Holds the display settings for a one-dimensional density curve as plain auto-properties with
 * defaults. Category and Display attributes group and label them, and the class does not validate
 * ranges or combinations.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Dortetro.Output.Options;

public sealed class DensityPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.DensityPlot.LineColor")]
    public string LineColor { get; set; } = "#4C78A8";

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.DensityPlot.LineWidth")]
    public int LineWidth { get; set; } = 2;

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.DensityPlot.Bandwidth")]
    public double Bandwidth { get; set; }

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.DensityPlot.FillArea")]
    public bool FillArea { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.DensityPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.DensityPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.DensityPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.DensityPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.DensityPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
