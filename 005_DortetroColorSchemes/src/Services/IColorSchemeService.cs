using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Services;

/// <summary>Catalogs of themes and palettes/scales. Custom UpsertCustom triggers <see cref="Changed"/>.</summary>
public interface IColorSchemeService
{
    IReadOnlyList<PlotTheme> AllThemes();
    IReadOnlyList<CategoricalColorPalette> AllCategoricalPalettes();
    IReadOnlyList<ContinuousColorScale> AllContinuousScales();

    /// <summary>
    /// Lookups take ids as listed by the matching All method.
    /// </summary>
    PlotTheme GetTheme(string id);
    CategoricalColorPalette GetCategoricalPalette(string id);
    ContinuousColorScale GetContinuousScale(string id);

    /// <summary>
    /// Upserts return Result so a rejected custom entry surfaces as a failure value; success raises
    /// Changed.
    /// </summary>
    Result<CategoricalColorPalette> UpsertCustom(CategoricalColorPalette palette);
    Result<ContinuousColorScale> UpsertCustom(ContinuousColorScale scale);
    Result<PlotTheme> UpsertCustom(PlotTheme theme);

    /// <summary>
    /// Delete a custom theme, palette, or scale; clears dangling references in themes and assignments for themes.
    /// </summary>
    Result Delete(string id);

    /// <summary>
    /// Consumers holding catalog lists or looked-up entries should re-read them when this fires.
    /// </summary>
    event EventHandler Changed;

    /// <summary>Raise <see cref="Changed"/> because <see cref="Resolution.IActiveColorDefaults"/> slots changed without editing the theme catalog.</summary>
    void NotifyDefaultsChanged();
}
