using Dortetro.Analysis.LinearMixedModel;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class LmmSolverTests
{
    [Fact]
    public void FitREML_BalancedOneWayRandomEffects_MatchesAnovaEstimators()
    {
        // Three groups of two: (1,3), (4,6), (8,10). By hand: MSW = 6/3 = 2,
        // MSB = 2·[(2-16/3)² + (5-16/3)² + (9-16/3)²]/2 = 74/3; REML (balanced, positive) equals the
        // ANOVA estimators σe² = MSW = 2, σu² = (MSB - MSW)/2 = 34/3, and β = grand mean 16/3.
        double[] y = { 1, 3, 4, 6, 8, 10 };
        var x = Matrix<double>.Build.Dense(6, 1, 1.0);
        var z = Matrix<double>.Build.Dense(6, 3);
        for (int i = 0; i < 6; i++) z[i, i / 2] = 1.0;

        var fit = LmmSolver.FitREML(x, new List<Matrix<double>> { z }, Vector<double>.Build.DenseOfArray(y));

        Assert.True(fit.Converged);
        Assert.Equal(16.0 / 3, fit.Beta[0], 6);
        Assert.Equal(2.0, fit.ResidualVariance, 2);
        Assert.Equal(34.0 / 3, fit.VarianceComponents[0], 2);
    }
}
