using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Import;

/// <summary>A response of an imported Design-Expert study.</summary>
/// <param name="Name">The response name.</param>
/// <param name="Unit">The unit, or empty.</param>
/// <param name="SourceId">The id the file gives the response, or null.</param>
/// <param name="CoreResponse">The response with its goal, as the core models it.</param>
public sealed record ImportedResponse(string Name, string Unit, string? SourceId, Response CoreResponse)
{
    /// <summary>The id the analyses refer to: the file's id, else the name.</summary>
    public string Id => SourceId ?? Name;
}
