/*
 * Builds a crossed robust parameter design by checking the control and noise factor lists,
 * generating a Taguchi inner array for the control factors and an outer array for the noise
 * factors, then pairing every inner row with every outer row in one flattened matrix. Control
 * columns come first and noise columns follow. Each flattened run records the inner and outer run
 * indices it came from. Warnings from both arrays are prefixed and forwarded. A single noise
 * factor, or an outer name of "Full", gives a full Cartesian outer set instead of an orthogonal
 * array.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Generates robust parameter designs in the crossed-array tradition: an inner (control) array of
/// the controllable factors is crossed with an outer (noise) array over the noise factors, and every
/// inner run is exposed to every outer run.
///
/// <para>The result is carried by a <see cref="RobustParameterDesign"/> (inner matrix, outer matrix
/// and the flattened crossed design with its crossed-run mapping).</para>
/// </summary>
public sealed class RobustParameterDesignGenerator : IDesignGenerator
{
    public string Family => "Robust Parameter Design";

    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.LevelSettableTypes,
        MinFactors = 3 // at least two control factors plus one noise factor
    };

    public RobustParameterDesign Generate(IReadOnlyList<Factor> controlFactors, IReadOnlyList<Factor> noiseFactors,
                                          RobustParameterOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(controlFactors);
        ArgumentNullException.ThrowIfNull(noiseFactors);
        options ??= new RobustParameterOptions();

        if (controlFactors.Count < 2)
            throw new ArgumentException("A robust parameter design needs at least two control factors.", nameof(controlFactors));
        if (noiseFactors.Count < 1)
            throw new ArgumentException("A robust parameter design needs at least one noise factor; without noise factors use a plain Taguchi or factorial design.", nameof(noiseFactors));

        // Names must be unique across both lists because they become columns of a single flattened
        // matrix; only the first duplicated name found is reported.
        var duplicated = controlFactors.Concat(noiseFactors)
            .GroupBy(f => f.Name)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicated != null)
            throw new ArgumentException($"Factor '{duplicated.Key}' appears more than once across control and noise factors.");

        var warnings = new List<string>();
        // One generator instance serves both the inner and the outer array.
        var taguchi = new TaguchiGenerator();
        var inner = taguchi.Generate(controlFactors, new TaguchiOptions
        {
            ArrayName = options.InnerArrayName,
            ContinuousLevels = options.InnerContinuousLevels
        });
        warnings.AddRange(inner.Warnings.Select(w => "Inner array: " + w));

        var outer = GenerateOuter(taguchi, noiseFactors, options);
        warnings.AddRange(outer.Warnings.Select(w => "Outer array: " + w));

        var innerMatrix = inner.Design;
        var outerMatrix = outer.Design;
        var combinedFactors = controlFactors.Concat(noiseFactors).ToArray();
        // The crossed run count is the product of both run counts, e.g. an 8-run inner array
        // crossed with a 4-run outer array gives 32 runs.
        int totalRuns = innerMatrix.RunCount * outerMatrix.RunCount;
        var coded = new double[totalRuns, combinedFactors.Length];
        var kinds = new RunKind[totalRuns];
        var map = new CrossedRun[totalRuns];
        for (int i = 0; i < innerMatrix.RunCount; i++)
        {
            for (int j = 0; j < outerMatrix.RunCount; j++)
            {
                // The outer index varies fastest, so with 4 outer runs, inner run 2 paired with
                // outer run 1 lands at flattened run 2*4+1 = 9.
                int run = i * outerMatrix.RunCount + j;
                for (int c = 0; c < controlFactors.Count; c++) coded[run, c] = innerMatrix.Coded[i, c];
                for (int n = 0; n < noiseFactors.Count; n++) coded[run, controlFactors.Count + n] = outerMatrix.Coded[j, n];
                // Classify takes a standalone row, so the combined row is copied out of the 2D
                // array first.
                var runRow = new double[combinedFactors.Length];
                for (int c = 0; c < combinedFactors.Length; c++) runRow[c] = coded[run, c];
                kinds[run] = DesignAssembler.Classify(runRow);
                map[run] = new CrossedRun(i, j);
            }
        }

        var flattened = new DesignMatrix(combinedFactors, coded, kinds);
        return new RobustParameterDesign(innerMatrix, outerMatrix, flattened, map, warnings);
    }

    private static DesignResult GenerateOuter(TaguchiGenerator taguchi, IReadOnlyList<Factor> noiseFactors,
                                              RobustParameterOptions options)
    {
        // The comparison ignores case, so any spelling of "Full" forces the Cartesian path even
        // when there are two or more noise factors.
        bool explicitFull = string.Equals(options.OuterArrayName, "Full", StringComparison.OrdinalIgnoreCase);
        // A single noise factor has no orthogonal-array form, so it is described with its full level set.
        if (!explicitFull && noiseFactors.Count >= 2)
            return taguchi.Generate(noiseFactors, new TaguchiOptions
            {
                ArrayName = options.OuterArrayName,
                ContinuousLevels = options.OuterContinuousLevels
            });

        // A named array other than "Full" combined with a single noise factor is rejected rather
        // than silently replaced by the full level set.
        if (!string.IsNullOrEmpty(options.OuterArrayName) && !explicitFull)
            throw new ArgumentException(
                $"Outer array '{options.OuterArrayName}' needs at least two noise factors; a single noise factor always uses its full level set.");

        // Continuous noise factors request OuterContinuousLevels candidate levels; every other
        // factor type is queried with 0.
        var cartesian = DesignAssembler.CartesianProduct(noiseFactors
            .Select(f => f.CandidateCodedLevels(f.Type == FactorType.Continuous ? options.OuterContinuousLevels : 0)).ToArray());
        // Cartesian rows are classified the same way as the crossed runs.
        var kinds = cartesian.Select(DesignAssembler.Classify).ToList();
        var coded = new double[cartesian.Count, noiseFactors.Count];
        for (int i = 0; i < cartesian.Count; i++)
            for (int j = 0; j < noiseFactors.Count; j++)
                coded[i, j] = cartesian[i][j];
        // This path adds no warnings of its own.
        return new DesignResult(new DesignMatrix(noiseFactors, coded, kinds), Array.Empty<string>(), null);
    }
}
