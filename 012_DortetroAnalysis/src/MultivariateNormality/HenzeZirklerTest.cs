/*
 * Tests whether the rows of a jagged array (observations over its columns) look multivariate
 * normal, using the Henze–Zirkler statistic. Compute centres the data, builds the covariance with
 * divisor n and inverts it. The inverse gives squared Mahalanobis distances of each row from the
 * mean and between every pair of rows, and these feed a sum that grows as the data depart from
 * normality. A lognormal fitted to the statistic's mean and variance gives the upper-tail p-value,
 * and null marks the cases it cannot evaluate.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.MultivariateNormality;

public static class HenzeZirklerTest
{
    public sealed record HenzeZirklerResult(
        int    N,
        int    Dimensions,
        double Beta,
        double HZStatistic,
        double LogNormalMu,
        double LogNormalSigma,
        double PValue
    );

    // Returns null when the covariance matrix is singular.
    public static HenzeZirklerResult? Compute(double[][] data)
    {
        if (data is null || data.Length < 4) return null;
        int n = data.Length;
        int p = data[0].Length;
        // At least p+2 rows are needed, and the check above already requires four, so p=3 needs n
        // ≥ 5. The row length is read from the first row only.
        if (p < 1 || n < p + 2) return null;

        // Calculate Mean Vector
        var mean = new double[p];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < p; j++)
                mean[j] += data[i][j];
        for (int j = 0; j < p; j++) mean[j] /= n;

        // Covariance
        var cov = new double[p, p];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < p; j++)
                for (int k = j; k < p; k++)
                {
                    double v = (data[i][j] - mean[j]) * (data[i][k] - mean[k]);
                    cov[j, k] += v;
                    if (j != k) cov[k, j] += v;
                }
        for (int j = 0; j < p; j++)
            for (int k = 0; k < p; k++)
                cov[j, k] /= n;

        Matrix<double> invCov;
        try 
        {
            var S = Matrix<double>.Build.DenseOfArray(cov);
            // The matrix counts as singular when |det| is at most 1e-15 times the product of its
            // diagonal; diagonal variances 2 and 3 give a cutoff of 6e-15.
            if (Math.Abs(S.Determinant()) <= 1e-15 * S.Diagonal().Aggregate(1.0, (a, v) => a * v)) return null;
            invCov = S.Inverse();
        }
        catch
        {
            return null;
        }
        
        // Henze-Zirkler standard calculation
        double pw = 1.0 / (p + 4);
        // This is the smoothing parameter: for p=2 and n=16 it is 0.7071 · 1.25^(1/6) · 16^(1/6) ≈
        // 1.165.
        double beta = (1.0 / Math.Sqrt(2.0)) * Math.Pow((2.0 * p + 1.0) / 4.0, pw) * Math.Pow(n, pw);
        
        double beta2 = beta * beta;
        double beta4 = beta2 * beta2;
        double beta8 = beta4 * beta4;

        var Y = new double[n][];
        for (int i = 0; i < n; i++)
        {
            Y[i] = new double[p];
            for (int j = 0; j < p; j++)
                Y[i][j] = data[i][j] - mean[j];
        }

        // Z[i] = S⁻¹·Y[i], so the dot product of Y[i] and Z[i] is row i's squared Mahalanobis
        // distance from the mean.
        var Z = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var zi = new double[p];
            for (int j = 0; j < p; j++)
            {
                double sum = 0;
                for (int k = 0; k < p; k++)
                    sum += invCov[j, k] * Y[i][k];
                zi[j] = sum;
            }
            Z[i] = zi;
        }

        double dSum = 0;
        double innerSum = 0;

        double divTerm1 = 1.0 + 2.0 * beta2;
        double divTerm2 = (1.0 + beta2) * (1.0 + 3.0 * beta2);
        double qh = 1.0 / (1.0 + beta2);

        for (int i = 0; i < n; i++)
        {
            double dot_i = 0;
            for (int j = 0; j < p; j++) dot_i += Y[i][j] * Z[i][j];

            double sum1 = Math.Exp(-beta2 * 0.5 * qh * dot_i);
            innerSum += sum1;

            // All ordered pairs are visited, including i=j, whose zero distance adds exactly 1
            // each; the loops cost O(n²p).
            for (int j = 0; j < n; j++)
            {
                double qdot = 0;
                for (int k = 0; k < p; k++)
                {
                    double dy = Y[i][k] - Y[j][k];
                    qdot += dy * (Z[i][k] - Z[j][k]);
                }
                dSum += Math.Exp(-0.5 * beta2 * qdot);
            }
        }
        
        double D2 = dSum / n;

        double A1 = 2.0 * Math.Pow(1.0 + beta2, -0.5 * p) * innerSum;
        double A2 = n * Math.Pow(1.0 + 2.0 * beta2, -0.5 * p);
        double HZ = D2 - A1 + A2;

        if (HZ <= 0) return null;

        double divTerm1_p = Math.Pow(divTerm1, -0.5 * p);
        double wb = 1.0 - divTerm1_p * (1.0 + p * beta2 / divTerm1 + p * (p + 2.0) * beta4 / (2.0 * divTerm1 * divTerm1));

        double divTerm1_pt = Math.Pow(1.0 + 4.0 * beta2, -0.5 * p);
        double divTerm2_pt = Math.Pow(divTerm2, -0.5 * p);
        double wc = 2.0 * divTerm1_pt + 2.0 * Math.Pow(divTerm1, -p) * (1.0 + 2.0 * p * beta4 / (divTerm1 * divTerm1) + 3.0 * p * (p + 2.0) * beta8 / (4.0 * divTerm1 * divTerm1 * divTerm1 * divTerm1)) - 4.0 * divTerm2_pt * (1.0 + 3.0 * p * beta4 / (2.0 * divTerm2) + p * (p + 2.0) * beta8 / (2.0 * divTerm2 * divTerm2));

        if (wc <= 0 || wb <= 0) return null;

        // The lognormal is fitted by moments, with wb as the statistic's mean and wc as its
        // variance, so sigma² = ln(1 + variance/mean²) and the log-mean is ln(wb) − sigma²/2.
        double mu = wc / (wb * wb);
        double sigma2 = Math.Log(1.0 + mu);
        double mu_ln = Math.Log(wb) - 0.5 * sigma2;
        double sigma_ln = Math.Sqrt(sigma2);

        // Only the upper tail is used: a larger HZ means further from normality and a smaller
        // p-value.
        double pVal = 1.0 - Normal.CDF(mu_ln, sigma_ln, Math.Log(HZ));

        return new HenzeZirklerResult(n, p, beta, HZ, mu_ln, sigma_ln, pVal);
    }
}
