namespace Dortetro.ColorSchemes.Resolution;

/// <summary>Host-provided active theme id and default assignment ids.</summary>
public interface IActiveColorDefaults
{
    /// <summary>
    /// Ids name entries in the scheme catalogs; change notice for these slots comes through
    /// NotifyDefaultsChanged.
    /// </summary>
    string ActivePlotThemeId { get; }
    string DefaultContinuousScaleId { get; }
    string DefaultCategoricalPaletteId { get; }
}
