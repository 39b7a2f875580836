using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Resolution;

/// <summary>Active color state. Implementations are DI singletons; <see cref="Invalidated"/> ties UI and caches.</summary>
public interface IColorResolver
{
    /// <summary>
    /// Answers follow the active defaults, so a defaults change should reach consumers through
    /// Invalidated.
    /// </summary>
    PlotTheme ActiveTheme { get; }
    /// <summary>
    /// Sampling takes t normalized to the unit range; callers map raw values onto that range first.
    /// </summary>
    ContinuousColorScale ActiveContinuousScale { get; }
    /// <summary>
    /// Either value list may be null when the column holds no data of that kind.
    /// </summary>
    CategoricalColorPalette ActiveCategoricalPalette { get; }

    /// <summary>deprecated palette slot accessor for callers not yet migrated.</summary>
    string SeriesColor(int seriesIndex);

    /// <summary>Sample the named continuous scale at normalized t.</summary>
    string SampleContinuous(string scaleId, double t);

    /// <summary>Resolve a ColorAssignment against a column's data.</summary>
    IReadOnlyDictionary<int, string> ResolveColumnColors(
        ColorAssignment assignment,
        IReadOnlyList<double>? numericValues,
        IReadOnlyList<string>? categoricalValues);

    /// <summary>Fires when setting answers would change. Coalesced by <see cref="RequestRebuild"/>.</summary>
    event EventHandler Invalidated;

    /// <summary>Raise <see cref="Invalidated"/> once on the next event-loop turn.</summary>
    void RequestRebuild();
}
