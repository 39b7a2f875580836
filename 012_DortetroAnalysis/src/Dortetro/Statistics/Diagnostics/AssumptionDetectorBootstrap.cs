using System.Runtime.CompilerServices;
using Dortetro.Analysis.Diagnostics;
using Dortetro.Analysis.Diagnostics.Detectors;

namespace Dortetro.Statistics.Diagnostics;

/// <summary>
/// One-stop registration of every assumption detector that lives in this assembly.
/// </summary>
public static class AssumptionDetectorBootstrap
{
    /// <summary>
    /// Module initialiser — runs once when the assembly is loaded, so callers see
    /// the detectors registered without calling <see cref="EnsureRegistered"/> themselves.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => EnsureRegistered();

    /// <summary>
    /// Every call registers new detector instances, so whether repeated calls add duplicates
    /// depends on DetectorRegistry.Register.
    /// </summary>
    public static void EnsureRegistered()
    {
        // t-test / one-way ANOVA.
        DetectorRegistry.Register(new TTestAssumptionDetector());
        DetectorRegistry.Register(new OneWayAnovaAssumptionDetector());

        // Two-way ANOVA, RM-ANOVA and one-sample analysis.
        DetectorRegistry.Register(new TwoWayAnovaAssumptionDetector());
        DetectorRegistry.Register(new RmAnovaAssumptionDetector());
        DetectorRegistry.Register(new OneSampleAnalysisAssumptionDetector());
    }
}
