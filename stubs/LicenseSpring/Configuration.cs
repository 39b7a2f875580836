// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public sealed class Configuration(string apiKey, string sharedKey, string productCode, string appName, string appVersion)
{
    public string ApiKey { get; } = apiKey;
    public string SharedKey { get; } = sharedKey;
    public string ProductCode { get; } = productCode;
    public string AppName { get; } = appName;
    public string AppVersion { get; } = appVersion;
    public string? AirGapPublicKey { get; set; }
}
