/*
 * Holds the single-series scatter plot styling settings as attributed auto-properties with
 * defaults on a sealed BasePresentationOptions subclass. A fixed marker colour takes the place of
 * the palette used by the grouped variant, and all values are stored without checks.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Scatter Plot.
/// Marker (Marker): size + color
/// Axes (Achsen): grid + axis titles
/// Legend (Legende): position + visibility
/// General (Allgemein): plot background
/// </summary>
public sealed class ScatterOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.Scatter.MarkerSize")]
    public int MarkerSize { get; set; } = 7;

    /// <summary>
    /// Hex colour string with the same default as ScatterPlotMatrixOutputOptions.MarkerColor.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.Scatter.MarkerColor")]
    public string MarkerColor { get; set; } = "#4C78A8";

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Scatter.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Scatter.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Scatter.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// No initializer, so it starts at the default value of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Scatter.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.Scatter.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
