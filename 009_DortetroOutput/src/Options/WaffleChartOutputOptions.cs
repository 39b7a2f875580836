/*
 * Holds waffle-chart settings for grid layout, palette, legend and background, each grouped by a
 * Category key. Values are stored as given; the class checks no ranges or names.
 */
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class WaffleChartOutputOptions : BasePresentationOptions
{
    // --- Zellen
    [Category("OutOpts.Cat.Zellen")] [Display(Name = "OutOpts.WaffleChart.Columns")] public int Columns { get; set; } = 10;
    /// <summary>
    /// Columns above and CellGap are plain ints accepted as set, e.g. 0.
    /// </summary>
    [Category("OutOpts.Cat.Zellen")] [Display(Name = "OutOpts.WaffleChart.CellGap")] public int CellGap { get; set; } = 2;
    [Category("OutOpts.Cat.Zellen")] [Display(Name = "OutOpts.WaffleChart.Palette")] public string Palette { get; set; } = "Tableau10";

    // --- Legende
    [Category("OutOpts.Cat.Legende")] [Display(Name = "OutOpts.WaffleChart.ShowLegend")] public bool ShowLegend { get; set; } = true;
    /// <summary>
    /// Starts at LegendPosition's zero value.
    /// </summary>
    [Category("OutOpts.Cat.Legende")] [Display(Name = "OutOpts.WaffleChart.LegendLocation")] public LegendPosition LegendLocation { get; set; }

    // --- Allgemein
    [Category("OutOpts.Cat.Allgemein")] [Display(Name = "OutOpts.WaffleChart.PlotBackground")] public string PlotBackground { get; set; } = "#FAFAFA";
}
