namespace ObtaRen.Core.Analysis;

/// <summary>A profiler that the profiler plot can draw: one trace per factor and a headline value.</summary>
public interface IProfilerSource
{
    /// <summary>The number of factors, one trace each.</summary>
    int FactorCount { get; }

    /// <summary>The value at the current settings, formatted for the plot title.</summary>
    string CurrentHeadline { get; }

    /// <summary>The trace along one factor with the others held at their current settings.</summary>
    ProfilerTrace Trace(int factor, int points = 41);

    /// <summary>The current factor settings in coded units, one entry per factor.</summary>
    IReadOnlyList<double> Current { get; }

    /// <summary>Moves one factor to a coded value; the source may snap or clamp it.</summary>
    void SetFactor(int factor, double codedValue);
}
