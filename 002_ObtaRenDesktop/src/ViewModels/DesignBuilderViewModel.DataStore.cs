using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.DataTable;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Import;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Import;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The design's data store: the table's factor columns (natural units) and response columns, kept
/// in step with the project; the measurement import and the column dialogs write into it, and
/// <see cref="TakeDataStore"/> carries what they wrote into the project and the table. Also the
/// design built from an imported table once its columns have their roles.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>The project whose design the data store holds.</summary>
    private string? _dataStoreProjectId;

    /// <summary>
    /// The data store of the shown design with the table's values. A store of the same project
    /// with the same columns stays, so its column properties, limits and recodings stay too.
    /// </summary>
    private void RebuildDataStore()
    {
        if (_design.LastDesign?.Design is not { } design || design.RunCount != DesignRows.Count)
        {
            DataStore = null;
            return;
        }
        var responses = (_project.SimulatedResponseNames ?? _project.Responses.Select(r => r.Name)).ToList();
        var names = design.Factors.Select(f => f.Name).Concat(responses).ToList();
        var store = DataStore is { } kept && _dataStoreProjectId == _project.ProjectId && kept.RowCount == design.RunCount
                    && Enumerable.Range(0, kept.ColumnCount).Select(kept.GetColumnName).SequenceEqual(names)
            ? kept
            : DesignDataStore.Build(design, responseNames: responses);
        var headers = ColumnHeaders.ToList();
        void Set(int run, int column, object value)
        {
            if (!Equals(store.GetValue(run, column), value)) store.SetValue(run, column, value);
        }
        store.BeginBulkLoad();
        for (int run = 0; run < design.RunCount; run++)
        {
            for (int c = 0; c < design.FactorCount; c++) Set(run, c, design.NaturalValue(run, c));
            for (int k = 0; k < responses.Count; k++)
            {
                int cell = headers.IndexOf(responses[k]);
                Set(run, design.FactorCount + k, cell >= 0 ? CellValue(DesignRows[run].Cells[cell]) : double.NaN);
            }
        }
        store.EndBulkLoad();
        _dataStoreProjectId = _project.ProjectId;
        DataStore = store;
    }

    /// <summary>Takes the values typed into the table into the project and the data store, before the store is read.</summary>
    public void SyncDataStore()
    {
        TakeTableValues();
        RebuildDataStore();
    }

    /// <summary>
    /// Takes what the measurement import or a column dialog wrote into the data store into the
    /// project and the table: renamed columns rename their factor or response, recoded factor
    /// values become the runs (a categorical or discrete-numeric factor's levels follow), response
    /// values the measured values.
    /// </summary>
    public void TakeDataStore()
    {
        if (DataStore is not { } store || _design.LastDesign?.Design is not { } design || store.RowCount != design.RunCount) return;
        int f = design.FactorCount;
        var names = Enumerable.Range(0, store.ColumnCount).Select(store.GetColumnName).ToList();
        var oldResponses = (_project.SimulatedResponseNames ?? _project.Responses.Select(r => r.Name)).ToList();
        var factors = _project.Factors.ToList();
        var coded = Enumerable.Range(0, design.RunCount)
            .Select(run => Enumerable.Range(0, f).Select(c => design.Coded[run, c]).ToArray()).ToArray();
        bool runsChanged = false;
        for (int c = 0; c < f; c++)
        {
            int spec = factors.FindIndex(s => s.Name == design.Factors[c].Name);
            if (spec < 0) continue;
            factors[spec] = factors[spec] with { Name = names[c] };
            if (design.Factors[c] is CategoricalFactor categorical)
            {
                // Each level takes the value its runs now hold; levels that became equal merge.
                var levels = categorical.Levels.ToList();
                for (int run = 0; run < design.RunCount; run++)
                    if (store.GetValue(run, c) is { } v and not double.NaN && Convert.ToString(v, CultureInfo.InvariantCulture) is { Length: > 0 } text)
                        levels[(int)Math.Round(coded[run][c])] = text;
                var merged = levels.Distinct().ToList();
                factors[spec] = factors[spec] with { LevelsText = string.Join(", ", merged) };
                for (int run = 0; run < design.RunCount; run++) coded[run][c] = merged.IndexOf(levels[(int)Math.Round(coded[run][c])]);
                runsChanged |= !levels.SequenceEqual(categorical.Levels);
                continue;
            }
            if (design.Factors[c] is DiscreteNumericFactor discrete)
            {
                // Each level takes the value its runs now hold, as a categorical one does; the runs code on the new levels.
                var levels = discrete.Levels.ToList();
                var at = coded.Select(row => levels.IndexOf((double)discrete.ToNatural(row[c]))).ToArray();
                for (int run = 0; run < design.RunCount; run++)
                    if (CellValue(store.GetValue(run, c)) is var v && double.IsFinite(v)) levels[at[run]] = v;
                var recoded = new DiscreteNumericFactor(discrete.Name, levels);
                var recodedSpec = TableFactorSpec(recoded);
                factors[spec] = factors[spec] with { Min = recodedSpec.Min, Max = recodedSpec.Max, LevelsText = recodedSpec.LevelsText };
                for (int run = 0; run < design.RunCount; run++) coded[run][c] = recoded.ToCoded(levels[at[run]]);
                runsChanged |= !levels.SequenceEqual(discrete.Levels);
                continue;
            }
            for (int run = 0; run < design.RunCount; run++)
            {
                double value = CellValue(store.GetValue(run, c));
                if (!double.IsFinite(value)) continue;
                double x = design.Factors[c].ToCoded(value);
                runsChanged |= Math.Abs(x - coded[run][c]) > 1e-9;
                coded[run][c] = x;
            }
        }
        var responseNames = names.Skip(f).ToList();
        var values = Enumerable.Range(0, design.RunCount).Select(run => responseNames
            .Select((_, k) => CellValue(store.GetValue(run, f + k)) is var v && !double.IsNaN(v) ? v : (double?)null).ToArray()).ToArray();
        var project = _project with
        {
            Factors = factors,
            Responses = _project.Responses.Select(r => oldResponses.IndexOf(r.Name) is var k and >= 0 && k < responseNames.Count
                ? r with { Name = responseNames[k] } : r).ToList(),
            DesignCoded = coded,
            SimulatedResponseNames = responseNames,
            SimulatedValues = values,
        };
        bool renamed = !names.SequenceEqual(design.Factors.Select(x => x.Name).Concat(oldResponses));
        var before = _project.SimulatedValues ?? [];
        bool measured = before.Length != values.Length || before.Zip(values).Any(p => !p.First.SequenceEqual(p.Second));
        if (!renamed && !runsChanged && !measured) return;
        // New names or runs change the design itself; new measurements only the table's values.
        if (renamed || runsChanged) ApplyProject(project);
        else
        {
            _project = project;
            RebuildTable();
        }
        IsDirty = true;
    }

    /// <summary>
    /// Builds the project's factors, responses and runs from the imported table: its factor and
    /// response columns (as their roles say) with the rows that hold every factor setting.
    /// </summary>
    [RelayCommand]
    private void ApplyColumnRoles()
    {
        if (ImportedTable is not { } table) return;
        try
        {
            var derived = DesignFromTable.Build(table, ImportedColumns.Select(c => c.Resolved).ToList());
            var design = derived.Design;
            ApplyProject(_project with
            {
                Factors = derived.Factors.Select(TableFactorSpec).ToList(),
                Responses = derived.Responses.Select(r => new ResponseSpec(r.Name, r.Goal.ToString())).ToList(),
                Config = _project.Config with
                {
                    DesignKind = nameof(DesignKind.Optimal),
                    ModelKind = DesignExpertProjectConverter.FittableModel(derived.Factors, design.RunCount).ToString(),
                },
                DesignCoded = Enumerable.Range(0, design.RunCount)
                    .Select(run => Enumerable.Range(0, design.FactorCount).Select(c => design.Coded[run, c]).ToArray()).ToArray(),
                RunKinds = design.RunKinds.Select(k => k.ToString()).ToList(),
                SimulatedResponseNames = derived.Data.ResponseNames,
                SimulatedValues = Enumerable.Range(0, design.RunCount).Select(run => Enumerable.Range(0, derived.Data.ResponseNames.Count)
                    .Select(k => double.IsNaN(derived.Data.Values[run, k]) ? (double?)null : derived.Data.Values[run, k]).ToArray()).ToArray(),
                RunGroups = null, RunSubgroups = null, IsSplitPlot = null, RunAddedAt = null, RunExclusions = null, CellExclusions = null,
            });
            IsDirty = true;
            ImportedTable = null;
            ImportedColumns.Clear();
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.TableApplied"),
                DesignFromTable.Describe(derived, CultureInfo.CurrentCulture), derived.DroppedRows);
            StatusIsError = false;
        }
        catch (TabularImportException ex)
        {
            ReportError(ex, UserErrorContext.ImportMeasurements);
        }
    }

    private static FactorSpec TableFactorSpec(Factor factor) => factor switch
    {
        CategoricalFactor c => new FactorSpec(c.Name, nameof(FactorType.Categorical), -1, 1, string.Join(", ", c.Levels)),
        DiscreteNumericFactor d => new FactorSpec(d.Name, nameof(FactorType.DiscreteNumeric), d.Levels.Min(), d.Levels.Max(),
            string.Join(", ", d.Levels.Select(v => v.ToString(CultureInfo.InvariantCulture)))),
        ContinuousFactor c => new FactorSpec(c.Name, nameof(FactorType.Continuous), c.Min, c.Max),
        _ => new FactorSpec(factor.Name, nameof(FactorType.Continuous), -1, 1),
    };
}
