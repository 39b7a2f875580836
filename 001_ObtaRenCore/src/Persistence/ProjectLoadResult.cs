namespace ObtaRen.Core.Persistence
{
    /// <summary>Výsledek načtení projektu; NewerSchema signalizuje schema novější než tato verze.</summary>
    public sealed record ProjectLoadResult(DoeProject Project, ProjectIntegrityStatus Status, bool NewerSchema);
}
