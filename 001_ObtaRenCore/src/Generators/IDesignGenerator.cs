namespace ObtaRen.Core.Generators;

/// <summary>
/// A design generator. Each generator has its own <c>Generate</c> signature; the interface carries
/// what the factor gate and the messages need.
/// </summary>
public interface IDesignGenerator
{
    /// <summary>The factor types and counts the generator accepts.</summary>
    DesignCapabilities Capabilities { get; }

    /// <summary>The design family's name, used in messages.</summary>
    string Family { get; }
}
