using Avalonia.Data.Converters;
using System.Globalization;

namespace ObtaRen.Desktop.Localization;

/// <summary>Equals the current enum value with a string parameter (by name) — used to
/// pre-select combo boxes / radio buttons against the view model.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    public static readonly EnumEqualsConverter Instance = new();

    /// <summary>
    /// Compares the enum name ordinally, so case must match the XAML parameter exactly. A null
    /// value or a non-string parameter yields false.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not null && parameter is string name
                          && string.Equals(value.ToString(), name, StringComparison.Ordinal);

    /// <summary>
    /// Only one-way bindings are supported.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
