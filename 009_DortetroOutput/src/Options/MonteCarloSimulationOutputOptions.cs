using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dortetro.Output.Options;

/// <summary>
/// Darstellungsoptionen für die Monte-Carlo-Simulation.
/// Die Sektionen verteilen sich auf die Tabs
/// (Hauptauswertung / Inferenz / Diagnostik / Annahmen / Reproduktionscode / Datenqualität).
/// </summary>
public sealed class MonteCarloSimulationOutputOptions : BasePresentationOptions
{
    /// <summary>
    /// Zusammenfassung der generierten Daten
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MonteCarloSimulation.GeneratedDataSummary")]
    public BlockVisibility GeneratedDataSummary {get; set;}

    /// <summary>
    /// Empirische Power-/Fehlerraten-Schätzung
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MonteCarloSimulation.PowerSimulation")]
    public BlockVisibility PowerSimulation {get; set;}

    /// <summary>
    /// Typ-I-Fehlerrate (empirisch unter H0) — CollapsedByDefault
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MonteCarloSimulation.TypeIError")]
    public BlockVisibility TypeIError { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Power-Kurve nach Stichprobengröße — CollapsedByDefault
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.PowerCurveByN")]
    public BlockVisibility PowerCurveByN { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Power-Kurve nach Effektgröße — CollapsedByDefault
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.PowerCurveByES")]
    public BlockVisibility PowerCurveByES { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Konvergenz-Diagnostik (Schätzer-Stabilität über die wachsende Replikationsanzahl)
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.Convergence")]
    public BlockVisibility Convergence { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Bootstrap-Coverage (Coverage-Wahrheitstest der Bootstrap-CIs)
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.BootstrapCoverage")]
    public BlockVisibility BootstrapCoverage { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// p-Wert-Verteilung unter H0
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.PValueDistribution")]
    public BlockVisibility PValueDistribution { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Annahmen-Zusammenfassung
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.MonteCarloSimulation.AssumptionSummary")]
    public BlockVisibility AssumptionSummary { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// APA-Zusammenfassung der Simulation
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ApaFormat")]
    public BlockVisibility ApaFormat { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// R-Reproduktionscode
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MonteCarloSimulation.RCode")]
    public BlockVisibility RCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Python-Reproduktionscode
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MonteCarloSimulation.PythonCode")]
    public BlockVisibility PythonCode { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Validierungswarnungen
    /// </summary>
    [Category("OutOpts.Cat.Datenqualitt")]
    [Display(Name = "OutOpts.MonteCarloSimulation.Warnings")]
    public BlockVisibility Warnings { get; set; } = BlockVisibility.CollapsedByDefault;

    /// <summary>
    /// Typ-I-Fehlerrate simulieren
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MonteCarloSimulation.SimulateTypeIError")]
    public bool SimulateTypeIError { get; set; } = true;

    /// <summary>
    /// Alternative Tests parallel auswerten
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.CompareAlternativeTests")]
    public bool CompareAlternativeTests { get; set; }

    /// <summary>
    /// Power-Kurve nach Stichprobengröße berechnen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.GeneratePowerCurveByN")]
    public bool GeneratePowerCurveByN { get; set; }

    /// <summary>
    /// Power-Kurve nach Effektgröße berechnen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.GeneratePowerCurveByES")]
    public bool GeneratePowerCurveByES { get; set; }

    /// <summary>
    /// Permutationstest-Simulation durchführen
    /// </summary>
    [Category("OutOpts.Cat.Inferenz")]
    [Display(Name = "OutOpts.MonteCarloSimulation.SimulatePermutationTest")]
    public bool SimulatePermutationTest { get; set; }

    /// <summary>
    /// Bootstrap-Coverage simulieren
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.SimulateBootstrapCoverage")]
    public bool SimulateBootstrapCoverage { get; set; }

    /// <summary>
    /// Robustheitscheck vorab ausführen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.RunRobustnessCheck")]
    public bool RunRobustnessCheck { get; set; }

    /// <summary>
    /// Diagnostik: p-Wert-Verteilung anzeigen
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ShowPValueDistribution")]
    public bool ShowPValueDistribution { get; set; } = true;

    /// <summary>
    /// Diagnostik: Konvergenz-Plot (wie stabil stabilisieren sich die Schätzer)
    /// </summary>
    [Category("OutOpts.Cat.Diagnostik")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ShowConvergence")]
    public bool ShowConvergence { get; set; } = true;

    /// <summary>
    /// Annahmen-Zusammenfassung im Annahmen-Reiter anzeigen
    /// </summary>
    [Category("OutOpts.Cat.Annahmen")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ShowAssumptionSummary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    /// <summary>
    /// APA-Format zeigen
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ShowAPAFormat")]
    public bool ShowAPAFormat { get; set; } = true;

    /// <summary>
    /// Reproduktions-Code zeigen
    /// </summary>
    [Category("OutOpts.Cat.Reproduktionscode")]
    [Display(Name = "OutOpts.MonteCarloSimulation.ShowReproductionCode")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// Mischverteilung verwenden
    /// </summary>
    [Category("OutOpts.Cat.Hauptauswertung")]
    [Display(Name = "OutOpts.MonteCarloSimulation.UseMixture")]
    public bool UseMixture { get; set; }
}
