// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public sealed class LicenseID
{
    private LicenseID(string key) => Key = key;

    public string Key { get; }

    public static LicenseID FromKey(string key) => new(key);
}
