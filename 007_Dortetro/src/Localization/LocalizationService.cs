/*
 * Looks up UI strings across one or more resource base names for a switchable culture. The
 * constructor and SetLanguage each build a LocaleState that pairs a culture with one localizer per
 * base name, and that state is replaced whole, never edited. The indexer reads one state snapshot,
 * runs its localizers under that culture, and returns the first value found. SetLanguage changes
 * the thread and default cultures, swaps the state, then raises events so bound UI can reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Localization;

namespace Dortetro.Localization;

public sealed class LocalizationService : ILocalizationService
{
    /// <summary>
    /// "Item[]" is the property name data binding uses for indexers, so raising it refreshes every
    /// binding to this[key].
    /// </summary>
    private const string IndexerPropertyName = "Item[]";

    private readonly IStringLocalizerFactory _factory;
    private readonly Assembly _resourceAssembly;
    private readonly IReadOnlyList<string> _baseNames;
    /// <summary>
    /// Volatile and replaced as a whole record, so a reader always sees a culture together with the
    /// localizers built for it.
    /// </summary>
    private volatile LocaleState _state;

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public CultureInfo CurrentCulture => _state.Culture;

    public LocalizationService(IStringLocalizerFactory factory, Assembly resourceAssembly)
        : this(factory, resourceAssembly, new[] { "Strings" })
    {
    }

    public LocalizationService(
        IStringLocalizerFactory factory,
        Assembly resourceAssembly,
        IReadOnlyList<string> baseNames)
    {
        if (baseNames is null || baseNames.Count == 0)
            throw new ArgumentException("At least one resource base name required.", nameof(baseNames));

        _factory = factory;
        _resourceAssembly = resourceAssembly;
        _baseNames = baseNames;
        // The starting culture is the ambient UI culture at construction time.
        _state = new LocaleState(CultureInfo.CurrentUICulture, CreateLocalizers());
    }

    public string this[string key]
    {
        get
        {
            // Taking one snapshot keeps the culture and localizers consistent even if SetLanguage
            // swaps the state during the lookup.
            var state = _state;
            var ambient = Thread.CurrentThread.CurrentUICulture;
            // Localizers from Microsoft.Extensions.Localization read CurrentUICulture, so it is
            // set to the service's culture for the lookup and then restored.
            Thread.CurrentThread.CurrentUICulture = state.Culture;
            try
            {
                // The first base name holding the key wins; with ["Strings", "Errors"], a key
                // present in both returns the Strings value.
                foreach (var localizer in state.Localizers)
                {
                    var value = localizer[key];
                    if (!value.ResourceNotFound)
                        return value.Value;
                }
                return key;
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ambient;
            }
        }
    }

    public void SetLanguage(string code)
    {
        // An unknown code throws here, before any culture or state has changed.
        var culture = new CultureInfo(code);
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        _state = new LocaleState(culture, CreateLocalizers());

        // The events fire only after the new state is stored, so handlers reading the indexer get
        // strings in the new language.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerPropertyName));
    }

    private IReadOnlyList<IStringLocalizer> CreateLocalizers()
    {
        var assemblyName = _resourceAssembly.GetName().Name!;
        var list = new List<IStringLocalizer>(_baseNames.Count);
        // Localizers are built in base-name order, which sets the lookup priority the indexer
        // follows.
        foreach (var baseName in _baseNames)
            list.Add(_factory.Create(baseName, assemblyName));
        return list;
    }

    private sealed record LocaleState(
        CultureInfo Culture,
        IReadOnlyList<IStringLocalizer> Localizers);
}
