/*
 * Carries the settings for a stream chart as auto-properties over BasePresentationOptions, grouped
 * by Category keys and labelled by Display name keys. Unlike the stacked area and bar options, the
 * grid starts off here because ShowGrid has no initializer, and the palette name defaults to
 * "Viridis" instead of "Tableau10".
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class StreamPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StreamPlot.ShowGrid")]
    public bool ShowGrid { get; set; }

    [Category("OutOpts.Cat.Strom")]
    [Display(Name = "OutOpts.StreamPlot.Palette")]
    public string Palette { get; set; } = "Viridis";

    [Category("OutOpts.Cat.Strom")]
    [Display(Name = "OutOpts.StreamPlot.FillOpacity")]
    public double FillOpacity { get; set; } = 0.7;

    /// <summary>
    /// One of three stream-specific settings, with Palette and FillOpacity, grouped under their own
    /// category key; it starts true.
    /// </summary>
    [Category("OutOpts.Cat.Strom")]
    [Display(Name = "OutOpts.StreamPlot.SymmetricWiggle")]
    public bool SymmetricWiggle { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StreamPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StreamPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StreamPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.StreamPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
