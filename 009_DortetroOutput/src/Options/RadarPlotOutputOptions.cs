/*
 * Holds the Radar Plot styling settings as attributed auto-properties with defaults on a sealed
 * BasePresentationOptions subclass. There are no visibility blocks, only plain values for grid,
 * palette, line width, fill opacity, legend and background, each grouped by its Category string.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Radar Plot.
/// Axes (Achsen): grid
/// Radar (Radar): palette + lineWidth + fillOpacity
/// Legend (Legende): position + visibility
/// General (Allgemein): plot background
/// </summary>
public sealed class RadarPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.RadarPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Radar")]
    [Display(Name = "OutOpts.RadarPlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    [Category("OutOpts.Cat.Radar")]
    [Display(Name = "OutOpts.RadarPlot.LineWidth")]
    public int LineWidth { get; set; } = 2;

    [Category("OutOpts.Cat.Radar")]
    [Display(Name = "OutOpts.RadarPlot.FillOpacity")]
    public double FillOpacity { get; set; } = 0.25;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.RadarPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// No initializer, so it starts at the default value of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.RadarPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    /// <summary>
    /// Stored as a hex colour string; nothing in this class checks its format.
    /// </summary>
    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.RadarPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
