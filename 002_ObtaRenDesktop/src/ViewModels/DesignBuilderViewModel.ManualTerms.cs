using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Models;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One response's column of the manual-terms table, with the keys its sort buttons pass.</summary>
public sealed record ManualTermHeader(string Name, string EffectSortKey, string PValueSortKey);

/// <summary>
/// Manual model selection: each term of the model and of the full quadratic model is a row, with
/// one toggle per fitted response showing its estimate and p-value; a toggled term enters or leaves
/// the model, which is then evaluated again.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    public ObservableCollection<ManualTermRowVm> ManualTerms { get; } = new();

    public IReadOnlyList<ManualTermHeader> ManualTermHeaders { get; private set; } = [];

    private void RebuildManualTerms()
    {
        ManualTerms.Clear();
        var fitted = AnalysisResponses.Where(r => r.Fit is not null).ToList();
        ManualTermHeaders = fitted.Select((r, k) => new ManualTermHeader(r.Name, "effect:" + k, "p:" + k)).ToList();
        OnPropertyChanged(nameof(ManualTermHeaders));
        var factors = BuildFactorList();
        if (fitted.Count == 0 || factors.Count == 0) return;
        var names = factors.Select(f => f.Name).ToList();
        var model = AnalysisModel(factors);
        var included = model.Terms.Select(t => t.Label(names)).ToHashSet(StringComparer.Ordinal);
        var candidates = model.Terms.Concat(ModelSpec.Standard(factors, RsmModelKind.Quadratic).Terms)
            .GroupBy(t => t.Label(names), StringComparer.Ordinal).Select(g => g.First());
        var inv = CultureInfo.InvariantCulture;
        foreach (var term in candidates)
        {
            string label = term.Label(names);
            var cells = fitted.Select(r =>
            {
                var c = r.Fit!.Coefficients.FirstOrDefault(c => c.Term == label);
                TermToggleVm? cell = null;
                cell = new TermToggleVm(term, label, included.Contains(label),
                    c is null ? string.Empty : c.Estimate.ToString("0.####", inv),
                    c is null ? string.Empty : c.PValue.ToString("0.####", inv),
                    () => ToggleManualTerm(label, cell!.IsIncluded, names));
                return cell;
            }).ToList();
            ManualTerms.Add(new ManualTermRowVm(label, cells));
        }
    }

    /// <summary>A term entering or leaving the model: the project's terms change and the responses are evaluated again.</summary>
    private void ToggleManualTerm(string label, bool include, IReadOnlyList<string> names)
    {
        var terms = AnalysisModel(BuildFactorList()).Terms.Select(t => t.Label(names)).ToList();
        if (include && !terms.Contains(label)) terms.Add(label);
        if (!include) terms.Remove(label);
        if (terms.Count == 0) return;
        _project = _project with { Config = _project.Config with { CustomTerms = string.Join(", ", terms) } };
        IsDirty = true;
        Evaluate();
    }

    /// <summary>Sorts the terms by a response's effect size (largest first) or p-value (smallest first).</summary>
    [RelayCommand]
    private void SortManualTerms(string? key)
    {
        var parts = (key ?? string.Empty).Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int k)) return;
        var sorted = parts[0] == "p"
            ? ManualTerms.OrderBy(r => double.IsNaN(r.PValueAt(k)) ? double.MaxValue : r.PValueAt(k)).ToList()
            : ManualTerms.OrderByDescending(r => double.IsNaN(r.EffectAt(k)) ? -1 : Math.Abs(r.EffectAt(k))).ToList();
        ManualTerms.Clear();
        foreach (var row in sorted) ManualTerms.Add(row);
    }
}
