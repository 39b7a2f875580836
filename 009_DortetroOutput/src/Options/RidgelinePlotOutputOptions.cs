/*
 * Holds the Ridgeline Plot styling settings as attributed auto-properties with defaults on a
 * sealed BasePresentationOptions subclass. Curve values (bandwidth, fill opacity, vertical
 * overlap, palette), axis, legend and background settings are plain data grouped by their Category
 * strings, and nothing here checks their ranges.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Ridgeline Plot (Joy Plot).
/// Curve (Kurve): bandwidth + fillOpacity + verticalOverlap + palette
/// Axes (Achsen): grid + axis titles
/// Legend (Legende): position + visibility
/// General (Allgemein): plot background
/// </summary>
public sealed class RidgelinePlotOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Starts at 0.0, while the other Kurve doubles start non-zero; the class sets no bound on it.
    /// </summary>
    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.RidgelinePlot.Bandwidth")]
    public double Bandwidth { get; set; } = 0.0;

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.RidgelinePlot.FillOpacity")]
    public double FillOpacity { get; set; } = 0.7;

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.RidgelinePlot.VerticalOverlap")]
    public double VerticalOverlap { get; set; } = 0.4;

    [Category("OutOpts.Cat.Kurve")]
    [Display(Name = "OutOpts.RidgelinePlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    /// <summary>
    /// Grid and legend start false here, unlike the radar and scatter option classes in this
    /// folder, where both start true.
    /// </summary>
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.RidgelinePlot.ShowGrid")]
    public bool ShowGrid { get; set; } = false;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.RidgelinePlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.RidgelinePlot.ShowLegend")]
    public bool ShowLegend { get; set; } = false;

    /// <summary>
    /// No initializer, so it takes the default value of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.RidgelinePlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.RidgelinePlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
