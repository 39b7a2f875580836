using System;
using ObtaRen.Core.Analysis;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Scores a single-row swap of the information matrix M = XᵀX without refactorising it
/// from scratch each time.
/// 
/// Replacing model row y by x turns M into M + x xᵀ − y yᵀ. That rank-two update is
/// folded into M⁻¹, its log-determinant and the traces as two successive rank-one
/// updates: first adding x, then removing y.
/// </summary>
internal sealed class ExchangeEvaluator
{
    /// <summary>
    /// Pivot below which the Schur remainder of a swap is treated as zero, meaning the swap would
    /// make M singular.
    /// </summary>
    private const double Tiny = 1e-12;
    /// <summary>
    /// Incremental rank-one updates accumulate rounding error, so M⁻¹ and the log-determinant are
    /// rebuilt from M after this many commits.
    /// </summary>
    private const int RefactorInterval = 128;
    /// <summary>
    /// Bound on the infinity-norm condition estimate of M; any design above it is rejected as
    /// ill-conditioned.
    /// </summary>
    private const double MaxCondition = 1e12;

    private readonly ModelMatrixEncoder _encoder;
    private readonly OptimalityCriterion _criterion;
    private readonly double[,]? _b;
    private readonly int _p;

    private double[,] _m;
    private double[,] _minv;
    private double _logDet;
    private double _traceInv;
    private double _traceInvB;
    private int _commitsSinceRefactor;

    private readonly double[] _u;
    private readonly double[] _w;
    private readonly double[] _v;

    // The row currently being considered for removal is scored against every candidate in
    // a column, so its own quantities are cached until the next commit.
    private int _cachedRow = -1;
    private double _cachedDyy;
    /// <summary>
    /// Model rows of the current design, one expanded vector per run, indexed the same way as the
    /// design passed to TryReset.
    /// </summary>
    private double[][] _rows = Array.Empty<double[]>();

    public ExchangeEvaluator(ModelMatrixEncoder encoder, OptimalityCriterion criterion, double[,]? momentMatrix)
    {
        _encoder = encoder;
        _criterion = criterion;
        _b = momentMatrix;
        _p = encoder.ParameterCount;
        _m = new double[_p, _p];
        _minv = new double[_p, _p];
        _u = new double[_p];
        _w = new double[_p];
        _v = new double[_p];
    }

    public bool IsValid { get; private set; }

    /// <summary>Larger is always better, regardless of criterion sign convention.</summary>
    public double Score => _criterion switch
    {
        OptimalityCriterion.D => _logDet,
        OptimalityCriterion.A => double.IsFinite(_traceInv) ? -_traceInv : double.NegativeInfinity,
        OptimalityCriterion.I => double.IsFinite(_traceInvB) ? -_traceInvB : double.NegativeInfinity,
        _ => double.NegativeInfinity,
    };

    /// <summary>
    /// Builds M from scratch for the given design, whose rows are factor settings rather than
    /// model rows. Returns false if the result is numerically singular or ill-conditioned.
    /// </summary>
    public bool TryReset(double[][] design)
    {
        if (_rows.Length != design.Length)
        {
            _rows = new double[design.Length][];
        }

        // M is rebuilt as a sum of outer products, so any earlier contents have to be cleared
        // first.
        Array.Clear(_m, 0, _m.Length);
        for (int i = 0; i < design.Length; i++)
        {
            double[] expanded = _encoder.Expand(design[i]);
            _rows[i] = expanded;
            AddOuter(_m, expanded, 1.0);
        }
        // Cached quantities for the removal row were computed from the old inverse and are stale
        // once M changes.
        _cachedRow = -1;
        return Refactor();
    }

    /// <summary>
    /// The score the design would have if model row <paramref name="row"/> were
    /// overwritten by <paramref name="x"/>, or false if the swap would make M singular.
    /// </summary>
    public bool TryScoreSwap(int row, double[] x, out double score)
    {
        if (_cachedRow != row)
        {
            // _v = M⁻¹y is kept for the row being removed; ComputeW reads it later, so it must
            // stay untouched while this row is scored.
            MatVec(_minv, _rows[row], _v);
            _cachedDyy = Dot(_rows[row], _v);
            _cachedRow = row;
        }

        MatVec(_minv, x, _u);
        double dxx = Dot(x, _u);
        double dxy = Dot(x, _v);
        // Adding x scales det(M) by 1 + xᵀM⁻¹x. For example, dxx = 0.5 gives a = 1.5.
        double a = 1.0 + dxx;
        // Removing y after x scales det by 1 − yᵀ(M + xxᵀ)⁻¹y, written via Sherman–Morrison as dyy
        // − dxy²/a. For example, dyy = 0.4, dxy = 0.3, a = 1.5 gives 1 − (0.4 − 0.06) = 0.66.
        double remainder = 1.0 - (_cachedDyy - (dxy * dxy) / a);

        if (remainder <= Tiny)
        {
            score = double.NegativeInfinity;
            return false;
        }

        switch (_criterion)
        {
            case OptimalityCriterion.D:
                score = _logDet + Math.Log(a) + Math.Log(remainder);
                return true;

            case OptimalityCriterion.A:
            {
                // Sherman–Morrison for adding x reduces trace(M⁻¹) by ‖M⁻¹x‖²/a.
                double traceAfterRemoval = _traceInv - Dot(_u, _u) / a;
                ComputeW(dxy, a);
                // Removing y then increases the trace by ‖w‖²/remainder, where w = (M + xxᵀ)⁻¹y.
                score = -(traceAfterRemoval + Dot(_w, _w) / remainder);
                return true;
            }

            case OptimalityCriterion.I:
            {
                // Same two-step update applied to trace(M⁻¹B). Each rank-one term contributes its
                // quadratic form in B.
                double quadAfterRemoval = _traceInvB - QuadForm(_b!, _u) / a;
                ComputeW(dxy, a);
                score = -(quadAfterRemoval + QuadForm(_b!, _w) / remainder);
                return true;
            }

            default:
                score = double.NegativeInfinity;
                return false;
        }
    }

    /// <summary>Applies the swap and folds it back into M⁻¹, M's log-determinant and both
    /// traces without touching the rest of the design.</summary>
    public void Commit(int row, double[] x)
    {
        double[] old = _rows[row];

        MatVec(_minv, x, _u);
        double dxx = Dot(x, _u);

        // Recomputed here rather than reused from the cache, because Commit may be called for a
        // row that was not the last one scored.
        MatVec(_minv, old, _v);
        double dyy = Dot(old, _v);
        double dxy = Dot(x, _v);

        double a = 1.0 + dxx;
        ComputeW(dxy, a);
        double remainder = 1.0 - (dyy - (dxy * dxy) / a);

        // M is updated before the singularity check so that Refactor, if it runs, sees the swapped
        // design.
        AddOuter(_m, x, 1.0);
        AddOuter(_m, old, -1.0);
        _rows[row] = x;
        _cachedRow = -1;

        if (remainder <= Tiny)
        {
            // Numerically singular: rebuild from scratch rather than trying to repair
            // the inverse incrementally.
            IsValid = Refactor();
            return;
        }

        // Order matters: _u and _w were both derived from the pre-commit inverse, matching first
        // adding x, then removing y.
        AddOuter(_minv, _u, -1.0 / a);
        AddOuter(_minv, _w, 1.0 / remainder);
        _logDet += Math.Log(a) + Math.Log(remainder);
        RecomputeTraces();

        if (++_commitsSinceRefactor >= RefactorInterval)
        {
            IsValid = Refactor();
        }
    }

    private void ComputeW(double dxy, double a)
    {
        double scale = dxy / a;
        // w = (M + xxᵀ)⁻¹y = M⁻¹y − (xᵀM⁻¹y / a)·M⁻¹x.
        for (int i = 0; i < _p; i++) _w[i] = _v[i] - scale * _u[i];
    }

    private bool Refactor()
    {
        _commitsSinceRefactor = 0;
        _cachedRow = -1;

        var m = Matrix<double>.Build.DenseOfArray(_m);
        try
        {
            // Cholesky requires M to be symmetric positive definite. When it fails, the catch
            // below marks the design invalid.
            var chol = m.Cholesky();
            double logDet = chol.DeterminantLn;
            if (double.IsNaN(logDet) || double.IsInfinity(logDet))
            {
                IsValid = false;
                return false;
            }

            var inv = chol.Solve(Matrix<double>.Build.DenseIdentity(_p));
            double conditionEstimate = InfinityNorm(_m) * inv.InfinityNorm();
            // The negated comparison also rejects a NaN estimate.
            if (!(conditionEstimate <= MaxCondition))
            {
                IsValid = false;
                return false;
            }

            for (int r = 0; r < _p; r++)
            for (int c = 0; c < _p; c++) _minv[r, c] = inv[r, c];
            _logDet = logDet;
            RecomputeTraces();
            IsValid = true;
            return true;
        }
        catch (Exception)
        {
            IsValid = false;
            return false;
        }
    }

    private double InfinityNorm(double[,] m)
    {
        double best = 0;
        for (int r = 0; r < _p; r++)
        {
            double s = 0;
            for (int c = 0; c < _p; c++) s += Math.Abs(m[r, c]);
            if (s > best) best = s;
        }
        return best;
    }

    private void RecomputeTraces()
    {
        double trace = 0;
        for (int i = 0; i < _p; i++) trace += _minv[i, i];
        _traceInv = trace;

        if (_b != null)
        {
            // trace(M⁻¹ B) as a sum of element-wise products, without a full matrix multiply.
            double total = 0;
            for (int r = 0; r < _p; r++)
            for (int c = 0; c < _p; c++) total += _minv[r, c] * _b[c, r];
            _traceInvB = total;
        }
        else
        {
            _traceInvB = double.NaN;
        }
    }

    private void MatVec(double[,] m, double[] x, double[] result)
    {
        for (int r = 0; r < _p; r++)
        {
            double s = 0;
            for (int c = 0; c < _p; c++) s += m[r, c] * x[c];
            result[r] = s;
        }
    }

    private double QuadForm(double[,] b, double[] x)
    {
        double total = 0;
        for (int r = 0; r < _p; r++)
        {
            double inner = 0;
            for (int c = 0; c < _p; c++) inner += b[r, c] * x[c];
            total += x[r] * inner;
        }
        return total;
    }

    private void AddOuter(double[,] m, double[] x, double scale)
    {
        for (int r = 0; r < _p; r++)
        {
            double s = scale * x[r];
            if (s == 0) continue;
            for (int c = 0; c < _p; c++) m[r, c] += s * x[c];
        }
    }

    private double Dot(double[] a, double[] b)
    {
        double total = 0;
        for (int i = 0; i < _p; i++) total += a[i] * b[i];
        return total;
    }
}
