using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Responses;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One response row of the design definition: its name, its distribution and, for a binomial
/// response, the number of trials per run. The analysis routes a non-normal response to the GLM.
/// </summary>
public sealed partial class ResponseRowViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private ResponseDistribution _distribution = ResponseDistribution.Normal;

    /// <summary>Trials per run of a binomial response (as 001 <see cref="Response.Trials"/>).</summary>
    [ObservableProperty]
    private int _trials = 1;
}
