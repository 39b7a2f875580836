using Dortetro.Analysis;
using Dortetro.Analysis.Regression;
using MathNet.Numerics.LinearAlgebra;
using Xunit;

namespace ObtaRen.Tests.Analysis;

/// <summary>
/// The helpers ObtaRen.Core calls, on y = [1,3,2,5] at x = [0,1,2,3]. Worked by hand:
/// Sxx = 5, Sxy = 5.5 → slope 1.1, intercept 1.1; residuals -0.1, 0.8, -1.3, 0.6; SSE 2.7, MSE 1.35;
/// (X'X)⁻¹ = [[0.7,-0.3],[-0.3,0.2]]; leverage 1/4 + (x-1.5)²/5 = 0.7, 0.3, 0.3, 0.7.
/// </summary>
public class RegressionHelpersTests
{
    private static readonly double[] X = { 0, 1, 2, 3 };
    private static readonly double[] Y = { 1, 3, 2, 5 };

    [Fact]
    public void OrdinaryLeastSquares_FitsLineAndR2()
    {
        var model = new OrdinaryLeastSquares { UseIntercept = true }.Learn(X.Select(x => new[] { x }).ToArray(), Y);

        Assert.Equal(1.1, model.Intercept, 10);
        Assert.Equal(1.1, model.Weights[0], 10);
        Assert.Equal(4.4, model.Transform(new[] { 3.0 }), 10);
        // SST = 8.75 → R² = 1 - 2.7/8.75
        Assert.Equal(1 - 2.7 / 8.75, model.CoefficientOfDetermination(X.Select(x => new[] { x }).ToArray(), Y), 10);
    }

    [Fact]
    public void Diagnostics_LeverageCooksDistanceDffitsAndInformationCriteria()
    {
        var mX = Matrix<double>.Build.DenseOfRowArrays(X.Select(x => new[] { 1.0, x }).ToArray());
        var xtxInv = (mX.TransposeThisAndMultiply(mX)).Inverse();
        double[] residuals = { -0.1, 0.8, -1.3, 0.6 };

        var h = RegressionDiagnosticsHelper.ComputeLeverage(mX, xtxInv, 4);
        Assert.Equal(new[] { 0.7, 0.3, 0.3, 0.7 }, h.Select(v => Math.Round(v, 10)));

        // r_i = e_i / (s √(1-h_i)); for i = 2: -1.3 / (√1.35 · √0.7)
        var r = RegressionDiagnosticsHelper.ComputeStandardizedResiduals(residuals, h, 1.35, 4);
        Assert.Equal(-1.3 / Math.Sqrt(1.35 * 0.7), r[2], 10);

        // D_i = e² h / (p · MSE · (1-h)²): i = 2 → 1.69·0.3 / (2·1.35·0.49)
        var d = RegressionDiagnosticsHelper.ComputeCooksDistance(residuals, h, 1.35, 2, 4);
        Assert.Equal(0.507 / 1.323, d[2], 10);

        // DFFITS = r √(h/(1-h))
        var dffits = RegressionDiagnosticsHelper.ComputeDFFITS(r, h, 4);
        Assert.Equal(r[0] * Math.Sqrt(0.7 / 0.3), dffits[0], 10);

        // AIC = n ln(SSE/n) + 2k, BIC = n ln(SSE/n) + k ln n, AICc adds 2k(k+1)/(n-k-1)
        Assert.Equal(4 * Math.Log(2.7 / 4) + 4, RegressionDiagnosticsHelper.ComputeAIC(2.7, 4, 2), 10);
        Assert.Equal(4 * Math.Log(2.7 / 4) + 2 * Math.Log(4), RegressionDiagnosticsHelper.ComputeBIC(2.7, 4, 2), 10);
        Assert.Equal(4 * Math.Log(2.7 / 4) + 4 + 12, RegressionDiagnosticsHelper.ComputeAICc(2.7, 4, 2), 10);
    }

    [Fact]
    public void CoefficientInference_StandardErrorsTAndP()
    {
        var xtxInv = Matrix<double>.Build.DenseOfArray(new[,] { { 0.7, -0.3 }, { -0.3, 0.2 } });

        var ci = CoefficientInferenceHelper.ComputeAll(new[] { 1.1, 1.1 }, xtxInv, 1.35, 0.05, 2);

        Assert.Equal(Math.Sqrt(0.945), ci.StandardErrors[0], 10);
        Assert.Equal(Math.Sqrt(0.27), ci.StandardErrors[1], 10);
        double t = 1.1 / Math.Sqrt(0.27);
        Assert.Equal(t, ci.TStatistics[1], 10);
        // Student t with 2 df: two-sided p = 1 - t/√(2+t²)
        Assert.Equal(1 - t / Math.Sqrt(2 + t * t), ci.PValues[1], 8);
        // t(0.975, 2) = 4.302653
        Assert.Equal(4.302653, CoefficientInferenceHelper.ComputeTCritical(0.05, 2), 5);
        Assert.Equal(1.1 - 4.302653 * Math.Sqrt(0.27), ci.ConfidenceIntervals[1].Lower, 4);
    }

    [Fact]
    public void FTestPower_MatchesGPowerAndIsAlphaWithoutEffect()
    {
        // G*Power, one-way ANOVA, 3 groups, f = 0.25, α = .05, N = 159: λ = f²N = 9.9375, power 0.8049
        Assert.Equal(0.8049, StatisticalUtils.FTestPower(2, 156, 9.9375, 0.05), 3);
        Assert.Equal(0.05, StatisticalUtils.FTestPower(2, 156, 0.0, 0.05), 6);
    }
}
