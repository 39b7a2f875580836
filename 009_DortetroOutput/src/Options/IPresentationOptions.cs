namespace Dortetro.Output.Options;

/// <summary>
/// Marker for an analysis' set of presentation options.
/// </summary>
public interface IPresentationOptions
{
}
