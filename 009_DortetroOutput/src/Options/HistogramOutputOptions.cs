/*
 * Holds the histogram renderer's settings as independent auto-properties on top of the shared base
 * options. Category keys group them into bins, legend, axes and general.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Histogramm-Renderer: Verteilungsdarstellung einer einzelnen Variablen.
/// </summary>
public sealed class HistogramOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Has no initializer, so it starts at 0. Nothing here requires a positive count, so the code
    /// that reads it decides what 0 or a negative value means.
    /// </summary>
    [Category("OutOpts.Cat.Bins")]
    [Display(Name = "OutOpts.Histogram.BinCount")]
    public int BinCount { get; set; }

    [Category("OutOpts.Cat.Bins")]
    [Display(Name = "OutOpts.Histogram.FillColor")]
    public string FillColor { get; set; } = "#4C78A8";

    /// <summary>
    /// Fraction that starts at 0.85. The setter accepts any double, including values outside 0 to
    /// 1.
    /// </summary>
    [Category("OutOpts.Cat.Bins")]
    [Display(Name = "OutOpts.Histogram.Opacity")]
    public double Opacity { get; set; } = 0.85;

    /// <summary>
    /// Starts false, unlike the heatmap options, where ShowLegend starts true.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Histogram.ShowLegend")]
    public bool ShowLegend { get; set; }

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Histogram.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Histogram.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Histogram.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// Nullable like the heatmap's PlotBackground, with the same #FAFAFA default.
    /// </summary>
    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.Histogram.PlotBackground")]
    public string? PlotBackground { get; set; } = "#FAFAFA";
}
