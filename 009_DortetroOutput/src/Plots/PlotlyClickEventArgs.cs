using System;

namespace Dortetro.Output.Plots;

/// <summary>
/// Payload of a plot click: clicked point (index, row, coordinates, labels)
/// plus modifier state (Shift/Ctrl).
/// </summary>
public class PlotlyClickEventArgs : EventArgs
{
    /// <summary>0-based index of the point within its trace.</summary>
    public int PointIndex { get; set; }

    /// <summary>0-based index of the trace.</summary>
    public int TraceIndex { get; set; }

    /// <summary>Source rows backing the clicked point; empty by default.</summary>
    public int[] RowIndices { get; set; } = System.Array.Empty<int>();

    /// <summary>X coordinate of the clicked point.</summary>
    public double X { get; set; }

    /// <summary>Y coordinate of the clicked point.</summary>
    public double Y { get; set; }

    /// <summary>Label of the X value.</summary>
    public string? XLabel { get; set; }

    /// <summary>Label of the Y value.</summary>
    public string? YLabel { get; set; }

    /// <summary>True when Shift was held during the click.</summary>
    public bool ShiftKey { get; set; }

    /// <summary>True when Ctrl was held during the click.</summary>
    public bool CtrlKey { get; set; }
}
