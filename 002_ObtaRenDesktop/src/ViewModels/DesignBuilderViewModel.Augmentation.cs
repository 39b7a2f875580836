using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Augmentation;
using ObtaRen.Core.Design;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Augmenting the current design (fold-over, axial, optimal) through the core augmenters, and the
/// run order: a reshuffle and the duplicate of one run. Added runs come after the existing ones,
/// marked by their kind and the time they were added, with their responses empty.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    [RelayCommand]
    private void Augment()
    {
        // Without permission to create designs, or with no current design, the command does
        // nothing and shows no message.
        if (!LicenseAllows(LicenseManager.Status.CanCreateDesigns) || CurrentDesign() is not { } design) return;
        var ci = CultureInfo.CurrentCulture;
        try
        {
            var now = DateTimeOffset.Now;
            AugmentationResult result;
            string detail;
            switch (AugmentKind)
            {
                case AugmentationKind.FoldOver:
                    // The fold-factor setting counts from 1, and the options take a 0-based index:
                    // setting 3 folds the factor at index 2.
                    result = FoldOverAugmenter.Augment(design, new FoldOverOptions
                    {
                        Mode = AugmentFoldMode,
                        FactorIndex = AugmentFoldFactor - 1,
                        CenterPoints = AugmentFoldCenterPoints,
                    }, now);
                    // Shows the resolution before and after the fold-over, each as a Roman numeral
                    // or a dash.
                    detail = string.Format(ci, Loc.T("Aug.Report.Resolution"),
                        FoldOverAugmenter.RomanOrDash(TwoLevelAliasAnalyzer.Resolution(design)),
                        FoldOverAugmenter.RomanOrDash(TwoLevelAliasAnalyzer.Resolution(result.Design)));
                    break;
                case AugmentationKind.Axial:
                    var axial = AxialAugmenter.Augment(design, new AxialAugmentationOptions
                    {
                        Placement = AugmentAxialPlacement,
                        Alpha = AugmentAxialAlpha,
                        CenterPoints = AugmentAxialCenterPoints,
                    }, now);
                    result = axial.Augmentation;
                    detail = string.Format(ci, Loc.T("Aug.Report.Alpha"), axial.Alpha, axial.FactorialRuns);
                    break;
                case AugmentationKind.Optimal:
                    var optimal = OptimalAugmenter.Augment(design, ModelSpec.Standard(design.Factors, AugmentOptimalModel),
                        new OptimalAugmentationOptions
                        {
                            AdditionalRuns = AugmentOptimalRuns,
                            Criterion = AugmentOptimalCriterion,
                            Search = new OptimalDesignOptions { Seed = RandomSeed },
                        }, CoreConstraints(design.Factors), now);
                    result = optimal.Augmentation;
                    detail = string.Format(ci, Loc.T("Aug.Report.DEfficiency"), optimal.Before.DEfficiency, optimal.After.DEfficiency);
                    break;
                // Covers None and any other kind: the project and the report stay unchanged, and
                // only the status says to pick a kind.
                default:
                    StatusMessage = Loc.T("Aug.ChooseKind");
                    StatusIsError = true;
                    return;
            }
            // The result's design holds the existing runs followed by the added ones, which is the
            // layout TakeAddedRuns expects.
            TakeAddedRuns(result.Design, result.Warnings);
            var report = new StringBuilder();
            report.AppendLine(string.Format(ci, Loc.T("Aug.Report.Runs"), Loc.T("Enum.AugmentationKind." + result.Kind),
                result.OriginalRunCount, result.AddedRunCount, result.Design.RunCount));
            report.AppendLine(detail);
            foreach (var warning in result.Warnings) report.AppendLine("⚠ " + warning);
            AugmentReport = report.ToString().TrimEnd();
            StatusMessage = string.Format(ci, Loc.T("Aug.Done"), result.AddedRunCount);
            StatusIsError = false;
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.GenerateDesign);
        }
    }

    /// <summary>Appends a copy of run <see cref="RunToDuplicate"/> (1-based) as a replicate.</summary>
    [RelayCommand]
    private void DuplicateRun()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCreateDesigns) || CurrentDesign() is not { } design) return;
        // The run number shown to the user counts from 1, so run 3 is row index 2.
        int run = RunToDuplicate - 1;
        if (run < 0 || run >= design.RunCount)
        {
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Random.NoSuchRun"), RunToDuplicate);
            StatusIsError = true;
            return;
        }
        var coded = new double[design.RunCount + 1, design.FactorCount];
        // This builds one more row than the design has. The last row, where i equals RunCount,
        // copies the chosen run: with 8 runs, duplicating run 3 makes row 8 a copy of row 2.
        for (int i = 0; i <= design.RunCount; i++)
            for (int j = 0; j < design.FactorCount; j++) coded[i, j] = design.Coded[i < design.RunCount ? i : run, j];
        // Existing times are kept, null where the design has none, and only the new run is stamped
        // now.
        var added = Enumerable.Range(0, design.RunCount).Select(i => design.RunAddedAt?[i]).Append(DateTimeOffset.Now).ToList();
        TakeAddedRuns(new DesignMatrix(design.Factors, coded, design.RunKinds.Append(RunKind.Replicate).ToList(), added), []);
        // design.RunCount is still the old count, so RunCount + 1 is the new run's number.
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Random.Duplicated"), RunToDuplicate, design.RunCount + 1);
        StatusIsError = false;
    }

    /// <summary>
    /// Takes a design that holds the project's runs followed by added ones: the runs, their kinds and
    /// times go to the project, the responses of the added runs stay empty.
    /// </summary>
    private void TakeAddedRuns(DesignMatrix combined, IReadOnlyList<string> warnings)
    {
        // Typed table values must reach the project before its SimulatedValues are read, or they
        // would be lost here.
        TakeTableValues();
        // A non-empty stored time wins. Otherwise the combined design's time is written as
        // round-trip "o" text in invariant culture, or left empty.
        var before = _project.RunAddedAt ?? [];
        var values = _project.SimulatedValues;
        // The width of the response rows comes from the first row. If there are no values at all,
        // SimulatedValues stays null.
        int responses = values?.FirstOrDefault()?.Length ?? 0;
        _design.LastDesign = new DesignResult(combined, warnings);
        _project = _project with
        {
            DesignCoded = Enumerable.Range(0, combined.RunCount)
                .Select(i => Enumerable.Range(0, combined.FactorCount).Select(j => combined.Coded[i, j]).ToArray()).ToArray(),
            RunKinds = combined.RunKinds.Select(k => k.ToString()).ToList(),
            RunAddedAt = Enumerable.Range(0, combined.RunCount).Select(i => i < before.Count && !string.IsNullOrEmpty(before[i])
                ? before[i]
                : combined.RunAddedAt?[i]?.ToString("o", CultureInfo.InvariantCulture) ?? string.Empty).ToList(),
            SimulatedValues = values is null ? null
                : Enumerable.Range(0, combined.RunCount).Select(i => i < values.Length ? values[i] : new double?[responses]).ToArray(),
        };
        IsDirty = true;
        RebuildTable();
    }

    /// <summary>
    /// Puts the runs in a new random order; with <see cref="RandomizeScope.WithinBlocks"/> each run
    /// stays among the runs of its block (its group, and the runs added with it). The responses,
    /// kinds, times, groups and exclusions move with their runs.
    /// </summary>
    [RelayCommand]
    private void ReshuffleRuns()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCreateDesigns) || CurrentDesign() is not { } design) return;
        // The table values are taken in first, so typed responses move with their runs.
        TakeTableValues();
        // The seed is drawn once and shown in the status, so the new order can be traced to it.
        int seed = Random.Shared.Next();
        var rng = new Random(seed);
        int n = design.RunCount;
        var order = Enumerable.Range(0, n).ToArray();
        var p = _project;
        bool withinBlocks = RandomizeScope == RandomizeScope.WithinBlocks;
        // Within blocks, the key is the pair (group, added-at time). A run with no group counts as
        // group 0, and one with no time as null. Otherwise every run shares one key and the whole
        // design is one block.
        var blocks = order.GroupBy(i => withinBlocks
            ? (p.RunGroups is { } g && i < g.Count ? g[i] : 0, p.RunAddedAt is { } a && i < a.Count ? a[i] : null)
            : (0, null));
        foreach (var block in blocks)
        {
            // Positions and members start as the same indices. Shuffling the members and writing
            // them back at those positions permutes runs only inside the block. order[i] is the
            // old index of the run now at position i.
            var positions = block.ToArray();
            var members = block.ToArray();
            rng.Shuffle(members);
            for (int k = 0; k < positions.Length; k++) order[positions[k]] = members[k];
        }

        var newIndex = new int[n];
        // This is the inverse of order. For example, order [2,0,1] gives newIndex [1,2,0].
        for (int i = 0; i < n; i++) newIndex[order[i]] = i;
        // A list whose length is not n is copied without reordering, and null stays null.
        T[]? Moved<T>(IReadOnlyList<T>? list) => list is null || list.Count != n ? list?.ToArray() : order.Select(i => list[i]).ToArray();
        var coded = new double[n, design.FactorCount];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < design.FactorCount; j++) coded[i, j] = design.Coded[order[i], j];
        _design.LastDesign = _design.LastDesign! with { Design = new DesignMatrix(design.Factors, coded, Moved(design.RunKinds)!, Moved(design.RunAddedAt)) };
        _design.LastBlocks = Moved(_design.LastBlocks);
        _design.LastBlocks2 = Moved(_design.LastBlocks2);
        _project = p with
        {
            DesignCoded = Moved(p.DesignCoded),
            RunKinds = Moved(p.RunKinds),
            RunAddedAt = Moved(p.RunAddedAt),
            SimulatedValues = Moved(p.SimulatedValues),
            RunGroups = Moved(p.RunGroups),
            RunSubgroups = Moved(p.RunSubgroups),
            RunExclusions = p.RunExclusions?.Select(e => e with { RunIndex = e.RunIndex < n ? newIndex[e.RunIndex] : e.RunIndex }).ToList(),
            CellExclusions = p.CellExclusions?.Select(e => e with { RunIndex = e.RunIndex < n ? newIndex[e.RunIndex] : e.RunIndex }).ToList(),
        };
        // The remapped indices are built into a list before Clear, because the query reads the set
        // it would empty.
        var excluded = _excludedRuns.Select(i => i < n ? newIndex[i] : i).ToList();
        _excludedRuns.Clear();
        _excludedRuns.UnionWith(excluded);
        IsDirty = true;
        RebuildTable();
        RandomizationReshuffled = true;
        RandomizationStatus = string.Format(CultureInfo.CurrentCulture, Loc.T("Random.Reshuffled"), seed);
    }

    /// <summary>The status tells of a reshuffle only while the order is one.</summary>
    partial void OnRandomizationReshuffledChanged(bool value)
    {
        // Clearing the flag also clears the seed message.
        if (!value) RandomizationStatus = string.Empty;
    }
}
