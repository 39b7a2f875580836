/*
 * Holds the pie chart presentation settings that sit alongside BasePresentationOptions: plot
 * background colour, palette name, hole size, label switches and legend placement. Every property
 * carries a Category key and a DisplayAttribute name key, so any tool that reads these attributes
 * sees them grouped and labelled by those keys.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class PieChartOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Allgemein")]
    [DisplayAttribute(Name = "OutOpts.PieChart.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";

    [Category("OutOpts.Cat.Sektoren")]
    [DisplayAttribute(Name = "OutOpts.PieChart.Palette")]
    public string Palette { get; set; } = "Tableau10";

    /// <summary>
    /// Has no initializer, so it starts at 0, while the other settings here start with explicit
    /// values.
    /// </summary>
    [Category("OutOpts.Cat.Sektoren")]
    [DisplayAttribute(Name = "OutOpts.PieChart.HoleSize")]
    public double HoleSize { get; set; }

    [Category("OutOpts.Cat.Beschriftung")]
    [DisplayAttribute(Name = "OutOpts.PieChart.ShowPercentLabels")]
    public bool ShowPercentLabels { get; set; } = true;

    [Category("OutOpts.Cat.Beschriftung")]
    [DisplayAttribute(Name = "OutOpts.PieChart.ShowAbsoluteLabels")]
    public bool ShowAbsoluteLabels { get; set; }

    [Category("OutOpts.Cat.Legende")]
    [DisplayAttribute(Name = "OutOpts.PieChart.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [DisplayAttribute(Name = "OutOpts.PieChart.LegendLocation")]
    public LegendPosition LegendLocation { get; set; } = LegendPosition.Bottom;
}
