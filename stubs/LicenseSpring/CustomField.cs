// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

public sealed class CustomField(string name, string? value)
{
    public string Name { get; } = name;
    public string? Value { get; } = value;
}
