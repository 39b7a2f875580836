/*
 * Turns a parsed Design-Expert import into a preview summary and into a new DoeProject.
 * BuildPreview collects unsupported features, warnings and a missing-matrix note next to text
 * summaries of the name, design, factors and responses. ToProject maps factors and responses to
 * specs, picks a design kind and the highest model the runs can fit, and copies the coded matrix
 * row by row. It attaches response values and ignored-row exclusions only when the run count
 * matches the matrix rows. FittableModel relies on LevelCounts, which reads the same coded matrix.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Import;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Import;

/// <summary>Builds the import preview and converts an <see cref="DesignExpertImportResult"/> into a project.</summary>
public static class DesignExpertProjectConverter
{
    /// <summary>
    /// Builds display strings only; nothing here changes the import result, so it can run before
    /// the user confirms.
    /// </summary>
    public static DesignExpertImportPreview BuildPreview(DesignExpertImportResult result)
    {
        var d = result.Design;
        var notes = new List<string>();
        notes.AddRange(result.UnsupportedFeatures);
        notes.AddRange(result.Warnings);
        // The note appears only when runs exist but no coded matrix came through, so an empty
        // design gets no such note.
        if (d.Matrix is null && d.Runs.Count > 0) notes.Add(Loc.T("Import.NoMatrix"));

        // An empty name is shown as "—" so the preview never has a blank field.
        string name = d.Name.Length > 0 ? d.Name : "—";
        string design = $"{d.DesignTypeRaw} ({d.StudyType}, {d.CreatorVersion})";
        string factors = $"{d.Factors.Count}: {string.Join(", ", d.Factors.Select(f => f.CoreFactor.Name))}";
        string responses = $"{d.Responses.Count}: {string.Join(", ", d.Responses.Select(r => r.CoreResponse.Name))}";

        return new DesignExpertImportPreview(name, design, factors, responses,
            d.Runs.Count, HasResponseData(d), d.Matrix is not null, notes);
    }

    public static DoeProject ToProject(DesignExpertImportResult result, DesignConfig baseConfig)
    {
        var d = result.Design;
        var factorSpecs = d.Factors.Select(ToFactorSpec).ToList();
        var responseSpecs = d.Responses.Select(r => ToResponseSpec(r.CoreResponse)).ToList();
        var coreFactors = d.Factors.Select(f => f.CoreFactor).ToList();

        // The base config is copied with a record `with`, so only the design and model kinds
        // change and every other setting comes from the caller.
        var config = baseConfig with
        {
            DesignKind = MapKind(d.Kind).ToString(),
            ModelKind = FittableModel(coreFactors, d.Runs.Count, LevelCounts(d)).ToString(),
        };

        double[][]? coded = null;
        IReadOnlyList<string>? runKinds = null;
        if (d.Matrix is { } matrix)
        {
            // Copies the rectangular Coded array into a jagged array, one row per run and one
            // column per factor.
            coded = new double[matrix.RunCount][];
            for (int r = 0; r < matrix.RunCount; r++)
            {
                coded[r] = new double[matrix.FactorCount];
                for (int c = 0; c < matrix.FactorCount; c++) coded[r][c] = matrix.Coded[r, c];
            }
            runKinds = matrix.RunKinds.Select(k => k.ToString()).ToList();
        }

        IReadOnlyList<string>? responseNames = null;
        double?[][]? responseValues = null;
        // Response values are kept only if the runs line up one-to-one with the matrix rows and at
        // least one value is present; otherwise the project holds the design without data.
        if (coded is not null && d.Runs.Count == coded.Length && HasResponseData(d))
        {
            responseNames = d.Responses.Select(r => r.CoreResponse.Name).ToList();
            responseValues = d.Runs.Select(r => r.ResponseValues.ToArray()).ToArray();
        }

        // Ignore-flagged runs become exclusions.
        IReadOnlyList<RunExclusionSpec>? exclusions = null;
        // Exclusions use the run's position as the row index into the coded design, so they need
        // the same one-to-one alignment as the response values.
        if (coded is not null && d.Runs.Count == coded.Length)
        {
            // All exclusions from one import share a single UTC timestamp.
            var now = DateTime.UtcNow;
            var list = d.Runs
                .Select((run, index) => (run, index))
                .Where(x => DesignExpertImporter.IsIgnoredRowStatus(x.run.RowStatus))
                .Select(x => new RunExclusionSpec(x.index,
                    CoreMessages.Localized("Import.ExclusionReason", x.run.RowStatus), now))
                .ToList();
            // An empty list is stored as null rather than as an empty collection.
            exclusions = list.Count > 0 ? list : null;
        }

        // The new project starts at version 1, and every history, simulator and meta section is
        // null.
        return new DoeProject(
            Version: 1,
            Factors: factorSpecs,
            Responses: responseSpecs,
            Config: config,
            DesignCoded: coded,
            SimulatedResponseNames: responseNames,
            SimulatedValues: responseValues,
            RunKinds: runKinds,
            UndoHistory: null,
            ConfirmationRuns: null,
            SimulatorSettings: null,
            SimulatorResponseSettings: null,
            Meta: null,
            RunExclusions: exclusions,
            CellExclusions: null);
    }

    /// <summary>Highest-order model the imported runs can support (else linear).</summary>
    internal static RsmModelKind FittableModel(IReadOnlyList<Factor> factors, int runCount,
        IReadOnlyList<int>? levelCounts = null)
    {
        // Quadratic is a candidate only when level counts are unknown or every continuous factor
        // has at least three distinct coded levels. A factor with no matching count is treated as
        // having enough levels. For example, counts [2, 3] on two continuous factors skip
        // Quadratic and try TwoFactorInteraction first. Candidates are tried from highest order
        // down, and the first whose parameter count is at most runCount wins.
        foreach (var kind in levelCounts is null || factors
                                 .Select((f, i) => (Factor: f, Levels: i < levelCounts.Count ? levelCounts[i] : int.MaxValue))
                                 .Where(x => x.Factor.Type == FactorType.Continuous)
                                 .All(x => x.Levels >= 3)
            ? new[] { RsmModelKind.Quadratic, RsmModelKind.TwoFactorInteraction, RsmModelKind.MainEffects }
            : new[] { RsmModelKind.TwoFactorInteraction, RsmModelKind.MainEffects })
            if (ModelSpec.Standard(factors, kind).ParameterCount <= runCount) return kind;
        // If no candidate fits the run count, main effects is returned anyway.
        return RsmModelKind.MainEffects;
    }

    /// <summary>Distinct coded levels per factor, derived from the imported runs.</summary>
    private static IReadOnlyList<int>? LevelCounts(ImportedDesign design)
    {
        var matrix = design.Matrix;
        // Returning null here lets FittableModel consider the quadratic model.
        if (matrix is null || matrix.RunCount == 0) return null;

        var counts = new int[matrix.FactorCount];
        for (int c = 0; c < matrix.FactorCount; c++)
        {
            var distinct = new HashSet<double>();
            // Rounding to six decimals merges floating-point noise, so 1.0000001 and 1.0 count as
            // one level.
            for (int r = 0; r < matrix.RunCount; r++) distinct.Add(Math.Round(matrix.Coded[r, c], 6));
            counts[c] = distinct.Count;
        }
        return counts;
    }

    /// <summary>
    /// Two-level fractional designs map to full factorial, and any kind not listed falls back to
    /// Optimal.
    /// </summary>
    internal static DesignKind MapKind(ImportedDesignKind kind) => kind switch
    {
        ImportedDesignKind.Factorial or ImportedDesignKind.TwoLevelFractionalFactorial => DesignKind.FullFactorial,
        ImportedDesignKind.CentralComposite => DesignKind.CentralComposite,
        ImportedDesignKind.BoxBehnken => DesignKind.BoxBehnken,
        ImportedDesignKind.Simplex or ImportedDesignKind.SimplexCentroid => DesignKind.SimplexLattice,
        _ => DesignKind.Optimal,
    };

    /// <summary>
    /// True when any run has at least one non-null response value.
    /// </summary>
    private static bool HasResponseData(ImportedDesign d)
        => d.Runs.Any(r => r.ResponseValues.Any(v => v.HasValue));

    private static FactorSpec ToFactorSpec(ImportedFactor f)
    {
        var changeability = MapChangeability(f.Changes).ToString();
        // Categorical factors get a fixed -1 to 1 range with their levels comma-joined. Discrete
        // numeric factors take the min and max of their levels, joined with the invariant culture
        // so decimals always use '.'. Any other factor type becomes continuous over -1 to 1.
        return f.CoreFactor switch
        {
            ContinuousFactor c => new FactorSpec(c.Name, "Continuous", c.Min, c.Max, "", changeability),
            CategoricalFactor cat => new FactorSpec(cat.Name, "Categorical", -1, 1, string.Join(", ", cat.Levels), changeability),
            DiscreteNumericFactor d => new FactorSpec(d.Name, "DiscreteNumeric", d.Levels.Min(), d.Levels.Max(),
                                        string.Join(", ", d.Levels.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture))), changeability),
            MixtureComponent m => new FactorSpec(m.Name, "Mixture", m.Lower, m.Upper, "", changeability),
            var other => new FactorSpec(other.Name, "Continuous", -1, 1, "", changeability),
        };
    }

    /// <summary>
    /// double.IsFinite is false for NaN and for both infinities, so an unbounded side is stored as
    /// null.
    /// </summary>
    private static ResponseSpec ToResponseSpec(Response r) => new(
        Name: r.Name,
        Goal: r.Goal.ToString(),
        Target: r.TargetValue,
        Lower: double.IsFinite(r.LowerBound) ? r.LowerBound : null,
        Upper: double.IsFinite(r.UpperBound) ? r.UpperBound : null,
        Importance: r.Importance,
        WeightS: r.WeightS,
        WeightT: r.WeightT);

    /// <summary>
    /// Factor changeability from a Design-Expert <c>Changes</c> attribute:
    /// blank / <c>Easy</c> → easy, containing <c>Very</c> → very hard, anything else → hard.
    /// </summary>
    private static Changeability MapChangeability(string? changes) => changes switch
    {
        _ when string.IsNullOrWhiteSpace(changes) => Changeability.Easy,
        _ when changes.Equals("Easy", StringComparison.OrdinalIgnoreCase) => Changeability.Easy,
        _ when changes.Contains("Very", StringComparison.OrdinalIgnoreCase) => Changeability.VeryHardToChange,
        _ => Changeability.HardToChange,
    };
}
