using Dortetro.ColorSchemes.Domain;
using Dortetro.ColorSchemes.Persistence;
using Dortetro.ColorSchemes.Resolution;
using Dortetro.ColorSchemes.Services;
using System.Text.Json;
using Xunit;

namespace ObtaRen.Tests.ColorSchemes;

public class ColorSchemeTests
{
    /// <summary>
    /// The setters let a test switch a default id; the resolver follows only after the service is
    /// notified.
    /// </summary>
    private sealed class Defaults : IActiveColorDefaults
    {
        public string ActivePlotThemeId { get; set; } = "default-light";
        public string DefaultContinuousScaleId { get; set; } = "viridis";
        public string DefaultCategoricalPaletteId { get; set; } = "tableau-10";
    }

    /// <summary>
    /// Black to white across two stops makes every channel 255 times the position, which the hex
    /// values in the checks rely on.
    /// </summary>
    private static ContinuousColorScale Gray() => new("gray", "Gray", ColorSchemeOrigin.Custom,
        new[] { new ColorStop(0, "#000000"), new ColorStop(1, "#FFFFFF") }, IsDiverging: false);

    /// <summary>
    /// OverrideAll unless a test replaces it; min, when given, fixes the low end of the range in
    /// place of the column minimum.
    /// </summary>
    private static ColorAssignment Continuous(string id, bool reverse = false, double? min = null) =>
        new(id, ColorSchemeKind.Continuous, ManualOverridePolicy.OverrideAll, reverse, min);

    [Fact]
    public void Resolver_cycles_the_active_palette_and_follows_a_changed_default()
    {
        var service = new ColorSchemeService();
        var defaults = new Defaults();
        using var resolver = new ColorResolver(service, defaults);
        // Tableau 10 starts #4C78A8, #F58518; series 11 wraps round to the second colour.
        Assert.Equal("#4C78A8", resolver.SeriesColor(0));
        Assert.Equal("#F58518", resolver.SeriesColor(11));

        // Adding a palette alone changes nothing: the resolver keeps the current default.
        service.UpsertCustom(new CategoricalColorPalette("mine", "Mine", ColorSchemeOrigin.Custom, new[] { "#111111", "#222222" }));
        Assert.Equal("#4C78A8", resolver.SeriesColor(0));
        var invalidated = 0;
        resolver.Invalidated += (_, _) => invalidated++;
        defaults.DefaultCategoricalPaletteId = "mine";
        service.NotifyDefaultsChanged();

        // The count of one covers both steps: the setter and the notification together raise a
        // single Invalidated.
        Assert.Equal(1, invalidated);
        // Series 3 in a two-colour palette wraps to index 1, as 3 mod 2 = 1.
        Assert.Equal("#222222", resolver.SeriesColor(3));
    }

    [Fact]
    public void Column_colours_map_values_linearly_onto_the_scale()
    {
        var service = new ColorSchemeService();
        service.UpsertCustom(Gray());
        using var resolver = new ColorResolver(service, new Defaults());
        double[] values = { 10, 20, 30, double.NaN };

        // 20 is halfway from 10 to 30: 255/2 = 127.5 rounds to 128 = 0x80; the NaN row keeps its colour.
        var colours = resolver.ResolveColumnColors(Continuous("gray"), values, null)!;
        Assert.Equal(new Dictionary<int, string> { [0] = "#000000", [1] = "#808080", [2] = "#FFFFFF" }, colours);
        Assert.Equal("#FFFFFF", resolver.ResolveColumnColors(Continuous("gray", reverse: true), values, null)![0]);
        // A fixed minimum of 20 clamps 10 to the low end.
        Assert.Equal("#000000", resolver.ResolveColumnColors(Continuous("gray", min: 20), values, null)![0]);
        Assert.Equal("#404040", resolver.SampleContinuous("gray", 0.25)); // 63.75 rounds to 64 = 0x40

        var categorical = resolver.ResolveColumnColors(
            new ColorAssignment("tableau-10", ColorSchemeKind.Categorical, ManualOverridePolicy.OverrideAll),
            null, new[] { "a", "b", "a", "" })!;
        // Equal categories share a colour, and the empty string gets no entry, like the NaN row
        // above.
        Assert.Equal(categorical[0], categorical[2]);
        Assert.False(categorical.ContainsKey(3));
    }

    [Fact]
    public void Manual_override_policy_decides_which_rows_are_recoloured()
    {
        var service = new ColorSchemeService();
        service.UpsertCustom(Gray());
        var manual = new Dictionary<int, string> { [0] = "#ABCDEF" };
        var limits = new Dictionary<int, string> { [1] = "#FF0000" };
        // Row 0 has a manual colour and row 1 a limit colour; row 2 has neither, so it is
        // recoloured under every policy.
        IReadOnlyDictionary<int, string> Apply(ManualOverridePolicy policy) => ColumnAssignmentApplier.Compute(
            new ColumnAssignmentApplier.ApplyInputs(Continuous("gray") with { ManualOverrides = policy },
                new double[] { 0, 1, 2 }, null, manual, limits), service);

        // PreserveAllManual keeps both marked rows, KeepLimitsOnly frees only the manual row, and
        // OverrideAll recolours all three.
        Assert.Equal(new[] { 2 }, Apply(ManualOverridePolicy.PreserveAllManual).Keys.Order());
        Assert.Equal(new[] { 0, 2 }, Apply(ManualOverridePolicy.KeepLimitsOnly).Keys.Order());
        Assert.Equal(new[] { 0, 1, 2 }, Apply(ManualOverridePolicy.OverrideAll).Keys.Order());
    }

    [Fact]
    public void Library_refuses_built_in_edits_empty_schemes_and_unknown_deletes()
    {
        var service = new ColorSchemeService();
        // Refused in turn: a built-in origin, an id already held by a built-in, an empty palette,
        // a one-stop scale, and deleting a built-in.
        Assert.False(service.UpsertCustom(new CategoricalColorPalette("x", "X", ColorSchemeOrigin.BuiltIn, new[] { "#000000" })).IsSuccess);
        Assert.False(service.UpsertCustom(new CategoricalColorPalette("tableau-10", "X", ColorSchemeOrigin.Custom, new[] { "#000000" })).IsSuccess);
        Assert.False(service.UpsertCustom(new CategoricalColorPalette("x", "X", ColorSchemeOrigin.Custom, Array.Empty<string>())).IsSuccess);
        Assert.False(service.UpsertCustom(Gray() with { Stops = new[] { new ColorStop(0, "#000000") } }).IsSuccess);
        Assert.False(service.Delete("viridis").IsSuccess);

        Assert.True(service.UpsertCustom(Gray()).IsSuccess);
        Assert.True(service.Delete("gray").IsSuccess);
        Assert.Null(service.GetContinuousScale("gray"));
        // A second delete of the same id fails, so an unknown id is reported rather than ignored.
        Assert.False(service.Delete("gray").IsSuccess);
    }

    [Fact]
    public void Preferences_saved_and_loaded_restore_the_custom_schemes_and_defaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var service = new ColorSchemeService();
            service.UpsertCustom(Gray());
            // The ids are the theme, categorical palette and continuous scale, in the order Apply
            // returns them.
            var snapshot = ColorPreferencesStorage.Snapshot(service, "default-dark", "tableau-20", "gray");
            Assert.Single(snapshot.CustomContinuousScales); // built-ins are not stored
            new ColorPreferencesStorage(dir).Save(snapshot);

            var loaded = new ColorSchemeService();
            var ids = ColorPreferencesStorage.Apply(new ColorPreferencesStorage(dir).Load(), loaded);

            Assert.Equal(("default-dark", "tableau-20", "gray"), ids);
            Assert.Equal(Gray().Stops, loaded.GetContinuousScale("gray")!.Stops);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_corrupt_preferences_file_falls_back_to_the_backup()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var storage = new ColorPreferencesStorage(dir);
            // Two saves, so the first remains as the backup; the corrupt main file then falls back
            // to magma.
            storage.Save(new ColorPreferencesDto { DefaultContinuousScaleId = "magma" });
            storage.Save(new ColorPreferencesDto { DefaultContinuousScaleId = "cividis" });
            File.WriteAllText(storage.FilePath, "{ not json");

            Assert.Equal("magma", storage.Load().DefaultContinuousScaleId);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void An_exported_theme_reads_back_as_the_same_theme()
    {
        var theme = new PlotTheme("t", "T", ColorSchemeOrigin.Custom, "#000001", "#000002", "#000003", "#000004",
            "#000005", "#000006", "#000007", "#000008", "#000009", "#00000A", "#00000B", "#00000C", "#00000D");

        var json = ColorSchemeExporter.ExportTheme(theme);
        // Web defaults use camelCase names and case-insensitive matching.
        var dto = JsonSerializer.Deserialize<PlotThemeDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        Assert.Equal(theme, ColorPreferencesStorage.ToDomain(dto));
    }
}
