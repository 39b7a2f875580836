namespace ObtaRen.Core.Analysis;

/// <summary>Why an IRLS fit stopped without converging.</summary>
public enum GlmConvergenceFailure
{
    MaxIterationsExceeded,
    NonFiniteDeviance,
    SingularInformationMatrix,
}
