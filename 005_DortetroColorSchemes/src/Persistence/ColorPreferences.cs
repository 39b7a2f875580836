/*
 * Persists the user's colour preferences as JSON in one folder, and converts between the stored
 * DTO shapes and the domain theme, palette and scale objects. Load creates the folder, renames any
 * legacy file aside, then reads the main file or falls back to its .bak copy. It always returns a
 * sanitised DTO with non-null ids and lists. Save writes a temporary file first and swaps it in,
 * keeping the previous file as the .bak that Load can fall back to. Apply pushes stored custom
 * entries into a ColorSchemeService and returns the three selected ids, while Snapshot builds a
 * DTO back from a service, taking only entries whose origin is Custom.
 */
using System.Text.Json;
using Dortetro.ColorSchemes.Domain;
using Dortetro.ColorSchemes.Services;

namespace Dortetro.ColorSchemes.Persistence;

/// <summary>
/// Root of the preferences file, written with camelCase keys through JsonOptions. The list
/// initialisers keep a freshly constructed DTO usable, but a JSON null can still set a list to
/// null, which Sanitise repairs after loading.
/// </summary>
public sealed class ColorPreferencesDto
{
    /// <summary>
    /// Every path here writes 2, and Sanitise overwrites any other stored value with 2 rather than
    /// converting older data.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;

    /// <summary>
    /// A null id means no choice was stored; Apply and Sanitise substitute the built-in default
    /// ids.
    /// </summary>
    public string? ActiveThemeId { get; set; }
    public string? DefaultCategoricalPaletteId { get; set; }
    public string? DefaultContinuousScaleId { get; set; }

    public List<PlotThemeDto> CustomThemes { get; set; } = new();
    public List<CategoricalPaletteDto> CustomCategoricalPalettes { get; set; } = new();
    public List<ContinuousScaleDto> CustomContinuousScales { get; set; } = new();
}

public sealed class PlotThemeDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// These defaults apply when a key is absent from the JSON: a white pane, black text and axes,
    /// and light grey major and minor grid lines.
    /// </summary>
    public string PaneHex { get; set; } = "#FFFFFF";
    public string HeaderHex { get; set; } = "#000000";
    public string LegendHex { get; set; } = "#000000";
    public string XAxisHex { get; set; } = "#000000";
    public string YAxisHex { get; set; } = "#000000";
    public string XAxisLabelHex { get; set; } = "#000000";
    public string YAxisLabelHex { get; set; } = "#000000";
    public string XAxisHeaderHex { get; set; } = "#000000";
    public string YAxisHeaderHex { get; set; } = "#000000";
    public string XGridLineHex { get; set; } = "#E0E0E0";
    public string YGridLineHex { get; set; } = "#E0E0E0";
    public string XMinorGridLineHex { get; set; } = "#F0F0F0";
    public string YMinorGridLineHex { get; set; } = "#F0F0F0";
}

public sealed class CategoricalPaletteDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> ColorsHex { get; set; } = new();
}

public sealed class ContinuousScaleDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDiverging { get; set; }
    public List<ColorStopDto> Stops { get; set; } = new();
}

public sealed class ColorStopDto
{
    public double Position { get; set; }
    public string Hex { get; set; } = "#000000";
}

public sealed class ColorPreferencesStorage
{
    private const string PreferencesFileName = "color_preferences.json";
    /// <summary>
    /// The older file is never read; RotateLegacyFile only renames it aside.
    /// </summary>
    private const string LegacyFileName = "color_schemes.json";

    private readonly string _folder;
    private readonly string _path;

    /// <summary>
    /// Per-user application data folder with a Dortetro subfolder, used when the constructor is
    /// given no folder.
    /// </summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dortetro");

    public ColorPreferencesStorage(string? folder = null)
    {
        _folder = folder ?? DefaultFolder;
        _path = Path.Combine(_folder, PreferencesFileName);
    }

    public string FilePath => _path;

    /// <summary>
    /// Never throws for a missing or unreadable file: each failure falls through to the backup and
    /// then to MakeDefault.
    /// </summary>
    public ColorPreferencesDto Load()
    {
        Directory.CreateDirectory(_folder);
        // Runs before any read, so the legacy file is moved aside on the first Load in a folder.
        RotateLegacyFile();
        var dto = TryRead(_path);
        if (dto == null)
        {
            var backup = _path + ".bak";
            // The .bak is the version that Save's File.Replace displaced, so a corrupt main file
            // costs at most the last save.
            if (File.Exists(backup)) dto = TryRead(backup);
        }
        return Sanitise(dto ?? MakeDefault());
    }

    private static ColorPreferencesDto? TryRead(string path)
    {
        if (!File.Exists(path)) return null;
        // Any exception, whether from I/O or malformed JSON, yields null, and a file holding the
        // JSON literal null also deserialises to null; both lead Load to the fallback.
        try { return JsonSerializer.Deserialize<ColorPreferencesDto>(File.ReadAllText(path), JsonOptions); }
        catch { return null; }
    }

    public void Save(ColorPreferencesDto dto)
    {
        Directory.CreateDirectory(_folder);
        // A null dto is saved as the default preferences instead of failing.
        var json = JsonSerializer.Serialize(dto ?? MakeDefault(), JsonOptions);
        var tmp = _path + ".tmp";
        // Writing to .tmp first means a failed write leaves the existing preferences file
        // untouched.
        File.WriteAllText(tmp, json);
        if (File.Exists(_path))
        {
            // File.Replace swaps the temp file into place and moves the old file to .bak; it needs
            // the destination to exist, hence the Exists check.
            File.Replace(tmp, _path, _path + ".bak", ignoreMetadataErrors: true);
        }
        else
        {
            // First save: there is nothing to back up, so the temp file is simply renamed.
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>
    /// Unlike Load, this does not sanitise, so pass a DTO whose lists are non-null. The fallback
    /// ids here must stay the same as in MakeDefault and Sanitise.
    /// </summary>
    public static (string activeThemeId, string defaultCategoricalId, string defaultContinuousId) Apply(
        ColorPreferencesDto dto,
        ColorSchemeService service)
    {
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (service == null) throw new ArgumentNullException(nameof(service));

        service.LoadCustomLibrary(
            dto.CustomThemes.Select(ToDomain),
            dto.CustomCategoricalPalettes.Select(ToDomain),
            dto.CustomContinuousScales.Select(ToDomain));

        return (
            dto.ActiveThemeId ?? "default-light",
            dto.DefaultCategoricalPaletteId ?? "tableau-10",
            dto.DefaultContinuousScaleId ?? "viridis");
    }

    public static ColorPreferencesDto Snapshot(
        IColorSchemeService service,
        string activeThemeId,
        string defaultCategoricalId,
        string defaultContinuousId)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));
        return new ColorPreferencesDto
        {
            SchemaVersion = 2,
            ActiveThemeId = activeThemeId,
            DefaultCategoricalPaletteId = defaultCategoricalId,
            DefaultContinuousScaleId = defaultContinuousId,
            CustomThemes = service.AllThemes().Where(t => t.Origin == ColorSchemeOrigin.Custom).Select(ToDto).ToList(),
            CustomCategoricalPalettes = service.AllCategoricalPalettes().Where(p => p.Origin == ColorSchemeOrigin.Custom).Select(ToDto).ToList(),
            CustomContinuousScales = service.AllContinuousScales().Where(s => s.Origin == ColorSchemeOrigin.Custom).Select(ToDto).ToList(),
        };
    }

    /// <summary>
    /// The constructor arguments follow the DTO's property order, from pane through the minor grid
    /// lines.
    /// </summary>
    public static PlotTheme ToDomain(PlotThemeDto d) => new PlotTheme(
        d.Id, d.Name, ColorSchemeOrigin.Custom,
        d.PaneHex, d.HeaderHex, d.LegendHex,
        d.XAxisHex, d.YAxisHex, d.XAxisLabelHex, d.YAxisLabelHex, d.XAxisHeaderHex, d.YAxisHeaderHex,
        d.XGridLineHex, d.YGridLineHex, d.XMinorGridLineHex, d.YMinorGridLineHex);

    /// <summary>
    /// A null colour list, which a JSON null can produce, becomes an empty palette.
    /// </summary>
    public static CategoricalColorPalette ToDomain(CategoricalPaletteDto d) => new CategoricalColorPalette(
        d.Id, d.Name, ColorSchemeOrigin.Custom, (d.ColorsHex ?? new List<string>()).ToArray());

    /// <summary>
    /// Stops are sorted by position before construction, and OrderBy is stable, so stops with equal
    /// positions keep their file order. For example, stored positions 1, 0, 0.5 become 0, 0.5, 1.
    /// </summary>
    public static ContinuousColorScale ToDomain(ContinuousScaleDto d) => new ContinuousColorScale(
        d.Id, d.Name, ColorSchemeOrigin.Custom,
        (d.Stops ?? new List<ColorStopDto>())
            .OrderBy(s => s.Position)
            .Select(s => new ColorStop(s.Position, s.Hex))
            .ToArray(),
        d.IsDiverging);

    public static PlotThemeDto ToDto(PlotTheme t) => new PlotThemeDto
    {
        Id = t.Id, Name = t.Name,
        PaneHex = t.PaneHex, HeaderHex = t.HeaderHex, LegendHex = t.LegendHex,
        XAxisHex = t.XAxisHex, YAxisHex = t.YAxisHex, XAxisLabelHex = t.XAxisLabelHex, YAxisLabelHex = t.YAxisLabelHex,
        XAxisHeaderHex = t.XAxisHeaderHex, YAxisHeaderHex = t.YAxisHeaderHex,
        XGridLineHex = t.XGridLineHex, YGridLineHex = t.YGridLineHex,
        XMinorGridLineHex = t.XMinorGridLineHex, YMinorGridLineHex = t.YMinorGridLineHex,
    };

    public static CategoricalPaletteDto ToDto(CategoricalColorPalette p) => new CategoricalPaletteDto
    {
        Id = p.Id, Name = p.Name, ColorsHex = p.ColorsHex.ToList(),
    };

    public static ContinuousScaleDto ToDto(ContinuousColorScale s) => new ContinuousScaleDto
    {
        Id = s.Id, Name = s.Name, IsDiverging = s.IsDiverging,
        Stops = s.Stops.Select(st => new ColorStopDto { Position = st.Position, Hex = st.Hex }).ToList(),
    };

    /// <summary>
    /// Renames the legacy file to a .deleted name, first removing any earlier one because File.Move
    /// without overwrite fails when the target exists. Errors are swallowed so Load carries on.
    /// </summary>
    private void RotateLegacyFile()
    {
        var legacy = Path.Combine(_folder, LegacyFileName);
        if (!File.Exists(legacy)) return;
        try
        {
            var tombstone = legacy + ".deleted";
            if (File.Exists(tombstone)) File.Delete(tombstone);
            File.Move(legacy, tombstone);
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Case-insensitive reading lets files with PascalCase keys still load, while writing always
    /// uses camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Used when neither the main file nor the backup yields a DTO, and by Save for a null
    /// argument.
    /// </summary>
    private static ColorPreferencesDto MakeDefault() => new ColorPreferencesDto
    {
        SchemaVersion = 2,
        ActiveThemeId = "default-light",
        DefaultCategoricalPaletteId = "tableau-10",
        DefaultContinuousScaleId = "viridis",
    };

    private static ColorPreferencesDto Sanitise(ColorPreferencesDto dto)
    {
        // Any stored version is simply relabelled as 2.
        if (dto.SchemaVersion != 2) dto.SchemaVersion = 2;
        dto.ActiveThemeId ??= "default-light";
        dto.DefaultCategoricalPaletteId ??= "tableau-10";
        dto.DefaultContinuousScaleId ??= "viridis";
        dto.CustomThemes ??= new List<PlotThemeDto>();
        dto.CustomCategoricalPalettes ??= new List<CategoricalPaletteDto>();
        dto.CustomContinuousScales ??= new List<ContinuousScaleDto>();
        return dto;
    }
}
