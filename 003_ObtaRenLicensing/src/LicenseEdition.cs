namespace ObtaRen.Licensing;

/// <summary>
/// Ordered Basic &lt; Pro &lt; Enterprise, so "edition is named" is just
/// <c>edition != Basic</c> - spec §6.4.
/// </summary>
public enum LicenseEdition
{
    /// <summary>
    /// Basic must stay first and zero, since the named check compares against it.
    /// </summary>
    Basic,
    Pro,
    Enterprise,
}
