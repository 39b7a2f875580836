using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using ObtaRen.Core.Transforms;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The simulation jobs: the design's responses simulated from typed equations (001
/// <see cref="ResponseSimulator"/>), and the Monte-Carlo and grid simulation of the fitted models
/// at the simulator's factor settings (001 <see cref="MonteCarloSimulator"/>), whose draws the CSV
/// buttons write.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>Points of an effect card's line.</summary>
    private const int EffectPoints = 25;

    private SimulationTable? _simulationTable;
    private GridSimulationTable? _gridSimulationTable;

    /// <summary>The project whose settings the simulator rows hold.</summary>
    private string? _simulatorProjectId;

    /// <summary>The standard deviation of the normal noise added to the responses simulated from equations.</summary>
    public double NoiseSd
    {
        get => _project.Config.NoiseSd;
        set
        {
            if (value == NoiseSd) return;
            _project = _project with { Config = _project.Config with { NoiseSd = value } };
            IsDirty = true;
            OnPropertyChanged();
        }
    }

    private IReadOnlyList<string> EquationFactorNames() => DesignFactorSpecs(_project).Select(f => f.Name).ToList();

    /// <summary>
    /// Fills the design table from the responses' equations: each equation at every run plus normal
    /// noise of <see cref="NoiseSd"/> drawn from the design options' seed. A response without an
    /// equation keeps its values.
    /// </summary>
    [RelayCommand]
    private void SimulateResponses()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        var ci = CultureInfo.CurrentCulture;
        if (CurrentDesign() is not { } design) return;
        foreach (var row in Responses) row.CheckEquation();
        if (Responses.FirstOrDefault(r => r.EquationHasError) is { } wrong)
        {
            StatusMessage = string.Format(ci, Loc.T("Msg.EquationError"), wrong.Name, wrong.EquationMeaning);
            StatusIsError = true;
            return;
        }
        var typed = Responses.Where(r => r.Equation is not null).ToList();
        if (typed.Count == 0)
        {
            NoResult("Msg.NoEquation");
            return;
        }
        try
        {
            TakeTableValues();
            // The simulator draws the noise over a model without terms; the equation, written in
            // natural units, gives each run's mean.
            var noiseOnly = new PolynomialModel(new ModelSpec(design.FactorCount, []), [0.0]);
            var noise = ResponseSimulator.Simulate(design,
                typed.Select(r => new SimulatedResponseSpec(r.Name, noiseOnly, NoiseSd)).ToList(), _project.Config.RandomSeed ?? 0);
            var names = Responses.Select(r => r.Name).ToList();
            var oldNames = (_project.SimulatedResponseNames ?? []).ToList();
            var old = _project.SimulatedValues ?? [];
            var coded = CodedRows(design);
            var values = new double?[design.RunCount][];
            for (int i = 0; i < design.RunCount; i++)
            {
                values[i] = new double?[names.Count];
                for (int k = 0; k < names.Count; k++)
                {
                    int t = typed.IndexOf(Responses[k]);
                    int o = oldNames.IndexOf(names[k]);
                    values[i][k] = t >= 0 ? typed[t].Equation!.EvaluateCoded(coded[i], design.Factors) + noise.Values[i, t]
                        : o >= 0 && i < old.Length && o < old[i].Length ? old[i][o] : null;
                }
            }
            _project = _project with { SimulatedResponseNames = names, SimulatedValues = values };
            IsDirty = true;
            RebuildTable();
            StatusMessage = string.Format(ci, Loc.T("Msg.ResponsesSimulated"), typed.Count, design.RunCount);
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Simulate);
        }
    }

    /// <summary>
    /// Monte-Carlo of the fitted responses at the simulator's factor settings: each response's
    /// statistics and histogram, and how each varied factor moves each response.
    /// </summary>
    [RelayCommand]
    private void RunSimulation()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        var responses = FittedResponses();
        if (responses.Count == 0)
        {
            NoResult("Msg.NoModel");
            return;
        }
        try
        {
            var variation = SimulatorVariation();
            int draws = Math.Max(2, SimulatorDraws);
            int seed = _project.Config.RandomSeed ?? 0;
            var outcome = MonteCarloSimulator.RunFull(responses, variation, draws, seed);
            // The same seed gives the same draws, so the table holds the draws the histograms count.
            _simulationTable = MonteCarloSimulator.RunTable(responses, variation, draws, seed);
            SimulatorDocument = BuildSimulatorDocument(outcome, draws);
            SimulatorPanels = outcome.Responses.Select((d, r) => new SimulatorPanel(d.Stats.Response, StatsCaption(d.Stats),
                [HistogramSeries(d)], responses[r].Response.LowerBound, responses[r].Response.UpperBound)).ToList();
            SimulatorEffectPanels = EffectPanels(responses);
            HasSimulatorResult = true;
            StoreSimulatorSettings();
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.Simulated"), draws);
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Simulate);
        }
    }

    /// <summary>
    /// The fitted responses simulated at every corner of the grid of the factors' levels (a factor
    /// without grid levels stays at its nominal), <see cref="GridDrawsPerCell"/> draws a corner.
    /// </summary>
    [RelayCommand]
    private void RunGridSimulation()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        var responses = FittedResponses();
        if (responses.Count == 0)
        {
            NoResult("Msg.NoModel");
            return;
        }
        try
        {
            var grid = SimulatorRows.Select(r => new GridFactor(r.Name, GridLevels(r), r.Spread, r.Distribution)).ToList();
            int draws = Math.Max(2, GridDrawsPerCell);
            int seed = _project.Config.RandomSeed ?? 0;
            var result = MonteCarloSimulator.GridSimulate(responses, grid, draws, seed);
            _gridSimulationTable = MonteCarloSimulator.GridSimulateTable(responses, grid, draws, seed);
            GridSimulatorDocument = BuildGridDocument(result, draws);
            HasGridResult = true;
            StoreSimulatorSettings();
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.GridSimulated"), result.Cells.Count, draws);
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Simulate);
        }
    }

    /// <summary>
    /// The least-squares fits with their spec limits and the residual SD of their simulator rows
    /// (GLM fits have no residual SD and stay out). A transformed fit is simulated on the scale it
    /// was fitted on: its name says which, and its spec limits are carried onto that scale.
    /// </summary>
    private List<FittedResponse> FittedResponses()
        => AnalysisResponses.Where(r => r.Fit is not null).Select(r =>
        {
            var spec = _project.Responses.FirstOrDefault(s => s.Name == r.Name);
            var t = r.Transform;
            bool none = t.Name == ResponseTransform.None.Name;
            double lower = t.Forward(spec?.Lower ?? double.NaN), upper = t.Forward(spec?.Upper ?? double.NaN);
            // A decreasing transform (1/y) turns the upper limit into the lower one.
            if (t.Forward(2) < t.Forward(1)) (lower, upper) = (upper, lower);
            var response = new Response(none ? r.Name : string.Format(CultureInfo.CurrentCulture, Loc.T("Sim.OnScale"), r.Name, t.Name),
                Enum.TryParse<Goal>(spec?.Goal, out var goal) ? goal : Goal.Maximize)
            {
                LowerBound = lower,
                UpperBound = upper,
            };
            return new FittedResponse(r.Fit!, response, SimulatorResponseRows.FirstOrDefault(s => s.Name == r.Name)?.ResidualSd);
        }).ToList();

    /// <summary>
    /// The simulator rows follow the design's factors and the fitted responses; a row that stays
    /// keeps its settings, a loaded project brings its saved ones. A new fit (<paramref name="refit"/>)
    /// puts its RMSE into its response's row. Results of earlier fits go.
    /// </summary>
    private void SyncSimulatorRows(bool refit = false)
    {
        bool sameProject = _simulatorProjectId == _project.ProjectId;
        _simulatorProjectId = _project.ProjectId;
        var oldFactors = sameProject ? SimulatorRows.ToList() : [];
        var oldResponses = sameProject ? SimulatorResponseRows.ToList() : [];
        var saved = _project.SimulatorSettings ?? [];
        var savedResponses = _project.SimulatorResponseSettings ?? [];
        SimulatorRows.Clear();
        foreach (var factor in BuildFactorList())
        {
            var row = oldFactors.FirstOrDefault(r => r.Name == factor.Name);
            if (row is null && saved.FirstOrDefault(s => s.Name == factor.Name) is { } spec)
                row = new SimulatorFactorRow(spec.Name, spec.Nominal, spec.Spread)
                {
                    Distribution = Enum.TryParse<InputDistribution>(spec.Distribution, out var d) ? d : InputDistribution.Normal,
                    GridLevelsText = spec.GridLevels ?? string.Empty,
                };
            row ??= new SimulatorFactorRow(factor.Name, 0, 0);
            row.PropertyChanged -= OnSimulatorFactorRowChanged;
            row.PropertyChanged += OnSimulatorFactorRowChanged;
            SimulatorRows.Add(row);
        }
        SimulatorResponseRows.Clear();
        foreach (var response in AnalysisResponses.Where(r => r.Fit is not null))
        {
            // The saved row serves a response's first fit after a load, not a refit.
            var old = oldResponses.FirstOrDefault(r => r.Name == response.Name);
            SimulatorResponseRows.Add((refit ? null : old)
                ?? (old is null && savedResponses.FirstOrDefault(s => s.Name == response.Name) is { } spec
                    ? new SimulatorResponseRow(spec.Name, spec.ResidualSd)
                    : new SimulatorResponseRow(response.Name, response.Fit!.RootMeanSquareError)));
        }
        _simulationTable = null;
        _gridSimulationTable = null;
        SimulatorDocument = null;
        SimulatorPanels = null;
        SimulatorEffectPanels = null;
        GridSimulatorDocument = null;
        HasSimulatorResult = false;
        HasGridResult = false;
        OnPropertyChanged(nameof(NoiseSd));
    }

    /// <summary>A factor's setting or spread typed into the simulator reaches each fit's PoE at once.</summary>
    private void OnSimulatorFactorRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        var variation = SimulatorVariation();
        foreach (var response in AnalysisResponses.Where(r => r.Fit is not null))
        {
            response.InputVariation = variation;
            response.RebuildRobustnessSpecs();
        }
    }

    /// <summary>The simulator's settings go with the project.</summary>
    private void StoreSimulatorSettings()
    {
        _project = _project with
        {
            SimulatorSettings = SimulatorRows.Select(r => new SimulatorFactorSpec(r.Name, r.Nominal, r.Spread, r.Distribution.ToString(),
                string.IsNullOrWhiteSpace(r.GridLevelsText) ? null : r.GridLevelsText)).ToList(),
            SimulatorResponseSettings = SimulatorResponseRows.Select(r => new SimulatorResponseSpec(r.Name, r.ResidualSd)).ToList(),
        };
        IsDirty = true;
    }

    /// <summary>A factor's grid: the typed number of levels spread evenly over coded −1…+1, else its nominal alone.</summary>
    private static double[] GridLevels(SimulatorFactorRow row)
        => int.TryParse(row.GridLevelsText, NumberStyles.Integer, CultureInfo.CurrentCulture, out int n) && n >= 2
            ? Enumerable.Range(0, n).Select(i => -1 + 2.0 * i / (n - 1)).ToArray()
            : [row.Nominal];

    private static string StatsCaption(ResponseSimStats s)
    {
        var ci = CultureInfo.CurrentCulture;
        string caption = string.Format(ci, Loc.T("Sim.Caption"), s.Mean, s.Sd, s.P05, s.P95);
        return double.IsFinite(s.DefectRate) ? caption + string.Format(ci, Loc.T("Sim.CaptionSpec"), s.DefectRate, s.Cpk) : caption;
    }

    /// <summary>The histogram as one outline: up and across each bin, from zero to zero.</summary>
    private static LineSeries HistogramSeries(ResponseSimDetail d)
    {
        int n = d.BinCenters.Length;
        double half = (d.Max - d.Min) / n / 2;
        var x = new List<double> { d.Min };
        var y = new List<double> { 0 };
        for (int i = 0; i < n; i++)
        {
            x.AddRange([d.BinCenters[i] - half, d.BinCenters[i] + half]);
            y.AddRange([d.BinCounts[i], d.BinCounts[i]]);
        }
        x.Add(d.Max);
        y.Add(0);
        return new LineSeries(d.Stats.Response, x.ToArray(), y.ToArray(), "#1f77b4");
    }

    /// <summary>
    /// For each factor that varies and each response: the fitted response across the factor's
    /// spread (three standard deviations of a normal, the range of a uniform), the others at nominal.
    /// </summary>
    private List<SimulatorEffectPanel> EffectPanels(List<FittedResponse> responses)
    {
        var factors = BuildFactorList();
        var nominal = SimulatorRows.Select(r => r.Nominal).ToArray();
        var panels = new List<SimulatorEffectPanel>();
        for (int f = 0; f < SimulatorRows.Count && f < factors.Count; f++)
        {
            var row = SimulatorRows[f];
            if (row.Spread <= 0) continue;
            double reach = row.Distribution == InputDistribution.Normal ? 3 * row.Spread : row.Spread;
            var coded = Enumerable.Range(0, EffectPoints).Select(i => row.Nominal - reach + 2 * reach * i / (EffectPoints - 1)).ToArray();
            var x = coded.Select(c => factors[f].ToNatural(c) is double natural ? natural : c).ToArray();
            foreach (var response in responses)
            {
                var y = coded.Select(c =>
                {
                    var point = (double[])nominal.Clone();
                    point[f] = c;
                    return response.Fit.Predict(point);
                }).ToArray();
                string name = response.Response.Name;
                panels.Add(new SimulatorEffectPanel(string.Format(CultureInfo.CurrentCulture, Loc.T("Sim.EffectTitle"), name, row.Name),
                    row.Name, name, [new LineSeries(name, x, y, "#1f77b4")], response.Response.LowerBound, response.Response.UpperBound));
            }
        }
        return panels;
    }

    private static OutputDocument BuildSimulatorDocument(SimulationOutcome outcome, int draws)
    {
        var inv = CultureInfo.InvariantCulture;
        var builder = new OutputDocumentBuilder(Loc.T("Sim.Doc.Title"));
        builder.Group(Loc.T("Sim.Doc.Title"), level: 1, useCard: false, configure: g =>
        {
            g.SubSectionHeader(Loc.T("Sim.Doc.Setup"));
            g.Param(Loc.T("Sim.Doc.Draws"), draws.ToString(inv));
            if (double.IsFinite(outcome.OverallDefectRate))
                g.Param(Loc.T("Sim.Doc.OverallDefect"), outcome.OverallDefectRate.ToString("0.##%", inv));
            g.SubSectionHeader(Loc.T("Sim.Doc.Stats"));
            g.TableHeader([Loc.T("Sim.Doc.Response"), Loc.T("Sim.Doc.Mean"), Loc.T("Sim.Doc.Sd"), "P5", Loc.T("Sim.Doc.Median"), "P95",
                Loc.T("Sim.Doc.Defect"), "Cpk"]);
            foreach (var s in outcome.Responses.Select(d => d.Stats))
                g.TableRow(s.Response, [s.Response, Number(s.Mean), Number(s.Sd), Number(s.P05), Number(s.Median), Number(s.P95),
                    double.IsFinite(s.DefectRate) ? s.DefectRate.ToString("0.##%", inv) : "—", double.IsFinite(s.Cpk) ? s.Cpk.ToString("0.##", inv) : "—"]);
        }, blockId: "simulation");
        return builder.Build();
    }

    /// <summary>The grid's corners: the factor levels in natural units, each response's mean and SD, the defect share.</summary>
    private OutputDocument BuildGridDocument(GridSimulationResult result, int draws)
    {
        var inv = CultureInfo.InvariantCulture;
        var factors = BuildFactorList();
        bool anyDefect = result.Cells.Any(c => double.IsFinite(c.OverallDefectRate));
        var builder = new OutputDocumentBuilder(Loc.T("Sim.Grid.Title"));
        builder.Group(Loc.T("Sim.Grid.Title"), level: 1, useCard: false, configure: g =>
        {
            g.SubSectionHeader(Loc.T("Sim.Doc.Setup"));
            g.Param(Loc.T("Sim.Doc.DrawsPerCell"), draws.ToString(inv));
            g.SubSectionHeader(Loc.T("Sim.Grid.Cells"));
            var header = result.FactorNames.ToList();
            foreach (var name in result.ResponseNames)
                header.AddRange([name + " " + Loc.T("Sim.Doc.Mean"), name + " " + Loc.T("Sim.Doc.Sd")]);
            if (anyDefect) header.Add(Loc.T("Sim.Doc.Defect"));
            g.TableHeader(header.ToArray());
            for (int c = 0; c < result.Cells.Count; c++)
            {
                var cell = result.Cells[c];
                var row = cell.LevelsCoded.Select((level, f) => (object?)(f < factors.Count && factors[f].ToNatural(level) is double natural ? Number(natural) : Number(level))).ToList();
                foreach (var s in cell.Responses) row.AddRange([Number(s.Mean), Number(s.Sd)]);
                if (anyDefect) row.Add(double.IsFinite(cell.OverallDefectRate) ? cell.OverallDefectRate.ToString("0.##%", inv) : "—");
                g.TableRow("cell-" + c.ToString(inv), row.ToArray());
            }
        }, blockId: "grid-simulation");
        return builder.Build();
    }

    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>One row a draw: its number, the factors' coded settings and the responses.</summary>
    private static string SimulationCsv(SimulationTable table)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", new[] { Loc.T("Sim.Csv.Draw") }.Concat(table.FactorNames).Concat(table.ResponseNames).Select(CsvCell)));
        for (int d = 0; d < table.ResponseDraws.Length; d++)
            sb.AppendLine(string.Join(";", new[] { (d + 1).ToString(inv) }
                .Concat(table.FactorDrawsCoded[d].Select(v => v.ToString("R", inv)))
                .Concat(table.ResponseDraws[d].Select(v => v.ToString("R", inv)))));
        return sb.ToString();
    }

    /// <summary>One row a draw of a grid corner: the corner, its coded levels, the draw and the responses.</summary>
    private static string GridSimulationCsv(GridSimulationTable table)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", new[] { Loc.T("Sim.Csv.Cell") }.Concat(table.FactorNames).Append(Loc.T("Sim.Csv.Draw"))
            .Concat(table.ResponseNames).Select(CsvCell)));
        for (int c = 0; c < table.Cells.Count; c++)
        {
            var cell = table.Cells[c];
            string levels = string.Join(";", cell.LevelsCoded.Select(v => v.ToString("R", inv)));
            for (int d = 0; d < cell.ResponseDraws.Length; d++)
                sb.AppendLine(string.Join(";", new[] { (c + 1).ToString(inv), levels, (d + 1).ToString(inv) }
                    .Concat(cell.ResponseDraws[d].Select(v => v.ToString("R", inv)))));
        }
        return sb.ToString();
    }
}
