using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Darstellungsoptionen für multiple t-Tests
/// </summary>
public sealed class MultipleTTestsOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Zusammenfassung gewählt
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultipleTTests.Summary")]
    public BlockVisibility Summary { get; set;}

    /// <summary>
    /// Test pro Variable gewählt
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultipleTTests.PerVariable")]
    public BlockVisibility PerVariable { get; set;}

    /// <summary>
    /// Validierungswarnungen gewählt
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.MultipleTTests.ValidationWarnings")]
    public BlockVisibility ValidationWarnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Volcano-Plot anzeigen
    /// </summary>
    [Category("OutOpts.Cat.Visualisierungen")]
    [Display(Name = "OutOpts.MultipleTTests.ShowVolcanoPlot")]
    public bool ShowVolcanoPlot { get; set; } = true;

    /// <summary>
    /// Nicht-parametrische Tests verwenden
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.UseNonParametric")]
    public bool UseNonParametric { get; set; }

    /// <summary>
    /// Welch-t-Test verwenden
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.UseWelch")]
    public bool UseWelch { get; set; } = true;

    /// <summary>
    /// Effect Sizes berechnen
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.ComputeEffectSize")]
    public bool ComputeEffectSize { get; set; } = true;

    /// <summary>
    /// Permutationstest durchführen
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.PerformPermutationTest")]
    public bool PerformPermutationTest { get; set; }

    /// <summary>
    /// Storey Q-Value berechnen
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.ComputeStoreyQ")]
    public bool ComputeStoreyQ { get; set; } = true;

    /// <summary>
    /// Power-Analyse durchführen
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MultipleTTests.PerformPowerAnalysis")]
    public bool PerformPowerAnalysis { get; set; }

    /// <summary>
    /// Nach p-Wert sortieren
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultipleTTests.SortByPValue")]
    public bool SortByPValue { get; set; } = true;

    /// <summary>
    /// Nach adjustiertem p-Wert sortieren
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MultipleTTests.SortByAdjustedP")]
    public bool SortByAdjustedP { get; set; }

    /// <summary>
    /// Reproduktions-Code zeigen
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MultipleTTests.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }
}
