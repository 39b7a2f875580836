using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Design;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Stand-in until part/design's definition (Definition.cs) is merged: the chosen design kind and the
/// confirmation runs, which the analysis builder and the report read. Delete this file on that merge
/// and read its ConfirmationRuns under the report's name.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    [ObservableProperty]
    private DesignKindDescriptor _selectedDesignKind = DesignKindRegistry.For(DesignKind.FullFactorial);

    private ObservableCollection<ConfirmationRunVm> ConfirmationRunRows { get; } = new();
}
