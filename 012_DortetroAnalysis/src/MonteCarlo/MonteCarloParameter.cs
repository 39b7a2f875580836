/*
 * Holds the user-editable settings for a Monte Carlo analysis: data generation (distribution,
 * sizes, seed, correlation, mixture), power simulation (test, effect size, groups, replications,
 * curves, extra studies) and output toggles. The System.ComponentModel Category and DisplayName
 * attributes group and label the properties for a property-browser editor. A separate options
 * object mirrors thirteen of the boolean switches. ExportOptions pushes those switches into it,
 * and ImportOptions pulls them back, so the two stay consistent across a round trip.
 */
using System.ComponentModel;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;
using Dortetro.Output.Options;

namespace Dortetro.Analysis.MonteCarlo;

public class MonteCarloParameter : IAnalysisParameter, IPresentationOptionsSource
{
    [Category("Simulation"), DisplayName("Mode")]
    public MonteCarloMode Mode { get; set; }

    // Data generation
    [Category("Data Generation"), DisplayName("Distribution")]
    public SimDistribution Distribution { get; set; }

    [Category("Data Generation"), DisplayName("Sample Size (N)")]
    public int SampleSize { get; set; } = 100;

    /// <summary>
    /// The meaning of Param1 and Param2 depends on Distribution, as the display names list. When
    /// UseMixture is on, they describe the primary component.
    /// </summary>
    [Category("Data Generation"), DisplayName("Parameter 1 (Mean / Min / Rate / Shape)")]
    public double Param1 { get; set; }

    [Category("Data Generation"), DisplayName("Parameter 2 (SD / Max / Scale / Prob)")]
    public double Param2 { get; set; } = 1.0;

    [Category("Data Generation"), DisplayName("Number of Columns"),
     Description("Generate multiple columns at once")]
    public int NColumns { get; set; } = 1;

    [Category("Data Generation"), DisplayName("Column Name Prefix")]
    public string ColumnPrefix { get; set; } = "Sim";

    [Category("Data Generation"), DisplayName("Random Seed (0 = random)")]
    public int Seed { get; set; }

    // Power simulation
    [Category("Power Simulation"), DisplayName("Test Type")]
    public SimTestType TestType { get; set; }

    [Category("Power Simulation"), DisplayName("Effect Size (Cohen's d / f / r / w)")]
    public double EffectSize { get; set; } = 0.5;

    [Category("Power Simulation"), DisplayName("N per Group")]
    public int NPerGroup { get; set; } = 30;

    [Category("Power Simulation"), DisplayName("Number of Groups (ANOVA)")]
    public int NGroups { get; set; } = 3;

    [Category("Power Simulation"), DisplayName("Number of Simulations")]
    public int NSimulations { get; set; } = 10000;

    [Category("Power Simulation"), DisplayName("Alpha (significance level)")]
    public double SimAlpha { get; set; } = 0.05;

    /// <summary>
    /// Unlike Seed, which defaults to 0 (random, per its label), PowerSeed defaults to 42. As a
    /// result, power runs repeat exactly unless the user changes it.
    /// </summary>
    [Category("Power Simulation"), DisplayName("Power Seed (0 = random)")]
    public int PowerSeed { get; set; } = 42;

    [Category("Power Simulation"), DisplayName("Simulate Type I Error"),
     Description("Run with ES = 0 to check false positive rate")]
    public bool SimulateTypeIError { get; set; } = true;

    [Category("Power Simulation"), DisplayName("Power Curve by N"),
     Description("Simulate power at different sample sizes")]
    public bool GeneratePowerCurveByN { get; set; } = false;

    /// <summary>
    /// Kept as raw text. Nothing here parses or checks the values, so malformed entries pass
    /// through unchanged.
    /// </summary>
    [Category("Power Simulation"), DisplayName("Power Curve N Steps"),
     Description("Comma-separated N values (e.g. 10,20,30,50,100)")]
    public string PowerCurveNSteps { get; set; } = "10,20,30,50,80,100";

    // Shared
    public string TableName { get; set; }
    /// <summary>
    /// These shared members carry no Category attribute. Alpha is independent of SimAlpha, so
    /// changing one leaves the other at its own value, both 0.05 by default.
    /// </summary>
    public List<string> ColumnReferences { get; set; }
    /// <summary>
    /// Matches the default AnalysisType of MonteCarloResult, so a parameter and its result report
    /// the same analysis kind.
    /// </summary>
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.MonteCarloSimulation;
    public uint RoundTo { get; set; } = 4;
    public double Alpha { get; set; } = 0.05;
    public bool PerformNormalDistributionTests { get; set; }

    // ── Data generation improvements ──

    [Category("Data Generation"), DisplayName("Correlation (multivariate)"),
     Description("Pairwise correlation for correlated columns (0 = independent)")]
    public double MultivarCorrelation { get; set; }

    [Category("Data Generation"), DisplayName("Mixture"),
     Description("Enable mixture: weight% from Param1/Param2, rest from MixParam1/MixParam2")]
    public bool UseMixture { get; set; }

    /// <summary>
    /// Given as a percentage, not a fraction. For example, 70 means 70% of values come from
    /// Param1/Param2 and 30% from MixParam1/MixParam2. The range is not checked here.
    /// </summary>
    [Category("Data Generation"), DisplayName("Mixture Weight (%)"),
     Description("Percentage from primary distribution (rest from secondary)")]
    public double MixtureWeight { get; set; } = 70;

    [Category("Data Generation"), DisplayName("Mix Parameter 1")]
    public double MixParam1 { get; set; } = 5;

    [Category("Data Generation"), DisplayName("Mix Parameter 2")]
    public double MixParam2 { get; set; } = 2;

    // ── Power simulation improvements ──

    [Category("Power Simulation"), DisplayName("Permutation Test"),
     Description("Simulate permutation test power alongside parametric")]
    public bool SimulatePermutationTest { get; set; }

    [Category("Power Simulation"), DisplayName("Permutation Resamples")]
    public int PermutationResamples { get; set; } = 1000;

    [Category("Power Simulation"), DisplayName("Bootstrap Coverage Study"),
     Description("Check how often bootstrap CI contains true parameter")]
    public bool SimulateBootstrapCoverage { get; set; }

    [Category("Power Simulation"), DisplayName("Robustness Check"),
     Description("Test power under non-normal distributions")]
    public bool RunRobustnessCheck { get; set; }

    [Category("Power Simulation"), DisplayName("Power Curve by ES"),
     Description("Simulate power at different effect sizes")]
    public bool GeneratePowerCurveByES { get; set; }

    [Category("Power Simulation"), DisplayName("ES Curve Steps"),
     Description("Comma-separated effect sizes (e.g. 0.1,0.3,0.5,0.8,1.0)")]
    public string PowerCurveESSteps { get; set; } = "0.1,0.2,0.3,0.5,0.8,1.0";

    [Category("Power Simulation"), DisplayName("Compare Alternative Tests"),
     Description("Also simulate Welch t + Mann-Whitney alongside standard t")]
    public bool CompareAlternativeTests { get; set; }

    // ── Output improvements ──

    [Category("Output"), DisplayName("Assumption Summary")]
    public bool ShowAssumptionSummary { get; set; } = true;

    [Category("Output"), DisplayName("APA Format")]
    public bool ShowAPAFormat { get; set; } = true;

    [Category("Output"), DisplayName("P-Value Distribution"),
     Description("Show histogram and quantiles of simulated p-values")]
    public bool ShowPValueDistribution { get; set; } = true;

    [Category("Output"), DisplayName("Convergence Diagnostics"),
     Description("Show running power average to assess convergence")]
    public bool ShowConvergence { get; set; } = true;

    [Category("Output"), DisplayName("Reproduction Code"),
     Description("R and Python code to reproduce simulation")]
    public bool ShowReproductionCode { get; set; }

    /// <summary>
    /// Initialized up front so ExportOptions can write into it before any import has happened.
    /// </summary>
    public MonteCarloSimulationOutputOptions OutputOptions { get; set; } = new();

    /// <summary>
    /// Writes the thirteen mirrored flags into OutputOptions and returns that same instance rather
    /// than a copy. Any other settings already on the object are kept, and later changes made by
    /// the caller show up in this parameter.
    /// </summary>
    public IPresentationOptions ExportOptions()
    {
        OutputOptions.CompareAlternativeTests = CompareAlternativeTests;
        OutputOptions.SimulateTypeIError = SimulateTypeIError;
        OutputOptions.GeneratePowerCurveByN = GeneratePowerCurveByN;
        OutputOptions.GeneratePowerCurveByES = GeneratePowerCurveByES;
        OutputOptions.SimulatePermutationTest = SimulatePermutationTest;
        OutputOptions.SimulateBootstrapCoverage = SimulateBootstrapCoverage;
        OutputOptions.RunRobustnessCheck = RunRobustnessCheck;
        OutputOptions.ShowPValueDistribution = ShowPValueDistribution;
        OutputOptions.ShowConvergence = ShowConvergence;
        OutputOptions.ShowAssumptionSummary = ShowAssumptionSummary;
        OutputOptions.ShowAPAFormat = ShowAPAFormat;
        OutputOptions.ShowReproductionCode = ShowReproductionCode;
        OutputOptions.UseMixture = UseMixture;
        return OutputOptions;
    }
    /// <summary>
    /// A null argument, or an options object of any other type, fails the pattern test and is
    /// ignored with no error. Otherwise the given instance itself becomes OutputOptions, and its
    /// thirteen flags overwrite this parameter's properties.
    /// </summary>
    public void ImportOptions(IPresentationOptions options)
    {
        if (options is not MonteCarloSimulationOutputOptions o) return;
        OutputOptions = o;
        CompareAlternativeTests = o.CompareAlternativeTests;
        SimulateTypeIError = o.SimulateTypeIError;
        GeneratePowerCurveByN = o.GeneratePowerCurveByN;
        GeneratePowerCurveByES = o.GeneratePowerCurveByES;
        SimulatePermutationTest = o.SimulatePermutationTest;
        SimulateBootstrapCoverage = o.SimulateBootstrapCoverage;
        RunRobustnessCheck = o.RunRobustnessCheck;
        ShowPValueDistribution = o.ShowPValueDistribution;
        ShowConvergence = o.ShowConvergence;
        ShowAssumptionSummary = o.ShowAssumptionSummary;
        ShowAPAFormat = o.ShowAPAFormat;
        ShowReproductionCode = o.ShowReproductionCode;
        UseMixture = o.UseMixture;
    }
}
