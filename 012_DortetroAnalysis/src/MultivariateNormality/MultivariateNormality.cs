/*
 * Tests whether a sample of rows (observations) and columns (variables) looks jointly normal,
 * returning null instead of a result when the sample is too small or degenerate. MardiaTest
 * centres the data, inverts the divisor-n covariance matrix and builds skewness and kurtosis from
 * Mahalanobis cross-products between rows, then tests them against chi-squared and normal
 * references. RoystonMvTest runs ShapiroWilkComputation on each column, turns each W into a
 * squared normal score, and pools the scores with a chi-squared whose degrees of freedom shrink as
 * the columns correlate. Both classes are stateless.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.MultivariateNormality;

public static class MardiaTest
{
    public sealed record MardiaResult(
        int N,
        int Dimensions,
        double SkewnessStatistic,
        double SkewnessChiSquared,
        int SkewnessDegreesOfFreedom,
        double SkewnessPValue,
        double KurtosisStatistic,
        double KurtosisStandardisedZ,
        double KurtosisPValue);

    /// <summary>
    /// The first row's width sets p, so every row needs at least p entries. It needs at least four
    /// rows and n ≥ p + 2, so p = 3 needs five rows.
    /// </summary>
    public static MardiaResult? Compute(double[][] data)
    {
        if (data == null || data.Length < 4)
        {
            return null;
        }

        int n = data.Length;
        int p = data[0].Length;

        if (p < 1 || n < p + 2)
        {
            return null;
        }

        double[] means = new double[p];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < p; j++)
            {
                means[j] += data[i][j];
            }
        }

        for (int j = 0; j < p; j++)
        {
            means[j] /= n;
        }

        // Only the upper triangle is accumulated, and each off-diagonal product is mirrored, so
        // the matrix stays exactly symmetric.
        double[,] covarianceSum = new double[p, p];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < p; j++)
            {
                for (int k = j; k < p; k++)
                {
                    double cross = (data[i][j] - means[j]) * (data[i][k] - means[k]);
                    covarianceSum[j, k] += cross;
                    if (j != k)
                    {
                        covarianceSum[k, j] += cross;
                    }
                }
            }
        }

        // Dividing by n rather than n − 1 gives the covariance that the b1p and b2p formulas below
        // are built on.
        for (int j = 0; j < p; j++)
        {
            for (int k = 0; k < p; k++)
            {
                covarianceSum[j, k] /= n;
            }
        }

        Matrix<double> s;
        Matrix<double> sInverse;
        try
        {
            s = Matrix<double>.Build.DenseOfArray(covarianceSum);
            // The matrix counts as singular when |det| is tiny next to the product of its
            // variances; variances 4 and 9 give a cut-off of 3.6e-14. Any exception while building
            // or inverting also returns null.
            if (Math.Abs(s.Determinant()) <= 1e-15 * s.Diagonal().Aggregate(1.0, (a, v) => a * v))
            {
                return null;
            }
            sInverse = s.Inverse();
        }
        catch
        {
            return null;
        }

        double[][] d = new double[n][];
        for (int i = 0; i < n; i++)
        {
            d[i] = new double[p];
            for (int k = 0; k < p; k++)
            {
                d[i][k] = data[i][k] - means[k];
            }
        }

        // z[i] is S⁻¹ times centred row i, so d[i]·z[m] below is the Mahalanobis cross-product
        // between rows i and m.
        double[][] z = new double[n][];
        for (int i = 0; i < n; i++)
        {
            double[] tmp = new double[p];
            for (int j = 0; j < p; j++)
            {
                double sum = 0.0;
                for (int k = 0; k < p; k++)
                {
                    sum += sInverse[j, k] * d[i][k];
                }

                tmp[j] = sum;
            }

            z[i] = tmp;
        }

        double sum3 = 0.0;
        double sum4 = 0.0;
        // This O(n²p) loop feeds both statistics. The i = i term is row i's squared Mahalanobis
        // distance, which goes to kurtosis. Every ordered pair, including i = m, adds its cube to
        // skewness.
        for (int i = 0; i < n; i++)
        {
            double sum3Row = 0.0;
            for (int j = 0; j < p; j++)
            {
                sum3Row += d[i][j] * z[i][j];
            }

            sum4 += sum3Row * sum3Row;

            for (int m = 0; m < n; m++)
            {
                double cross = 0.0;
                for (int j = 0; j < p; j++)
                {
                    cross += d[i][j] * z[m][j];
                }

                sum3 += cross * cross * cross;
            }
        }

        double b1p = sum3 / ((double)n * n);
        double b2p = sum4 / n;

        // Clamping at zero keeps rounding error from producing a negative statistic. With p = 2
        // the chi-squared has 2·3·4/6 = 4 degrees of freedom.
        double skewnessStatistic = Math.Max(0.0, n / 6.0 * b1p);
        int skewnessDf = p * (p + 1) * (p + 2) / 6;
        double skewnessP = 1.0 - ChiSquared.CDF(skewnessDf, skewnessStatistic);

        // The reference mean and spread for b2p are p(p + 2) and sqrt(8p(p + 2)/n). For p = 2 and
        // n = 50 these are 8 and sqrt(64/50) ≈ 1.13.
        double kurtosisExpected = p * (p + 2.0);
        double kurtosisSd = Math.Sqrt(8.0 * p * (p + 2.0) / n);
        double zStatistic = (b2p - kurtosisExpected) / kurtosisSd;
        double kurtosisP = PValueHelpers.TwoSidedNormal(zStatistic);

        return new MardiaResult(n, p, b1p, skewnessStatistic, skewnessDf, skewnessP, b2p, zStatistic, kurtosisP);
    }
}

public static class RoystonMvTest
{
    public sealed record RoystonResult(
        int N,
        int Dimensions,
        double HStatistic,
        double EquivalentDegreesOfFreedom,
        double MeanInterVariableCorrelation,
        double PValue);

    /// <summary>
    /// It needs at least 12 rows and two columns, and the first row's width sets p.
    /// </summary>
    public static RoystonResult? Compute(double[][] data)
    {
        if (data == null || data.Length < 12)
        {
            return null;
        }

        int n = data.Length;
        int p = data[0].Length;
        if (p < 2)
        {
            return null;
        }

        // Polynomials in ln n give the location and scale used to standardise log(1 − W) for each
        // column.
        double meanLogN = Math.Log(n);
        double sigmaMean = -1.5861 - 0.31082 * meanLogN - 0.083751 * meanLogN * meanLogN
                           + 0.0038915 * meanLogN * meanLogN * meanLogN;
        double sigmaSd = Math.Exp(-0.4803 - 0.082676 * meanLogN + 0.0030302 * meanLogN * meanLogN);
        if (sigmaSd <= 0.0)
        {
            return null;
        }

        double[] invNormalScores = new double[p];
        for (int k = 0; k < p; k++)
        {
            double[] column = new double[n];
            for (int i = 0; i < n; i++)
            {
                column[i] = data[i][k];
            }

            double wStatistic;
            try
            {
                ShapiroWilkComputation.ShapiroWilkOutput sw = ShapiroWilkComputation.Compute(column);
                wStatistic = sw.W;
            }
            catch
            {
                return null;
            }

            // W must lie strictly inside (0, 1) because log(1 − W) is taken next.
            if (wStatistic <= 0.0 || wStatistic >= 1.0)
            {
                return null;
            }

            double transformedStatistic = (Math.Log(1.0 - wStatistic) - sigmaMean) / sigmaSd;
            // Half the normal CDF at −z is clamped away from 0 and 1, where InvCDF would be
            // infinite, then mapped back to a normal quantile and squared.
            double tailProbability = 0.5 * Normal.CDF(0.0, 1.0, -transformedStatistic);
            if (tailProbability <= 1e-15)
            {
                tailProbability = 1e-15;
            }

            if (tailProbability >= 0.999999999999999)
            {
                tailProbability = 0.999999999999999;
            }

            double standardNormal = Normal.InvCDF(0.0, 1.0, tailProbability);
            invNormalScores[k] = standardNormal * standardNormal;
        }

        double[] means = new double[p];
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < p; k++)
            {
                means[k] += data[i][k];
            }
        }

        for (int k = 0; k < p; k++)
        {
            means[k] /= n;
        }

        double[] standardDeviations = new double[p];
        for (int i = 0; i < n; i++)
        {
            for (int k = 0; k < p; k++)
            {
                double residual = data[i][k] - means[k];
                standardDeviations[k] += residual * residual;
            }
        }

        for (int k = 0; k < p; k++)
        {
            // Standard deviations use n − 1. A constant column returns null because its
            // correlations would divide by zero.
            standardDeviations[k] = Math.Sqrt(standardDeviations[k] / (n - 1));
            if (standardDeviations[k] <= 0.0)
            {
                return null;
            }
        }

        // The absolute correlation of each unordered column pair is averaged.
        double correlationSum = 0.0;
        int pairCount = 0;
        for (int k1 = 0; k1 < p; k1++)
        {
            for (int k2 = k1 + 1; k2 < p; k2++)
            {
                double cov = 0.0;
                for (int i = 0; i < n; i++)
                {
                    cov += (data[i][k1] - means[k1]) * (data[i][k2] - means[k2]);
                }

                cov /= n - 1;
                double correlation = cov / (standardDeviations[k1] * standardDeviations[k2]);
                correlationSum += Math.Abs(correlation);
                pairCount++;
            }
        }

        double meanRho = pairCount > 0 ? correlationSum / pairCount : 0.0;
        // Equivalent degrees of freedom fall from p toward 1 as the columns correlate: p = 3 with
        // mean |r| = 0.5 gives 3 / (1 + 2·0.5) = 1.5.
        double equivalentDf = p / (1.0 + (p - 1) * meanRho);
        double invNormalSum = 0.0;
        for (int k = 0; k < p; k++)
        {
            invNormalSum += invNormalScores[k];
        }

        // H scales the summed squared scores by e/p. Its upper-tail chi-squared probability on e
        // degrees of freedom is the p-value.
        double hStatistic = equivalentDf / p * invNormalSum;
        double pValue = 1.0 - ChiSquared.CDF(equivalentDf, hStatistic);

        return new RoystonResult(n, p, hStatistic, equivalentDf, meanRho, pValue);
    }
}
