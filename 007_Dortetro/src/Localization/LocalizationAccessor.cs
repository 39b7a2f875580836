/*
 * Forwards a key to LocalizationHost.Resolve for static lookup of localized strings.
 */
namespace Dortetro.Localization;

public static class LocalizationAccessor
{
    public static string Localize(string key) => LocalizationHost.Resolve(key);
}
