using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core;
using ObtaRen.Core.Plots;
using System.IO.Compression;
using System.Text.Json;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Record equality compares these arrays by reference, not contents.
/// </summary>
public sealed record DiagnosticPanel(string Title, string XName, string YName, double[] X, double[] Y, double Threshold);

public sealed class DesignRowViewModel : ObservableObject
{
    /// <summary>
    /// Keeps the caller's array itself, so later edits to it change this row.
    /// </summary>
    public DesignRowViewModel(object?[] cells) { Cells = cells; }
    public object?[] Cells { get; }

    /// <summary>Cell i as the design table binds it ("[i]"); a value typed into the table goes into Cells.</summary>
    public object? this[int i]
    {
        get => Cells[i];
        set => Cells[i] = value;
    }

    /// <summary>
    /// Tells every cell element bound to this row of a typed value, also one the grid put aside
    /// before the value was typed and shows again later. Called once the edit ends: told at each
    /// key, the cell being typed into would rewrite its text (71. read back as 71).
    /// </summary>
    public void TellCellsChanged() => OnPropertyChanged("Item");
}

/// <summary>
/// One desirability plot of the optimum: the overall or one response's desirability along the
/// first surface factor through the optimum (X, D; OptimumY at the optimum) and over both surface
/// factors (Surface, [y step, x step]), the other factors at the optimum.
/// </summary>
public sealed record DesirabilityTrace(string Name, double[] X, double[] D, double OptimumY)
{
    public double[,]? Surface { get; init; }

    /// <summary>The optimum on the surface, drawn as a marked point.</summary>
    public IReadOnlyList<SurfaceRunPoint>? OptimumPoint { get; init; }

    public string? ContourSpecJson { get; init; }

    public string? Surface3DSpecJson { get; init; }
}
