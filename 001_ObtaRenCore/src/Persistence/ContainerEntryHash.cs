namespace ObtaRen.Core.Persistence
{
    /// <summary>Kontrolni soucet jedne polozky projektoveho balicku.</summary>
    /// <param name="Name">Relativni jmeno souboru v baliku.</param>
    /// <param name="Sha256">Kontrolni soucet SHA-256.</param>
    /// <param name="Size">Velikost v bajtech.</param>
    public sealed record ContainerEntryHash(string Name, string Sha256, long Size);
}
