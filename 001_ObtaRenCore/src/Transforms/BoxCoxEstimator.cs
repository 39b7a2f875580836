using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Core.Models;
using Dortetro.Analysis.Regression;

namespace ObtaRen.Core.Transforms
{
    /// <summary>
    /// Box-Cox transformation selection by the profile likelihood (`05_Excel_Contract.md` §17.24, `naming-register.md` §4.8, v22 §41.1).
    /// For the fitted response model with the normalised transform
    /// \(y(\lambda)=(y^{\lambda}-1)/(\lambda\,\dot y^{\lambda-1})\) (or \(\dot y\ln y\) when \(\lambda=0\)), the profile log-likelihood
    /// is \(L(\lambda)=-\tfrac n2\ln[\mathrm{RSS}(\lambda)/n]\). The CI is the usual 95 % limit on
    /// \(L(\lambda)\) (\(\chi^{2}_{1,0.95}/2\approx 1.920729\) below the maximum).
    /// </summary>
    public static class BoxCoxEstimator
    {
        /// <summary>Half of \(\chi^{2}_{1,0.95}\) — the drop in \(L(\lambda)\) from the maximum that bounds the 95 % CI for \(\lambda\).</summary>
        private const double ChiSq1_95Half = 1.9207294103470618d;

        /// <summary>Transformations ObtaRen suggests inside the CI (Presentation Guide §17.27): λ ∈ {−2,−1,−0.5,0,0.5,1,2}.</summary>
        private static readonly double[] NiceLambdas = { -2d, -1d, -0.5d, 0d, 0.5d, 1d, 2d };

        /// <param name="codedRows">Run rows in coded (-1..1) units.</param>
        /// <param name="response">Positive response values (need not be sorted).</param>
        /// <param name="model">The response model used for the fit (intercept-only is supported).</param>
        /// <param name="step">Grid step; defaults to 0.05 to match the §17.24 spine.</param>
        public static BoxCoxResult Estimate(IReadOnlyList<double[]> codedRows, IReadOnlyList<double> response, ModelSpec model, double lambdaMin = -2d, double lambdaMax = 2d, double step = 0.05d)
        {
            ArgumentNullException.ThrowIfNull(codedRows);
            ArgumentNullException.ThrowIfNull(response);
            ArgumentNullException.ThrowIfNull(model);

            // An empty run set gives n = 0. The geometric mean then becomes exp(0/0) = NaN, and
            // the profile is NaN throughout.
            var n = codedRows.Count;
            if (response.Count != n)
            {
                throw new ArgumentException("Response length does not match run count.");
            }

            // Geometric mean — scales the transform so RSS(λ) is comparable across grid points (Presentation Guide §17.24).
            var y = new double[n];
            var logSum = 0d;
            for (var i = 0; i < n; i++)
            {
                y[i] = response[i];
                // Zero or negative values would make ln y and y^λ undefined, so the whole estimate
                // is rejected rather than any rows being skipped.
                if (y[i] <= 0d)
                {
                    throw new ArgumentException("Box-Cox requires strictly positive responses (add an offset first).");
                }

                logSum += Math.Log(y[i]);
            }

            var geoMean = Math.Exp(logSum / n);

            // Term-coordinate rows (no intercept column) for the regression — the intercept is added by OrdinaryLeastSquares.UseIntercept.
            var contribution = model.ParameterCount - (model.HasIntercept ? 1 : 0);
            var termRows = new double[n][];
            for (var i = 0; i < n; i++)
            {
                var expanded = model.Expand(codedRows[i]);
                termRows[i] = new double[contribution];
                var offset = model.HasIntercept ? 1 : 0;
                for (var j = 0; j < contribution; j++)
                {
                    termRows[i][j] = expanded[offset + j];
                }
            }

            var grid = new List<double>();
            var profile = new List<double>();
            var bestLambda = lambdaMin;
            var maxLogLik = double.NegativeInfinity;
            // The 1e-9 slack keeps lambdaMax on the grid despite floating-point drift from adding
            // step repeatedly. Rounding to 6 places turns values such as 0.05·k back into exact
            // grid labels, so λ = 0 hits the log branch.
            for (var lambda = lambdaMin; lambda <= lambdaMax + 1e-9d; lambda += step)
            {
                var lam = Math.Round(lambda, 6);
                var z = NormalizedTransform(y, lam, geoMean);
                var rss = ResidualSumOfSquares(termRows, z);
                var logLik = -0.5d * n * Math.Log(rss / n); // §17.24 profile: LL(λ) = -N/2 · ln(SS_Transformed/N)
                grid.Add(lam);
                profile.Add(logLik);
                // A strict > means that of two equal maxima, the first (lowest) λ wins.
                if (logLik > maxLogLik)
                {
                    maxLogLik = logLik;
                    bestLambda = lam;
                }
            }

            var (ciLower, ciUpper) = ConfidenceInterval(grid, profile, maxLogLik);
            // A CI that reaches both grid ends means the data do not pin λ down. In that case no
            // transform (λ = 1) is suggested.
            var boundary = ciLower <= grid[0] + 1e-9d && ciUpper >= grid[^1] - 1e-9d;
            var suggested = boundary ? 1d : Suggest(bestLambda, ciLower, ciUpper);

            return new BoxCoxResult(bestLambda, maxLogLik, ciLower, ciUpper, suggested, grid, profile, boundary);
        }

        private static double[] NormalizedTransform(double[] y, double lambda, double geoMean)
        {
            var z = new double[y.Length];
            // λ = 0 is the limit case. geoMean·ln y is the limit of the normalised power transform
            // as λ → 0.
            if (Math.Abs(lambda) < 1e-12d)
            {
                for (var i = 0; i < y.Length; i++)
                {
                    z[i] = geoMean * Math.Log(y[i]);
                }
            }
            else
            {
                // Dividing by λ·ġ^(λ-1) keeps z in the units of y, so RSS values can be compared
                // across λ. For example, with ġ = 4 and λ = 0.5 the scale is 0.5·4^-0.5 = 0.25.
                var scale = lambda * Math.Pow(geoMean, lambda - 1d);
                for (var i = 0; i < y.Length; i++)
                {
                    z[i] = (Math.Pow(y[i], lambda) - 1d) / scale;
                }
            }

            return z;
        }

        private static double ResidualSumOfSquares(double[][] termRows, double[] z)
        {
            // A new regression per grid point. The intercept is always fitted here, even if the
            // model has none, so termRows must not contain one.
            var model = new OrdinaryLeastSquares { UseIntercept = true };
            var regression = model.Learn(termRows, z);
            var fitted = regression.Transform(termRows);
            double rss = 0;
            for (var i = 0; i < z.Length; i++)
            {
                var d = z[i] - fitted[i];
                rss += d * d;
            }

            return rss;
        }

        private static (double Lower, double Upper) ConfidenceInterval(IReadOnlyList<double> grid, IReadOnlyList<double> profile, double maxLogLik)
        {
            var threshold = maxLogLik - ChiSq1_95Half;

            // This scans from each end for the first point at or above the threshold. Grid points
            // between the two are assumed to lie above it, so a profile with two peaks gets one
            // wide interval.
            var lo = grid[0];
            for (var i = 0; i < grid.Count; i++)
            {
                if (profile[i] >= threshold)
                {
                    lo = grid[i];
                    break;
                }
            }

            var hi = grid[^1];
            for (var i = grid.Count - 1; i >= 0; i--)
            {
                if (profile[i] >= threshold)
                {
                    hi = grid[i];
                    break;
                }
            }

            return (lo, hi);
        }

        private static double Suggest(double bestLambda, double ciLo, double ciHi)
        {
            // The 1e-9 tolerance keeps a nice λ that equals a rounded CI limit, such as -0.5.
            var candidates = NiceLambdas.Where(l => l >= ciLo - 1e-9d && l <= ciHi + 1e-9d).ToArray();
            if (candidates.Length == 0)
            {
                // When no nice λ is inside the CI, λ̂ itself is suggested, rounded to 2 places.
                return Math.Round(bestLambda, 2);
            }

            // This picks the nice λ nearest to λ̂. On a tie, MinBy returns the earlier, lower
            // candidate.
            return candidates.MinBy(l => Math.Abs(l - bestLambda));
        }
    }
}
