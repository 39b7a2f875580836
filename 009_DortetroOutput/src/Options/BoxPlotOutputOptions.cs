/*
 * Holds styling settings for a box plot, covering box color, mean and outlier markers, axes,
 * legend and background. Values are stored without validation, and OutputDepth is inherited.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class BoxPlotOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// BoxColor is a hex-notation string, and nothing here checks its format.
    /// </summary>
    [Category("OutOpts.Cat.Box"), Display(Name = "OutOpts.BoxPlot.BoxColor")]
    public string BoxColor { get; set; } = "#4C78A8";

    /// <summary>
    /// ShowMean is the only bool here that defaults to false; ShowOutliers starts true.
    /// </summary>
    [Category("OutOpts.Cat.Box"), Display(Name = "OutOpts.BoxPlot.ShowMean")]
    public bool ShowMean { get; set; } = false;

    [Category("OutOpts.Cat.Box"), Display(Name = "OutOpts.BoxPlot.ShowOutliers")]
    public bool ShowOutliers { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BoxPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BoxPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// Without an initializer it starts at the LegendPosition value 0.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BoxPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BoxPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.BoxPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
