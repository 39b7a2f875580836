namespace Dortetro;

/// <summary>Product names used for per-user storage locations.</summary>
public static class BrandingNames
{
    /// <summary>
    /// Per-user storage lookups use these exact strings. Changing one changes where data is found.
    /// </summary>
    public const string AppDataFolder = "Dortetro";
    public const string LegacyAppDataFolder = "LordaLin";
    public const string KeychainServiceName = "Dortetro";
    public const string LegacyKeychainServiceName = "LordaLin";
}
