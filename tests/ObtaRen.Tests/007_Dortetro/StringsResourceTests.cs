using System.Globalization;
using Dortetro.Localization;
using Dortetro.Output.CommandLog;
using Dortetro.Preferences;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace ObtaRen.Tests.Localization;

/// <summary>The shipped Strings resources, read as the program reads them; Loc and the cultures are put back.</summary>
[Collection(nameof(LocalizationTests))]
public sealed class StringsResourceTests : IDisposable
{
    /// <summary>
    /// Captured per instance and restored in Dispose, like in LocalizationTests.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _default = CultureInfo.DefaultThreadCurrentCulture, _defaultUi = CultureInfo.DefaultThreadCurrentUICulture;

    public void Dispose()
    {
        Loc.Initialize(null!);
        CultureInfo.CurrentCulture = _culture;
        CultureInfo.CurrentUICulture = _uiCulture;
        CultureInfo.DefaultThreadCurrentCulture = _default;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUi;
    }

    [Fact]
    public void Output_texts_come_from_the_Strings_resources_in_English_and_German()
    {
        // Uses the real ResourceManager factory over the assembly that ships the Strings
        // resources, with no base-name list passed.
        var service = new LocalizationService(
            new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance),
            typeof(LocalizationService).Assembly);
        service.SetLanguage("en");
        Assert.Equal("Yes", service["Output.Value.Yes"]);
        service.SetLanguage("de");
        Assert.Equal("Ja", service["Output.Value.Yes"]);

        Loc.Initialize(service);
        // CommandSummary reads its texts through Loc, so it follows the service's German until Loc
        // switches to English.
        Assert.Equal("CSV(Datei=a.csv; Tabelle=T1)", CommandSummary.Import("CSV", "a.csv", "T1"));
        Loc.SetLanguage("en");
        Assert.Equal("CSV(File=a.csv; Table=T1)", CommandSummary.Import("CSV", "a.csv", "T1"));
    }
}
