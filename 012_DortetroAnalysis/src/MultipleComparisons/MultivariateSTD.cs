using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;
using System;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons
{
    
    /// <summary>
    /// Integrates the central multivariate t distribution over rectangles by randomized quasi-Monte
    /// Carlo on a lattice rule.
    /// </summary>
    public class MultivariateSTD
    {
        public class CdfResult
        {
            public double[] Values { get; set; }
        }
        public class QmvtResult
        {
            public double Probability { get; set; }
            public double EstimatedError { get; set; }
            public int NumberOfSamples { get; set; }
        }

        public class PermutedCholeskyResult
        {
            public Matrix<double> CholeskyFactor { get; set; }
            public Vector<double> NewLow { get; set; }
            public Vector<double> NewHigh { get; set; }
        }
        public MultivariateSTD() { }

        /// <summary>
        /// Compute the CDF for the central multivariate Student's T distribution using Dunnett's method.
        /// </summary>
        /// <param name="x">Array of quantiles; each gives the symmetric integration box [-x_i, x_i]. If 1D, will broadcast to dim dimensions.</param>
        /// <param name="loc">Location/mean vector (mean of multivariate T)</param>
        /// <param name="shape">Correlation/shape matrix (must be PSD)</param>
        /// <param name="df">Degrees of freedom (non-negative, can be infinite)</param>
        /// <param name="dim">Dimensionality of the distribution</param>
        /// <param name="maxpts">Maximum number of function evaluations (default: 1000 * dim)</param>
        /// <param name="lowerLimit">Array of lower limits for quantiles. If 1D, will broadcast to dim dimensions.</param>
        /// <param name="randomState">Random generator for the QMC shifts; a new one is created if not provided.</param>
        /// <returns>CdfResult containing the computed probabilities</returns>
        /// <exception cref="ArgumentException">Thrown when input dimensions don't match requirements</exception>
        public CdfResult CDF_Dunnet(
            double[] x,
            double[] loc,
            double[,] shape,
            double df,
            int dim,
            int? maxpts = null,
            double[] lowerLimit = null,
            Random randomState = null)
        {
            // Without a supplied generator the results are not reproducible from run to run.
            Random rng = randomState != null? randomState : new Random();
            if (!maxpts.HasValue)
            {
                // Default budget grows with dimension; dim = 3 gives 3000 evaluations.
                maxpts = 1000 * dim;
            }

            //we have to check the limit of the x quantiles. If the length of x is 1, then we have to broadcast the value to dim dimensions
            //and the lower limit to the same dimensions with -inf value.
            x = ProcessQuantiles(x, dim);
            lowerLimit = lowerLimit != null ? ProcessQuantiles(lowerLimit, dim) : null;
            if (lowerLimit == null)
            {
                // With no lower limit every dimension is unbounded below.
                lowerLimit = lowerLimit ?? Enumerable.Repeat(double.NegativeInfinity, x.Length).ToArray();
            }
            //First we shift by loc
            if (loc != null)
            {
                for (int i = 0; i < x.Length; i++)
                {
                    // This modifies the caller's array in place whenever x already had length dim.
                    x[i] -= loc[i];
                    lowerLimit[i] -= loc[i];
                }
            }

            //Calculate qmvt for each xi
            double[] all = new double[x.Length];
            // Each entry i is the probability of the cube [-x_i, x_i]^dim; the box limits do not
            // use lowerLimit.
            for (int i = 0; i < x.Length; i++)
            {
                double[] low= new double[x.Length];
                double[] high= new double[x.Length];
                for(int j=0;j< x.Length; j++)
                {
                    // x[i] has already been shifted by loc, so the lower bound subtracts loc twice.
                    low[j]= loc != null ? -x[i] - 2 * loc[i] : -x[i];
                    high[j]= x[i];
                
                }
                all[i] = this.Qmvt(maxpts.Value, df, shape, low, high, rng).Probability;
            }
            return new CdfResult { Values = all };
        }

        /// <summary>
        /// A length-1 input is broadcast to dim copies; any length other than 1 or dim is rejected.
        /// </summary>
        private double[] ProcessQuantiles(double[] x, int dim)
        {
            if (x.Length == 1)
            {
                var res= new double[dim];
                for (int i = 0; i < dim; i++) { res[i] = x[0]; }
                return res;
                
                
            }
            else if (x.Length == dim)
            {
                return x;
            }
            else
            {
                throw new ArgumentException("Input array length must be either 1 or equal to dimension.");
            }
        }

        /// <summary>
        /// Computes the multivariate student's t distribution using quasi-Monte Carlo integration.
        /// </summary>
        /// <param name="m">Number of function evaluations</param>
        /// <param name="nu">Degrees of freedom</param>
        /// <param name="covar">Covariance matrix</param>
        /// <param name="low">Lower integration limits</param>
        /// <param name="high">Upper integration limits</param>
        /// <param name="rng">Random number generator</param>
        /// <param name="lattice">Lattice type; a CBC lattice is always used</param>
        /// <param name="nBatches">Number of batches for error estimation</param>
        /// <returns>Result containing probability, error estimate, and number of samples</returns>
        public QmvtResult Qmvt(
            int m,
            double nu,
            double[,] covar,
            double[] low,
            double[] high,
            Random rng,
            string lattice = "cbc",
            int nBatches = 10)
        {
            // Transform integration limits for T distribution
            double scale = Math.Max(1, Math.Sqrt(nu));
            var transformedLow = new double[low.Length];
            var transformedHigh = new double[high.Length];

            for (int i = 0; i < low.Length; i++)
            {
                transformedLow[i] = low[i] / scale;
                transformedHigh[i] = high[i] / scale;
            }

            // Get permuted and reordered Cholesky decomposition
            var permutedCholesky = CholeskyPermutation.PerformPermutedCholesky(covar, transformedLow, transformedHigh);
            // d and e are the permuted lower and upper limits that match the Cholesky factor C.
            var C = permutedCholesky.Item1;
            var d = permutedCholesky.Item2;
            var e = permutedCholesky.Item3;
            // Get dimension
            int dim = C.GetLength(1);

            // Initialize variables
            double probability = 0;
            double error = 0;

            // Get QMC lattice
            var latticeResult = CbcLattice.GetLatticeResult(dim, Math.Max(m / nBatches, 1));
            var Q = latticeResult.Q;
            int nQmcSamples = latticeResult.ActualNQmcSamples;
            var I = new double[nQmcSamples];
            for (int i = 0; i < nQmcSamples; i++) { I[i] = i + 1; }

            // Batch processing
            for (int batch = 0; batch < nBatches; batch++)
            {
                var p = new double[nQmcSamples];
                for (int i = 0; i < p.Length; i++) { p[i] = 1; }
                var cRotated = new double[nQmcSamples];
                var v1 = new double[nQmcSamples];
                var v2 = new double[nQmcSamples];
                var errorForOneBatch = new double[nQmcSamples];
                var w = new double[dim, nQmcSamples];
                var xValues = new double[nQmcSamples];
                var absos = new double[nQmcSamples];
                var r = new double[nQmcSamples];

                // Main integration loop
                for (int i = 0; i < dim; i++)
                {
                    // A new random shift for each dimension and batch randomizes the lattice, and
                    // the spread between batches gives the error estimate.
                    double shift = rng.NextDouble();

                    // Calculate x values using lattice points
                    for (int j = 0; j < nQmcSamples; j++)
                    {
                        xValues[j] = Q[i] * I[j] + shift;
                        // Keeps only the fractional part, so each point wraps into [0, 1).
                        xValues[j] -= Math.Floor(xValues[j]);
                        // Folds the point with the baker's transform to |2x - 1|, which improves
                        // lattice convergence for nonperiodic integrands.
                        absos[j] = Math.Abs(2 * xValues[j] - 1);
                    }

                    // Calculate r values
                    if (i == 0)
                    {
                        for (int j = 0; j < nQmcSamples; j++)
                        {
                            if (nu > 0)
                            {
                                
                                // A radial scale from the chi distribution with nu degrees of
                                // freedom; nu <= 0 uses r = 1, which gives the normal limit.
                                r[j]=Math.Sqrt(2 * MathNet.Numerics.SpecialFunctions.GammaLowerRegularizedInv(nu / 2, absos[j]));
                            }
                            else
                            {
                                r[j] = 1;
                            }
                            
                        }
                    }
                    else
                    {
                        // Calculate c values
                        for (int j = 0; j < nQmcSamples; j++)
                        {
                            // Samples the truncated normal for the previous coordinate between its
                            // CDF bounds v1 and v2 from the last step.
                            cRotated[j] = MathNet.Numerics.Distributions.Normal.InvCDF(0,1,v1[j]+absos[j]*v2[j]);
                        }

                        // Update w values
                        for (int j = i; j < dim; j++)
                        {
                            for (int k = 0; k < nQmcSamples; k++)
                            {
                                // Adds this coordinate's contribution to every later row through
                                // column i-1 of the Cholesky factor.
                                w[j, k] = w[j,k] + C[j, i-1] * cRotated[k];
                            }
                        }
                    }
                    var wi = new double[nQmcSamples];
                    for(int j = 0; j < nQmcSamples; j++) { wi[j] = w[i, j]; }


                    // Calculate v1 and v2
                    for (int j = 0; j < nQmcSamples; j++)
                    {
                        v1[j] = 1;
                        v2[j] = 1;
                    }

                    var temp_tmp = new double[nQmcSamples];
                    var temp_tmp2 = new double[nQmcSamples];

                    for (int j = 0; j < nQmcSamples; j++)
                    {
                        temp_tmp[j] = d[i] * r[j] - wi[j];
                        temp_tmp2[j] = e[i] * r[j] - wi[j];
                    }

                    // Below -9 the normal CDF is treated as 0; above +9 the value 1 set just
                    // earlier is kept.
                    foreach (var (i2, dy) in temp_tmp.Index())
                    {
                        if (dy < -9.0)
                            v1[i2] = 0;
                    }

                    foreach (var (i2, dy) in temp_tmp2.Index())
                    {
                        if (dy < -9.0)
                            v2[i2] = 0;
                    }

                    for (int j=0; j< nQmcSamples; j++)
                    {
                        if (Math.Abs(temp_tmp[j]) < 9)
                            v1[j] = Normal.CDF(0,1, temp_tmp[j]);

                        if (Math.Abs(temp_tmp2[j]) < 9)
                            v2[j] = Normal.CDF(0, 1, temp_tmp2[j]);

                        
                    }

                    // Update probability and error
                    for (int j = 0; j < nQmcSamples; j++)
                    {
                        errorForOneBatch[j] = v2[j] - v1[j];
                        v2[j] = errorForOneBatch[j];
                        // The sample weight is the product of the conditional box probabilities
                        // over all dimensions.
                        p[j] *= errorForOneBatch[j];

                    }
                }

                // Running mean of the batch averages.
                double delta = (p.Average()- probability) / (batch + 1);
                probability += delta;
                // Welford-style update of the variance of the mean across batches.
                error =(batch - 1.0) * error / (batch + 1.0) + delta * delta;
            }

            // Scale error estimate
            double estimatedError = 3.0 * Math.Sqrt(error);
            int totalSamples = nQmcSamples * nBatches;

            return new QmvtResult
            {
                Probability = probability,
                EstimatedError = estimatedError,
                NumberOfSamples = totalSamples
            };
        }
    }
}
