/*
 * Holds styling settings for a bar plot, grouped by Category attributes, with OutputDepth
 * inherited from BasePresentationOptions; values are stored as given and not checked here.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class BarPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Balken"), Display(Name = "OutOpts.BarPlot.ShowErrorBars")]
    public bool ShowErrorBars { get; set; } = false;

    /// <summary>
    /// Colors are plain hex-notation strings; this class neither parses nor validates them.
    /// </summary>
    [Category("OutOpts.Cat.Balken"), Display(Name = "OutOpts.BarPlot.BarColor")]
    public string BarColor { get; set; } = "#4C78A8";

    /// <summary>
    /// No attribute or setter restricts BarOpacity to a range, so any double is kept.
    /// </summary>
    [Category("OutOpts.Cat.Balken"), Display(Name = "OutOpts.BarPlot.BarOpacity")]
    public double BarOpacity { get; set; } = 0.9;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BarPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BarPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// LegendLocation has no initializer, so it starts at the LegendPosition member whose
    /// underlying value is 0.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BarPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BarPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.BarPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
