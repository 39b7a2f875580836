using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ObtaRen.Core;
using System.IO.Compression;
using System.Text.Json;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Record equality compares these arrays by reference, not contents.
/// </summary>
public sealed record DiagnosticPanel(string Title, string XName, string YName, double[] X, double[] Y, double Threshold);

public sealed class DesignRowViewModel
{
    /// <summary>
    /// Keeps the caller's array itself, so later edits to it change this row.
    /// </summary>
    public DesignRowViewModel(object?[] cells) { Cells = cells; }
    public object?[] Cells { get; }
}

public sealed record DesirabilityTrace(string Name, double[] X, double[] D, double OptimumY);
