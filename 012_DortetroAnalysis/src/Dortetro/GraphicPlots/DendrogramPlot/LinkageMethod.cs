namespace Dortetro.GraphicPlots.DendrogramPlot;

/// <summary>How the distance between two clusters is updated after a merge.</summary>
public enum LinkageMethod
{
    Single,
    Complete,
    Average,
    Ward,
    Centroid,
    Median,
}
