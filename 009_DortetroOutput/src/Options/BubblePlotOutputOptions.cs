/*
 * Holds styling settings for a bubble plot, covering the bubble size limit, color and opacity,
 * axes, legend and background. All are plain auto-properties, and OutputDepth is inherited.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class BubblePlotOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// MaxBubbleSize is an int with no bounds check, so zero or negative values are kept as given.
    /// </summary>
    [Category("OutOpts.Cat.Blasen"), Display(Name = "OutOpts.BubblePlot.MaxBubbleSize")]
    public int MaxBubbleSize { get; set; } = 60;

    [Category("OutOpts.Cat.Blasen"), Display(Name = "OutOpts.BubblePlot.MarkerColor")]
    public string MarkerColor { get; set; } = "#4C78A8";

    /// <summary>
    /// No attribute limits Opacity to a range.
    /// </summary>
    [Category("OutOpts.Cat.Blasen"), Display(Name = "OutOpts.BubblePlot.Opacity")]
    public double Opacity { get; set; } = 0.7;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BubblePlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BubblePlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// Starts at the LegendPosition value 0, since it has no initializer.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BubblePlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BubblePlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.BubblePlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
