/*
 * Carries the settings for a stacked area chart as plain auto-properties on top of
 * BasePresentationOptions, with no logic of its own. Each property pairs a Category key with a
 * Display name key, both literal strings; the Category key groups it in a categorized property
 * editor. A new instance holds the initializer values below until a caller sets them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class StackedAreaPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Fläche")]
    [Display(Name = "OutOpts.StackedAreaPlot.RelativeStacking")]
    public bool RelativeStacking { get; set; }

    [Category("OutOpts.Cat.Fläche")]
    [Display(Name = "OutOpts.StackedAreaPlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    [Category("OutOpts.Cat.Fläche")]
    [Display(Name = "OutOpts.StackedAreaPlot.FillOpacity")]
    public double FillOpacity { get; set; } = 0.55;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StackedAreaPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StackedAreaPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StackedAreaPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StackedAreaPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.StackedAreaPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
