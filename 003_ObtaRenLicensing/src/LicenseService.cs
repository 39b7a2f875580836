using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaRen.Licensing;

/// <summary>
/// The local licence model: a 30-day trial recorded in both the roaming and the local application
/// folder, the first-run choice between trial and viewer, and named licences imported from signed
/// <c>.doelic</c> files bound to this machine.
/// </summary>
public sealed class LicenseService : ILicenseProvider
{
    public const int TrialDays = 30;

    /// <summary>Days before a named licence ends in which its remaining days are shown.</summary>
    public const int RenewalNoticeDays = 30;

    /// <summary>Days after a named licence ends in which it still works, with renewal required.</summary>
    public const int GraceDays = 14;

    private const string TrialFileName = "trial.json";
    private const string LicenseFileName = "license.doelic";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string[] _trialFiles;
    private readonly string _licenseFile;
    private readonly IReadOnlyList<TrustedLicenseKey> _trustedKeys;

    public LicenseService(string roamingAppDirectory, string localAppDirectory, IReadOnlyList<TrustedLicenseKey> trustedKeys)
    {
        _trialFiles = [Path.Combine(roamingAppDirectory, TrialFileName), Path.Combine(localAppDirectory, TrialFileName)];
        _licenseFile = Path.Combine(localAppDirectory, LicenseFileName);
        _trustedKeys = trustedKeys;
        Fingerprint = MachineFingerprint.Compute();
    }

    /// <summary>This machine's <see cref="MachineFingerprint"/>, which a licence must be bound to.</summary>
    public string Fingerprint { get; }

    public LicenseStatus Evaluate()
    {
        DateTime now = DateTime.UtcNow;
        (LicenseStatus? licensed, LicenseNotice licenseNotice) = EvaluateStoredLicense(now);
        if (licensed is not null)
        {
            return licensed;
        }

        // A stored licence that no longer holds is named on the trial state, unless that has a
        // notice of its own.
        LicenseStatus local = EvaluateTrial(ReadTrialState(out bool tampered), tampered, now);
        return licenseNotice != LicenseNotice.None && local.Notice == LicenseNotice.None
            ? local with { Notice = licenseNotice }
            : local;
    }

    public LicenseStatus StartTrial()
    {
        LicenseStatus current = Evaluate();
        if (!current.CanStartTrial)
        {
            return current;
        }

        WriteTrialState(new TrialState(LicenseMode.Trial, DateTime.UtcNow));
        return Evaluate();
    }

    public LicenseStatus ChooseViewer()
    {
        TrialState? state = ReadTrialState(out bool tampered);
        // Tampered data is kept as evidence; the trial start is kept so the trial is not offered again.
        if (!tampered)
        {
            WriteTrialState(new TrialState(LicenseMode.Viewer, state?.TrialStartedUtc));
        }

        return Evaluate();
    }

    public LicenseImportResult ImportLicenseFile(string sourcePath)
    {
        string text;
        try
        {
            text = File.ReadAllText(sourcePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new LicenseImportResult(LicenseImportError.FileUnreadable, null);
        }

        LicenseVerifyResult verified = NamedUserLicense.Verify(text, _trustedKeys);
        if (verified.Error != LicenseFileError.None)
        {
            return new LicenseImportResult(
                verified.Error == LicenseFileError.BadSignature ? LicenseImportError.BadSignature : LicenseImportError.BadFormat,
                null);
        }

        NamedUserLicense license = verified.License!;
        if (!string.Equals(license.Machine, Fingerprint, StringComparison.Ordinal))
        {
            return new LicenseImportResult(LicenseImportError.WrongMachine, null);
        }

        if (license.ExpiresUtc is { } expires && expires <= DateTime.UtcNow)
        {
            return new LicenseImportResult(LicenseImportError.Expired, null);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile)!);
        File.WriteAllText(_licenseFile, text);
        return new LicenseImportResult(LicenseImportError.None, license, verified.IsTransitional);
    }

    /// <summary>
    /// The status a stored licence gives, or the notice saying why it gives none.
    /// </summary>
    private (LicenseStatus? Status, LicenseNotice Notice) EvaluateStoredLicense(DateTime now)
    {
        if (!File.Exists(_licenseFile))
        {
            return (null, LicenseNotice.None);
        }

        LicenseVerifyResult verified;
        try
        {
            verified = NamedUserLicense.Verify(File.ReadAllText(_licenseFile), _trustedKeys);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, LicenseNotice.StoredLicenseInvalid);
        }

        if (verified.Error != LicenseFileError.None)
        {
            return (null, LicenseNotice.StoredLicenseInvalid);
        }

        NamedUserLicense license = verified.License!;
        if (!string.Equals(license.Machine, Fingerprint, StringComparison.Ordinal))
        {
            return (null, LicenseNotice.StoredLicenseWrongMachine);
        }

        var status = new LicenseStatus
        {
            Mode = LicenseMode.NamedUser,
            CanCreateDesigns = true,
            ExpiresUtc = license.ExpiresUtc,
            Edition = license.Edition,
            LicensedTo = license.LicensedTo,
            LicensedEmail = license.Email,
            LicenseKeyId = verified.KeyId,
            Notice = verified.IsTransitional ? LicenseNotice.LicenseKeyTransitional : LicenseNotice.None,
        };

        if (license.ExpiresUtc is not { } expires)
        {
            return (status, LicenseNotice.None);
        }

        if (now < expires)
        {
            // Renewal band: the last days of the term are counted down.
            return (expires - now <= TimeSpan.FromDays(RenewalNoticeDays)
                ? status with { DaysRemaining = DaysUntil(expires, now) }
                : status, LicenseNotice.None);
        }

        DateTime graceEnd = expires.AddDays(GraceDays);
        if (now < graceEnd)
        {
            // Final-warning band: still working, renewal required.
            return (status with
            {
                Mode = LicenseMode.GracePeriod,
                DaysRemaining = DaysUntil(graceEnd, now),
                RenewalRequired = true,
            }, LicenseNotice.None);
        }

        return (status with
        {
            Mode = LicenseMode.Blocked,
            CanCreateDesigns = false,
            DaysRemaining = DaysUntil(graceEnd, now),
            RenewalRequired = true,
            Notice = LicenseNotice.StoredLicenseExpired,
        }, LicenseNotice.None);
    }

    private static LicenseStatus EvaluateTrial(TrialState? state, bool tampered, DateTime now)
    {
        // A trial start in the future means the clock was set back.
        if (tampered || state?.TrialStartedUtc > now)
        {
            return new LicenseStatus
            {
                Mode = LicenseMode.TrialExpired,
                CanCreateDesigns = false,
                DaysRemaining = 0,
                Notice = LicenseNotice.TrialDataTampered,
            };
        }

        if (state is null)
        {
            return new LicenseStatus
            {
                Mode = LicenseMode.Viewer,
                CanCreateDesigns = false,
                CanStartTrial = true,
                PendingModeChoice = true,
            };
        }

        if (state.Mode == LicenseMode.Viewer || state.TrialStartedUtc is null)
        {
            return new LicenseStatus
            {
                Mode = LicenseMode.Viewer,
                CanCreateDesigns = false,
                CanStartTrial = state.TrialStartedUtc is null,
            };
        }

        DateTime expires = state.TrialStartedUtc.Value.AddDays(TrialDays);
        return new LicenseStatus
        {
            Mode = now < expires ? LicenseMode.Trial : LicenseMode.TrialExpired,
            CanCreateDesigns = now < expires,
            DaysRemaining = DaysUntil(expires, now),
            ExpiresUtc = expires,
        };
    }

    /// <summary>Whole calendar days (UTC) from now to the moment: 0 on its day, negative after.</summary>
    private static int DaysUntil(DateTime moment, DateTime now) => (moment.Date - now.Date).Days;

    /// <summary>
    /// Null when neither folder holds trial data. Tampered when a copy is missing, unreadable, or
    /// differs from the other.
    /// </summary>
    private TrialState? ReadTrialState(out bool tampered)
    {
        tampered = false;
        var copies = new List<TrialState?>();
        foreach (string file in _trialFiles)
        {
            if (!File.Exists(file))
            {
                copies.Add(null);
                continue;
            }

            try
            {
                TrialState? copy = JsonSerializer.Deserialize<TrialState>(File.ReadAllText(file), JsonOptions);
                tampered |= copy is null;
                copies.Add(copy);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                tampered = true;
                copies.Add(null);
            }
        }

        if (copies.TrueForAll(copy => copy is null) && !tampered)
        {
            return null;
        }

        tampered |= copies.Exists(copy => copy is null) || copies.Distinct().Count() > 1;
        return copies.Find(copy => copy is not null);
    }

    private void WriteTrialState(TrialState state)
    {
        string json = JsonSerializer.Serialize(state, JsonOptions);
        foreach (string file in _trialFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, json);
        }
    }

    /// <summary>The chosen mode and, once a trial has started, when it started.</summary>
    internal sealed record TrialState(LicenseMode Mode, DateTime? TrialStartedUtc);
}
