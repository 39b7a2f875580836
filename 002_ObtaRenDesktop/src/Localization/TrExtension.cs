using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace ObtaRen.Desktop.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c>: the text of <see cref="Key"/> in the current language, as a binding on
/// <see cref="Loc.Language"/> so the text follows every language switch.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    /// <summary>The service provider is not needed, so callers outside XAML may pass null.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        string key = Key;
        return new Binding(nameof(Loc.Language))
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<AppLanguage, string>(_ => Loc.Instance[key]),
        };
    }
}
