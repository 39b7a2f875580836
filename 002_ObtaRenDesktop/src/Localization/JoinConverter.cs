/*
 * A binding converter that flattens a collection into one comma-separated display string, and
 * refuses to convert back.
 */
using Avalonia.Data.Converters;
using System.Globalization;

namespace ObtaRen.Desktop.Localization;

/// <summary>
/// Joins string collections with ", " for display.
/// </summary>
public sealed class JoinConverter : IValueConverter
{
    public static readonly JoinConverter Instance = new();

    /// <summary>
    /// Typed string sequences are joined directly, while other sequences join each element's
    /// ToString and turn null elements into empty entries, so [a, null, b] gives "a, , b"; a null
    /// value gives an empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            IEnumerable<string> strings => string.Join(", ", strings),
            System.Collections.IEnumerable enumerable => string.Join(", ", enumerable.Cast<object>().Select(o => o?.ToString() ?? string.Empty)),
            _ => value?.ToString() ?? string.Empty
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
