/*
 * Holds the display settings for a dendrogram plot as independent auto-properties with defaults.
 * Category and Display attributes group and label them, and the class applies no validation.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Dortetro.Output.Options;

public sealed class DendrogramPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.DendrogramPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; }

    [Category("OutOpts.Cat.Dendrogramm")]
    [Display(Name = "OutOpts.DendrogramPlot.LineColor")]
    public string LineColor { get; set; } = "#1F2D3D";

    [Category("OutOpts.Cat.Dendrogramm")]
    [Display(Name = "OutOpts.DendrogramPlot.LineWidth")]
    public int LineWidth { get; set; } = 1;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.DendrogramPlot.ShowLegend")]
    public bool ShowLegend { get; set; }

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.DendrogramPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Dendrogramm")]
    [Display(Name = "OutOpts.DendrogramPlot.OrientationVertical")]
    public bool OrientationVertical { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.DendrogramPlot.ShowDistanceAxis")]
    public bool ShowDistanceAxis { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.DendrogramPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
