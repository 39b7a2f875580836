using System;
using System.Globalization;
using System.ComponentModel;

namespace Dortetro.Localization;

/// <summary>
/// INotifyPropertyChanged lets bindings on the indexer refresh after a language switch.
/// </summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    CultureInfo CurrentCulture { get; }

    event EventHandler? LanguageChanged;

    /// <summary>Lokális UI-stringet ad vissza. Ha a kulcs nincs, a kulcsot adja vissza.</summary>
    string this[string key] { get; }

    void SetLanguage(string code);
}
