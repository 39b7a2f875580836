namespace Dortetro.ColorSchemes.Domain;

/// <summary>Strength for bulk color operations on a variable whose colors may be manual.</summary>
public enum ManualOverridePolicy
{
    /// <summary>Bulk ops never change Manual assignments.</summary>
    PreserveAllManual,

    /// <summary>Min/max limits are applied; per-level manual colors on categoricals are preserved.</summary>
    KeepLimitsOnly,

    /// <summary>Force a Limits or PaletteCycle assignment, clearing manual buckets as needed.</summary>
    OverrideAll
}
