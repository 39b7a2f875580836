using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Transforms;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The confirmation job: runs measured after the evaluation (imported or typed as a table) are
/// checked against the prediction interval of their response's fit.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>Reads the confirmation table against the design's factors and the project's responses into <see cref="ConfirmationRuns"/>.</summary>
    partial void OnConfirmationTableTextChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var factors = BuildFactorList();
        var names = _project.Responses.Select(r => r.Name).ToList();
        if (!ConfirmationTableParser.TryParse(value, factors, names, out var table, out var error))
        {
            StatusMessage = error ?? string.Empty;
            StatusIsError = true;
            return;
        }
        var ci = CultureInfo.CurrentCulture;
        ConfirmationRuns.Clear();
        foreach (var row in table!.Rows)
        {
            foreach (string name in table.ResponseColumns)
            {
                if (!row.Observed.TryGetValue(name, out double observed)) continue;
                ConfirmationRuns.Add(ConfirmationRow(row.Coded, name, observed, factors));
            }
        }
        HasConfirmationRuns = ConfirmationRuns.Count > 0;
        StoreConfirmationRuns();
        ConfirmationSummaryText = string.Empty;
        IsDirty = true;
        StatusIsError = false;
        StatusMessage = table.Warnings.Count > 0
            ? string.Join(Environment.NewLine, table.Warnings)
            : string.Format(ci, Loc.T("Msg.ConfirmationRead"), ConfirmationRuns.Count);
    }

    /// <summary>Checks each confirmation run's observed value against its response's prediction interval.</summary>
    [RelayCommand]
    private void CheckConfirmation()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        HasConfirmationRuns = ConfirmationRuns.Count > 0;
        if (!HasConfirmationRuns)
        {
            StatusMessage = Loc.T("Msg.ConfirmationNoRuns");
            StatusIsError = true;
            return;
        }
        try
        {
            var ci = CultureInfo.CurrentCulture;
            var summary = new List<string>();
            foreach (var group in ConfirmationRuns.GroupBy(r => r.Response))
            {
                var runs = group.ToList();
                if (AnalysisResponses.FirstOrDefault(r => r.Name == group.Key && r.Fit is not null) is not { } response)
                {
                    runs.ForEach(r => r.ClearResult());
                    summary.Add(string.Format(ci, Loc.T("Confirm.NoFit"), group.Key));
                    continue;
                }
                // The fit is on the transformed scale: the observation is compared there, and the
                // prediction and its interval are shown back-transformed.
                ResponseTransform transform = response.Transform;
                var result = ConfirmationAnalyzer.Analyze(response.Fit!,
                    runs.Select(r => new ConfirmationRun(r.Coded, transform.Forward(r.Observed))).ToList());
                // A run whose interval can't be taken back to the response's units confirms nothing.
                bool intervalsKnown = true;
                for (int i = 0; i < runs.Count; i++)
                    intervalsKnown &= ShowConfirmationResult(runs[i], result.Runs[i], transform, ci);
                summary.Add(string.Format(ci, Loc.T("Confirm.Summary"), group.Key,
                    runs.Count(r => r.WithinPi), result.Runs.Count, 1 - response.Fit!.Alpha,
                    result.FStatistic, result.DfNumerator, result.DfDenominator, result.PValue,
                    Loc.T(result.ModelConfirmed && intervalsKnown ? "Confirm.Confirmed" : "Confirm.NotConfirmed")));
            }
            ConfirmationSummaryText = string.Join(Environment.NewLine, summary);
            StatusIsError = false;
            StatusMessage = ConfirmationSummaryText;
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Evaluate);
        }
    }

    /// <summary>Shows a run's result in the response's units; false when its interval can't be computed there.</summary>
    private static bool ShowConfirmationResult(ConfirmationRunVm row, ConfirmationRunResult result, ResponseTransform transform, CultureInfo ci)
    {
        double predicted = transform.Inverse(result.Predicted);
        var (lower, upper) = transform.InverseInterval(result.PiLower, result.PiUpper);
        bool known = double.IsFinite(lower) && double.IsFinite(upper);
        row.PredictedText = predicted.ToString("0.####", ci);
        row.ResidualText = (row.Observed - predicted).ToString("0.####", ci);
        row.PiText = known ? $"[{lower.ToString("0.####", ci)}; {upper.ToString("0.####", ci)}]" : "—";
        row.TText = double.IsFinite(result.TStatistic) ? result.TStatistic.ToString("0.###", ci) : "—";
        row.PText = double.IsFinite(result.PValue) ? result.PValue.ToString("0.####", ci) : "—";
        row.WithinPi = known && result.WithinInterval;
        // Without a usable t or interval the run gave no verdict: the glyph stays empty.
        row.VerdictGlyph = known && result.IncludedInJointTest ? (result.WithinInterval ? "✓" : "✗") : string.Empty;
        return known;
    }

    /// <summary>A confirmation run as a row: its settings in natural units and its observed value.</summary>
    private static ConfirmationRunVm ConfirmationRow(IReadOnlyList<double> coded, string response, double observed, IReadOnlyList<Factor> factors)
    {
        var ci = CultureInfo.CurrentCulture;
        string settings = string.Join(", ", factors.Select((f, i) =>
            $"{f.Name} = {(f.ToNatural(coded[i]) is double d ? d.ToString("0.####", ci) : f.ToNatural(coded[i]))}"));
        return new ConfirmationRunVm(coded, response, observed)
        {
            SettingsText = settings,
            ObservedText = observed.ToString("0.####", ci),
        };
    }

    /// <summary>The project's confirmation runs as rows, once its design is restored.</summary>
    private void FillConfirmationRuns(DoeProject project)
    {
        ConfirmationRuns.Clear();
        var factors = BuildFactorList();
        foreach (var spec in project.ConfirmationRuns ?? [])
            if (spec.Coded.Count == factors.Count) ConfirmationRuns.Add(ConfirmationRow(spec.Coded, spec.Response, spec.Observed, factors));
        HasConfirmationRuns = ConfirmationRuns.Count > 0;
    }

    /// <summary>The confirmation rows written into the project, so they are saved with it.</summary>
    private void StoreConfirmationRuns()
        => _project = _project with { ConfirmationRuns = ConfirmationRuns.Select(r => new ConfirmationRunSpec(r.Coded, r.Response, r.Observed)).ToList() };

    /// <summary>
    /// The hash of what the shown results rest on: the project without its confirmation runs and simulator
    /// settings, which are checked against or run on the results rather than fitted, and without its metadata (a save stamps it).
    /// </summary>
    private string ResultsHash()
    {
        TakeTableValues();
        return DoeProjectSerializer.ComputeIntegrityHash(_project with { ConfirmationRuns = null, SimulatorSettings = null, SimulatorResponseSettings = null, Meta = null });
    }
}
