/*
 * Holds styling settings for jittered point markers with an optional background box and mean line,
 * plus axis, legend and background options. All of them are plain auto-properties that nothing
 * here checks.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class BeeswarmPlotOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// MarkerSize and JitterWidth accept any int or double; no attribute bounds them.
    /// </summary>
    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BeeswarmPlot.MarkerSize")]
    public int MarkerSize { get; set; } = 6;

    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BeeswarmPlot.MarkerColor")]
    public string MarkerColor { get; set; } = "#4C78A8";

    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BeeswarmPlot.JitterWidth")]
    public double JitterWidth { get; set; } = 0.4;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BeeswarmPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.BeeswarmPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// ShowBackgroundBox and ShowMeanLine default to false and are the only bool settings in this
    /// class that start off.
    /// </summary>
    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BeeswarmPlot.ShowBackgroundBox")]
    public bool ShowBackgroundBox { get; set; } = false;

    [Category("OutOpts.Cat.Punkte"), Display(Name = "OutOpts.BeeswarmPlot.ShowMeanLine")]
    public bool ShowMeanLine { get; set; } = false;

    /// <summary>
    /// No initializer, so it holds the LegendPosition value 0 until set.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BeeswarmPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.BeeswarmPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.BeeswarmPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
