/*
 * Holds the presentation settings of an area chart in an output document. Each property carries a
 * Category key and a Display name key; the attributes group and label it, and the initializers set
 * its starting value.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Presentation options of an AreaChart plot placed in an output document.
/// </summary>
public sealed class AreaChartOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Stored as a plain string; this class does not check that the value is a valid color.
    /// </summary>
    [Category("OutOpts.Cat.Flche"), Display(Name = "OutOpts.AreaChart.LineColor")]
    public string LineColor { get; set; } = "#4C78A8";

    /// <summary>
    /// Defaults to 0.4; no range is enforced here, so any double can be stored.
    /// </summary>
    [Category("OutOpts.Cat.Flche"), Display(Name = "OutOpts.AreaChart.FillOpacity")]
    public double FillOpacity { get; set; } = 0.4;

    [Category("OutOpts.Cat.Flche"), Display(Name = "OutOpts.AreaChart.LineWidth")]
    public int LineWidth { get; set; } = 2;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.AreaChart.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen"), Display(Name = "OutOpts.AreaChart.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.AreaChart.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it starts at the zero default of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende"), Display(Name = "OutOpts.AreaChart.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein"), Display(Name = "OutOpts.AreaChart.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
