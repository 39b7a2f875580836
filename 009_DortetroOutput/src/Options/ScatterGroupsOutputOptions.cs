/*
 * Holds the grouped scatter plot styling settings as attributed auto-properties with defaults on a
 * sealed BasePresentationOptions subclass. Marker, axis, legend and background values are stored
 * as given, each grouped by its Category string, with no checks on size or colour values.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// View-layer presentation options for Scatter Groups.
/// Marker (Marker): size + palette + distinct symbol per group option
/// Axes (Achsen): grid + axis titles
/// Legend (Legende): position + visibility
/// General (Allgemein): plot background
/// </summary>
public sealed class ScatterGroupsOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Uses the same default of 7 as ScatterOutputOptions; the scatter plot matrix starts at 4.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterGroups.MarkerSize")]
    public int MarkerSize { get; set; } = 7;

    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterGroups.Palette")]
    public string Palette { get; set; } = "Tableau10";

    /// <summary>
    /// With no initializer it starts false; it is the only Marker setting here without an explicit
    /// default.
    /// </summary>
    [Category("OutOpts.Cat.Marker")]
    [Display(Name = "OutOpts.ScatterGroups.DistinctSymbolPerGroup")]
    public bool DistinctSymbolPerGroup { get; set; }

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.ScatterGroups.ShowGrid")]
    public bool ShowGrid { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.ScatterGroups.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ScatterGroups.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// No initializer, so it starts at the default value of LegendPosition.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.ScatterGroups.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.ScatterGroups.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
