/*
 * Checks that the components are mixture components whose lower bounds leave room to vary and
 * whose upper bounds never bind. It then maps pseudo-component coordinates to real proportions and
 * extends a pseudo design. Validate produces a Context, and that Context's MapToReal turns pseudo
 * rows into real blends. Augment appends rows to pseudoRows and their kinds to kinds together, so
 * callers must pass two parallel lists of equal length. Compositions enumerates integer lattice
 * points and Classify labels a pseudo point by its shape.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Shared support for the mixture generators: component validation, the pseudo-component
/// transformation (x_i = L_i + (1 − Σ L_i)·y_i maps the simplex onto itself with the lower
/// bounds as a reference blend), and the augmented-design layers (centroid, axial check
/// blends, highest-leverage replicates).
/// </summary>
internal static class MixtureSupport
{
    public static IReadOnlyList<MixtureComponent> RequireMixtureComponents(
        IReadOnlyList<Factor> components,
        string family)
    {
        ArgumentNullException.ThrowIfNull(components);
        // Fewer than two factors are rejected before any type check.
        if (components.Count < 2)
        {
            throw new ArgumentException("A mixture needs at least two components.", nameof(components));
        }

        var mix = new MixtureComponent[components.Count];
        for (var i = 0; i < components.Count; i++)
        {
            // The first factor that is not a MixtureComponent stops the copy with an error naming
            // it and its type.
            mix[i] = components[i] as MixtureComponent
                ?? throw new ArgumentException(
                    $"{family} designs require MixtureComponent factors; '{components[i].Name}' is {components[i].Type}.",
                    nameof(components));
        }

        return mix;
    }

    public static Context Validate(IReadOnlyList<Factor> components, int degree, string family)
    {
        var mix = RequireMixtureComponents(components, family);
        var lower = new double[mix.Count];
        var lowerSum = 0.0;
        for (var i = 0; i < mix.Count; i++)
        {
            lower[i] = mix[i].Lower;
            lowerSum += mix[i].Lower;
        }

        // Two lower bounds of 0.5 each sum to 1 and leave a zero-width region, so equality is
        // rejected as well.
        if (lowerSum >= 1.0)
        {
            throw new ArgumentException("The sum of the component lower bounds must be below 1.");
        }

        EnsureUpperBoundsInactive(mix, lowerSum, family);
        return new Context { Lower = lower, LowerSum = lowerSum, Warnings = [] };
    }

    public static void EnsureUpperBoundsInactive(
        IReadOnlyList<MixtureComponent> components,
        double lowerSum,
        string family)
    {
        // A component is largest when every other component sits at its lower bound. With lowers
        // 0.2, 0.1 and 0.1, reachable is 0.6, so the first component can reach 0.8, and an upper
        // bound of 0.7 throws.
        var reachable = 1.0 - lowerSum;
        foreach (var component in components)
        {
            var componentReachable = component.Lower + reachable;
            if (component.Upper < componentReachable - 1e-9)
            {
                throw new CoreUserException(
                    "Generate.MixtureUpperBoundActive",
                    family, component.Name, Number(component.Upper), Number(componentReachable));
            }
        }
    }

    /// <summary>
    /// Formats numbers for the error message with at most three decimals in invariant culture.
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Default analysis model for a mixture degree.</summary>
    public static MixtureModel ModelForDegree(int degree) => degree switch
    {
        <= 1 => MixtureModel.Linear,
        2 => MixtureModel.Quadratic,
        _ => MixtureModel.SpecialCubic,
    };

    /// <summary>Applies augmentation options in place to the pseudo runs and their kinds.</summary>
    public static void Augment(
        List<double[]> pseudoRows,
        List<RunKind> kinds,
        MixtureAugmentationOptions? options,
        int q,
        MixtureModel model)
    {
        if (options is null)
        {
            return;
        }

        var centroid = new double[q];
        for (var i = 0; i < q; i++)
        {
            centroid[i] = 1.0 / q;
        }

        // The centroid is added only when no existing row matches it within 1e-9.
        if (options.OverallCentroid && IndexOfPoint(pseudoRows, centroid) < 0)
        {
            pseudoRows.Add(centroid);
            kinds.Add(RunKind.Center);
        }

        if (options.AxialCheckBlends)
        {
            for (var j = 0; j < q; j++)
            {
                var blend = new double[q];
                for (var i = 0; i < q; i++)
                {
                    // Each check blend is the midpoint between the centroid and vertex j. For q =
                    // 3 and j = 0 this gives (2/3, 1/6, 1/6).
                    blend[i] = 0.5 * (centroid[i] + (i == j ? 1.0 : 0.0));
                }

                if (IndexOfPoint(pseudoRows, blend) < 0)
                {
                    pseudoRows.Add(blend);
                    kinds.Add(RunKind.Axial);
                }
            }
        }

        // The cap counts the centroid and axial rows added just above, so those rows can
        // themselves be replicated.
        var replicated = Math.Min(options.ReplicatedRuns, pseudoRows.Count);
        if (replicated <= 0)
        {
            return;
        }

        // Replicate the highest-leverage runs, duplicating them wholesale.
        foreach (var source in HighestLeverage(pseudoRows, q, model, replicated))
        {
            // The clone gives the replicate its own array, and its kind is copied from the source
            // run.
            pseudoRows.Add((double[])pseudoRows[source].Clone());
            kinds.Add(kinds[source]);
        }
    }

    /// <summary>
    /// Returns the first row whose first point.Count coordinates each lie within 1e-9 of the point,
    /// or -1 when none does.
    /// </summary>
    private static int IndexOfPoint(
        IReadOnlyList<double[]> rows,
        IReadOnlyList<double> point)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            var same = true;
            for (var j = 0; j < point.Count; j++)
            {
                if (Math.Abs(rows[index][j] - point[j]) > 1e-9)
                {
                    same = false;
                    break;
                }
            }

            if (same)
            {
                return index;
            }
        }

        return -1;
    }

    private static List<int> HighestLeverage(
        IReadOnlyList<double[]> pseudoRows,
        int q,
        MixtureModel model,
        int count)
    {
        // Each pseudo row is expanded into the model terms to form an n × p model matrix.
        var spec = MixtureModelSpec.Build(q, model);
        var n = pseudoRows.Count;
        var p = spec.ParameterCount;
        var x = Matrix<double>.Build.Dense(n, p);
        for (var i = 0; i < n; i++)
        {
            var expanded = spec.Expand(pseudoRows[i]);
            for (var j = 0; j < p; j++)
            {
                x[i, j] = expanded[j];
            }
        }

        var leverage = new double[n];
        // With fewer runs than parameters every leverage stays zero, so the sort below falls back
        // to index order and the first rows are replicated.
        if (n >= p)
        {
            // Leverage is h_ii = x_iᵀ(XᵀX)⁺x_i. The pseudo-inverse still gives values when XᵀX is
            // singular.
            var bread = x.TransposeThisAndMultiply(x).PseudoInverse();
            for (var i = 0; i < n; i++)
            {
                var row = x.Row(i);
                leverage[i] = row * (bread * row);
            }
        }

        var order = new List<int>(n);
        for (var i = 0; i < n; i++)
        {
            order.Add(i);
        }

        // Sorting is by leverage, largest first, and ties keep the lower index first, so the
        // choice is repeatable.
        order.Sort((a, b) =>
        {
            var byLeverage = leverage[b].CompareTo(leverage[a]);
            return byLeverage != 0 ? byLeverage : a.CompareTo(b);
        });
        // The caller's Math.Min keeps count at or below n.
        return order.GetRange(0, count);
    }

    /// <summary>Weak compositions of <paramref name="total"/> into <paramref name="parts"/>.</summary>
    public static void Compositions(int parts, int total, List<int[]> result)
    {
        // One buffer is reused by the recursion and cloned at each leaf. Results are appended
        // without clearing. For parts = 3 and total = 2 the order is (0,0,2), (0,1,1), (0,2,0),
        // (1,0,1), (1,1,0), (2,0,0).
        var current = new int[parts];

        void Recurse(int index, int remaining)
        {
            if (index == parts - 1)
            {
                current[index] = remaining;
                result.Add((int[])current.Clone());
                return;
            }

            for (var value = 0; value <= remaining; value++)
            {
                current[index] = value;
                Recurse(index + 1, remaining - value);
            }
        }

        Recurse(0, total);
    }

    /// <summary>
    /// A single positive coordinate gives Corner. If all coordinates are equal the point is a
    /// Center. If every coordinate is positive and they differ the point is Interior, and otherwise
    /// it is Edge. For example, (0.5, 0.5, 0) is Edge and (1/3, 1/3, 1/3) is Center.
    /// </summary>
    public static RunKind Classify(double[] pseudo)
    {
        var nonzero = 0;
        var equal = true;
        var first = pseudo[0];
        foreach (var value in pseudo)
        {
            if (value > 1e-12)
            {
                nonzero++;
            }

            if (Math.Abs(value - first) > 1e-12)
            {
                equal = false;
            }
        }

        // The corner test runs before the equality test, so a single-coordinate point is a Corner
        // rather than a Center.
        if (nonzero == 1)
        {
            return RunKind.Corner;
        }

        if (equal)
        {
            return RunKind.Center;
        }

        return nonzero >= pseudo.Length ? RunKind.Interior : RunKind.Edge;
    }

    /// <summary>Pseudo → real mapping context.</summary>
    public sealed class Context
    {
        public required double[] Lower { get; init; }

        public required double LowerSum { get; init; }

        public required List<string> Warnings { get; init; }

        public double[] MapToReal(double[] pseudo)
        {
            var real = new double[pseudo.Length];
            // With lowers (0.2, 0.1, 0.1) the pseudo vertex (1, 0, 0) maps to (0.8, 0.1, 0.1).
            // Pseudo rows summing to 1 give real rows summing to 1.
            var reachable = 1.0 - LowerSum;
            for (var i = 0; i < pseudo.Length; i++)
            {
                real[i] = Lower[i] + (reachable * pseudo[i]);
            }

            return real;
        }
    }
}
