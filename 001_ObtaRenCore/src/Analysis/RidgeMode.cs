namespace ObtaRen.Core.Analysis;

/// <summary>When a REML fit adds a ridge to a near-singular system.</summary>
public enum RidgeMode
{
    Auto,
    Always,
    Off,
}
