/*
 * Resolves the palette, scale and theme that plots should use, by trying the configured default
 * id, then a fixed fallback id, then the first built-in entry. The first non-null result of that
 * chain is cached until the service raises Changed. Series colours and continuous samples are read
 * through those cached values. Column colours are computed by ColumnAssignmentApplier, with empty
 * maps of existing colours. Dispose removes the event subscription made in the constructor.
 */
using System;
using System.Collections.Generic;
using Dortetro.ColorSchemes.BuiltIn;
using Dortetro.ColorSchemes.Domain;
using Dortetro.ColorSchemes.Services;

namespace Dortetro.ColorSchemes.Resolution;

/// <summary>
/// Concrete <see cref="IColorResolver"/>. Bound to an
/// <see cref="IColorSchemeService"/> and an <see cref="IActiveColorDefaults"/>,
/// subscribed to the service's <c>Changed</c> event for cache invalidation.
///
/// The active palette, scale and theme are resolved lazily and cached until
/// the next Changed event, which also raises <see cref="Invalidated"/>.
/// </summary>
public sealed class ColorResolver : IColorResolver, IDisposable
{
    /// <summary>
    /// Shared empty map passed as both existing-colour inputs, so column colours are computed with
    /// no manual or spec-violation colours supplied.
    /// </summary>
    private static readonly Dictionary<int, string> EmptyMap = new();
    private readonly IColorSchemeService _service;
    private readonly IActiveColorDefaults _defaults;
    /// <summary>
    /// Null means the value is not yet resolved or was cleared by OnSchemeChanged; the matching
    /// Active property fills it on its next read.
    /// </summary>
    private CategoricalColorPalette? _palette;
    private ContinuousColorScale? _scale;
    private PlotTheme? _theme;

    public event EventHandler? Invalidated;

    public ColorResolver(IColorSchemeService service, IActiveColorDefaults defaults)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _defaults = defaults ?? throw new ArgumentNullException(nameof(defaults));
        // The service holds a reference to this resolver through this handler until Dispose
        // removes it.
        _service.Changed += OnSchemeChanged;
    }

    /// <summary>
    /// Defaults are not re-read once a value is cached, so a changed default id only takes effect
    /// after the service raises Changed, for example through NotifyDefaultsChanged.
    /// </summary>
    public CategoricalColorPalette ActiveCategoricalPalette =>
        _palette ??= _service.GetCategoricalPalette(_defaults.DefaultCategoricalPaletteId)
            ?? _service.GetCategoricalPalette("tableau-10")
            ?? BuiltInCategoricalPalettes.All[0];

    public ContinuousColorScale ActiveContinuousScale =>
        _scale ??= _service.GetContinuousScale(_defaults.DefaultContinuousScaleId)
            ?? _service.GetContinuousScale("viridis")
            ?? BuiltInContinuousScales.All[0];

    public PlotTheme ActiveTheme =>
        _theme ??= _service.GetTheme(_defaults.ActivePlotThemeId)
            ?? _service.GetTheme("default-light")
            ?? BuiltInPlotThemes.All[0];

    public string SeriesColor(int seriesIndex) =>
        CategoricalPaletteCycler.AtIndex(ActiveCategoricalPalette, seriesIndex);

    /// <summary>
    /// A non-empty scaleId that the service does not know falls back to the active scale rather
    /// than failing.
    /// </summary>
    public string SampleContinuous(string? scaleId, double t)
    {
        ContinuousColorScale scale;
        if (!string.IsNullOrEmpty(scaleId))
        {
            scale = _service.GetContinuousScale(scaleId) ?? ActiveContinuousScale;
        }
        else scale = ActiveContinuousScale;
        return ContinuousScaleSampler.SampleAt(scale, t);
    }

    public IReadOnlyDictionary<int, string>? ResolveColumnColors(
        ColorAssignment assignment,
        IReadOnlyList<double>? numericValues,
        IReadOnlyList<string>? categoricalValues)
    {
        if (assignment is null) return null;
        // Delegates to the static ColumnAssignmentApplier.
        var inputs = new ColumnAssignmentApplier.ApplyInputs(
            assignment,
            numericValues,
            categoricalValues,
            ExistingManualColors: EmptyMap,
            ExistingSpecViolationColors: EmptyMap);
        var result = ColumnAssignmentApplier.Compute(inputs, _service);
        // An empty result maps to null, the same value returned for a missing assignment.
        return result.Count == 0 ? null : result;
    }

    private void OnSchemeChanged(object? sender, EventArgs e)
    {
        // Clearing all three caches makes the next read of each Active property re-run its full
        // lookup chain with the current defaults.
        _palette = null;
        _scale = null;
        _theme = null;
        Invalidated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Forces a re-fire of <see cref="Invalidated"/> so plots can re-render.
    /// </summary>
    public void RequestRebuild() => Invalidated?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Only unsubscribes; the cached values stay as they were.
    /// </summary>
    public void Dispose()
    {
        _service.Changed -= OnSchemeChanged;
    }
}
