using System.Collections.Generic;
using ObtaRen.Core.Design;

namespace ObtaRen.Core.Generators;

/// <summary>One crossed run: which inner-array row is crossed with which outer-array row.</summary>
public readonly record struct CrossedRun(int InnerRow, int OuterRow);

/// <summary>
/// A merged robust parameter design. Holds the inner and outer arrays, the crossed array
/// ready for analysis, and the mapping from crossed rows back to their inner x outer row pairings.
/// </summary>
/// <param name="Inner">The inner (control) array.</param>
/// <param name="Outer">The outer (noise) array.</param>
/// <param name="Crossed">The crossed array: inner x outer rows fed to the analysis.</param>
/// <param name="RunOrigins">Parallel to <paramref name="Crossed"/>: the <see cref="CrossedRun"/>
/// (inner, outer) row pairing behind each crossed run.</param>
/// <param name="Warnings">Warnings raised while merging.</param>
public sealed record RobustParameterDesign(
    DesignMatrix Inner,
    DesignMatrix Outer,
    DesignMatrix Crossed,
    IReadOnlyList<CrossedRun> RunOrigins,
    IReadOnlyList<string> Warnings);
