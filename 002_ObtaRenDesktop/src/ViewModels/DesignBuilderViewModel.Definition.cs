using System.Collections.ObjectModel;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The design definition the user edits (factors, responses) and the builder's design and analysis state.</summary>
public sealed partial class DesignBuilderViewModel
{
    private readonly DesignState _design = new();
    private readonly AnalysisState _analysis = new();

    public ObservableCollection<FactorRowViewModel> Factors { get; } = new();

    public ObservableCollection<ResponseRowViewModel> Responses { get; } = new();
}
