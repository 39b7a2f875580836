/*
 * Fits a linear mixed model for repeated measures by REML, with one residual covariance matrix R
 * over visits shared by every subject. Fit groups observation rows by subject, takes an OLS fit's
 * residual second moments as the starting R, and turns that into structure parameters θ through a
 * CovarianceModel. Each iteration runs Evaluate to profile β, A⁻¹, the weighted residuals u and
 * the REML log-likelihood for the current R. ComputeScoreAndAI then turns those into a score and
 * an average-information matrix, and the resulting step on θ is halved until the likelihood does
 * not drop. Evaluate and ComputeScoreAndAI must see the same R, since the second consumes the
 * first's outputs.
 */
using Dortetro.Analysis.Logging;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.LinearMixedModel;

/// <summary>
/// Solver for the Mixed Model for Repeated Measures (MMRM): a fixed-effect mean model with a
/// structured residual covariance R(θ) over visits, shared by all subjects. Fitted by REML with
/// average-information steps on the covariance parameters and GLS profiling of β. A missing visit
/// is omitted from the subject's covariance block, so each subject contributes the sub-matrix of
/// R for the visits it actually has.
/// </summary>
public static class MmrmSolver
{
    /// <summary>
    /// Used only for debug messages when a matrix inverse fails; those failures end iteration or
    /// leave outputs null instead of throwing.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger _logger =
        Dortetro.Analysis.Logging.LogHost.For(typeof(MmrmSolver));

    private const double Log2Pi = 1.8378770664093456; // log(2π)

    /// <summary>
    /// Maps a covariance structure name ('UN', 'CS', 'AR(1)', 'TOEP', or spelled out, case- and
    /// punctuation-insensitive) to the solver enum; null for anything else.
    /// </summary>
    public static MmrmCovarianceStructure? ParseStructure(string? name)
    {
        // Null, empty and whitespace-only names return null here, so the normalisation below never
        // sees a null string.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only spaces, hyphens and parentheses are stripped before lower-casing, so "AR(1)"
        // becomes "ar1" and "Compound Symmetry" becomes "compoundsymmetry"; underscores, dots or
        // other characters leave a name that matches no case.
        switch (name.Trim().Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "").ToLowerInvariant())
        {
            case "unstructured" or "un": return MmrmCovarianceStructure.Unstructured;
            case "cs" or "compoundsymmetry": return MmrmCovarianceStructure.CompoundSymmetry;
            case "ar1" or "autoregressive1" or "autoregressive": return MmrmCovarianceStructure.AutoRegressive1;
            case "toeplitz" or "toep": return MmrmCovarianceStructure.Toeplitz;
            default: return null;
        }
    }

    /// <summary>
    /// X has one row per observation (N×p), and subjectIndex and visitIndex give each row's subject
    /// and visit, with visits in 0..visitCount−1 because they index R directly. Two rows of one
    /// subject at the same visit make that subject's block singular, so every Evaluate fails. Rows
    /// need not be sorted.
    /// </summary>
    public static MmrmSolverResult Fit(
        Matrix<double> X, Vector<double> y, int[] subjectIndex, int[] visitIndex, int visitCount,
        MmrmCovarianceStructure structure, int maxIter = 100, double tol = 1e-7)
    {
        // T, the visit count, fixes the size of R and of every derivative matrix; N and p come
        // from the data.
        int N = y.Count, p = X.ColumnCount, T = visitCount;

        // Blocking: per-subject observed rows and their visits.
        var bySubject = new Dictionary<int, List<int>>();
        // Each subject's rows are collected in ascending row order, so in every block Visits[v] is
        // the visit of Rows[v]. Block order only changes the order of floating-point sums.
        for (int r = 0; r < N; r++)
        {
            if (!bySubject.TryGetValue(subjectIndex[r], out var rows)) bySubject[subjectIndex[r]] = rows = [];
            rows.Add(r);
        }
        var blocks = bySubject.Values
            .Select(rows => new SubjectBlock
            {
                Rows = rows.ToArray(),
                Visits = rows.Select(r => visitIndex[r]).ToArray(),
                N = rows.Count
            })
            .ToList();

        // An enum value not listed in CovarianceModel.For falls back to the unstructured model.
        var model = CovarianceModel.For(structure, T);

        // Initial covariance parameters: structure-specific estimates from the OLS-residual sample second moments.
        var beta0 = OlsBeta(X, y);
        var resid0 = y - X.Multiply(beta0);
        // Projection clamps small or negative eigenvalues up to 1e-4·max(λmax, 1): with λmax = 4,
        // an eigenvalue of −0.2 becomes 4e-4. Pairwise-complete moments are not guaranteed to be
        // positive definite, which is why this step is needed.
        var R0 = ProjectToPd(SampleCovariance(resid0, blocks, T), 1e-4);
        var theta = model.InitTheta(R0);

        // Iterate: average-information scoring on θ with REML β profiling.
        R0 = model.BuildR(theta);
        if (!IsPositiveDefinite(R0)) // degenerate start → indefinite R → every step would fail until maxIter
        {
            // Starting again from the diagonal alone gives every structure zero off-diagonal
            // parameters (UN entries, CS covariance, Toeplitz lags ≥ 1, and AR(1) ρ = 0), so the
            // rebuilt R is diagonal.
            theta = model.InitTheta(Matrix<double>.Build.DenseOfDiagonalVector(R0.Diagonal()));
            R0 = model.BuildR(theta);
        }
        var prevLL = double.NegativeInfinity;
        bool converged = false;
        int iter = 0;
        Vector<double> beta = beta0;
        Matrix<double> Ainv = Matrix<double>.Build.DenseIdentity(p);
        Vector<double> uFull = Vector<double>.Build.Dense(N);
        Matrix<double> R = R0;

        // On exit, iter is the index at which the loop stopped, or maxIter if every pass ran to
        // the end.
        for (iter = 0; iter < maxIter; iter++)
        {
            // A failed Evaluate leaves converged false. On success, beta, uFull and Ainv belong to
            // R and are what ComputeScoreAndAI reads below.
            if (!Evaluate(X, y, blocks, R, p, N, out beta, out var betaCov, out uFull, out Ainv, out var remlLL))
                break;
            // The tolerance is relative: with prevLL = −500 and tol = 1e-7, changes below 1e-7·501
            // ≈ 5.0e-5 count as converged. The first pass has no previous value to compare with.
            if (iter > 0 && Math.Abs(remlLL - prevLL) < tol * (1 + Math.Abs(prevLL)))
            {
                converged = true;
                break;
            }
            prevLL = remlLL;

            // The derivative matrices are rebuilt from the current θ, because the AR(1)
            // derivatives depend on σ² and ρ.
            var dR = model.BuildDerivatives(theta);
            ComputeScoreAndAI(X, blocks, R, Ainv, uFull, dR, p,
                out var score, out var ai, out var mK);
            Vector<double> dTheta;
            // The step is AI⁻¹·score; a singular AI matrix ends iteration and is reported as
            // converged.
            try { dTheta = Matrix<double>.Build.DenseOfArray(ai).Inverse().Multiply(Vector<double>.Build.DenseOfArray(score)); }
            catch (Exception ex) { _logger.LogDebug(ex, "MMRM: singular average-information matrix; stopping iteration"); converged = true; break; }

            // Step-halving on the REML loglik; a trial R must stay positive definite.
            double step = 1.0;
            bool accepted = false;
            // The trial steps are 1, ½, …, 2⁻¹³, which is at most 14 candidates, since 2⁻¹⁴ ≈
            // 6.1e-5 falls below the 1e-4 limit.
            while (step > 1e-4)
            {
                var thetaTry = new double[theta.Length];
                for (int k = 0; k < theta.Length; k++) thetaTry[k] = theta[k] + step * dTheta[k];
                var Rtry = model.BuildR(thetaTry);
                // The full T×T R is checked first, before any subject block is factorised. The
                // 1e-8 slack accepts steps whose log-likelihood is flat to rounding.
                if (IsPositiveDefinite(Rtry)
                    && Evaluate(X, y, blocks, Rtry, p, N, out _, out _, out _, out _, out var ll2)
                    && ll2 >= prevLL - 1e-8)
                {
                    theta = thetaTry;
                    R = Rtry;
                    accepted = true;
                    break;
                }
                step *= 0.5;
            }
            // If no halving yields an acceptable θ, the current θ is kept as the solution.
            if (!accepted) { converged = true; break; }
        }

        // Final fit with the converged R. It fails only when no Evaluate succeeded, i.e. XᵀR⁻¹X is
        // not positive definite (a rank-deficient fixed-effect design), and then there is no fit.
        if (!Evaluate(X, y, blocks, R, p, N, out beta, out var betaCovFinal, out uFull, out Ainv, out var reml))
            throw new AnalysisValidationException("MMRM: the fixed-effect design is rank-deficient (aliased or empty terms), so the model cannot be fitted.");
        // The final Evaluate is needed when the loop ends by reaching maxIter, since beta is then
        // still from the R before the last accepted step.
        var fitted = X.Multiply(beta);
        var residuals = y - fitted;
        // The ML log-likelihood uses the REML β and full N in the constant, and it has no
        // log|XᵀR⁻¹X| term, so it differs from the REML value by more than a constant.
        var ml = MlLogLikelihood(blocks, R, residuals, N);

        // Covariance of the covariance parameters (inverse average information) and the
        // per-parameter fixed-effect information derivatives, as Satterthwaite inputs.
        Matrix<double>? dCov = null;
        Matrix<double>[]? Bblocks = null;
        try
        {
            // Bblocks receives the mK matrices from ComputeScoreAndAI at the final θ. If only the
            // inverse below throws, Bblocks is still set while dCov stays null.
            var dRFinal = model.BuildDerivatives(theta);
            ComputeScoreAndAI(X, blocks, R, Ainv, uFull, dRFinal, p,
                out _, out var aiFinal, out Bblocks);
            dCov = Matrix<double>.Build.DenseOfArray(aiFinal).Inverse();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MMRM: could not form covariance-parameter covariance; Satterthwaite df unavailable");
        }

        return new MmrmSolverResult
        {
            Beta = beta,
            BetaCov = betaCovFinal,
            ResidualCovariance = R,
            CovarianceParameterCount = model.NParams,
            REMLLogLikelihood = reml,
            LogLikelihood = ml,
            Fitted = fitted,
            Residuals = residuals,
            Iterations = iter + 1,
            Converged = converged,
            VisitCount = T,
            CovarianceParameterCov = dCov,
            FixedInfoDerivatives = Bblocks
        };
    }

    /// <summary>
    /// GLS profile + REML objective for the current R, assembled per subject:
    /// Rᵢ⁻¹ from the Cholesky of the subject's visit block, then
    /// A = Σᵢ Xᵢᵀ (Rᵢ⁻¹ Xᵢ), b = Σᵢ Xᵢᵀ (Rᵢ⁻¹ yᵢ), β = A⁻¹ b.
    /// Returns false when a block or A is not positive definite.
    /// </summary>
    private static bool Evaluate(
        Matrix<double> X, Vector<double> y, List<SubjectBlock> blocks, Matrix<double> R,
        int p, int N,
        out Vector<double> beta, out Matrix<double> betaCov,
        out Vector<double> uFull, out Matrix<double> Ainv, out double remlLL)
    {
        // Every out parameter gets a value before the first possible early return; a false result
        // leaves remlLL at −∞.
        beta = Vector<double>.Build.Dense(p);
        betaCov = Matrix<double>.Build.DenseIdentity(p);
        uFull = Vector<double>.Build.Dense(N);
        // Ainv and betaCov refer to the same matrix object here and again after the solve, so
        // changing one changes the other in the returned result.
        Ainv = betaCov;
        remlLL = double.NegativeInfinity;

        var A = Matrix<double>.Build.Dense(p, p);
        var b = Vector<double>.Build.Dense(p);
        double ldetRI = 0;
        var riList = new Matrix<double>[blocks.Count];
        var xiList = new Matrix<double>[blocks.Count];
        var yiList = new Vector<double>[blocks.Count];
        for (int k = 0; k < blocks.Count; k++)
        {
            var blk = blocks[k];
            // A subject with a single visit uses a 1×1 block, the variance of that visit.
            if (!TryCholesky(SubMatrix(R, blk.Visits), out var cholI)) return false;
            // Rᵢ⁻¹ is formed explicitly because it is used three times: for A, for b, and for uᵢ
            // in the second loop.
            var rI = cholI.Solve(Matrix<double>.Build.DenseIdentity(blk.N)); // Rᵢ⁻¹ (symmetric)
            var Xi = RowsMatrix(X, blk.Rows, p);
            var yi = RowsVector(y, blk.Rows);
            riList[k] = rI;
            xiList[k] = Xi;
            yiList[k] = yi;
            // R is block-diagonal across subjects, so summing each block's log-determinant gives
            // log|V| for all N observations.
            ldetRI += cholI.DeterminantLn;
            var rIXi = rI.Multiply(Xi);
            A += Xi.TransposeThisAndMultiply(rIXi);
            b += Xi.TransposeThisAndMultiply(rI.Multiply(yi));
        }

        // With no observation rows at all, A stays the p×p zero matrix and this factorisation
        // fails as well.
        if (!TryCholesky(A, out var cholA)) return false;
        double ldetA = cholA.DeterminantLn;
        Ainv = cholA.Solve(Matrix<double>.Build.DenseIdentity(p));
        beta = cholA.Solve(b);
        betaCov = Ainv;

        double quad = 0;
        for (int k = 0; k < blocks.Count; k++)
        {
            var blk = blocks[k];
            var yRes = yiList[k] - xiList[k].Multiply(beta);
            var u = riList[k].Multiply(yRes); // Rᵢ⁻¹ (yᵢ − Xᵢβ)
            quad += yRes.DotProduct(u);
            // uFull is scattered back into original row order so that ComputeScoreAndAI can read
            // each subject's uᵢ by its rows.
            for (int v = 0; v < blk.N; v++) uFull[blk.Rows[v]] = u[v];
        }
        // This is the restricted log-likelihood −½(log|V| + log|XᵀV⁻¹X| + rᵀV⁻¹r + (N−p)·log 2π).
        // With N = 10 and p = 2, the constant term adds 8·1.8379 ≈ 14.70 inside the bracket.
        remlLL = -0.5 * (ldetRI + ldetA + quad + (N - p) * Log2Pi);
        return true;
    }

    /// <summary>
    /// REML score and average-information matrix, accumulated per subject. With Vᵢᵏ the visit
    /// block of ∂R/∂θₖ and uᵢ = Rᵢ⁻¹ (yᵢ − Xᵢβ):
    ///   mKₖ = Σᵢ Xᵢᵀ Rᵢ⁻¹ Vᵢᵏ Rᵢ⁻¹ Xᵢ,
    ///   scoreₖ = −½ (Σᵢ tr(Rᵢ⁻¹ Vᵢᵏ) − tr(A⁻¹ mKₖ)) + ½ Σᵢ uᵢᵀ Vᵢᵏ uᵢ,
    ///   AI[l,k] = ½ Σᵢ uᵢᵀ Vᵢˡ (Rᵢ⁻¹ Vᵢᵏ uᵢ − Rᵢ⁻¹ Xᵢ A⁻¹ Σⱼ Xⱼᵀ Rⱼ⁻¹ Vⱼᵏ uⱼ).
    /// </summary>
    private static void ComputeScoreAndAI(
        Matrix<double> X, List<SubjectBlock> blocks, Matrix<double> R, Matrix<double> Ainv,
        Vector<double> uFull, Matrix<double>[] dR, int p,
        out double[] score, out double[,] ai, out Matrix<double>[] mK)
    {
        // There is one entry of score, ai and mK per covariance parameter, in the order of dR.
        // Ainv and uFull must come from an Evaluate on this same R.
        int npU = dR.Length;
        int nb = blocks.Count;
        score = new double[npU];
        ai = new double[npU, npU];
        mK = new Matrix<double>[npU];
        for (int k = 0; k < npU; k++) mK[k] = Matrix<double>.Build.Dense(p, p);
        var traceRiV = new double[npU];
        var traceAinvMk = new double[npU];
        var quadV = new double[npU];
        var xtRiVu = new Vector<double>[npU];
        for (int k = 0; k < npU; k++) xtRiVu[k] = Vector<double>.Build.Dense(p);
        var rIList = new Matrix<double>[nb];
        var rIXiList = new Matrix<double>[nb];
        var uList = new Vector<double>[nb];
        // These per-subject caches hold Rᵢ⁻¹, Rᵢ⁻¹Xᵢ, uᵢ, Vᵢᵏuᵢ and the Vᵢᵏ blocks, so the second
        // pass needs no new factorisations.
        var pOuterList = new Vector<double>[nb][];
        var vSubList = new Matrix<double>[nb][];

        // First subject pass: score traces, quadratic forms, mK and Σᵢ Xᵢᵀ Rᵢ⁻¹ Vᵢᵏ uᵢ.
        for (int bi = 0; bi < nb; bi++)
        {
            var blk = blocks[bi];
            int n = blk.N;
            // Rᵢ⁻¹ is factorised again here rather than taken from Evaluate. Evaluate has already
            // factorised the same block for this R.
            var rI = SubMatrix(R, blk.Visits).Cholesky().Solve(Matrix<double>.Build.DenseIdentity(n));
            var Xi = RowsMatrix(X, blk.Rows, p);
            var u = RowsVector(uFull, blk.Rows);

            var rIXi = rI.Multiply(Xi);
            rIList[bi] = rI;
            rIXiList[bi] = rIXi;
            uList[bi] = u;

            var pOuter = new Vector<double>[npU];
            var vSub = new Matrix<double>[npU];
            for (int k = 0; k < npU; k++)
            {
                var vSubM = SubMatrix(dR[k], blk.Visits);
                vSub[k] = vSubM;
                traceRiV[k] += Trace(rI.Multiply(vSubM));
                quadV[k] += u.DotProduct(vSubM.Multiply(u));
                var mKk = rIXi.TransposeThisAndMultiply(vSubM.Multiply(rIXi));
                // The three-argument Add writes the sum into mK[k] itself.
                mK[k].Add(mKk, mK[k]);
                // Summing tr(A⁻¹·mKᵢ) over subjects gives tr(A⁻¹ mKₖ) by linearity, so the total
                // matrix is not needed for the trace.
                traceAinvMk[k] += Trace(Ainv.Multiply(mKk));
                var outer = vSubM.Multiply(u);
                pOuter[k] = outer;
                // This sum runs over all subjects, and the average-information term for every
                // subject needs the complete total. That is why the AI matrix is built in a second
                // pass.
                xtRiVu[k] += Xi.TransposeThisAndMultiply(rI.Multiply(outer));
            }
            pOuterList[bi] = pOuter;
            vSubList[bi] = vSub;
        }
        for (int k = 0; k < npU; k++)
            score[k] = -0.5 * (traceRiV[k] - traceAinvMk[k]) + 0.5 * quadV[k];

        // Second subject pass: average-information matrix.
        for (int bi = 0; bi < nb; bi++)
        {
            var rI = rIList[bi];
            var rIXi = rIXiList[bi];
            var u = uList[bi];
            var pOuter = pOuterList[bi];
            var vSub = vSubList[bi];
            for (int k = 0; k < npU; k++)
            {
                // pVu is subject i's part of P·Vᵏ·u, with P = V⁻¹ − V⁻¹X A⁻¹ XᵀV⁻¹. Its first term
                // reuses the cached Vᵢᵏuᵢ.
                var pVu = rI.Multiply(pOuter[k]) - rIXi.Multiply(Ainv.Multiply(xtRiVu[k]));
                for (int l = 0; l < npU; l++)
                    ai[l, k] += 0.5 * u.DotProduct(vSub[l].Multiply(pVu));
            }
        }
    }

    private static double MlLogLikelihood(List<SubjectBlock> blocks, Matrix<double> R, Vector<double> resid, int N)
    {
        // Sums −½(log|Rᵢ| + rᵢᵀRᵢ⁻¹rᵢ) over subjects at the supplied residuals. Here R has already
        // passed every block factorisation in the final Evaluate.
        double ldet = 0, quad = 0;
        foreach (var blk in blocks)
        {
            var chol = SubMatrix(R, blk.Visits).Cholesky();
            ldet += chol.DeterminantLn;
            var yi = RowsVector(resid, blk.Rows);
            var ui = chol.Solve(yi);
            quad += yi.DotProduct(ui);
        }
        return -0.5 * (ldet + quad + N * Log2Pi);
    }

    private static Vector<double> OlsBeta(Matrix<double> X, Vector<double> y)
    {
        var xtx = X.TransposeThisAndMultiply(X);
        // A 1e-8 ridge on the diagonal makes XᵀX nonsingular in exact arithmetic even with aliased
        // columns; this β only seeds the starting covariance.
        for (int k = 0; k < xtx.RowCount; k++) xtx[k, k] += 1e-8;
        return xtx.Inverse().Multiply(X.TransposeThisAndMultiply(y));
    }

    /// <summary>
    /// Mean residual cross-product per (visit, visit) pair over the subjects observed at both
    /// visits; pairs never observed together default to the identity. This is the
    /// structure-independent starting estimate each structure initializes from.
    /// </summary>
    private static Matrix<double> SampleCovariance(Vector<double> resid, List<SubjectBlock> blocks, int t)
    {
        var s = Matrix<double>.Build.Dense(t, t);
        var cnt = Matrix<double>.Build.Dense(t, t);
        foreach (var blk in blocks)
            for (int a = 0; a < blk.N; a++)
                for (int b = 0; b < blk.N; b++)
                {
                    int ia = blk.Visits[a], ib = blk.Visits[b];
                    // Products are not centred and are divided by the pair count, not count−1.
                    // With subject A at visits 0 and 1 with residuals 1 and 2, and subject B at
                    // visit 0 only with residual 3, the result is m[0,0] = (1+9)/2 = 5, m[0,1] = 2
                    // and m[1,1] = 4.
                    s[ia, ib] += resid[blk.Rows[a]] * resid[blk.Rows[b]];
                    cnt[ia, ib] += 1;
                }
        var m = Matrix<double>.Build.Dense(t, t);
        for (int i = 0; i < t; i++)
            for (int j = 0; j < t; j++)
                m[i, j] = cnt[i, j] > 0 ? s[i, j] / cnt[i, j] : (i == j ? 1 : 0);
        return m;
    }

    private static Matrix<double> ProjectToPd(Matrix<double> m, double floor)
    {
        // Averaging with the transpose makes the matrix exactly symmetric, as the symmetric
        // eigendecomposition requires.
        var m2 = (m + m.Transpose()).Multiply(0.5);
        var evd = m2.Evd(Symmetricity.Symmetric);
        var vals = MathNet.Numerics.LinearAlgebra.VectorExtensions.Real(evd.EigenValues);
        // Because scale is at least 1, the eigenvalue floor is never below the floor argument
        // itself.
        double scale = Math.Max(vals.Maximum(), 1.0);
        double fl = floor * scale;
        var d = Matrix<double>.Build.Dense(m.RowCount, m.RowCount);
        for (int k = 0; k < m.RowCount; k++) d[k, k] = Math.Max(vals[k], fl);
        var V = evd.EigenVectors;
        // Rebuilding as V·D·Vᵀ keeps the eigenvectors and changes only the eigenvalues that were
        // clamped.
        return V.Multiply(d).Multiply(V.Transpose());
    }

    private static bool IsPositiveDefinite(Matrix<double> m) => TryCholesky(m, out _);

    private static bool TryCholesky(Matrix<double> m, out Cholesky<double>? chol)
    {
        // A matrix that is not positive definite makes the factorisation throw, and any exception
        // is turned into false.
        try { chol = m.Cholesky(); return true; }
        catch (Exception) { chol = null; return false; }
    }

    private static Matrix<double> SubMatrix(Matrix<double> full, int[] idx)
    {
        // Rows and columns are taken in the order of idx; a repeated index repeats a row and a
        // column, which makes the result singular.
        int k = idx.Length;
        var m = Matrix<double>.Build.Dense(k, k);
        for (int a = 0; a < k; a++)
            for (int b = 0; b < k; b++)
                m[a, b] = full[idx[a], idx[b]];
        return m;
    }

    private static Matrix<double> RowsMatrix(Matrix<double> full, int[] rows, int p)
    {
        var m = Matrix<double>.Build.Dense(rows.Length, p);
        for (int a = 0; a < rows.Length; a++)
            for (int j = 0; j < p; j++)
                m[a, j] = full[rows[a], j];
        return m;
    }

    private static Vector<double> RowsVector(Vector<double> full, int[] rows)
    {
        var v = Vector<double>.Build.Dense(rows.Length);
        for (int a = 0; a < rows.Length; a++) v[a] = full[rows[a]];
        return v;
    }

    private static double Trace(Matrix<double> m)
    {
        double t = 0;
        // For a non-square matrix, only the leading min(rows, columns) diagonal is summed.
        for (int k = 0, n = Math.Min(m.RowCount, m.ColumnCount); k < n; k++) t += m[k, k];
        return t;
    }

    /// <summary>
    /// Rows and Visits are parallel arrays for one subject, and N is their shared length.
    /// </summary>
    private sealed class SubjectBlock
    {
        public int[] Rows = [];
        public int[] Visits = [];
        public int N;
    }

    /// <summary>
    /// A residual covariance structure over the visits: R(θ), the per-parameter derivative
    /// matrices ∂R/∂θₖ, and the structure-specific starting θ.
    /// </summary>
    private abstract class CovarianceModel(int t)
    {
        /// <summary>
        /// T is the visit count, which sets the size of R and of each derivative matrix.
        /// </summary>
        protected readonly int T = t;
        public abstract int NParams { get; }
        public abstract Matrix<double> BuildR(double[] theta);
        /// <summary>∂R/∂θₖ, one matrix per covariance parameter, in fixed parameter order.</summary>
        public abstract Matrix<double>[] BuildDerivatives(double[] theta);
        /// <summary>Structure-specific starting θ from the sample second-moment matrix.</summary>
        public abstract double[] InitTheta(Matrix<double> sampleCov);

        public static CovarianceModel For(MmrmCovarianceStructure s, int t) => s switch
        {
            MmrmCovarianceStructure.Unstructured => new Unstructured(t),
            MmrmCovarianceStructure.CompoundSymmetry => new CompoundSymmetry(t),
            MmrmCovarianceStructure.AutoRegressive1 => new Ar1(t),
            MmrmCovarianceStructure.Toeplitz => new Toeplitz(t),
            _ => new Unstructured(t)
        };

        // UN: t(t+1)/2 covariance parameters, one per lower-triangle entry σ[a,b].
        private sealed class Unstructured : CovarianceModel
        {
            /// <summary>
            /// Lower-triangle pairs in row-major order give the θ index order. For t = 3 they are
            /// (0,0),(1,0),(1,1),(2,0),(2,1),(2,2), which is six parameters.
            /// </summary>
            private readonly (int, int)[] _idx;

            public Unstructured(int t) : base(t)
            {
                var idx = new List<(int, int)>();
                for (int a = 0; a < t; a++)
                    for (int b = 0; b <= a; b++) idx.Add((a, b));
                _idx = idx.ToArray();
            }

            public override int NParams => _idx.Length;

            /// <summary>
            /// Diagonal pairs write the same cell twice, so each θ value appears once on the
            /// diagonal and twice off it.
            /// </summary>
            public override Matrix<double> BuildR(double[] theta)
            {
                var m = Matrix<double>.Build.Dense(T, T);
                for (int j = 0; j < _idx.Length; j++)
                {
                    var (a, b) = _idx[j];
                    m[a, b] = theta[j];
                    m[b, a] = theta[j];
                }
                return m;
            }

            /// <summary>
            /// These derivatives do not depend on θ: each holds a 1 at (a,b) and (b,a), which is a
            /// single 1 on the diagonal.
            /// </summary>
            public override Matrix<double>[] BuildDerivatives(double[] theta)
            {
                var d = new Matrix<double>[_idx.Length];
                for (int k = 0; k < _idx.Length; k++)
                {
                    var (a, b) = _idx[k];
                    var m = Matrix<double>.Build.Dense(T, T);
                    m[a, b] = 1;
                    m[b, a] = 1;
                    d[k] = m;
                }
                return d;
            }

            /// <summary>
            /// θ copies the matching entries of the starting matrix, so R built from it reproduces
            /// that matrix exactly.
            /// </summary>
            public override double[] InitTheta(Matrix<double> sampleCov)
            {
                var v = new double[_idx.Length];
                for (int k = 0; k < _idx.Length; k++)
                {
                    var (a, b) = _idx[k];
                    v[k] = sampleCov[a, b];
                }
                return v;
            }
        }

        // CS: θ = [variance, covariance]; variance on the diagonal, the common covariance off it.
        private sealed class CompoundSymmetry : CovarianceModel
        {
            public CompoundSymmetry(int t) : base(t) { }

            public override int NParams => 2;

            public override Matrix<double> BuildR(double[] theta)
            {
                double variance = theta[0], covariance = theta[1];
                // Every cell starts at the covariance, and the loop then overwrites the diagonal
                // with the variance.
                var m = Matrix<double>.Build.Dense(T, T, covariance);
                for (int a = 0; a < T; a++) m[a, a] = variance;
                return m;
            }

            public override Matrix<double>[] BuildDerivatives(double[] theta)
            {
                // Neither derivative depends on θ: one is the identity, and the other is all ones
                // with a zero diagonal.
                var dVariance = Matrix<double>.Build.DenseIdentity(T);
                var dCovariance = Matrix<double>.Build.Dense(T, T, 1.0);
                for (int a = 0; a < T; a++) dCovariance[a, a] = 0;
                return [dVariance, dCovariance];
            }

            public override double[] InitTheta(Matrix<double> s) // pooled first, clamped valid
            {
                double v = 0;
                for (int a = 0; a < T; a++) v += s[a, a];
                v /= T;
                double cov = 0;
                int m = 0;
                for (int a = 0; a < T; a++)
                    for (int b = 0; b < a; b++) { cov += s[a, b]; m++; }
                cov = m > 0 ? cov / m : 0;
                // R is positive definite only when v > cov > −v/(T−1). For T = 3 and v = 4, a mean
                // covariance of 5 becomes 2, and one of −3 (below −2) becomes 0.
                if (cov >= v) cov = 0.5 * v;
                if (cov <= -v / (T - 1)) cov = 0;
                return [v, cov];
            }
        }

        // TOEP: one covariance per lag, σ[a,b] = θ_{|a−b|}.
        private sealed class Toeplitz : CovarianceModel
        {
            public Toeplitz(int t) : base(t) { }

            /// <summary>
            /// θ₀ is the common variance and θₖ the covariance at lag k, for k = 0..T−1.
            /// </summary>
            public override int NParams => T;

            public override Matrix<double> BuildR(double[] theta)
            {
                var m = Matrix<double>.Build.Dense(T, T);
                for (int a = 0; a < T; a++)
                    for (int b = 0; b < T; b++)
                        m[a, b] = theta[Math.Abs(a - b)];
                return m;
            }

            public override Matrix<double>[] BuildDerivatives(double[] theta)
            {
                var d = new Matrix<double>[T];
                for (int k = 0; k < T; k++)
                {
                    var m = Matrix<double>.Build.Dense(T, T);
                    for (int a = 0; a < T; a++)
                        for (int b = 0; b < T; b++)
                            if (Math.Abs(a - b) == k) m[a, b] = 1;
                    d[k] = m;
                }
                return d;
            }

            public override double[] InitTheta(Matrix<double> s) // mean sample moment per lag
            {
                var theta = new double[T];
                for (int k = 0; k < T; k++)
                {
                    double sum = 0;
                    int m = 0;
                    // Lag k has T−k cells on the upper diagonal. For T = 3 and k = 1, θ₁ is the
                    // mean of s[0,1] and s[1,2].
                    for (int a = 0; a + k < T; a++) { sum += s[a, a + k]; m++; }
                    theta[k] = m > 0 ? sum / m : 0;
                }
                return theta;
            }
        }

        // AR(1): θ = [σ², ρ], σ[a,b] = σ²·ρ^{|a−b|}.
        private sealed class Ar1 : CovarianceModel
        {
            public Ar1(int t) : base(t) { }

            public override int NParams => 2;

            public override Matrix<double> BuildR(double[] theta)
            {
                double sigma2 = theta[0], rho = theta[1];
                var m = Matrix<double>.Build.Dense(T, T);
                for (int a = 0; a < T; a++)
                    for (int b = 0; b < T; b++)
                        m[a, b] = sigma2 * Math.Pow(rho, Math.Abs(a - b));
                return m;
            }

            public override Matrix<double>[] BuildDerivatives(double[] theta)
            {
                double sigma2 = theta[0], rho = theta[1];
                var d0 = Matrix<double>.Build.Dense(T, T);
                var d1 = Matrix<double>.Build.Dense(T, T);
                for (int a = 0; a < T; a++)
                    for (int b = 0; b < T; b++)
                    {
                        int k = Math.Abs(a - b);
                        d0[a, b] = Math.Pow(rho, k);
                        // The k == 0 branch avoids Math.Pow(0, −1), which is infinite, and
                        // multiplying it by zero would give NaN when ρ = 0.
                        d1[a, b] = k == 0 ? 0 : sigma2 * k * Math.Pow(rho, k - 1);
                    }
                return [d0, d1];
            }

            public override double[] InitTheta(Matrix<double> s) // var from diag mean, ρ from off-diag mean
            {
                double v = 0;
                for (int k = 0; k < T; k++) v += s[k, k];
                v /= T;
                double num = 0, den = 0;
                for (int a = 0; a + 1 < T; a++)
                {
                    num += s[a, a + 1];
                    // The 1e-12 floor keeps the square root real and nonzero when a variance
                    // product is zero or negative.
                    den += Math.Sqrt(Math.Max(s[a, a] * s[a + 1, a + 1], 1e-12));
                }
                // ρ is the ratio of summed lag-1 covariances to summed standard-deviation
                // products. With variances 4 and 9 and covariance 3, ρ = 3/6 = 0.5; it is then
                // clamped to [−0.9, 0.9].
                double rho = den > 0 ? num / den : 0;
                rho = Math.Max(-0.9, Math.Min(0.9, rho));
                return [v, rho];
            }
        }
    }
}
