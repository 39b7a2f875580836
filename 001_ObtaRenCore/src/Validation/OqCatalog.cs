namespace ObtaRen.Core.Validation;

/// <summary>The full OQ catalogue: the generator, data-exchange and optimal-design/REML checks, in that order.</summary>
public static class OqCatalog
{
    public static IReadOnlyList<OqCheck> Checks { get; } =
        [.. OqChecksGenerators.Checks, .. OqChecksDataIo.Checks, .. OqChecksOptimal.Checks];
}
