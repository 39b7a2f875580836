using Avalonia.Data.Converters;
using System.Globalization;

namespace ObtaRen.Desktop.Localization;

/// <summary>
/// Converts enum values to their localized UI strings using the Loc.
/// Needed because C# enum member names cannot contain spaces,
/// so label texts are looked up under <c>Enum.{Type}.{Member}</c>.
/// </summary>
public sealed class EnumTrConverter : IValueConverter
{
    public static readonly EnumTrConverter Instance = new();

    /// <summary>
    /// Null gives an empty string and non-enum values pass through their ToString. Enums look up
    /// "Enum.{TypeName}.{Member}", e.g. "Enum.Mode.Full". Flags combinations render as "A, B" and
    /// so form keys that contain a comma.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            null => string.Empty,
            not Enum => value.ToString() ?? string.Empty,
            _ => Loc.Instance[$"Enum.{value.GetType().Name}.{value}"]
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
