/*
 * Holds the user-adjustable settings for a line chart: plot background and line colours as hex
 * strings, line width, switches for markers and smoothing, and grid, axis-title and legend
 * settings. Each property carries a Category key that groups it and a Display name key, and a
 * newly created instance holds the defaults set here.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Dortetro.Output.Options;

public sealed class LineChartOutputOptions : BasePresentationOptions {
    // ========= Allgemein =========
    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.LineChart.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";

    // ========= Linie =========
    [Category("OutOpts.Cat.Linie")]
    [Display(Name = "OutOpts.LineChart.LineColor")]
    public string LineColor { get; set; } = "#4C78A8";

    /// <summary>
    /// The setter accepts any int, including zero or negative values; this class fixes only the
    /// default of 2.
    /// </summary>
    [Category("OutOpts.Cat.Linie")]
    [Display(Name = "OutOpts.LineChart.LineWidth")]
    public int LineWidth { get; set; } = 2;

    [Category("OutOpts.Cat.Linie")]
    [Display(Name = "OutOpts.LineChart.ShowMarkers")]
    public bool ShowMarkers { get; set; } = false;

    [Category("OutOpts.Cat.Linie")]
    [Display(Name = "OutOpts.LineChart.SmoothLine")]
    public bool SmoothLine { get; set; } = false;

    // ========= Achsen =========
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.LineChart.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.LineChart.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    // ========= Legende =========
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.LineChart.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// There is no initializer, so a new instance starts with default(LegendPosition), the enum
    /// member whose value is zero.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.LineChart.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }
}
