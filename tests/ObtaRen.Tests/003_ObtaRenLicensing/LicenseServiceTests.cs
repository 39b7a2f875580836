using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObtaRen.Licensing;
using ObtaRen.Licensing.LicenseSpring;
using Xunit;

namespace ObtaRen.Tests.Licensing;

/// <summary>
/// The local licence model as LicenseManager.Initialize joins it, on temp folders. No test makes a
/// licence that passes: the throwaway keys below exist only to reach the refusal paths.
/// </summary>
public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so the roaming and local folders start empty and no
    /// trial state carries over between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("obtaren-licensing-").FullName;

    private string Roaming => Path.Combine(_root, "roaming");
    private string Local => Path.Combine(_root, "local");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// With no keys given, the shipped trusted keys are used, so no licence written by these tests
    /// can verify.
    /// </summary>
    private LicenseService Service(IReadOnlyList<TrustedLicenseKey>? keys = null)
        => new(Roaming, Local, keys ?? LicenseKeys.Trusted);

    /// <summary>
    /// A null json leaves that folder without trial.json, which is how a deleted copy is modelled.
    /// </summary>
    private void WriteTrial(string? roaming, string? local)
    {
        foreach ((string dir, string? json) in new[] { (Roaming, roaming), (Local, local) })
        {
            Directory.CreateDirectory(dir);
            if (json != null)
            {
                File.WriteAllText(Path.Combine(dir, "trial.json"), json);
            }
        }
    }

    /// <summary>
    /// The "o" format with the invariant culture writes a round-trip timestamp that reads back the
    /// same on any machine culture.
    /// </summary>
    private static string TrialStarted(DateTime startUtc)
        => $"{{\"Mode\":\"Trial\",\"TrialStartedUtc\":\"{startUtc.ToString("o", CultureInfo.InvariantCulture)}\"}}";

    [Fact]
    public void FirstRun_OffersTheChoice_AndStartTrialGivesThirtyDaysKeptInBothFolders()
    {
        LicenseStatus first = Service().Evaluate();
        Assert.True(first.PendingModeChoice);
        Assert.True(first.CanStartTrial);
        Assert.False(first.CanSave);

        LicenseStatus trial = Service().StartTrial();
        Assert.Equal(LicenseMode.Trial, trial.Mode);
        Assert.Equal(30, trial.DaysRemaining);
        Assert.True(trial.CanSave && trial.CanCompute && trial.CanCreateDesigns);
        Assert.False(trial.PendingModeChoice || trial.CanStartTrial);
        Assert.True(File.Exists(Path.Combine(Roaming, "trial.json")));
        Assert.True(File.Exists(Path.Combine(Local, "trial.json")));
        // A fresh service over the same folders reads the trial back from disk, so this shows it
        // was stored rather than held in memory.
        Assert.Equal(LicenseMode.Trial, Service().Evaluate().Mode);
    }

    [Fact]
    public void ChooseViewer_BlocksSaveAndCompute_AndKeepsTheTrialOnOffer()
    {
        Service().ChooseViewer();

        LicenseStatus viewer = Service().Evaluate();
        Assert.Equal(LicenseMode.Viewer, viewer.Mode);
        Assert.False(viewer.CanSave || viewer.CanCompute || viewer.CanCreateDesigns);
        Assert.False(viewer.PendingModeChoice);
        Assert.True(viewer.CanStartTrial);
    }

    [Fact]
    public void TrialStarted31DaysAgo_IsExpired_AndCannotBeRestarted()
    {
        // Thirty-one days is one past the thirty-day trial, which is why DaysRemaining reads -1
        // below.
        string state = TrialStarted(DateTime.UtcNow.AddDays(-31));
        WriteTrial(state, state);

        LicenseStatus expired = Service().StartTrial();
        Assert.Equal(LicenseMode.TrialExpired, expired.Mode);
        Assert.Equal(-1, expired.DaysRemaining);
        Assert.False(expired.CanSave || expired.CanCreateDesigns || expired.CanStartTrial);
    }

    [Theory]
    [InlineData("copies differ")]
    [InlineData("local copy deleted")]
    [InlineData("clock set back")]
    public void TamperedTrialData_EndsTheTrialWithTheNotice(string tampering)
    {
        string started = TrialStarted(DateTime.UtcNow.AddDays(-20));
        // The copies disagree (20 against 2 days ago), the local copy is gone, or both start three
        // days in the future, as after the clock is set back.
        switch (tampering)
        {
            case "copies differ": WriteTrial(started, TrialStarted(DateTime.UtcNow.AddDays(-2))); break;
            case "local copy deleted": WriteTrial(started, null); break;
            default: WriteTrial(TrialStarted(DateTime.UtcNow.AddDays(3)), TrialStarted(DateTime.UtcNow.AddDays(3))); break;
        }

        // StartTrial on tampered data does not begin a fresh trial; it reports expiry together
        // with the notice.
        LicenseStatus status = Service().StartTrial();
        Assert.Equal(LicenseMode.TrialExpired, status.Mode);
        Assert.Equal(LicenseNotice.TrialDataTampered, status.Notice);
        Assert.False(status.CanSave || status.CanStartTrial);
    }

    [Theory]
    [InlineData("foreign signature", LicenseImportError.BadSignature)]
    [InlineData("not a licence", LicenseImportError.BadFormat)]
    [InlineData("missing file", LicenseImportError.FileUnreadable)]
    public void ImportLicenseFile_WithTheShippedKeys_RefusesEachFault_AndStoresNothing(string fault, LicenseImportError expected)
    {
        // The signed file names this machine and an expiry a year ahead, so only its signature can
        // cause the refusal.
        string path = fault switch
        {
            "foreign signature" => WriteLicenseFile(MachineFingerprint.Compute(), DateTime.UtcNow.AddYears(1)),
            "not a licence" => WriteFile("{\"license\": 42}"),
            _ => Path.Combine(_root, "none.doelic"),
        };

        LicenseImportResult result = Service().ImportLicenseFile(path);

        Assert.Equal(expected, result.Error);
        Assert.Null(result.License);
        // Nothing was stored by the refused import, so the service is still at the first-run
        // choice.
        Assert.True(Service().Evaluate().PendingModeChoice);
    }

    [Fact]
    public void LicenseSpringProvider_StandInRefusesActivation_AndEvaluateFallsBackToTheLocalModel()
    {
        // The indexer throws for any other name, so a lookup by Resolve outside these four
        // variables fails the test.
        var env = new Dictionary<string, string?>
        {
            [LicenseSpringConfig.ApiKeyVariable] = "api",
            [LicenseSpringConfig.SharedKeyVariable] = "shared",
            [LicenseSpringConfig.ProductCodeVariable] = "product",
            [LicenseSpringConfig.AirGapPublicKeyVariable] = "airgap",
        };
        LicenseSpringOptions options = LicenseSpringConfig.Resolve("ObtaRen", "1.0", name => env[name]);
        var provider = new LicenseSpringProvider(new LicenseSpringClient(), Service(), options);

        Assert.Equal(LicenseSpringError.NoNetwork, provider.Activate("KEY-1").Error);
        Assert.Equal(LicenseSpringError.NoNetwork, provider.ActivateOffline(Path.Combine(_root, "response.lic")).Error);
        Assert.Equal(LicenseSpringError.NoNetwork, provider.CreateAirGapActivationCode("init", "KEY-1").Error);
        // Nothing was activated, so Deactivate reports DeviceNotLicensed and leaves the local
        // status at the first-run choice.
        LicenseSpringActivationResult deactivated = provider.Deactivate();
        Assert.Equal(LicenseSpringError.DeviceNotLicensed, deactivated.Error);
        Assert.True(deactivated.Status.PendingModeChoice);
        Assert.True(provider.Evaluate().PendingModeChoice);
        // StartTrial still starts a local trial although every remote call above was refused.
        Assert.Equal(LicenseMode.Trial, provider.StartTrial().Mode);
    }

    // A licence signed by no trusted key: the signature is bytes that no key made.
    private string WriteLicenseFile(string machine, DateTime expiresUtc)
    {
        string payload = JsonSerializer.Serialize(new
        {
            licensedTo = "Test User",
            email = "test@example.org",
            edition = "Pro",
            machine,
            expiresUtc,
        });
        byte[] signature = RandomNumberGenerator.GetBytes(256);
        // The payload and the wrapper are well formed, so BadSignature is the only refusal this
        // file can reach.
        return WriteFile(JsonSerializer.Serialize(new { license = payload, signature = Convert.ToBase64String(signature) }));
    }

    private string WriteFile(string text)
    {
        string path = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".doelic");
        File.WriteAllText(path, text);
        return path;
    }
}
