namespace Dortetro.Main.Interfaces;

/// <summary>A parameter whose output can be laid out as one combined pivot table.</summary>
public interface ISupportsCombinedPivot
{
    bool UseCombinedPivot { get; set; }
}
