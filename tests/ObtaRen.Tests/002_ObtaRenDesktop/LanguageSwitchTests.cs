using ObtaRen.Core.Localization;
using ObtaRen.Desktop.Localization;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>Switching the language: the UI table and the core messages follow together.</summary>
[Collection("Loc")]
public class LanguageSwitchTests
{
    [Fact]
    public void Toggle_SwitchesUiTextsAndCoreMessagesToGerman_AndBack()
    {
        // The test starts from English so the toggle's direction is known. Loc.Instance is shared
        // by every test in the Loc collection.
        Loc.Instance.Language = AppLanguage.En;
        Assert.Equal("File", Loc.T("Menu.File"));

        // One toggle switches the UI table and the core messages together.
        Loc.Instance.Toggle();

        Assert.Equal(AppLanguage.Tr, Loc.Instance.Language);
        Assert.Equal("Datei", Loc.T("Menu.File"));
        Assert.Equal(CoreLanguage.De, CoreMessages.Language);

        Loc.Instance.Toggle();
        Assert.Equal("File", Loc.T("Menu.File"));
        Assert.Equal(CoreLanguage.En, CoreMessages.Language);
    }

    [Fact]
    public void UnknownKey_ShowsTheKeyItself()
    {
        Assert.Equal("No.Such.Key", Loc.T("No.Such.Key"));
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void TrExtension_BindingFollowsTheLanguage()
    {
        Loc.Instance.Language = AppLanguage.En;
        var block = new Avalonia.Controls.TextBlock();
        block.Bind(Avalonia.Controls.TextBlock.TextProperty,
            (Avalonia.Data.IBinding)new TrExtension("Unsaved.Save").ProvideValue(null!));
        Assert.Equal("Save", block.Text);

        Loc.Instance.Language = AppLanguage.Tr;
        Assert.Equal("Speichern", block.Text);
        // This restores English so later tests in the shared collection start from it.
        Loc.Instance.Language = AppLanguage.En;
    }
}
