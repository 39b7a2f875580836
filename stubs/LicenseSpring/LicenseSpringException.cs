// Stand-in for the LicenseSpring SDK (see LicenseManager.cs).
namespace LicenseSpring;

/// <summary>Base of every error the SDK throws.</summary>
public class LicenseSpringException(string message) : Exception(message)
{
}
