/*
 * Carries style settings for a parallel-coordinates plot: legend placement and visibility, line
 * colour, opacity and width, axis titles, and background. A stored JSON body that omits a property
 * keeps the initializer value shown here.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class ParallelPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ParallelPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Linien")]
    [Display(Name = "OutOpts.ParallelPlot.LineColor")]
    public string LineColor { get; set; } = "#4C78A8";

    [Category("OutOpts.Cat.Linien")]
    [Display(Name = "OutOpts.ParallelPlot.LineOpacity")]
    public double LineOpacity { get; set; } = 0.6;

    /// <summary>
    /// A whole number, unlike LineOpacity, which is a double defaulting to 0.6.
    /// </summary>
    [Category("OutOpts.Cat.Linien")]
    [Display(Name = "OutOpts.ParallelPlot.LineWidth")]
    public int LineWidth { get; set; } = 1;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.ParallelPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ParallelPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// Colours are kept as plain hex-form strings, like LineColor.
    /// </summary>
    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.ParallelPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
