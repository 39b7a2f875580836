// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

/// <summary>The licence owner.</summary>
public sealed class Customer
{
    public string? Email { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Company { get; init; }
}
