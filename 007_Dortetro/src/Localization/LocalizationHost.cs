/*
 * Holds one process-wide service, set through SetService, which static code uses to resolve keys.
 */
namespace Dortetro.Localization;

public static class LocalizationHost
{
    private static ILocalizationService? _service;

    public static void SetService(ILocalizationService service) => _service = service;

    public static ILocalizationService? Service => _service;

    public static string Resolve(string key)
    {
        // A null or empty key returns an empty string without touching the service; with no
        // service set, the key comes back unchanged.
        if (string.IsNullOrEmpty(key))
            return key ?? string.Empty;
        return _service?[key] ?? key;
    }
}
