using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaRen.Desktop.Settings;

// The show/hide help (?) and interpretation (i) toggles. It survives
// restarts via its backing UserSettings fields; persistence lives here (write on
// change, read on first use) rather than being duplicated in a ViewModel, so any
// window sees the same preference. Observable so views can refresh when
// the toggle flips on another window instance.
public sealed partial class OutputPreferences : ObservableObject
{
    /// <summary>
    /// Created on first access to Instance, and every window shares this one object.
    /// </summary>
    public static OutputPreferences Instance { get; } = Load();

    [ObservableProperty] private bool _showHelp = true;
    [ObservableProperty] private bool _showInterpretation = true;

    // Load/Persist are referenced from the property initialiser and the
    // ObservablePropertyGenerator partials below.
    private static OutputPreferences Load()
    {
        var stored = UserSettings.Load();
        // _suppressPersist is set before the assignments so the generated change hooks skip
        // Persist while loading; otherwise each assignment would rewrite the file it was just read
        // from.
        var preferences = new OutputPreferences { _suppressPersist = true };
        preferences.ShowHelp = stored.ShowHelp;
        preferences.ShowInterpretation = stored.ShowInterpretation;
        preferences._suppressPersist = false;
        return preferences;
    }

    private bool _suppressPersist;

    private void Persist()
    {
        if (_suppressPersist)
        {
            return;
        }

        // Reloads the file before writing so fields this class does not own, such as recent files
        // and language, keep their stored values.
        var stored = UserSettings.Load();
        stored.ShowHelp = ShowHelp;
        stored.ShowInterpretation = ShowInterpretation;
        stored.Save();
    }

    partial void OnShowHelpChanged(bool value) => Persist();
    partial void OnShowInterpretationChanged(bool value) => Persist();
}
