using System.Diagnostics;

using MathNet.Numerics.LinearAlgebra;

using Dortetro.Analysis.Regression;

using ObtaRen.Core.Design;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Simulation;

/// <summary>
/// Monte-Carlo power estimation for coefficient significance. Simulates many datasets under an assumed
/// true model (<see cref="ResponseSimulator"/>), fits each against the user's candidate <em>fit</em>
/// model, and reports the fraction of replications in which each term is significant (t-test at
/// <c>alpha</c>). In DoE this is sample sizing — the number of runs needed to detect a given effect with a
/// given confidence.
/// </summary>
public static class PowerSimulator
{
    /// <summary>Estimate per-term detection power by Monte-Carlo over <paramref name="replications"/> simulated datasets.</summary>
    public static PowerResult EstimatePower(
        DesignMatrix design,
        PolynomialModel trueModel,
        ModelSpec fitModel,
        double noiseSd,
        double alpha,
        int replications,
        int seed)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(trueModel);
        ArgumentNullException.ThrowIfNull(fitModel);
        if (replications < 1)
        {
            throw new ArgumentException("replications must be at least 1.", nameof(replications));
        }
        // Written as a negated range pattern, so NaN is rejected as well.
        if (alpha is not (> 0 and < 1))
        {
            throw new ArgumentException("alpha must be in (0, 1).", nameof(alpha));
        }

        int runs = design.RunCount;
        int p = fitModel.ParameterCount;
        // At least one residual degree of freedom is needed for the MSE and the t-tests.
        int dfError = runs - p;
        if (dfError < 1)
        {
            throw new ArgumentException(
                $"The design has {runs} runs but the fitted model needs {p} parameters; " +
                "at least one residual degree of freedom is required.");
        }

        // Model matrix, (X'X)^-1 and (X'X)^-1 X' are fixed for the design, so they are computed once
        // outside the replication loop.
        Matrix<double> X = Matrix<double>.Build.Dense(runs, p);
        double[] coded = new double[design.FactorCount];
        for (int i = 0; i < runs; i++)
        {
            for (int j = 0; j < design.FactorCount; j++)
            {
                coded[j] = design.Coded[i, j];
            }
            double[] expanded = fitModel.Expand(coded);
            for (int k = 0; k < p; k++)
            {
                X[i, k] = expanded[k];
            }
        }

        Matrix<double> xtx = X.Transpose() * X;
        double condition = xtx.Svd(false).ConditionNumber;
        // Negated comparison so a NaN condition number is also treated as ill-conditioned.
        if (!(condition <= 1e10))
        {
            string reason =
                $"The design is singular or ill-conditioned for the fitted model " +
                $"(cond(X'X) = {condition:0.###E+0}); power cannot be estimated. " +
                "Add runs or remove aliased model terms.";
            Trace.TraceWarning("PowerSimulator: {0}", reason);
            // Every power cell would be NaN: return early instead of running the replications.
            List<TermPower> blocked = new();
            foreach (string blockedLabel in TermLabels(design, fitModel))
            {
                blocked.Add(new TermPower(blockedLabel, double.NaN));
            }
            // Reason is set only on this early-return path; the normal path passes null.
            return new PowerResult(replications, alpha, blocked, reason);
        }

        Matrix<double> xtxInverse = xtx.Inverse();
        Matrix<double> xInvXt = xtxInverse * X.Transpose();

        int[] detected = new int[p];
        for (int rep = 0; rep < replications; rep++)
        {
            SimulatedData simulated = ResponseSimulator.Simulate(
                design,
                [new SimulatedResponseSpec("y", trueModel, noiseSd)],
                seed + rep);

            Vector<double> y = Vector<double>.Build.Dense(runs);
            for (int i = 0; i < runs; i++)
            {
                y[i] = simulated.Values[i, 0];
            }

            // Ordinary least squares through the precomputed (X'X)^-1 X', so each replication
            // costs only matrix–vector products.
            Vector<double> coefficients = xInvXt * y;
            Vector<double> residuals = y - X * coefficients;
            double mse = residuals.DotProduct(residuals) / dfError;

            CoefficientInferenceResult inference = CoefficientInferenceHelper.ComputeAll(
                coefficients.ToArray(),
                xtxInverse,
                mse,
                alpha,
                dfError);

            for (int j = 0; j < p; j++)
            {
                if (inference.PValues[j] < alpha)
                {
                    detected[j]++;
                }
            }
        }

        // The intercept column's detection count is not reported; term labels line up with the
        // coefficients that follow it.
        int termOffset = fitModel.HasIntercept ? 1 : 0;
        IReadOnlyList<string> labels = TermLabels(design, fitModel);
        List<TermPower> power = new(labels.Count);
        for (int i = 0; i < labels.Count; i++)
        {
            // Example: 83 detections in 100 replications gives power 0.83.
            power.Add(new TermPower(labels[i], detected[termOffset + i] / (double)replications));
        }

        return new PowerResult(replications, alpha, power, FailureReason: null);
    }

    /// <summary>Human-readable fitted-term labels, aligned with <see cref="ModelSpec.ToEngineTermStrings"/>.</summary>
    private static IReadOnlyList<string> TermLabels(DesignMatrix design, ModelSpec fitModel)
    {
        string[] names = new string[design.FactorCount];
        for (int i = 0; i < design.FactorCount; i++)
        {
            names[i] = design.Factors[i].Name;
        }
        return fitModel.ToEngineTermStrings(names);
    }
}
