using Dortetro.Analysis;

namespace ObtaRen.Core.Evaluation;

/// <summary>Replication strategy: minimum whole-design runs to reach target power.</summary>
public static class ReplicationPowerCalculator
{
    /// <param name="baseRuns">Run count of the current design.</param>
    /// <param name="modelParameters">Parameters of the model fitted on the design.</param>
    /// <param name="effectSizeF2">Cohen f² effect size.</param>
    public static PowerReplicationResult Compute(int baseRuns, int modelParameters,
        double effectSizeF2, double alpha = 0.05, double targetPower = 0.8,
        int maxReplications = 50)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(baseRuns, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(modelParameters, 2);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(effectSizeF2);

        int df1 = modelParameters - 1;
        PowerReplicationResult? reached = null;
        // A zero or negative maxReplications still tries one replication.
        for (int r = 1; r <= Math.Max(1, maxReplications); r++)
        {
            int runs = baseRuns * r;
            int df2 = runs - modelParameters;
            // Small replication counts can leave no residual degrees of freedom; those are skipped
            // rather than ending the search.
            if (df2 < 1) continue;

            // The noncentrality is f² times the total run count, so each replication raises power;
            // with f² = 0.15 and 24 runs, λ = 3.6.
            double power = StatisticalUtils.FTestPower(df1, df2, effectSizeF2 * runs, alpha);
            var result = new PowerReplicationResult(r, power, runs);
            if (power >= targetPower) return result;
            reached = result;
        }
        // If no count reaches the target, the last computed one is returned; NaN power means no
        // count left any residual degrees of freedom.
        return reached ?? new PowerReplicationResult(1, double.NaN, baseRuns);
    }
}
