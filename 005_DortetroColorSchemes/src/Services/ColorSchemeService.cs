/*
 * Stores custom themes, categorical palettes and continuous scales in three dictionaries next to
 * fixed built-in lists, and raises Changed after each successful mutation so that resolvers drop
 * their cached choices. Lookups return a built-in with a matching id before any custom entry. The
 * upserts refuse built-in ids of their own kind. Delete removes an id from all three custom
 * dictionaries in one call. LoadCustomLibrary swaps in whole collections without the upsert
 * checks. Result and Result<T> report success or an error message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.ColorSchemes.BuiltIn;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Services;

/// <summary>
/// Default in-memory implementation. Built-ins are immutable and live in
/// <see cref="BuiltInPlotThemes"/> etc.; customs land in dictionaries.
/// Lookups check built-ins first, and custom ids colliding with a built-in
/// are rejected on upsert.
/// </summary>
public sealed class ColorSchemeService : IColorSchemeService
{
    /// <summary>
    /// Ordinal keys make ids case-sensitive, matching the == comparison used against built-in ids.
    /// </summary>
    private readonly Dictionary<string, PlotTheme> _customThemes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CategoricalColorPalette> _customPalettes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContinuousColorScale> _customScales = new(StringComparer.Ordinal);

    public event EventHandler? Changed;

    /// <summary>
    /// Built-ins come first, then customs in dictionary enumeration order; ToList returns a fresh
    /// list on each call.
    /// </summary>
    public IReadOnlyList<PlotTheme> AllThemes() =>
        BuiltInPlotThemes.All.Concat(_customThemes.Values).ToList();

    public IReadOnlyList<CategoricalColorPalette> AllCategoricalPalettes() =>
        BuiltInCategoricalPalettes.All.Concat(_customPalettes.Values).ToList();

    public IReadOnlyList<ContinuousColorScale> AllContinuousScales() =>
        BuiltInContinuousScales.All.Concat(_customScales.Values).ToList();

    /// <summary>
    /// A null or empty id returns null instead of throwing; the built-in list is scanned linearly
    /// before the dictionary is consulted.
    /// </summary>
    public PlotTheme? GetTheme(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var builtIn = BuiltInPlotThemes.All.FirstOrDefault(t => t.Id == id);
        if (builtIn is not null) return builtIn;
        return _customThemes.TryGetValue(id, out var custom) ? custom : null;
    }

    public CategoricalColorPalette? GetCategoricalPalette(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var builtIn = BuiltInCategoricalPalettes.All.FirstOrDefault(p => p.Id == id);
        if (builtIn is not null) return builtIn;
        return _customPalettes.TryGetValue(id, out var custom) ? custom : null;
    }

    public ContinuousColorScale? GetContinuousScale(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var builtIn = BuiltInContinuousScales.All.FirstOrDefault(s => s.Id == id);
        if (builtIn is not null) return builtIn;
        return _customScales.TryGetValue(id, out var custom) ? custom : null;
    }

    /// <summary>
    /// Checks run in a fixed order (null, id, origin, colours, built-in id clash) and the first
    /// failure is returned; an existing custom palette with the same id is overwritten.
    /// </summary>
    public Result<CategoricalColorPalette> UpsertCustom(CategoricalColorPalette palette)
    {
        if (palette is null) return Result<CategoricalColorPalette>.Failure("Palette ist null.");
        if (string.IsNullOrEmpty(palette.Id)) return Result<CategoricalColorPalette>.Failure("Id fehlt.");
        if (palette.Origin == ColorSchemeOrigin.BuiltIn)
            return Result<CategoricalColorPalette>.Failure("BuiltIn-Palette kann nicht bearbeitet werden.");
        if (palette.ColorsHex is null || palette.ColorsHex.Count == 0)
            return Result<CategoricalColorPalette>.Failure("Palette muss mindestens eine Farbe enthalten.");
        if (BuiltInCategoricalPalettes.All.Any(p => p.Id == palette.Id))
            return Result<CategoricalColorPalette>.Failure($"Id '{palette.Id}' kollidiert mit BuiltIn-Palette.");

        _customPalettes[palette.Id] = palette;
        Changed?.Invoke(this, EventArgs.Empty);
        return Result<CategoricalColorPalette>.Success(palette);
    }

    public Result<ContinuousColorScale> UpsertCustom(ContinuousColorScale scale)
    {
        if (scale is null) return Result<ContinuousColorScale>.Failure("Skala ist null.");
        if (string.IsNullOrEmpty(scale.Id)) return Result<ContinuousColorScale>.Failure("Id fehlt.");
        if (scale.Origin == ColorSchemeOrigin.BuiltIn)
            return Result<ContinuousColorScale>.Failure("BuiltIn-Skala kann nicht bearbeitet werden.");
        // Scales need at least two stops where palettes need one colour; the positions of the
        // stops and their order are not checked here.
        if (scale.Stops is null || scale.Stops.Count < 2)
            return Result<ContinuousColorScale>.Failure("Skala braucht mindestens zwei Stops.");
        if (BuiltInContinuousScales.All.Any(s => s.Id == scale.Id))
            return Result<ContinuousColorScale>.Failure($"Id '{scale.Id}' kollidiert mit BuiltIn-Skala.");

        _customScales[scale.Id] = scale;
        Changed?.Invoke(this, EventArgs.Empty);
        return Result<ContinuousColorScale>.Success(scale);
    }

    /// <summary>
    /// Beyond the id and origin checks, a theme's content is accepted as given.
    /// </summary>
    public Result<PlotTheme> UpsertCustom(PlotTheme theme)
    {
        if (theme is null) return Result<PlotTheme>.Failure("Theme ist null.");
        if (string.IsNullOrEmpty(theme.Id)) return Result<PlotTheme>.Failure("Id fehlt.");
        if (theme.Origin == ColorSchemeOrigin.BuiltIn)
            return Result<PlotTheme>.Failure("BuiltIn-Theme kann nicht bearbeitet werden.");
        if (BuiltInPlotThemes.All.Any(t => t.Id == theme.Id))
            return Result<PlotTheme>.Failure($"Id '{theme.Id}' kollidiert mit BuiltIn-Theme.");

        _customThemes[theme.Id] = theme;
        Changed?.Invoke(this, EventArgs.Empty);
        return Result<PlotTheme>.Success(theme);
    }

    public Result Delete(string id)
    {
        if (string.IsNullOrEmpty(id)) return Result.Failure("Id fehlt.");
        // An id used by a built-in of any kind is refused, whichever custom dictionary might also
        // hold it.
        if (BuiltInPlotThemes.All.Any(t => t.Id == id)
            || BuiltInCategoricalPalettes.All.Any(p => p.Id == id)
            || BuiltInContinuousScales.All.Any(s => s.Id == id))
            return Result.Failure("BuiltIn-Schema kann nicht gelöscht werden.");

        // The non-short-circuit | runs all three Remove calls, so an id held by a theme and a
        // scale gives true | false | true and is removed from both.
        bool removed = _customThemes.Remove(id) | _customPalettes.Remove(id) | _customScales.Remove(id);
        if (!removed) return Result.Failure($"Schema mit Id '{id}' nicht gefunden.");

        // Changed fires only when at least one entry was removed.
        Changed?.Invoke(this, EventArgs.Empty);
        return Result.Success();
    }

    /// <summary>
    /// Changes no state; it raises the same Changed event that makes ColorResolver clear its caches
    /// and re-read the default ids.
    /// </summary>
    public void NotifyDefaultsChanged() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Replaces the service's custom-schema content with the given
    /// collections. Items without an id are skipped; no further validation
    /// is applied. Raises <see cref="Changed"/> once at the end.
    /// </summary>
    public void LoadCustomLibrary(
        IEnumerable<PlotTheme>? themes,
        IEnumerable<CategoricalColorPalette>? palettes,
        IEnumerable<ContinuousColorScale>? scales)
    {
        // Clearing first means a null argument leaves that category empty; Changed fires at the
        // end even when nothing differs.
        _customThemes.Clear();
        _customPalettes.Clear();
        _customScales.Clear();
        // Ids matching built-ins are kept here: Get still returns the built-in, but the All lists
        // then contain both. Later duplicates in the input replace earlier ones.
        if (themes is not null)
            foreach (var t in themes)
                if (!string.IsNullOrEmpty(t.Id))
                    _customThemes[t.Id] = t;
        if (palettes is not null)
            foreach (var p in palettes)
                if (!string.IsNullOrEmpty(p.Id))
                    _customPalettes[p.Id] = p;
        if (scales is not null)
            foreach (var s in scales)
                if (!string.IsNullOrEmpty(s.Id))
                    _customScales[s.Id] = s;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// default(Result) has IsSuccess false and Error null.
/// </summary>
public readonly struct Result
{
    public bool IsSuccess { get; }
    public string? Error { get; }
    private Result(bool ok, string? err) { IsSuccess = ok; Error = err; }
    public static Result Success() => new(true, null);
    public static Result Failure(string error) => new(false, error);
}

public readonly struct Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    private Result(bool ok, T? v, string? err) { IsSuccess = ok; Value = v; Error = err; }
    public static Result<T> Success(T value) => new(true, value, null);
    /// <summary>
    /// Failure leaves Value at default(T).
    /// </summary>
    public static Result<T> Failure(string error) => new(false, default, error);
}
