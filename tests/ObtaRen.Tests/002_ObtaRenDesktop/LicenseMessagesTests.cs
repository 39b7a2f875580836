using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Licensing;
using ObtaRen.Licensing.LicenseSpring;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The program's own licence messages, read through the 003/004 state names.</summary>
[Collection("Loc")]
public class LicenseMessagesTests
{
    /// <summary>
    /// CanCreateDesigns is fixed false, so the notices depend only on mode, days left and trial
    /// offer.
    /// </summary>
    private static LicenseStatus Status(LicenseMode mode, int? days = null, bool canStartTrial = false) =>
        new() { Mode = mode, CanCreateDesigns = false, DaysRemaining = days, CanStartTrial = canStartTrial };

    [Fact]
    public void StartupNotice_WarnsForExpiredTrialAndEndingTrialOnly()
    {
        Loc.Instance.Language = AppLanguage.En;

        Assert.Equal(Loc.T("License.Warn.Expired"), LicenseMessages.StartupNotice(Status(LicenseMode.TrialExpired)));
        // 5 days left is inside the warning window and 20 is outside it; the cutoff lies between
        // them.
        Assert.Equal("Your trial ends in 5 days.", LicenseMessages.StartupNotice(Status(LicenseMode.Trial, 5)));
        Assert.Null(LicenseMessages.StartupNotice(Status(LicenseMode.Trial, 20)));
        // A viewer who may still start the trial is offered it by the startup choice instead.
        Assert.Null(LicenseMessages.StartupNotice(Status(LicenseMode.Viewer, canStartTrial: true)));
        Assert.Equal(Loc.T("License.Warn.Viewer"), LicenseMessages.StartupNotice(Status(LicenseMode.Viewer)));
    }

    [Fact]
    public void OnlineActivation_WithoutLicenseSpring_IsRefusedWithTheProgramsMessage()
    {
        Loc.Instance.Language = AppLanguage.En;
        // This clears licence state left by earlier tests, so activation starts from the default.
        LicenseManager.ResetForTests();

        LicenseSpringActivationResult result = LicenseManagerActivation.Instance.ActivateKey("AAAA-BBBB-CCCC-DDDD");

        Assert.False(result.Succeeded);
        // A success key is passed, yet the failed result's own message is expected.
        Assert.Equal("Online activation is not configured in this build.",
            LicenseMessages.ActivationResult(result, "License.Activation.Success"));
    }
}
