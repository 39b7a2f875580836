using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Help;

namespace ObtaRen.Desktop.Localization;

/// <summary>
/// <c>{loc:Term help.id}</c>: the glossary text of a help id (through <see cref="DoeHelp.TryGet"/>)
/// for tooltips, followed by the text of <see cref="Also"/> when set. Follows language switches.
/// </summary>
public sealed class TermExtension : MarkupExtension
{
    public TermExtension()
    {
    }

    public TermExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; } = string.Empty;

    /// <summary>Optional Loc key whose text is appended below the glossary text.</summary>
    public string? Also { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        string key = Key;
        string? also = Also;
        return new Binding(nameof(Loc.Language))
        {
            Source = Loc.Instance,
            Mode = BindingMode.OneWay,
            Converter = new FuncValueConverter<AppLanguage, string>(_ =>
            {
                string text = DoeHelp.TryGet(key) ?? Loc.T(key);
                return string.IsNullOrEmpty(also) ? text : text + "\n\n" + Loc.T(also);
            }),
        };
    }
}
