/*
 * Serialises a single palette, scale or theme to indented camelCase JSON through the same ToDto
 * mappings that ColorPreferencesStorage uses, so an export has the shape of one entry in the
 * preferences file's custom lists. The file variants write that string with File.WriteAllText,
 * overwriting any existing file at the path.
 */
using System.Text.Json;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Persistence;

public static class ColorSchemeExporter
{
    /// <summary>
    /// No case-insensitive option is set, since these options are only used for writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string ExportPalette(CategoricalColorPalette palette)
    {
        var dto = ColorPreferencesStorage.ToDto(palette);
        return JsonSerializer.Serialize(dto, JsonOptions);
    }

    public static string ExportScale(ContinuousColorScale scale)
    {
        var dto = ColorPreferencesStorage.ToDto(scale);
        return JsonSerializer.Serialize(dto, JsonOptions);
    }

    public static string ExportTheme(PlotTheme theme)
    {
        var dto = ColorPreferencesStorage.ToDto(theme);
        return JsonSerializer.Serialize(dto, JsonOptions);
    }

    public static void ExportPaletteToFile(CategoricalColorPalette palette, string path)
        => File.WriteAllText(path, ExportPalette(palette));

    public static void ExportScaleToFile(ContinuousColorScale scale, string path)
        => File.WriteAllText(path, ExportScale(scale));

    public static void ExportThemeToFile(PlotTheme theme, string path)
        => File.WriteAllText(path, ExportTheme(theme));
}
