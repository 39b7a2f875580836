/*
 * Holds the scatter plot matrix styling settings as attributed auto-properties with defaults on a
 * sealed BasePresentationOptions subclass. It adds a marker opacity and a diagonal histogram
 * switch to the marker, axis, legend and background values found in the single scatter options,
 * and stores every value without checks.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Scatter Plot Matrix.
/// Marker (Marker): size + color + opacity
/// Diagonal (Diagonale): histogram toggle
/// Axes (Achsen): grid + axis titles
/// Legend (Legende): position + visibility
/// General (Allgemein): plot background
/// </summary>
public sealed class ScatterPlotMatrixOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Starts at 4, smaller than the 7 used by the other two scatter option classes.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.MarkerSize")]
    public int MarkerSize { get; set; } = 4;

    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.MarkerColor")]
    public string MarkerColor { get; set; } = "#4C78A8";

    /// <summary>
    /// A double that starts at 0.6; no bound is enforced in this class.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.Opacity")]
    public double Opacity { get; set; } = 0.6;

    /// <summary>
    /// The only setting in the Diagonale category; it starts true.
    /// </summary>
    [Category("OutOpts.Cat.Diagonale")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.ShowDiagonalHistogram")]
    public bool ShowDiagonalHistogram { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// No initializer, so it starts at the default value of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.ScatterPlotMatrix.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
