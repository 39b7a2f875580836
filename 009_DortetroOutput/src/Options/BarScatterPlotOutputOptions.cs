/*
 * Holds styling settings with separate bar and marker groups, plus axis, legend and background
 * options. It shares property names with BarPlotOutputOptions but no members beyond OutputDepth,
 * so a change to one class does not reach the other.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class BarScatterPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Balken"), Display(Name = "OutOpts.BarScatterPlot.BarColor")]
    public string BarColor { get; set; } = "#4C78A8";

    /// <summary>
    /// BarOpacity defaults lower here than in BarPlotOutputOptions (0.6 versus 0.9), and nothing
    /// restricts it to a range.
    /// </summary>
    [Category("OutOpts.Cat.Balken"), Display(Name = "OutOpts.BarScatterPlot.BarOpacity")]
    public double BarOpacity { get; set; } = 0.6;

    /// <summary>
    /// MarkerSize is an int with no range check, so zero or negative values are stored as given.
    /// </summary>
    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BarScatterPlot.MarkerSize")]
    public int MarkerSize { get; set; } = 6;

    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BarScatterPlot.MarkerColor")]
    public string MarkerColor { get; set; } = "#1F2D3D";

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BarScatterPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BarScatterPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// Starts at the LegendPosition value 0, since it has no initializer.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BarScatterPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BarScatterPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.BarScatterPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
