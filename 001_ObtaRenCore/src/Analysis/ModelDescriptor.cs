using System.Collections.Generic;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// The per-level coding for one factor in one design-matrix column.
/// <para>
/// <see cref="Factor"/> and <see cref="Level"/> are the 1-indexed positions
/// of the factor in the experiment-wide factor list and of the level within
/// that factor's level space. <see cref="LevelCount"/> gives the factor's
/// total number of levels, so a renderer needs no second metadata lookup.
/// </para>
/// </summary>
/// <param name="Factor">
/// 1-indexed position of the factor in <c>Experiment.Factors</c>.
/// </param>
/// <param name="Level">
/// 1-indexed position of the picked level within the factor's level space.
/// </param>
/// <param name="LevelCount">
/// Total number of levels this factor has (L).
/// </param>
/// <param name="Coding">
/// The <see cref="CategoricalCoding"/> snapshot used for this column.
/// </param>
public sealed record ContrastPick(
    int Factor,
    int Level,
    int LevelCount,
    CategoricalCoding Coding);

/// <summary>
/// One column of the experiment's design matrix.
/// </summary>
/// <param name="Label">
/// Display label for the column header, e.g. <c>"A"</c>, <c>"A×B"</c>,
/// <c>"BIO[1]"</c> or <c>"(Intercept)"</c>.
/// </param>
/// <param name="IsIntercept">
/// <c>true</c> only for the intercept column.
/// </param>
/// <param name="Monomials">
/// The column's factor structure. <c>null</c> for the intercept column;
/// each <see cref="Models.ModelTerm.Monomial"/> is indexed against the
/// experiment's full factor list.
/// </param>
/// <param name="Contrasts">
/// Per-factor coding picks for the column. <c>null</c> for the intercept
/// column; empty for a column with no categorical contribution.
/// </param>
public sealed record ColumnDescriptor(
    string Label,
    bool IsIntercept,
    IReadOnlyList<Models.ModelTerm.Monomial>? Monomials,
    IReadOnlyList<ContrastPick>? Contrasts);
