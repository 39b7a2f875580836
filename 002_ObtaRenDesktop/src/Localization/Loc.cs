using System.CodeDom.Compiler;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRenCore = ObtaRen.Core.Localization;

namespace ObtaRen.Desktop.Localization;

/// <summary>
/// Desktop UI localization entry point. Built on CommunityToolkit.Mvvm
/// ObservableObject so switching Language raises PropertyChanged on
/// every dependent binding at once.
/// </summary>
public sealed partial class Loc : ObservableObject
{
    /// <summary>
    /// Weak-subscriber dispatcher: keeps the list of (weak target, action)
    /// pairs so subscribers that never detach don't keep their views alive.
    /// </summary>
    private static readonly Services.WeakSubscriberList WeakSubscribers = new();

    private static readonly Dictionary<string, (string En, string Tr)> Map;

    /// <summary>The one shared instance every binding and <see cref="T"/> read through.</summary>
    public static Loc Instance { get; }

    static Loc()
    {
        // The table is filled before the instance exists, so the first lookup already finds it.
        Map = BuildMap();
        Instance = new Loc();
    }

    /// <summary>
    /// First launch = OS language: German UI cultures start in Tr, all others in En. The core
    /// messages follow the same choice.
    /// </summary>
    private Loc()
    {
        // Same rule as UserSettings.DefaultForCulture: a German UI culture starts in German.
        _language = string.Equals(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "de",
            StringComparison.OrdinalIgnoreCase) ? AppLanguage.Tr : AppLanguage.En;
        ObtaRenCore.CoreMessages.Language =
            _language == AppLanguage.En ? ObtaRenCore.CoreLanguage.En : ObtaRenCore.CoreLanguage.De;
    }

    [ObservableProperty]
    private AppLanguage _language = AppLanguage.En;

    /// <summary>
    /// Plain static event raised after every language switch.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// Weakly subscribes <paramref name="onLanguageChanged"/> to language
    /// switches. The dispatcher holds a WeakReference to
    /// <paramref name="target"/>, so callers don't need to detach.
    /// </summary>
    public static void SubscribeWeak<T>(T target, Action<T> onLanguageChanged)
        where T : class
        => WeakSubscribers.Add(target, onLanguageChanged);

    /// <summary>
    /// Returns the number of weak subscribers still attached to the
    /// dispatcher.
    /// </summary>
    internal static int WeakSubscriberCount => WeakSubscribers.Count;

    private static void RaiseWeakLanguageChanged()
        => WeakSubscribers.Raise();

    /// <summary>
    /// Look up <paramref name="key"/> in the current Language. Returns
    /// the key itself when no entry exists, so a missing translation
    /// shows up immediately.
    /// </summary>
    public string this[string key]
    {
        get
        {
            // A null key throws here, because Dictionary rejects null keys.
            if (!Map.TryGetValue(key, out var pair))
            {
                return key;
            }
            // Any language other than En falls through to the Tr text.
            return Language == AppLanguage.En ? pair.En : pair.Tr;
        }
    }

    /// <summary>
    /// Static shorthand that always reads through the shared Instance.
    /// </summary>
    public static string T(string key) => Instance[key];

    /// <summary>
    /// Toggle between Tr / En.
    /// </summary>
    public void Toggle()
    {
        // Two-state flip: En becomes Tr, and anything else becomes En.
        Language = Language == AppLanguage.En ? AppLanguage.Tr : AppLanguage.En;
    }

    /// <summary>
    /// Generated hook that runs only when the value actually changes, so assigning the current
    /// language raises nothing and leaves core messages untouched.
    /// </summary>
    partial void OnLanguageChanged(AppLanguage value)
    {
        // Sync the shared core translator so CoreMessages renders in the
        // same language as the UI.
        ObtaRenCore.CoreMessages.Language =
            value == AppLanguage.En ? ObtaRenCore.CoreLanguage.En : ObtaRenCore.CoreLanguage.De;

        // Bindings on the indexer path `[Key]` are only refreshed when
        // PropertyChanged is raised for all properties or for the
        // indexer name.
        OnPropertyChanged(string.Empty);
        OnPropertyChanged("Item[]");
        // Listeners run last, so by then both the core messages and the bound indexer text already
        // use the new language.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        RaiseWeakLanguageChanged();
    }
}
