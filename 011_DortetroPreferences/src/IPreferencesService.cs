using System;

namespace Dortetro.Preferences;

/// <summary>
/// Implemented by PreferencesService, which loads on construction, so Current is populated before
/// any caller reads it.
/// </summary>
public interface IPreferencesService
{
    UserPreferences Current { get; }

    /// <summary>
    /// Persist current preferences to disk. Returns a Result that reports
    /// success or failure. Callers MUST handle the failure case — otherwise
    /// a disk-full or permission issue silently drops the save.
    /// </summary>
    Dortetro.Main.Result Save();
    /// <summary>
    /// Replaces Current wholesale, so references held to the old UserPreferences instance go stale
    /// after a reload.
    /// </summary>
    void Reload();

    event EventHandler PreferencesChanged;

    /// <summary>
    /// Background variant of <see cref="Save"/>; the default implementation simply calls it.
    /// </summary>
    Dortetro.Main.Result SaveSilent() => Save();
}
