/*
 * Holds the display settings for a two-dimensional density plot as plain auto-properties with
 * defaults. Category and Display attributes group and label each one, and nothing cross-checks
 * them.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
namespace Dortetro.Output.Options;

public sealed class Density2DOutputOptions : BasePresentationOptions
{
    [Category("OutOpts.Cat.Dichte")]
    [Display(Name = "OutOpts.Density2D.Colorscale")]
    public string Colorscale { get; set; } = "Viridis";

    [Category("OutOpts.Cat.Dichte")]
    [Display(Name = "OutOpts.Density2D.ReverseColorscale")]
    public bool ReverseColorscale { get; set; }

    [Category("OutOpts.Cat.Dichte")]
    [Display(Name = "OutOpts.Density2D.ShowContours")]
    public bool ShowContours { get; set; } = true;

    [Category("OutOpts.Cat.Dichte")]
    [Display(Name = "OutOpts.Density2D.OverlayPoints")]
    public bool OverlayPoints { get; set; }

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Density2D.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Density2D.ShowGrid")]
    public bool ShowGrid { get; set; }

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Density2D.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Density2D.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.Density2D.PlotBackground")]
    public string PlotBackground { get; set; } = "#FAFAFA";
}
