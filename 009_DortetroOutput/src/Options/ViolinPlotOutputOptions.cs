/*
 * Holds violin plot settings grouped by Category keys into violin, axes, legend and general
 * sections. Colors are plain hex-style strings, not RgbColor, and nothing in the class checks
 * their format.
 */
using Dortetro.Output.Options;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

public sealed class ViolinPlotOutputOptions : BasePresentationOptions
{
    // --- Violine
    [Category("OutOpts.Cat.Violine")] [Display(Name = "OutOpts.ViolinPlot.FillColor")] public string FillColor { get; set; } = "#4C78A8";
    [Category("OutOpts.Cat.Violine")] [Display(Name = "OutOpts.ViolinPlot.ShowInnerBox")] public bool ShowInnerBox { get; set; } = true;
    [Category("OutOpts.Cat.Violine")] [Display(Name = "OutOpts.ViolinPlot.ShowMedianLine")] public bool ShowMedianLine { get; set; } = true;
    /// <summary>
    /// The mean marker is the only violin toggle off by default.
    /// </summary>
    [Category("OutOpts.Cat.Violine")] [Display(Name = "OutOpts.ViolinPlot.ShowMean")] public bool ShowMean { get; set; }

    // --- Achsen
    [Category("OutOpts.Cat.Achsen")] [Display(Name = "OutOpts.ViolinPlot.ShowGrid")] public bool ShowGrid { get; set; } = true;
    /// <summary>
    /// Both axis toggles start on.
    /// </summary>
    [Category("OutOpts.Cat.Achsen")] [Display(Name = "OutOpts.ViolinPlot.ShowAxisTitles")] public bool ShowAxisTitles { get; set; } = true;

    // --- Legende
    [Category("OutOpts.Cat.Legende")] [Display(Name = "OutOpts.ViolinPlot.ShowLegend")] public bool ShowLegend { get; set; } = true;
    /// <summary>
    /// No initializer, so the legend starts at LegendPosition's zero value.
    /// </summary>
    [Category("OutOpts.Cat.Legende")] [Display(Name = "OutOpts.ViolinPlot.LegendLocation")] public LegendPosition LegendLocation { get; set; }

    // --- Allgemein
    [Category("OutOpts.Cat.Allgemein")] [Display(Name = "OutOpts.ViolinPlot.PlotBackground")] public string PlotBackground { get; set; } = "#FAFAFA";
}
