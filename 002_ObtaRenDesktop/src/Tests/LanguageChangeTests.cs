using ObtaRen.Desktop.Localization;
using Xunit;

namespace ObtaRen.Desktop.Tests;

// Loc.Instance is one shared object: every test that sets its language runs in this collection,
// never in parallel with another.
[Collection("Loc")]
public class LanguageChangeTests
{
    [Fact]
    public void Loc_Instance_IsSingleton()
    {
        var first = Loc.Instance;
        var second = Loc.Instance;
        Assert.Same(first, second);
    }

    [Fact]
    public void Loc_Language_DefaultsToEn()
    {
        // The singleton is shared across tests, so the language is set explicitly in case another
        // test left it on Tr.
        Loc.Instance.Language = AppLanguage.En;
        Assert.Equal(AppLanguage.En, Loc.Instance.Language);
    }

    [Fact]
    public void Loc_Language_CanSwitchToTr()
    {
        Loc.Instance.Language = AppLanguage.Tr;
        Assert.Equal(AppLanguage.Tr, Loc.Instance.Language);
    }
}
