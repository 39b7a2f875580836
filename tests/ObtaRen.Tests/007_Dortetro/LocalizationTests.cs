using System.ComponentModel;
using System.Globalization;
using Dortetro.Localization;
using Dortetro.Preferences;
using Microsoft.Extensions.Localization;
using Xunit;

namespace ObtaRen.Tests.Localization;

/// <summary>
/// Culture settings and Loc are process-wide, so parallel runs would let tests see each other's
/// language. StringsResourceTests joins this collection.
/// </summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
public class LocalizationCollection { }

/// <summary>SetLanguage and Loc change process-wide state, so these run alone and put it back.</summary>
[Collection(nameof(LocalizationTests))]
public sealed class LocalizationTests : IDisposable
{
    /// <summary>Resource sets by base name, then language, then key; the lookup follows the thread's UI culture.</summary>
    private sealed class Factory(Dictionary<string, Dictionary<string, Dictionary<string, string>>> sets) : IStringLocalizerFactory
    {
        /// <summary>
        /// The type overload throws, so only the base-name path can be used.
        /// </summary>
        public IStringLocalizer Create(Type resourceSource) => throw new NotSupportedException();
        public IStringLocalizer Create(string baseName, string location) => new Localizer(sets[baseName]);
    }

    private sealed class Localizer(Dictionary<string, Dictionary<string, string>> byLanguage) : IStringLocalizer
    {
        /// <summary>
        /// Lookup follows the two-letter language of the UI culture, so lookups only follow
        /// SetLanguage if it changes that culture. A missing key returns the key, flagged as not
        /// found.
        /// </summary>
        public LocalizedString this[string name] =>
            byLanguage.TryGetValue(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, out var table)
            && table.TryGetValue(name, out var value)
                ? new LocalizedString(name, value)
                : new LocalizedString(name, name, resourceNotFound: true);
        /// <summary>
        /// Format arguments are ignored; the test strings have none.
        /// </summary>
        public LocalizedString this[string name, params object[] arguments] => this[name];
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    /// <summary>
    /// xUnit builds a new instance per test, so these hold the cultures as they were before the
    /// test.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _default = CultureInfo.DefaultThreadCurrentCulture, _defaultUi = CultureInfo.DefaultThreadCurrentUICulture;

    public void Dispose()
    {
        // Loc is cleared so the next test starts with nothing registered.
        Loc.Initialize(null!);
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = _default;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUi;
    }

    /// <summary>
    /// "Quit" exists only in the second base name and only in English.
    /// </summary>
    private static LocalizationService Service() => new(new Factory(new()
    {
        ["Strings"] = new() { ["en"] = new() { ["Save"] = "Save" }, ["de"] = new() { ["Save"] = "Speichern" } },
        ["Extra"] = new() { ["en"] = new() { ["Quit"] = "Quit" } },
    }), typeof(LocalizationTests).Assembly, new[] { "Strings", "Extra" });

    [Fact]
    public void Service_looks_keys_up_in_the_chosen_language_through_its_base_names()
    {
        var service = Service();
        var changes = new List<string?>();
        service.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        service.SetLanguage("en");

        Assert.Equal("Save", service["Save"]);
        Assert.Equal("Quit", service["Quit"]);    // found in the second base name
        Assert.Equal("Nowhere", service["Nowhere"]); // missing key gives the key

        service.SetLanguage("de");
        Assert.Equal("Speichern", service["Save"]);
        Assert.Equal("de", service.CurrentCulture.Name);
        // Each SetLanguage raises exactly one change, named "Item[]" so indexer bindings refresh.
        Assert.Equal(new[] { "Item[]", "Item[]" }, changes);
    }

    [Fact]
    public void Loc_T_reads_through_the_registered_service()
    {
        // With no service registered, Loc.T returns the key itself.
        Assert.Equal("Save", Loc.T("Save")); // nothing registered: the key
        var service = Service();
        service.SetLanguage("de");
        Loc.Initialize(service);

        Assert.Equal("Speichern", Loc.T("Save"));
        Assert.Equal("de", Loc.Language);
    }

    [Fact]
    public void Bad_language_codes_and_missing_base_names_are_refused()
    {
        var service = Service();
        service.SetLanguage("de");
        // The failed call leaves the earlier language in place.
        Assert.Throws<CultureNotFoundException>(() => service.SetLanguage("no such culture!"));
        Assert.Equal("Speichern", service["Save"]); // language unchanged

        Assert.Throws<ArgumentException>(() =>
            new LocalizationService(new Factory(new()), typeof(LocalizationTests).Assembly, Array.Empty<string>()));
    }
}
