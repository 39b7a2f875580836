/*
 * Keeps one detector per result type in a process-wide concurrent dictionary, and routes each
 * result to the detector registered for its exact runtime type.
 */
using System;
using System.Collections.Concurrent;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.Diagnostics;

public static class DetectorRegistry
{
    private static readonly ConcurrentDictionary<Type, IAssumptionViolationDetector> _byType
        = new ConcurrentDictionary<Type, IAssumptionViolationDetector>();

    public static void Register(IAssumptionViolationDetector detector)
    {
        if (detector == null) throw new ArgumentNullException(nameof(detector));
        // A later registration with the same ResultType replaces the earlier detector.
        _byType[detector.ResultType] = detector;
    }

    public static AssumptionViolationReport Inspect(IAnalysisResult result)
    {
        if (result == null) return AssumptionViolationReport.Empty;
        // Lookup uses the exact runtime type, so a derived result type does not match a detector
        // registered for its base type.
        if (!_byType.TryGetValue(result.GetType(), out var d)) return AssumptionViolationReport.Empty;
        return d.Inspect(result);
    }

    internal static void Clear() => _byType.Clear();
}
