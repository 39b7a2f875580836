/*
 * Holds the heatmap renderer's settings as plain auto-properties with starting values and no
 * validation or cross-checks between them. Each property carries a dotted Category key and a
 * Display name key instead of literal label text.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Heatmap-Renderer: zwei Achsen + Farbskala. Erbt Titel/Untertitel/Groessen-/Allgemein-Optionen von
/// <see cref="BasePresentationOptions"/>; ergaenzt Achsen, Legende und Spezialblock.
/// </summary>
public sealed class HeatmapOutputOptions : BasePresentationOptions
{
    // ---- Achsen ----
    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Heatmap.ShowAxisTitles")]
    public bool ShowAxisTitles { get; set; } = true;

    [Category("OutOpts.Cat.Achsen")]
    [Display(Name = "OutOpts.Heatmap.ShowGrid")]
    public bool ShowGrid { get; set; }

    // ---- Legende ----
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Heatmap.ShowLegend")]
    public bool ShowLegend { get; set; } = true;

    /// <summary>
    /// Has no initializer, so it starts at the LegendPosition enum's zero value.
    /// </summary>
    [Category("OutOpts.Cat.Legende")]
    [Display(Name = "OutOpts.Heatmap.LegendLocation")]
    public LegendPosition LegendLocation { get; set; }

    // ---- Heatmap-Spezifisch ----
    /// <summary>Symbolischer Schluessel einer Farbpalette ("Viridis", "Magma", "RdBu", ...).</summary>
    [Category("OutOpts.Cat.Heatmap")]
    [Display(Name = "OutOpts.Heatmap.Colorscale")]
    public string Colorscale { get; set; } = "Viridis";

    /// <summary>
    /// Stored apart from Colorscale, so the palette key keeps the value it was given. Colorscale
    /// itself is not checked against known palette names anywhere in this class.
    /// </summary>
    [Category("OutOpts.Cat.Heatmap")]
    [Display(Name = "OutOpts.Heatmap.ReverseColorscale")]
    public bool ReverseColorscale { get; set; }

    [Category("OutOpts.Cat.Heatmap")]
    [Display(Name = "OutOpts.Heatmap.ShowCellText")]
    public bool ShowCellText { get; set; }

    /// <summary>
    /// Holds a hex colour string that starts as #FAFAFA. The type allows null, and the text is
    /// neither parsed nor validated here.
    /// </summary>
    [Category("OutOpts.Cat.Allgemein")]
    [Display(Name = "OutOpts.Heatmap.PlotBackground")]
    public string? PlotBackground { get; set; } = "#FAFAFA";
}
