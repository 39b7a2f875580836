/*
 * Carries the settings for a stacked bar chart as auto-properties over BasePresentationOptions.
 * They mirror the stacked area options, except that the opacity is named BarOpacity and defaults
 * to 0.9 instead of 0.55. Category and Display attributes supply group and name keys for a
 * property editor, and unset members keep the defaults shown.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class StackedBarPlotOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.StackedBarPlot.RelativeStacking")]
    public bool RelativeStacking { get; set; }

    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.StackedBarPlot.Palette")]
    public string Palette { get; set; } = "Tableau10";

    /// <summary>
    /// Stored exactly as assigned; this class applies no bounds to it.
    /// </summary>
    [Category("OutOpts.Cat.Balken")]
    [Display(Name = "OutOpts.StackedBarPlot.BarOpacity")]
    public double BarOpacity { get; set; } = 0.9;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StackedBarPlot.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.StackedBarPlot.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StackedBarPlot.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// Defaults to the LegendPosition member whose underlying value is zero, because it has no
    /// initializer.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.StackedBarPlot.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.StackedBarPlot.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
