using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Dortetro.Analysis.Regression;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>Fits a polynomial (RSM) model by least squares and produces coefficient, ANOVA and diagnostics results.</summary>
public static class RsmAnalyzer
{
    /// <summary>Condition number above which <see cref="RidgeMode.Auto"/> switches to ridge regression.</summary>
    public const double ConditionThreshold = 1e10;

    /// <summary>Least-squares coefficients for a full-rank design matrix, with an optional intercept.</summary>
    private static Vector<double> SolveCoefficients(Matrix<double> x, Vector<double> y, bool hasIntercept)
    {
        // Copies the non-intercept columns into jagged rows, because OrdinaryLeastSquares adds its
        // own intercept when UseIntercept is set; column 0 is assumed to be the ones column
        // whenever hasIntercept is true.
        int n = x.RowCount, p = x.ColumnCount;
        int start = hasIntercept ? 1 : 0;
        var predictors = new double[n][];
        for (int i = 0; i < n; i++)
        {
            predictors[i] = new double[p - start];
            for (int j = start; j < p; j++)
                predictors[i][j - start] = x[i, j];
        }

        // Plain OLS path, used only when ridge is off; the ridge path solves the normal equations
        // through the Cholesky factor instead.
        var regression = new OrdinaryLeastSquares { UseIntercept = hasIntercept }.Learn(predictors, y.ToArray());
        var beta = Vector<double>.Build.Dense(p);
        if (hasIntercept)
            beta[0] = regression.Intercept;
        // Weights are indexed from zero over the predictor columns, so weight j − start maps back
        // to model column j.
        for (int j = start; j < p; j++)
            beta[j] = regression.Weights[j - start];
        return beta;
    }

    /// <summary>True when the constant vector lies within the column span of <c>x</c> (i.e. a DC offset is still expressible without an intercept).</summary>
    private static bool ConstantInModelSpan(Matrix<double> x, Matrix<double> xtxInv, Matrix<double> xt)
    {
        int n = x.RowCount;
        var ones = Vector<double>.Build.Dense(n, 1.0);
        // Projects the ones vector onto the column span of x via the hat matrix X(X'X)⁻¹X'; a
        // residual near zero means a constant is expressible.
        var projected = x * (xtxInv * (xt * ones));
        double sse = 0.0;
        for (int i = 0; i < n; i++)
        {
            double diff = 1.0 - projected[i];
            sse += diff * diff;
        }
        // RMS deviation below 1e-4 counts as "in span", which absorbs rounding from the inverse;
        // under ridge the inverse is shrunk, so the projection is slightly biased.
        return Math.Sqrt(sse / n) < 1e-4;
    }

    /// <summary>Fits a model to a coded design matrix and a response vector, returning the full result bundle. <paramref name="ridge"/> sets the ridge policy (see <see cref="RidgeMode"/>).</summary>
    /// <param name="design">Coded design matrix providing the design rows and factor ordering.</param>
    /// <param name="response">Observed response values, one per design row.</param>
    /// <param name="model">Model specification determining which effects are included.</param>
    /// <param name="alpha">Significance level used for confidence intervals.</param>
    /// <param name="ridge">Controls whether to add ridge regularisation when X^T*X is near-singular.</param>
    /// <param name="ridgeLambda">Ridge penalty used when ridge regularisation is applied; pass <see langword="null"/> to use an automatic value.</param>
    public static RsmModelFit Fit(DesignMatrix design, IReadOnlyList<double> response, ModelSpec model,
        double alpha = 0.05, RidgeMode ridge = RidgeMode.Auto, double? ridgeLambda = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(model);

        // Copies the coded grid into jagged rows so the shared core routine works for both
        // overloads.
        var codedRows = new double[design.RunCount][];
        for (int i = 0; i < design.RunCount; i++)
        {
            codedRows[i] = new double[design.FactorCount];
            for (int f = 0; f < design.FactorCount; f++)
                codedRows[i][f] = design.Coded[i, f];
        }

        var factorNames = new string[design.FactorCount];
        for (int f = 0; f < design.FactorCount; f++)
            factorNames[f] = design.Factors[f].Name;

        // Categorical expansion needs the factor metadata.
        return Fit(codedRows, response, new ModelMatrixEncoder(model, design.Factors), factorNames, alpha, ridge, ridgeLambda);
    }

    /// <inheritdoc cref="Fit(DesignMatrix, IReadOnlyList{double}, ModelSpec, double, RidgeMode, double?)" />
    public static RsmModelFit Fit(IReadOnlyList<double[]> codedRows, IReadOnlyList<double> response, ModelSpec model,
        IReadOnlyList<string> factorNames, double alpha = 0.05, RidgeMode ridge = RidgeMode.Auto, double? ridgeLambda = null)
        => Fit(codedRows, response, new ModelMatrixEncoder(model, null), factorNames, alpha, ridge, ridgeLambda);

    /// <summary>Core fitting routine shared by all public overloads. Builds the model matrix, solves for coefficients, then computes inference statistics.</summary>
    /// <param name="codedRows">Factor settings in coded units (e.g. [-1, +1]), one inner array per design row.</param>
    /// <param name="response">Observed response values, one per run.</param>
    /// <param name="encoder">Model-matrix encoder expanding coded rows into model columns.</param>
    /// <param name="factorNames">Factor names used to label model-matrix columns in the output.</param>
    /// <param name="alpha">Significance level for confidence intervals.</param>
    /// <param name="ridge">Ridge regularisation policy.</param>
    /// <param name="ridgeLambda">Ridge penalty used when ridge regularisation is applied; <see langword="null"/> selects automatically.</param>
    public static RsmModelFit Fit(IReadOnlyList<double[]> codedRows, IReadOnlyList<double> response, ModelMatrixEncoder encoder,
        IReadOnlyList<string> factorNames, double alpha = 0.05, RidgeMode ridge = RidgeMode.Auto, double? ridgeLambda = null)
    {
        // p counts every model column, including the intercept and each dummy column of a
        // categorical factor.
        int n = codedRows.Count;
        int p = encoder.ParameterCount;
        if (response.Count != n)
            throw new ArgumentException($"Response length {response.Count} != {n} runs.");
        // n == p is accepted here and leaves zero residual df, which later yields NaN MSE and NaN
        // inference; the split-plot fit rejects n == p.
        if (n < p)
            throw new ArgumentException($"Need more runs ({n}) than parameters ({p}) to fit the model.");

        var x = Matrix<double>.Build.Dense(n, p);
        var y = Vector<double>.Build.Dense(n);
        for (int i = 0; i < n; i++)
        {
            double[] row = encoder.Expand(codedRows[i]);
            for (int j = 0; j < p; j++)
                x[i, j] = row[j];
            y[i] = response[i];
        }

        var xt = x.Transpose();
        var xtx = xt * x;

        // Near-collinear model terms (e.g. a quadratic next to a full factorial) leave the design
        // matrix barely full rank: X^T*X then carries a tiny eigenvalue and its inverse explodes,
        // while the fit itself stays sane. Detect it via the condition number and, under the Auto
        // policy, only then switch to ridge regression — clean designs keep the textbook OLS estimates.
        bool hasIntercept = encoder.Model.HasIntercept;
        // Condition number of X'X is the square of that of X, so 1e10 on X'X corresponds to about
        // 1e5 on X.
        double conditionNumber = xtx.Svd(false).ConditionNumber;
        bool useRidge = ridge switch
        {
            RidgeMode.Always => true,
            RidgeMode.Off => false,
            _ => !(conditionNumber <= ConditionThreshold),
        };
        // Default penalty is 1e-6 of the mean diagonal of X'X; for example a trace of 400 over n =
        // 20 runs gives λ = 2e-5.
        double lambda = useRidge ? (ridgeLambda ?? xtx.Trace() / n * 1e-6) : 0.0;
        Cholesky<double> chol;
        try
        {
            chol = (useRidge ? xtx + lambda * Matrix<double>.Build.DenseIdentity(p) : xtx).Cholesky();
        }
        catch (ArgumentException) when (ridge == RidgeMode.Auto && !useRidge)
        {
            useRidge = true;
            lambda = ridgeLambda ?? xtx.Trace() / n * 1e-6;
            chol = (xtx + lambda * Matrix<double>.Build.DenseIdentity(p)).Cholesky();
        }
        // xtxInv is taken from the same factor as beta, so under ridge the inverse is (X'X + λI)⁻¹
        // and the standard errors are ridge-based.
        var beta = useRidge ? chol.Solve(xt * y) : SolveCoefficients(x, y, hasIntercept);
        var xtxInv = chol.Solve(Matrix<double>.Build.DenseIdentity(p));

        var fitted = (x * beta).ToArray();
        var resid = new double[n];
        double sse = 0.0, ybar = y.Sum() / n, sst = 0.0;
        for (int i = 0; i < n; i++)
        {
            resid[i] = y[i] - fitted[i];
            sse += resid[i] * resid[i];
            double d = y[i] - ybar;
            sst += d * d;
        }

        int dfResid = n - p;
        // With no residual df MSE is NaN, and RMSE, the coefficient tables and the F-test become
        // NaN with it.
        double mse = dfResid > 0 ? sse / dfResid : double.NaN;
        double rmse = Math.Sqrt(mse);

        // Is a constant still representable by the model? With an intercept it is trivially; otherwise
        // only when the columns happen to span the ones vector (a complete factorial). It decides whether
        // R² and the overall F-test are measured about zero (fall-back) or about the sample mean.
        bool constIn = hasIntercept || ConstantInModelSpan(x, xtxInv, xt);
        // Without a constant in the span, the mean-centred SST would not bound SSE, and R² could
        // turn negative.
        if (!constIn)
        {
            // Measure the regression about zero (no-intercept SST).
            sst = 0.0;
            for (int i = 0; i < n; i++)
                sst += y[i] * y[i];
        }

        // One model df and one total df are spent on the mean only when a constant is
        // representable.
        int dfModel = constIn ? p - 1 : p;
        int dfTotal = constIn ? n - 1 : n;

        double ssr = sst - sse;
        double r2 = sst > 0 ? 1.0 - sse / sst : 0.0;
        // For example SSE 4 on 6 df and SST 40 on 9 df gives 1 − (4/6)/(40/9) = 0.85.
        double r2Adj = sst > 0 && dfResid > 0 ? 1.0 - (sse / dfResid) / (sst / dfTotal) : 0.0;
        var (fValue, fProb) = FTest(ssr, dfModel, sse, dfResid);

        // Delegate to Dortetro for coefficient inference (SEs, t-stats, p-values, CIs);
        // NaN-filled results when dfResid <= 0
        var ci = dfResid > 0
            ? Dortetro.Analysis.Regression.CoefficientInferenceHelper.ComputeAll(beta.ToArray(), xtxInv, mse, alpha, dfResid)
            : new Dortetro.Analysis.Regression.CoefficientInferenceResult
            {
                StandardErrors = Enumerable.Repeat(double.NaN, p).ToArray(),
                TStatistics = Enumerable.Repeat(double.NaN, p).ToArray(),
                PValues = Enumerable.Repeat(double.NaN, p).ToArray(),
                ConfidenceIntervals = Enumerable.Repeat((double.NaN, double.NaN), p).ToArray()
            };

        var labels = encoder.Labels(factorNames);
        var terms = new List<RsmCoefficient>(p);
        for (int j = 0; j < p; j++)
            terms.Add(new RsmCoefficient(labels[j], beta[j], ci.StandardErrors[j], ci.TStatistics[j], ci.PValues[j],
                ci.ConfidenceIntervals[j].Item1, ci.ConfidenceIntervals[j].Item2));

        // Delegate to Dortetro for diagnostics (leverage, standardized residuals, Cook's D, DFFITS)
        var leverage = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeLeverage(x, xtxInv, n);
        var standardized = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeStandardizedResiduals(resid, leverage, mse, n);
        var cook = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeCooksDistance(resid, leverage, mse, p, n);
        var dffits = Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeDFFITS(standardized, leverage, n);
        var diagnostics = new RsmDiagnostics(fitted, resid, leverage, standardized, cook, dffits);

        // Predicted R² from the PRESS residuals e_i / (1 − h_ii).
        double ss = 0.0;
        for (int i = 0; i < n; i++)
        {
            double pv = 1.0 - leverage[i];
            // Runs with leverage near 1 are left out of PRESS, because e/(1−h) would blow up;
            // predicted R² is then optimistic for those runs.
            if (pv > 1e-12)
            {
                double t = resid[i] / pv;
                ss += t * t;
            }
        }
        double r2g = sst > 0 ? 1.0 - ss / sst : 0.0;

        return new RsmModelFit(encoder, beta.ToArray(), xtxInv, mse, dfResid, alpha, terms,
            new RsmAnova(ssr, dfModel, sse, dfResid, sst, dfTotal, fValue, fProb),
            r2, r2Adj, r2g, rmse,
            Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeAIC(sse, n, p),
            Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeBIC(sse, n, p),
            Dortetro.Analysis.Regression.RegressionDiagnosticsHelper.ComputeAICc(sse, n, p),
            diagnostics, conditionNumber, useRidge, lambda);
    }

    /// <summary>Overall (full-model) F-test comparing the model sum of squares against the residual mean square. Returns <see cref="double.NaN"/> values when the test is not computable.</summary>
    /// <param name="ssr">Regression sum of squares (model SS).</param>
    /// <param name="dfr">Regression degrees of freedom.</param>
    /// <param name="sse">Residual sum of squares (error SS).</param>
    /// <param name="dfe">Residual degrees of freedom (n − p).</param>
    private static (double fValue, double prob) FTest(double ssr, int dfr, double sse, int dfe)
    {
        // A zero SSE (exact fit) would divide by zero, so the test is reported as not computable.
        if (dfr < 1 || dfe < 1 || sse <= 0)
            return (double.NaN, double.NaN);
        double f = ssr / dfr / (sse / dfe);
        // Upper-tail probability of the F statistic.
        var prob = 1.0 - new FisherSnedecor(dfr, dfe).CumulativeDistribution(f);
        return (f, prob);
    }
}
