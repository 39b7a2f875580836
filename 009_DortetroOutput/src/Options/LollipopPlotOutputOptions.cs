/*
 * Holds the display settings for a lollipop plot. Each property carries a Category and a Display
 * name key, so an editor can group them into legend, marker, stem, axes and general sections.
 * Defaults come from property initializers. LegendLocation has none, so it starts at its enum's
 * default value.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Darstellungsoptionen für den Lollipop-Plot
/// </summary>
public sealed class LollipopPlotOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Legenden-Position gewählt
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.LollipopPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.LollipopPlot.MarkerSize")]
    public int MarkerSize { get; set; } = 8;

    /// <summary>
    /// Colors are kept as hex strings and are not parsed or checked here.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.LollipopPlot.MarkerColor")]
    public string MarkerColor { get; set; } = "#4C78A8";

    [Category("OutOpts.Cat.Stiel")]
    [Display(Name = "OutOpts.LollipopPlot.StemColor")]
    public string StemColor { get; set; } = "#9AA0A6";

    /// <summary>
    /// Stem width is an integer, with a default of 2.
    /// </summary>
    [Category("OutOpts.Cat.Stiel")]
    [Display(Name = "OutOpts.LollipopPlot.StemWidth")]
    public int StemWidth { get; set; } = 2;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.LollipopPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.LollipopPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    /// <summary>
    /// This switch is independent of LegendLocation, which keeps its value while the legend is
    /// hidden.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.LollipopPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.LollipopPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
