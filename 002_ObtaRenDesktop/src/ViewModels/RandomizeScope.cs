namespace ObtaRen.Desktop.ViewModels;

/// <summary>What the randomization reshuffles: every run, or the runs within each block only.</summary>
public enum RandomizeScope
{
    All,
    WithinBlocks,
}
