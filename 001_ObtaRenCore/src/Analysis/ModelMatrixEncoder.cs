using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Expands a coded design point into a regression row.
///
/// Two regimes, decided once at construction:
///
/// <list type="bullet">
///   <item>No categorical columns: every column is one model term and
///     <see cref="Expand"/> evaluates it directly. The dominant case; the branch is
///     taken per term, not per cell.</item>
///   <item>One or more categorical columns: a continuous term still expands to a single
///     column, but a term touching a categorical factor becomes <c>(L−1)</c> coded
///     columns. The expansion is deterministic in model order, and the same model is used
///     to fit, to predict and to decode contributions back — so the three can never
///     disagree about what a column means.</item>
/// </list>
///
/// A term that mixes continuous powers above 1 with a categorical factor
/// (<c>x1^2 * Catalyst</c>) is still fine: it becomes <c>(L−1)</c> contrast columns,
/// each scaled by <c>x1^2</c>.
/// </summary>
public sealed class ModelMatrixEncoder
{
    private readonly Block[] _blocks;
    private readonly int[] _columnBlock;

    public ModelMatrixEncoder(ModelSpec model, IReadOnlyList<Factor>? factors)
    {
        ArgumentNullException.ThrowIfNull(model);
        Model = model;

        var categorical = new Dictionary<int, CategoricalFactor>();
        // A null factor list is allowed. Every factor is then treated as continuous and every term
        // passes through.
        if (factors is not null)
        {
            for (var f = 0; f < factors.Count; f++)
            {
                // The key is the factor's position in the list, which is also its index in a coded
                // point.
                if (factors[f] is CategoricalFactor c) categorical[f] = c;
            }
        }

        HasCategorical = categorical.Count > 0;

        var blocks = new List<Block>();

        // A term that collapses to an already-emitted contrast (Catalyst^3 and
        // Catalyst^4 both become the one categorical-only contrast once the
        // categorical power is dropped) would contribute the same column twice — an
        // exactly colinear model that OLS can only reject. The second and later are
        // suppressed.
        var contrastsSeen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var term in model.Terms)
        {
            // When a term is not a simple monomial, it always becomes a single passthrough column,
            // even if it touches a categorical factor. FactorsOf then gives it no factors.
            if (!HasCategorical || !term.IsSimpleMonomial)
            {
                // Without categorical factors, every term takes this path, so each model term is
                // exactly one column.
                blocks.Add(new PassthroughBlock(term, FactorsOf(term)));
                continue;
            }

            var continuous = term.Powers
                .Where(p => !categorical.ContainsKey(p.Index))
                .Select(p => (factor: p.Index, power: p.Power))
                .ToArray();

            var cat = term.Powers
                .Where(p => categorical.ContainsKey(p.Index))
                .Select(p => (factor: p.Index, c: categorical[p.Index]))
                .ToArray();

            // A simple monomial with no categorical factor keeps one column, the same as in the
            // continuous case.
            if (cat.Length == 0)
            {
                blocks.Add(new PassthroughBlock(term, FactorsOf(term)));
                continue;
            }

            // The signature keeps only the categorical factor indices and the continuous powers.
            // Any power on a categorical factor is dropped, so Catalyst and Catalyst^3 produce the
            // same key. Because of this, block count can be smaller than term count, and a
            // TermBlocks index is not a model term index.
            var signature = string.Join(",",
                cat.Select(c => $"c{c.factor}").Concat(
                    continuous.Select(p => $"x{p.factor}^{p.power}")));
            // The first term with a given signature owns the columns. Later duplicates add nothing
            // to ParameterCount.
            if (!contrastsSeen.Add(signature)) continue;

            blocks.Add(new ContrastBlock(term, continuous, cat, FactorsOf(term)));
        }

        _blocks = blocks.ToArray();
        // This must equal the sum of the widths laid down by Expand, DescribeColumns and Labels.
        // All of them walk _blocks in the same order, with the intercept first when it is present.
        ParameterCount = (model.HasIntercept ? 1 : 0) + _blocks.Sum(b => b.Width);

        // Column → originating block, so per-factor contributions can be recovered.
        // -1 marks the intercept.
        _columnBlock = new int[ParameterCount];
        var col = 0;
        // The intercept is always column 0, and the value −1 stops ColumnFactors from indexing
        // _blocks.
        if (model.HasIntercept) _columnBlock[col++] = -1;
        for (var b = 0; b < _blocks.Length; b++)
            for (var j = 0; j < _blocks[b].Width; j++)
                _columnBlock[col++] = b;
    }

    public ModelSpec Model { get; }

    /// <summary>
    /// Whether any of the factors is categorical.
    /// </summary>
    public bool HasCategorical { get; }

    /// <summary>
    /// Which columns each coded block occupies, and how wide it is. Declaration order
    /// is the model's term order (intercept counted when present), so the columns come
    /// out exactly as the matrix lays them.
    /// </summary>
    public IReadOnlyList<TermBlock> TermBlocks
    {
        get
        {
            var blocks = new List<TermBlock>(_blocks.Length);
            // Column numbering starts after the intercept when one is present, matching Expand.
            var first = Model.HasIntercept ? 1 : 0;
            foreach (var block in _blocks)
            {
                blocks.Add(new TermBlock(block.Term, first, block.Width));
                first += block.Width;
            }
            return blocks;
        }
    }

    /// <summary>
    /// Identity of one coded block in the model matrix: the term it comes from, its
    /// first column and the number of columns it spans.
    /// </summary>
    public sealed record TermBlock(ModelTerm Term, int FirstColumn, int Width);

    /// <summary>
    /// Effect size of one term block.
    ///
    /// <para><b>Single column:</b> the coefficient itself, signed.</para>
    ///
    /// <para><b>Categorical contrast:</b> over every combination of levels of the
    /// block's categorical factors, the block's coefficients are weighted by their
    /// contrast values and summed; the result is the range (<c>max − min</c>) of those
    /// sums. The continuous part of the term is not evaluated.</para>
    /// </summary>
    /// <param name="block">Index into <see cref="TermBlocks"/>.</param>
    /// <param name="beta">One coefficient per coded column, in column order.</param>
    public double TermEffectSize(int block, IReadOnlyList<double> beta)
    {
        ArgumentNullException.ThrowIfNull(beta);
        ArgumentOutOfRangeException.ThrowIfNegative(block);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(block, _blocks.Length);

        var first = Model.HasIntercept ? 1 : 0;
        // The start column is recomputed by summing earlier widths, in the same way as TermBlocks,
        // so offsets stay consistent with Expand.
        for (var b = 0; b < block; b++) first += _blocks[b].Width;

        return _blocks[block].EffectSize(beta, first);
    }

    /// <summary>Number of columns per expanded row (= number of coefficients the fit estimates).</summary>
    public int ParameterCount { get; }

    /// <summary>
    /// Which factor columns a given model column depends on. The intercept depends on
    /// none.
    /// </summary>
    public int[] ColumnFactors(int column)
    {
        // A column outside 0..ParameterCount−1 throws from the array index.
        var block = _columnBlock[column];
        return block < 0 ? [] : _blocks[block].Factors;
    }

    /// <summary>One coded point → one row of <see cref="ParameterCount"/> values.</summary>
    public double[] Expand(IReadOnlyList<double> codedPoint)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);

        var row = new double[ParameterCount];
        var col = 0;

        if (Model.HasIntercept)
        {
            // The intercept column is a constant 1 for every point.
            row[0] = 1.0;
            col = 1;
        }

        foreach (var block in _blocks)
        {
            block.Write(codedPoint, row, col);
            col += block.Width;
        }

        return row;
    }

    /// <summary>Per-column description, aligned with <see cref="Expand"/>.</summary>
    public IReadOnlyList<ColumnDescriptor> DescribeColumns(IReadOnlyList<string> factorNames)
    {
        ArgumentNullException.ThrowIfNull(factorNames);

        var into = new ColumnDescriptor[ParameterCount];
        var col = 0;

        if (Model.HasIntercept)
        {
            into[0] = new ColumnDescriptor("Intercept", IsIntercept: true,
                Monomials: [], Contrasts: []);
            col = 1;
        }

        foreach (var block in _blocks)
        {
            block.Describe(factorNames, into, col);
            col += block.Width;
        }

        return into;
    }

    /// <summary>Per-column labels, aligned with <see cref="Expand"/>.</summary>
    public IReadOnlyList<string> Labels(IReadOnlyList<string> factorNames)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        var labels = new string[ParameterCount];

        var col = 0;
        if (Model.HasIntercept)
        {
            labels[0] = "Intercept";
            col = 1;
        }

        foreach (var block in _blocks)
        {
            block.WriteLabels(factorNames, labels, col);
            col += block.Width;
        }

        return labels;
    }

    // Distinct factors a term depends on, sorted. Empty for a term that is not a
    // simple monomial.
    private static int[] FactorsOf(ModelTerm term)
        => term.IsSimpleMonomial
            ? term.Powers.Select(p => p.Index).Distinct().OrderBy(f => f).ToArray()
            : [];

    // ── blocks ──────────────────────────────────────────────────────────

    private abstract class Block
    {
        public abstract int Width { get; }
        public abstract int[] Factors { get; }
        public abstract ModelTerm Term { get; }
        public abstract void Write(IReadOnlyList<double> point, double[] row, int offset);
        public abstract void WriteLabels(IReadOnlyList<string> names, string[] labels, int offset);
        public abstract double EffectSize(IReadOnlyList<double> beta, int offset);
        public abstract void Describe(IReadOnlyList<string> names,
            ColumnDescriptor[] into, int offset);
    }

    /// <summary>
    /// A term that never touches a categorical factor: one column, the term itself.
    /// </summary>
    private sealed class PassthroughBlock : Block
    {
        private readonly ModelTerm _term;

        public PassthroughBlock(ModelTerm term, int[] factors)
        {
            _term = term;
            Factors = factors;
        }

        public override int Width => 1;
        public override int[] Factors { get; }
        public override ModelTerm Term => _term;

        public override void Write(IReadOnlyList<double> point, double[] row, int offset)
            => row[offset] = _term.Evaluate(point);

        public override void WriteLabels(IReadOnlyList<string> names, string[] labels, int offset)
            => labels[offset] = _term.Label(names);

        // One column, one coefficient: the signed value.
        public override double EffectSize(IReadOnlyList<double> beta, int offset)
            => beta[offset];

        public override void Describe(IReadOnlyList<string> names,
            ColumnDescriptor[] into, int offset)
            => into[offset] = new ColumnDescriptor(_term.Label(names), IsIntercept: false,
                Monomials: _term.Monomials, Contrasts: []);
    }

    /// <summary>
    /// A term that touches at least one categorical factor. Expands to the product,
    /// over its categorical factors, of <c>(L−1)</c> contrast columns, each scaled by
    /// the product of the continuous powers. All columns of one block share the
    /// continuous part and differ only in the contrast value.
    /// </summary>
    private sealed class ContrastBlock : Block
    {
        // Continuous part: (factor, power). Disjoint from the categorical factors.
        private readonly (int factor, int power)[] _continuous;
        private readonly (int factor, CategoricalFactor c)[] _categorical;

        public ContrastBlock(ModelTerm term, (int factor, int power)[] continuous,
            (int factor, CategoricalFactor c)[] categorical, int[] factors)
        {
            Term = term;
            _continuous = continuous;
            _categorical = categorical;
            Factors = factors;

            // Width is the product of (L−1) over the categorical factors. For example, factors
            // with 3 and 4 levels give 2·3 = 6 columns. A factor with a single level gives width
            // 0, so the term produces no columns.
            var width = 1;
            foreach (var (_, c) in categorical) width *= c.Levels.Count - 1;
            Width = width;
        }

        public override int Width { get; }
        public override int[] Factors { get; }
        public override ModelTerm Term { get; }

        // Range, over every combination of the categorical factors' levels, of the
        // block's coefficients weighted by their contrast values and summed.
        public override double EffectSize(IReadOnlyList<double> beta, int offset)
        {
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;

            var levels = new int[_categorical.Length];
            bool more;
            do
            {
                var sum = 0.0;
                // idx is reset for every level combination so that column j maps to the same
                // contrast each time. levels is not reset, because it keeps the outer odometer
                // position.
                var idx = new int[_categorical.Length];
                for (var j = 0; j < Width; j++)
                {
                    var v = beta[offset + j];
                    for (var q = 0; q < _categorical.Length; q++)
                    {
                        var c = _categorical[q].c;
                        var k = c.Levels.Count;
                        v *= Contrast(c.Coding, levels[q], idx[q], k);
                    }
                    sum += v;
                    Advance(idx);
                }
                min = Math.Min(min, sum);
                max = Math.Max(max, sum);
                more = AdvanceLevels(levels);
            }
            while (more);

            return max - min;
        }

        /// <summary>
        /// Coded values are rounded half away from zero and then clamped, so 1.5 reads as level 2,
        /// and anything below 0 or above L−1 reads as the nearest end level rather than failing.
        /// </summary>
        private static int LevelOf(IReadOnlyList<double> point, int factor, int L)
        {
            var v = (int)Math.Round(point[factor], MidpointRounding.AwayFromZero);
            return Math.Clamp(v, 0, L - 1);
        }

        /// <summary>
        /// Here k is the contrast column and L is the level count. Callers pass the level count in
        /// the last slot. Under effects coding with L=3, level 0 gives (1,0), level 1 gives (0,1)
        /// and level 2 gives (−1,−1).
        /// </summary>
        private static double Contrast(CategoricalCoding coding, int level, int k, int L)
        {
            if (coding == CategoricalCoding.Dummy)
            {
                // x_k is the indicator for level k; the reference contributes nothing.
                return level == k ? 1.0 : 0.0;
            }

            // Effects: level k is +1; the reference (L−1) is −1; every other level is 0.
            if (level == k) return 1.0;
            if (level == L - 1) return -1.0;
            return 0.0;
        }

        // Odometer over the contrast columns: each digit is one categorical factor's
        // contrast column, running 0..L−2.
        private bool Advance(int[] idx)
        {
            for (var q = _categorical.Length - 1; q >= 0; q--)
            {
                if (++idx[q] < _categorical[q].c.Levels.Count - 1) return true;
                idx[q] = 0;
            }
            return false;
        }

        // Odometer over the level combinations: each digit is one categorical factor's
        // level, running 0..L−1.
        private bool AdvanceLevels(int[] levels)
        {
            for (var q = _categorical.Length - 1; q >= 0; q--)
            {
                if (++levels[q] < _categorical[q].c.Levels.Count) return true;
                levels[q] = 0;
            }
            return false;
        }

        public override void Write(IReadOnlyList<double> point, double[] row, int offset)
        {
            // The continuous part is the same for every column of the block, so it is computed
            // once. With no continuous factors it stays at 1.0 and the columns are pure contrasts.
            double baseProduct = 1.0;
            foreach (var (factor, power) in _continuous)
            {
                var v = point[factor];
                // Raw coded values are used for continuous powers, so x1=−0.5 with power 2 gives
                // 0.25.
                for (var k = 0; k < power; k++) baseProduct *= v;
            }

            var idx = new int[_categorical.Length];
            for (var j = 0; j < Width; j++)
            {
                var value = baseProduct;
                for (var q = 0; q < _categorical.Length; q++)
                {
                    var (factor, c) = _categorical[q];
                    var k = c.Levels.Count;
                    value *= Contrast(c.Coding, LevelOf(point, factor, k), idx[q], k);
                }
                row[offset + j] = value;
                Advance(idx);
            }
        }

        public override void WriteLabels(IReadOnlyList<string> names, string[] labels, int offset)
        {
            var idx = new int[_categorical.Length];
            for (var j = 0; j < Width; j++)
            {
                var parts = new List<string>();
                for (var q = 0; q < _categorical.Length; q++)
                {
                    var (factor, c) = _categorical[q];
                    // The label uses the level name at the contrast column index, which is the
                    // level that column indicates or marks as +1.
                    parts.Add($"{names[factor]}[{c.Levels[idx[q]]}]");
                }
                foreach (var (factor, power) in _continuous)
                    for (var k = 0; k < power; k++) parts.Add(names[factor]);

                // Continuous factors repeat once per power, so x1^2·Catalyst at level "A" is
                // labelled Catalyst[A]·x1·x1.
                labels[offset + j] = string.Join("·", parts);
                Advance(idx);
            }
        }

        public override void Describe(IReadOnlyList<string> names,
            ColumnDescriptor[] into, int offset)
        {
            // The scratch array is sized like into so that WriteLabels can write at the same
            // offset. Only this block's slots are read back from it.
            var scratch = new string[into.Length];
            WriteLabels(names, scratch, offset);

            // One shared monomial with coefficient 1 describes the continuous scaling for every
            // column of the block.
            var montage = new ModelTerm.Monomial(1.0, _continuous);
            var idx = new int[_categorical.Length];
            for (var j = 0; j < Width; j++)
            {
                var picks = new ContrastPick[_categorical.Length];
                for (var q = 0; q < _categorical.Length; q++)
                {
                    var (factor, c) = _categorical[q];
                    picks[q] = new ContrastPick(factor, idx[q], c.Levels.Count, c.Coding);
                }
                into[offset + j] = new ColumnDescriptor(scratch[offset + j],
                    IsIntercept: false, Monomials: [montage], Contrasts: picks);
                Advance(idx);
            }
        }
    }
}
