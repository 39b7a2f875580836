// FILE: ObtaRen.Desktop/ViewModels/DesignKindRegistry.cs
// START_MODULE_CONTRACT
//   PURPOSE: Declarative metadata for the generator-backed design classes: which derived option panels
//            each class surfaces, which purposes it is offered beneath, and the factor-gate capability
//            row.
//   DEPENDS: ObtaRen.Core.
// END_MODULE_CONTRACT

using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;

// START_BLOCK_DESIGN_KIND_REGISTRY
namespace ObtaRen.Desktop.ViewModels;

/// <summary>Metadata for one generator-backed design class.</summary>
public sealed record DesignKindDescriptor
{
    /// <summary>Stable code identifying the design class in the generator registry.</summary>
    public required DesignKind Kind { get; init; }

    /// <summary>Purposes the class is offered in.</summary>
    public required IReadOnlyList<DesignPurpose> Purposes { get; init; }

    /// <summary>Factor-gate capability row for the class.</summary>
    public required DesignCapabilities FactorGate { get; init; }

    /// <summary>Derived option panels the class surfaces.</summary>
    public DesignOptionPanel Panels { get; init; }

    /// <summary>Purposes for which the class is the workflow default.</summary>
    public IReadOnlyList<DesignPurpose> DefaultForPurposes { get; init; } = [];

    /// <summary>Incompatibility reported when the factors do not fit this class.</summary>
    public DesignIncompatibility MismatchReason { get; init; } = DesignIncompatibility.MixtureNeedsSimplex;

    /// <summary>Resource key of the class label in the active locale.</summary>
    public string LabelKey => $"Enum.DesignKind.{Kind}";

    /// <summary>Whether the class is offered beneath <paramref name = "purpose" />.</summary>
    public bool OfferedIn(DesignPurpose purpose) => Purposes.Contains(purpose);

    /// <summary>Whether the class surfaces <paramref name = "panel" /> as a derived option panel.</summary>
    public bool Shows(DesignOptionPanel panel) => (Panels & panel) != 0;
}

/// <summary>
/// The generator-backed classes, keyed by the stable <see cref = "DesignKind" /> code the generator
/// registry carries.
/// </summary>
public static class DesignKindRegistry
{
    /// <summary>
    /// Builds a new capability row on each call, limited to the response-surface factor types and
    /// requiring at least minAxes continuous axes. CentralComposite passes 2 and BoxBehnken passes
    /// 3. Both of those entries also set RequiresContinuous as their mismatch reason, so a failed
    /// gate is reported as a need for continuous factors.
    /// </summary>
    private static DesignCapabilities SurfaceGate(int minAxes) =>
        new() { FactorTypes = DesignCapabilities.ResponseSurfaceTypes, MinContinuousAxes = minAxes };

    /// <summary>
    /// This one instance is shared by nine entries: FullFactorial, FractionalFactorial,
    /// PlackettBurman, DefinitiveScreening, both MinRun classes, Taguchi, LatinHypercube and
    /// RobustParameterDesign. A change here changes the gate for all of them at once. None of these
    /// entries overrides MismatchReason, so each reports the default MixtureNeedsSimplex.
    /// </summary>
    private static readonly DesignCapabilities NonMixtureGate = new()
        { FactorTypes = DesignCapabilities.LevelSettableTypes };

    // Optimal accepts the level-settable types and mixture components.
    private static readonly DesignCapabilities OptimalGate = new()
    {
        FactorTypes =
        [
            .. DesignCapabilities.LevelSettableTypes,
            FactorType.Mixture,
        ],
    };

    // A mixture class draws only from mixture-component bounds.
    private static readonly DesignCapabilities MixtureGate = new()
    {
        FactorTypes = [FactorType.Mixture],
    };

    /// <summary>
    /// Accepts the same factor types as OptimalGate but adds a floor of three factors.
    /// MixtureProcessCrossed and MixtureAmount use it and report RequiresMixtureAndProcess, so for
    /// them a failed gate is phrased as needing both mixture and process factors.
    /// </summary>
    private static readonly DesignCapabilities CombinedMixtureGate = new()
    {
        FactorTypes = [.. DesignCapabilities.LevelSettableTypes, FactorType.Mixture],
        MinFactors = 3,
    };

    // Nested defines its own factor sets.
    private static readonly DesignCapabilities OwnFactorsGate = new()
    {
        FactorTypes = [FactorType.RandomFactor],
        DefinesOwnFactors = true,
    };

    /// <summary>
    /// These purpose arrays are shared references. One array can fill both Purposes and
    /// DefaultForPurposes, as ScreeningValidation does for FractionalFactorial. All gate and
    /// purpose fields are declared above All because static initializers run in textual order.
    /// Moved below it, they would still hold their default values when the descriptors are built.
    /// </summary>
    private static readonly DesignPurpose[] Screening = new[] { DesignPurpose.Screening };
    private static readonly DesignPurpose[] Rsm = new[] { DesignPurpose.Rsm };
    /// <summary>
    /// Validation is offered on its own only by Nested. Validation also reaches FullFactorial,
    /// FractionalFactorial, PlackettBurman and Optimal, through ScreeningValidation or an inline
    /// list.
    /// </summary>
    private static readonly DesignPurpose[] Validation = new[] { DesignPurpose.Validation };
    /// <summary>
    /// Robust is offered only by RobustParameterDesign, which is also its explicit default.
    /// Removing either link would make DefaultFor(Robust) throw InvalidOperationException.
    /// </summary>
    private static readonly DesignPurpose[] Robust = new[] { DesignPurpose.Robust };
    private static readonly DesignPurpose[] ScreeningValidation =
        new[] { DesignPurpose.Screening, DesignPurpose.Validation };

    /// <summary>Descriptors in declaration order.</summary>
    public static IReadOnlyList<DesignKindDescriptor> All { get; } =
    [
        new()
        {
            // Declaration order decides what DefaultFor, KindsFor and KindsShowing return.
            // DefaultFor first looks for the earliest entry whose DefaultForPurposes contains the
            // purpose. If none does, it takes the earliest entry offered in that purpose, and if
            // that also fails it throws. Traced: Screening and Validation both resolve to
            // FractionalFactorial, Rsm to CentralComposite, Robust to RobustParameterDesign. If
            // FractionalFactorial lost its defaults, Screening would fall back to FullFactorial,
            // because FullFactorial comes first and offers Screening. Entries that omit
            // MismatchReason report MixtureNeedsSimplex.
            Kind = DesignKind.FullFactorial,
            Purposes = [DesignPurpose.Screening, DesignPurpose.Validation, DesignPurpose.Rsm],
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.CenterPoints | DesignOptionPanel.ContinuousLevels,
        },
        new()
        {
            Kind = DesignKind.FractionalFactorial,
            Purposes = ScreeningValidation,
            DefaultForPurposes = ScreeningValidation,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.FractionTable | DesignOptionPanel.CenterPoints | DesignOptionPanel.ClassicalRobustness,
        },
        new()
        {
            Kind = DesignKind.PlackettBurman,
            Purposes = ScreeningValidation,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.ClassicalRobustness,
        },
        new()
        {
            Kind = DesignKind.DefinitiveScreening,
            Purposes = Screening,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.ClassicalRobustness | DesignOptionPanel.DsdHint,
        },
        new()
        {
            Kind = DesignKind.MinRunResIV,
            Purposes = Screening,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.ClassicalRobustness,
        },
        new()
        {
            Kind = DesignKind.MinRunResV,
            Purposes = Screening,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.ClassicalRobustness,
        },
        new()
        {
            Kind = DesignKind.Taguchi,
            Purposes = Screening,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.TaguchiArray,
        },
        new()
        {
            Kind = DesignKind.CentralComposite,
            Purposes = Rsm,
            DefaultForPurposes = Rsm,
            FactorGate = SurfaceGate(2),
            MismatchReason = DesignIncompatibility.RequiresContinuous,
            Panels = DesignOptionPanel.CenterPoints | DesignOptionPanel.CcdType,
        },
        new()
        {
            Kind = DesignKind.BoxBehnken,
            Purposes = Rsm,
            FactorGate = SurfaceGate(3),
            MismatchReason = DesignIncompatibility.RequiresContinuous,
            Panels = DesignOptionPanel.CenterPoints,
        },
        new()
        {
            Kind = DesignKind.LatinHypercube,
            Purposes = Screening,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.Lhs,
        },
        new()
        {
            Kind = DesignKind.Optimal,
            Purposes = [DesignPurpose.Screening, DesignPurpose.Validation, DesignPurpose.Rsm],
            FactorGate = OptimalGate,
            Panels = DesignOptionPanel.Optimal,
        },
        new()
        {
            Kind = DesignKind.SimplexLattice,
            Purposes = Rsm,
            FactorGate = MixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixture,
            Panels = DesignOptionPanel.Mixture | DesignOptionPanel.SimplexDegree
                | DesignOptionPanel.MixtureAugmentation,
        },
        new()
        {
            Kind = DesignKind.SimplexCentroid,
            Purposes = Rsm,
            FactorGate = MixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixture,
            Panels = DesignOptionPanel.Mixture | DesignOptionPanel.MixtureAugmentation,
        },
        new()
        {
            Kind = DesignKind.ExtremeVertices,
            Purposes = Rsm,
            FactorGate = MixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixture,
            Panels = DesignOptionPanel.Mixture | DesignOptionPanel.ExtremeVertices,
        },
        new()
        {
            Kind = DesignKind.MixtureOptimal,
            Purposes = Rsm,
            FactorGate = MixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixture,
            Panels = DesignOptionPanel.Optimal | DesignOptionPanel.Mixture,
        },
        new()
        {
            Kind = DesignKind.MixtureProcessCrossed,
            Purposes = Rsm,
            FactorGate = CombinedMixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixtureAndProcess,
            Panels = DesignOptionPanel.Optimal | DesignOptionPanel.Mixture | DesignOptionPanel.CombinedMixture,
        },
        new()
        {
            Kind = DesignKind.MixtureAmount,
            Purposes = Rsm,
            FactorGate = CombinedMixtureGate,
            MismatchReason = DesignIncompatibility.RequiresMixtureAndProcess,
            Panels = DesignOptionPanel.Optimal | DesignOptionPanel.Mixture | DesignOptionPanel.CombinedMixture,
        },
        new()
        {
            Kind = DesignKind.RobustParameterDesign,
            Purposes = Robust,
            DefaultForPurposes = Robust,
            FactorGate = NonMixtureGate,
            Panels = DesignOptionPanel.None,
        },
        new()
        {
            Kind = DesignKind.Nested,
            Purposes = Validation,
            FactorGate = OwnFactorsGate,
            Panels = DesignOptionPanel.Nested,
        },
    ];

    /// <summary>
    /// Built from All, so it must stay below All in the class; declared above it, the source would
    /// still be null when read. ToDictionary throws on a duplicate Kind, so two entries with the
    /// same code fail during type initialization, on first use of the class. For reads from this
    /// map and throws KeyNotFoundException for any DesignKind with no entry. KindsFor and
    /// KindsShowing instead scan All and return a new list in declaration order, or an empty list
    /// when nothing matches. Shows tests bitwise overlap, so a combined panel value matches an
    /// entry that has any one of those flags. For example, CenterPoints | Lhs matches
    /// FullFactorial, FractionalFactorial, CentralComposite, BoxBehnken and LatinHypercube.
    /// DesignOptionPanel.None matches nothing, including RobustParameterDesign.
    /// </summary>
    private static readonly Dictionary<DesignKind, DesignKindDescriptor> ByKind =
        All.ToDictionary(d => d.Kind);

    /// <summary>Descriptor for <paramref name = "kind" />.</summary>
    public static DesignKindDescriptor For(DesignKind kind) =>
        ByKind.TryGetValue(kind, out var descriptor)
            ? descriptor
            : throw new KeyNotFoundException(
                $"Design kind '{kind}' has no entry in {nameof(DesignKindRegistry)}.{nameof(All)}.");

    /// <summary>Classes offered beneath <paramref name = "purpose" />.</summary>
    public static IReadOnlyList<DesignKind> KindsFor(DesignPurpose purpose) =>
        All.Where(d => d.OfferedIn(purpose)).Select(d => d.Kind).ToList();

    /// <summary>Default class for <paramref name = "purpose" />.</summary>
    public static DesignKind DefaultFor(DesignPurpose purpose) =>
        All.FirstOrDefault(d => d.DefaultForPurposes.Contains(purpose))?.Kind
        ?? All.FirstOrDefault(d => d.OfferedIn(purpose))?.Kind
        ?? throw new InvalidOperationException($"No design kind is offered for purpose '{purpose}'.");

    /// <summary>Classes that surface <paramref name = "panel" /> as a derived option panel.</summary>
    public static IReadOnlyList<DesignKind> KindsShowing(DesignOptionPanel panel) =>
        All.Where(d => d.Shows(panel)).Select(d => d.Kind).ToList();
}
// END_BLOCK_DESIGN_KIND_REGISTRY
