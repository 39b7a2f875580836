using Dortetro.Analysis.Logging;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.Optimization;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.SurvivalAnalysis;

/// <summary>
/// Fits parametric survival models (Exponential, Weibull, Lognormal, Log-Logistic,
/// Gompertz, Generalized Gamma) to time-to-event data and computes goodness-of-fit scores.
/// Uses maximum likelihood estimation with MathNet.Numerics.
/// </summary>
public static class ParametricSurvivalFitter
{
    private static readonly Microsoft.Extensions.Logging.ILogger _logger = Dortetro.Analysis.Logging.LogHost.For(typeof(ParametricSurvivalFitter));
    /// <summary>
    /// Fits multiple parametric distributions to a time-to-event dataset and selects
    /// the best model via AIC (Akaike Information Criterion).
    /// </summary>
    public static ParametricModelGroupResult FitParametricModels(
        List<(double Time, bool Event, string Group)> obs, string groupName)
    {
        var result = new ParametricModelGroupResult { GroupName = groupName };
        var n = obs.Count;
        // Times are floored at 1e-10 so that Math.Log and Math.Pow stay finite in every model
        // below. A zero or negative time is treated as 1e-10.
        var t = obs.Select(o => Math.Max(o.Time, 1e-10)).ToArray();
        var d = obs.Select(o => o.Event).ToArray();

        // 1. EXPONENTIAL distribution: single parameter λ (hazard rate)
        try
        {
            var eventsCount = d.Count(x => x);
            var totalTime = t.Sum();
            // MLE: λ = Σ events / Σ times at risk
            var lambda = eventsCount > 0 ? eventsCount / totalTime : 1e-6;
            var logL = 0.0;
            // Exponential log-likelihood: Σ log(λ) - λ*Σt for events, -λ*Σt for censored
            for (int i = 0; i < n; i++)
            {
                // Events add log hazard plus log survival. Censored observations add only log
                // survival, -λt.
                if (d[i]) logL += Math.Log(lambda) - lambda * t[i];
                else logL += -lambda * t[i];
            }
            result.Models.Add(new ParametricModelFit
            {
                ModelName = "Exponential",
                LogLikelihood = logL,
                NParameters = 1,
                AIC = -2 * logL + 2,
                BIC = -2 * logL + Math.Log(n),
                MedianSurvival = Math.Log(2) / lambda,
                MeanSurvival = 1.0 / lambda,
                Parameters = new Dictionary<string, double> { ["Rate (λ)"] = lambda }
            });
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Exponential parametric model fitting failed, skipping");
        } // Skip failed model and continue with others

        // 2. WEIBULL distribution: shape parameter k, scale parameter λ
        try
        {
            // Iterative MLE via Newton-Raphson on the shape parameter k.
            // The equation to solve: k = [ Σ(t_i^k * ln(t_i)) / Σ(t_i^k) - Σ_events(ln(t_i)) / d ]^(-1)
            var kEst = 1.0; // initial guess
            var eventsCount = d.Count(x => x);
            // Newton iterations on the Weibull shape use the profile log-likelihood, with the
            // scale already solved out in closed form. The loop is capped at 100 steps and stops
            // early once a step is smaller than 1e-9.
            for (int iter = 0; iter < 100; iter++)
            {
                var sumTk = 0.0;
                var sumTkLogT = 0.0;
                var sumEventLogT = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var tk = Math.Pow(t[i], kEst);
                    var logt = Math.Log(t[i]);
                    sumTk += tk;
                    sumTkLogT += tk * logt;
                    if (d[i]) sumEventLogT += logt;
                }
                // With no events, the derivative has no information. In that case k stays at its
                // initial 1.0, which reduces the model to the exponential.
                if (eventsCount == 0 || sumTk <= 0) break;
                // fPrime is the derivative of the profile log-likelihood in k, and fDoublePrime is
                // its second derivative, so delta is a Newton step.
                var fPrime = eventsCount / kEst + sumEventLogT - eventsCount * sumTkLogT / sumTk;
                var fDoublePrime = -eventsCount / (kEst * kEst) -
                                    eventsCount * (sumTk * SumTkLogT2(t, kEst, n) - sumTkLogT * sumTkLogT) / (sumTk * sumTk);
                var delta = -fPrime / fDoublePrime;
                kEst += delta;
                // Keeps the shape strictly positive after an overshooting step. Without this,
                // Math.Pow and Math.Log(kEst) would fail or return NaN.
                kEst = Math.Max(kEst, 0.01);
                if (Math.Abs(delta) < 1e-9) break;
            }
            var tSum = t.Sum(ti => Math.Pow(ti, kEst));
            // The closed-form scale given k is λ = (Σ t^k / d)^(1/k). For example, with k = 1,
            // times 2 and 4 and both events, λ = (6/2)^1 = 3. With no events the base is 1.0.
            var lambdaW = Math.Pow(eventsCount > 0 ? tSum / eventsCount : 1.0, 1.0 / kEst);
            var logLW = 0.0;
            for (int i = 0; i < n; i++)
            {
                var ratio = Math.Pow(t[i] / lambdaW, kEst);
                if (d[i]) logLW += Math.Log(kEst) - kEst * Math.Log(lambdaW) + (kEst - 1) * Math.Log(t[i]) - ratio;
                else logLW += -ratio;
            }
            // The Weibull median is λ·(ln2)^(1/k), and the mean is λ·Γ(1 + 1/k).
            var medianW = lambdaW * Math.Pow(Math.Log(2), 1.0 / kEst);
            var meanW = lambdaW * MathNet.Numerics.SpecialFunctions.Gamma(1 + 1.0 / kEst);
            result.Models.Add(new ParametricModelFit
            {
                ModelName = "Weibull",
                LogLikelihood = logLW,
                NParameters = 2,
                AIC = -2 * logLW + 4,
                BIC = -2 * logLW + 2 * Math.Log(n),
                MedianSurvival = medianW,
                MeanSurvival = meanW,
                Parameters = new Dictionary<string, double> { ["Shape (k)"] = kEst, ["Scale (λ)"] = lambdaW }
            });
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Weibull parametric model fitting failed, skipping");
        } // Skip failed model and continue with others

        // 3. LOGNORMAL distribution: parameters μ (mu) and σ (sigma) of log-time
        try
        {
            var logT = t.Select(v => Math.Log(v)).ToArray();
            // Initial estimates: method of moments on log scale
            var mu0 = logT.Average();
            // The sample standard deviation of log-time uses an n-1 divisor. The divisor is
            // floored at 1 so that a single observation does not divide by zero.
            var sigma0 = Math.Sqrt(logT.Sum(v => (v - mu0) * (v - mu0)) / Math.Max(n - 1, 1));
            // A near-zero spread, for example when all times are equal, would start the search at
            // an extreme log σ. A start value of 1 is used instead.
            if (sigma0 < 0.1) sigma0 = 1.0;
            // σ is optimised as log σ, so every point the simplex visits maps to a positive σ.
            var log0 = Math.Log(sigma0);
            // Optimize using Nelder-Mead: maximize log-lognormal likelihood
            // f(mu, logSigma) = -NLL(...) (negated for minimization)
            var fLN = (double mu, double logSigma) =>
            {
                var sigma = Math.Exp(logSigma);
                var nll = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var z = (logT[i] - mu) / sigma;
                    // The lognormal log density of t is log φ(z) - log σ - log t. Censored
                    // observations use log(1 - Φ(z)) = log Φ(-z), floored at 1e-300 to avoid
                    // log(0).
                    if (d[i]) nll -= -logT[i] - logSigma + LogNormalPdf(z);
                    else nll -= Math.Log(Math.Max(NormalCdf(-z), 1e-300));
                }
                return nll; // minimize NLL = maximize log-L
            };
            // Nelder-Mead optimization (2-parameter)
            var (muOpt, logSigmaOpt) = NelderMead2D(fLN, mu0, log0, 1000, 1e-10);
            var sigmaOpt = Math.Exp(logSigmaOpt);
            var logLLN = -fLN(muOpt, logSigmaOpt);
            var medianLN = Math.Exp(muOpt);
            // The lognormal median is e^μ and the mean is e^(μ + σ²/2).
            var meanLN = Math.Exp(muOpt + sigmaOpt * sigmaOpt / 2);
            result.Models.Add(new ParametricModelFit
            {
                ModelName = "Lognormal",
                LogLikelihood = logLLN,
                NParameters = 2,
                AIC = -2 * logLLN + 4,
                BIC = -2 * logLLN + 2 * Math.Log(n),
                MedianSurvival = medianLN,
                MeanSurvival = meanLN,
                Parameters = new Dictionary<string, double> { ["μ (log-scale)"] = muOpt, ["σ (log-scale)"] = sigmaOpt }
            });
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Lognormal parametric model fitting failed, skipping");
        } // Skip failed model and continue with others

        // 4. LOG-LOGISTIC distribution: parameters α (scale) and β (shape)
        try
        {
            var logT2 = t.Select(v => Math.Log(v)).ToArray();
            // Initial estimates: log-scale from mean log-time, log-shape 0 (β = 1)
            var alpha0 = logT2.Average();
            var beta0 = 0.0;
            // Nelder-Mead optimization for log-logistic log-likelihood
            var fLL = (double logAlpha, double logBeta) =>
            {
                var alpha = Math.Exp(logAlpha);
                var beta = Math.Exp(logBeta);
                var nll = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var u = Math.Pow(t[i] / alpha, beta);
                    if (d[i]) nll -= Math.Log(beta / alpha) + (beta - 1) * Math.Log(t[i] / alpha) - 2 * Math.Log(1 + u);
                    else nll -= -Math.Log(1 + u);
                }
                return nll;
            };
            var (alphaOpt, betaOpt) = NelderMead2D(new Func<double, double, double>(fLL), alpha0, beta0, 1000, 1e-10);
            var sigmaLL = Math.Exp(alphaOpt);
            var thetaLL = Math.Exp(betaOpt);
            var logLL = -fLL(alphaOpt, betaOpt);
            // For example, α = 5 gives S(5) = 1/(1 + 1) = 0.5 for any β.
            var medianLL = sigmaLL; // S(t) = 1/[1+(t/σ)^θ] = 0.5 at t = σ
            // The log-logistic mean is finite only for shape above 1. For example, θ = 2 and σ = 1
            // give π/2 / sin(π/2) ≈ 1.571. Otherwise the mean is NaN.
            var meanLL = thetaLL > 1 ? sigmaLL * Math.PI / thetaLL / Math.Sin(Math.PI / thetaLL) : double.NaN;
            result.Models.Add(new ParametricModelFit
            {
                ModelName = "Log-Logistic",
                LogLikelihood = logLL,
                NParameters = 2,
                AIC = -2 * logLL + 4,
                BIC = -2 * logLL + 2 * Math.Log(n),
                MedianSurvival = medianLL,
                MeanSurvival = meanLL,
                Parameters = new Dictionary<string, double> { ["Scale (α)"] = sigmaLL, ["Shape (β)"] = thetaLL }
            });
        }
        catch (ArithmeticException ex)
        {
            _logger.LogWarning(ex, "Log-logistic parametric fit arithmetic error");
        }

        // 5. GOMPERTZ distribution: parameters b (shape) and c (rate)
        try
        {
            // log b starts at the log of the exponential rate estimate, which is the Gompertz
            // hazard when c = 0. The rate is floored at 1e-6 so the log stays finite when there
            // are no events.
            var etaG0 = Math.Log(Math.Max(d.Count(x => x) / t.Sum(), 1e-6));
            var cG0 = 0.01;
            // Nelder-Mead optimization for Gompertz log-likelihood
            var fGM = (double logB, double c) =>
            {
                var b = Math.Exp(logB);
                var nll = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var expTerm = Math.Exp(c * t[i]);
                    var H = b / c * (expTerm - 1);
                    // The limit of b/c·(e^(ct) - 1) as c goes to 0 is b·t. This replaces the 0/0
                    // value computed above when c is exactly zero.
                    if (c == 0) H = b * t[i];
                    // Events add log hazard, log b + ct, minus the cumulative hazard. Censored
                    // observations add only minus the cumulative hazard.
                    if (d[i]) nll -= logB + c * t[i] - H;
                    else nll -= -H;
                }
                return nll;
            };
            var (logBopt, cGopt) = NelderMead2D(new Func<double, double, double>(fGM), etaG0, cG0, 1000, 1e-10);
            var bOpt = Math.Exp(logBopt);
            var logLGM = -fGM(logBopt, cGopt);
            // The median can be NaN. When it is undefined, a note explaining why is attached to
            // the model.
            var (medianGM, gotchaNote) = ComputeGompertzMedian(bOpt, cGopt);
            var modelGM = new ParametricModelFit
            {
                ModelName = "Gompertz",
                LogLikelihood = logLGM,
                NParameters = 2,
                AIC = -2 * logLGM + 4,
                BIC = -2 * logLGM + 2 * Math.Log(n),
                MedianSurvival = medianGM,
                MeanSurvival = double.NaN,
                Parameters = new Dictionary<string, double> { ["Shape (b)"] = bOpt, ["Rate (c)"] = cGopt }
            };
            if (gotchaNote is not null) modelGM.Notes.Add(gotchaNote);
            result.Models.Add(modelGM);
        }
        catch (ArithmeticException ex)
        {
            _logger.LogWarning(ex, "Gompertz parametric fit arithmetic error");
        }

        // 6. GENERALIZED GAMMA distribution: parameters μ (mu), σ (sigma), Q (shape)
        try
        {
            var logT = t.Select(v => Math.Log(v)).ToArray();
            var muGG0 = logT.Average();
            var sigGG0 = Math.Sqrt(logT.Sum(v => (v - muGG0) * (v - muGG0)) / Math.Max(n - 1, 1));
            if (sigGG0 < 0.1) sigGG0 = 1.0;

            // Negative log-likelihood of the generalized gamma; Q near 0 reduces to the lognormal.
            // Invalid or non-finite evaluations return a large penalty.
            double ComputeGGNLL(double mu, double sigma, double q)
            {
                if (sigma <= 0) return 1e20;
                var nll = 0.0;
                for (int i = 0; i < n; i++)
                {
                    var z = (logT[i] - mu) / sigma;
                    // For |Q| < 0.01 the generalized gamma is evaluated as its lognormal limit.
                    // This avoids dividing by q² near zero.
                    if (Math.Abs(q) < 0.01)
                    {
                        if (d[i]) nll -= -logT[i] - Math.Log(sigma) + LogNormalPdf(z);
                        else nll -= Math.Log(Math.Max(NormalCdf(-z), 1e-300));
                    }
                    else
                    {
                        var q2 = q * q;
                        var w = Math.Exp(q * z) / q2;
                        double logSurv, logDens;
                        try
                        {
                            var lower = MathNet.Numerics.SpecialFunctions.GammaLowerRegularized(1.0 / q2, w);
                            // The sign of Q decides which tail of the gamma CDF gives survival:
                            // the upper tail for Q > 0 and the lower tail for Q < 0.
                            logSurv = q > 0
                                ? Math.Log(Math.Max(1 - lower, 1e-300))
                                : Math.Log(Math.Max(lower, 1e-300));
                            logDens = Math.Log(Math.Max(Math.Abs(q), 1e-10)) + (1.0 / q2) * Math.Log(w) - w
                                      - MathNet.Numerics.SpecialFunctions.GammaLn(1.0 / q2) - Math.Log(sigma) - logT[i];
                        }
                        catch (Exception ex)
                        {
                            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(_logger, ex, "Generalized Gamma NLL evaluation failed for observation, returning penalty");
                            return 1e20;
                        }
                        if (d[i]) nll -= logDens;
                        else nll -= logSurv;
                    }
                }
                return !double.IsNaN(nll) && !double.IsInfinity(nll) ? nll : 1e20;
            }

            var muGG = muGG0;
            var logSigmaGG = Math.Log(sigGG0);
            var qGG = 1.0; // initial guess
            double prevLogL = double.NaN;
            int convIterations = 0;
            // Alternating optimisation: optimize (mu, sigma) given Q, then optimise Q grid-based
            for (int outer = 0; outer < 50; outer++)
            {
                convIterations = outer + 1;
                // 1D search for Q (grid-based optimisation)
                var bestQ = qGG;
                // 0.0 stands for Q = 0. It falls under the lognormal-limit threshold used
                // above.
                var Qgrid = new[] { -2.0, -1.0, -0.5, 0.0, 0.5, 1.0, 2.0, 3.0 };
                var bestQVal = double.MaxValue;
                foreach (var qTry in Qgrid)
                {
                    var val = ComputeGGNLL(muGG, Math.Exp(logSigmaGG), qTry);
                    if (val < bestQVal) { bestQVal = val; bestQ = qTry; }
                }
                qGG = bestQ;
                // 2D optimisation in mu and logSigma given Q
                var (muNew, logSNew) = NelderMead2D(
                    (m, ls) => ComputeGGNLL(m, Math.Exp(ls), qGG), muGG, logSigmaGG,
                    1000, 1e-10);
                muGG = muNew;
                logSigmaGG = logSNew;
                var sigNew = Math.Exp(logSNew);
                var curLogL = -ComputeGGNLL(muNew, sigNew, qGG);
                // The loop stops when the log-likelihood changes by less than 1e-6 between rounds.
                // There is nothing to compare on the first round, so at least two rounds always
                // run unless the round cap is reached first.
                if (!double.IsNaN(prevLogL) && Math.Abs(curLogL - prevLogL) < 1e-6) break;
                prevLogL = curLogL;
            }
            var sigmaGG = Math.Exp(logSigmaGG);
            var logLGG = -ComputeGGNLL(muGG, sigmaGG, qGG);
            // e^μ is the exact median only in the lognormal limit.
            var medianGG = Math.Exp(muGG); // approximate
            var modelGG = new ParametricModelFit
            {
                ModelName = "Generalized Gamma",
                LogLikelihood = logLGG,
                NParameters = 3,
                AIC = -2 * logLGG + 6,
                BIC = -2 * logLGG + 3 * Math.Log(n),
                MedianSurvival = medianGG,
                MeanSurvival = double.NaN,
                ConvergenceIterations = convIterations,
                Parameters = new Dictionary<string, double> { ["μ (location)"] = muGG, ["σ (scale)"] = sigmaGG, ["Q (shape)"] = qGG }
            };
            result.Models.Add(modelGG);
        }
        catch (ArithmeticException ex)
        {
            _logger.LogWarning(ex, "Generalized Gamma parametric fit arithmetic error");
        }

        // This renames the Weibull entry. GetParametricCDF and GetParametricQuantile strip the "
        // (PH/AFT)" suffix to recognise it, so the two must stay in step.
        var weibullModel = result.Models.FirstOrDefault(m => m.ModelName == "Weibull");
        if (weibullModel != null)
        {
            var shape = weibullModel.Parameters.GetValueOrDefault("Shape (k)", 1.0);
            weibullModel.Parameters["AFT interpretation"] = shape;
            weibullModel.ModelName = "Weibull (PH/AFT)";
        }

        // Determine best model by lowest AIC
        if (result.Models.Count > 0)
        {
            // OrderBy is stable, so on equal AIC the model added first wins. If every fit failed,
            // BestModel is left unset.
            result.BestModel = result.Models.OrderBy(m => m.AIC).First().ModelName;
        }

        return result;
    }

    /// <summary>Helper: compute sum(t^k * (ln t)^2) for Weibull k-estimation</summary>
    public static double SumTkLogT2(double[] t, double k, int n)
    {
        var s = 0.0;
        for (int i = 0; i < n; i++)
        {
            var logT = Math.Log(t[i]);
            s += Math.Pow(t[i], k) * logT * logT;
        }
        return s;
    }

    /// <summary>
    /// Nelder-Mead simplex optimizer for 2-parameter minimisation.
    /// Used internally for survival model MLE by transforming negative log-likelihood.
    /// </summary>
    public static (double x1, double x2) NelderMead2D(
        Func<double, double, double> f, double x1Init, double x2Init,
        int maxIter = 1000, double tol = 1e-10)
    {
        // Initial simplex: base point and two offsets
        var simplex = new[]
        {
            new[] { x1Init, x2Init },
            new[] { x1Init + 1.0, x2Init },
            new[] { x1Init, x2Init + 1.0 }
        };
        var fVals = simplex.Select(p => f(p[0], p[1])).ToArray();

        // Nelder-Mead parameters
        const double alpha = 1.0;   // reflection
        const double gamma = 2.0;   // expansion
        const double rho = 0.5;     // contraction
        const double sigma = 0.5;   // shrink

        for (int iter = 0; iter < maxIter; iter++)
        {
            // Sort by function value
            var order = Enumerable.Range(0, 3).OrderBy(i => fVals[i]).ToArray();
            var sorted = order.Select(i => simplex[i]).ToArray();
            var sortedF = order.Select(i => fVals[i]).ToArray();
            // Re-sorting keeps index 0 as the best vertex and index 2 as the worst. Every step
            // below relies on this order.
            for (int i = 0; i < 3; i++) { simplex[i] = sorted[i]; fVals[i] = sortedF[i]; }
            // Convergence check
            var fBest = fVals[0];
            var fWorst = fVals[2];
            // Convergence is judged only by the spread of function values, not by the size of the
            // simplex.
            if ((fWorst - fBest) < tol) break;
            // Centroid of best two
            var cx1 = (simplex[0][0] + simplex[1][0]) / 2.0;
            var cx2 = (simplex[0][1] + simplex[1][1]) / 2.0;
            // Reflection
            var xr1 = cx1 + alpha * (cx1 - simplex[2][0]);
            var xr2 = cx2 + alpha * (cx2 - simplex[2][1]);
            var fr = f(xr1, xr2);
            if (fr < fVals[0])
            {
                // Expansion
                var xe1 = cx1 + gamma * (xr1 - cx1);
                var xe2 = cx2 + gamma * (xr2 - cx2);
                var fe = f(xe1, xe2);
                if (fe < fr) { simplex[2] = new[] { xe1, xe2 }; fVals[2] = fe; }
                else { simplex[2] = new[] { xr1, xr2 }; fVals[2] = fr; }
            }
            else if (fr < fVals[1])
            {
                simplex[2] = new[] { xr1, xr2 }; fVals[2] = fr;
            }
            else
            {
                // Contraction
                var xc1 = fr < fVals[2] ? cx1 + rho * (xr1 - cx1) : cx1 + rho * (simplex[2][0] - cx1);
                var xc2 = fr < fVals[2] ? cx2 + rho * (xr2 - cx2) : cx2 + rho * (simplex[2][1] - cx2);
                var fc = f(xc1, xc2);
                if (fc < Math.Min(fr, fVals[2]))
                {
                    simplex[2] = new[] { xc1, xc2 }; fVals[2] = fc;
                }
                else
                {
                    // Shrink towards best
                    for (int i = 1; i < 3; i++)
                    {
                        simplex[i][0] = simplex[0][0] + sigma * (simplex[i][0] - simplex[0][0]);
                        simplex[i][1] = simplex[0][1] + sigma * (simplex[i][1] - simplex[0][1]);
                        fVals[i] = f(simplex[i][0], simplex[i][1]);
                    }
                }
            }
        }
        // After the final step the simplex may be unsorted, so the best vertex is searched for
        // explicitly.
        var bestIdx = fVals[0] <= fVals[1] && fVals[0] <= fVals[2] ? 0 : (fVals[1] <= fVals[2] ? 1 : 2);
        return (simplex[bestIdx][0], simplex[bestIdx][1]);
    }

    /// <summary>
    /// Computes the predicted median survival time from a fitted Gompertz model.
    /// The Gompertz cumulative hazard is H(t) = b/c * (exp(c*t) - 1). The median solves
    /// S(t50) = 0.5, giving t50 = ln(1 + c*ln(2)/b) / c. For c = 0 the median is not
    /// computed (NaN). When the argument is not positive (possible for c &lt; 0, where the
    /// cumulative hazard never reaches ln 2), the median is undefined; returns NaN with an
    /// explanatory note so reports surface this explicitly instead of silently dropping the entry.
    /// </summary>
    /// <param name="b">Gompertz shape parameter b (must be &gt; 0).</param>
    /// <param name="c">Gompertz rate parameter c.</param>
    /// <returns>Tuple of (median survival time in time units, optional note when undefined).</returns>
    public static (double medianTime, string? note) ComputeGompertzMedian(double b, double c)
    {
        if (c == 0)
        {
            return (double.NaN, null);
        }
        // For example, b = 0.1 and c = 0.1 give arg = 1 + 0.0693/0.1 ≈ 1.693, so t50 =
        // ln(1.693)/0.1 ≈ 5.27. If c < 0 and c·ln2 ≤ -b, then arg ≤ 0.
        var arg = 1.0 + (c * Math.Log(2)) / b;
        // Written as !(arg > 0) so that a NaN arg also takes the undefined path.
        if (!(arg > 0))
        {
            return (double.NaN, "Gompertz median undefined for this fit (cumulative hazard never reaches ln 2). Consider an alternative parametric model.");
        }
        return (Math.Log(arg) / c, null);
    }

    /// <summary>Normal PDF (standard normal, mean=0, sd=1)</summary>
    public static double NormalPdf(double z)
    {
        return Math.Exp(-0.5 * z * z) / Math.Sqrt(2 * Math.PI);
    }

    /// <summary>Log of the standard normal PDF, used as log-likelihood contribution</summary>
    public static double LogNormalPdf(double z)
    {
        // log φ(z) where φ is the standard normal pdf
        return -0.5 * z * z - 0.5 * Math.Log(2 * Math.PI);
    }

    /// <summary>Normal CDF (z-score): Φ(z) = 0.5 * erfc(-z/√2)</summary>
    public static double NormalCdf(double z)
    {
        return Normal.CDF(0, 1, z);
    }

    /// <summary>
    /// Computes goodness-of-fit scores for all parametric models by comparing the fitted
    /// distribution against the observed event times using Kolmogorov-Smirnov and
    /// Anderson-Darling statistics, and builds QQ plot data.
    /// </summary>
    /// <param name="obs">Raw observations list.</param>
    /// <param name="groups">Unique group names matching the results.</param>
    /// <param name="result">The survival analysis result to update with fit metrics.</param>
    public static void ComputeParametricGOF(
        List<(double Time, bool Event, string Group)> obs,
        List<string> groups,
        SurvivalAnalysisResult result)
    {
        // For each group with parametric models, compute KS, AD, QQ data
        foreach (var grpResult in result.ParametricResults)
        {
            // Only event times enter the fit checks; censored times are left out. Groups with
            // fewer than 5 events are skipped, which leaves their statistics unset.
            var groupObs = obs.Where(o => o.Group == grpResult.GroupName && o.Event).OrderBy(o => o.Time).ToList();
            var nEvents = groupObs.Count;
            if (nEvents < 5) continue;

            // Empirical times of events
            var tEmp = groupObs.Select(o => o.Time).ToArray();

            foreach (var model in grpResult.Models)
            {
                try
                {
                    // Kolmogorov–Smirnov statistic (model CDF at observed event times)
                    var empiricalFs = new double[nEvents];
                    for (int i = 0; i < nEvents; i++)
                    {
                        var tPt = tEmp[i];
                        empiricalFs[i] = GetParametricCDF(tPt, model);
                    }
                    // CDFs are nondecreasing, so the sorted CDF values still line up with the
                    // ascending event times.
                    Array.Sort(empiricalFs);
                    var D = 0.0;
                    for (int i = 0; i < nEvents; i++)
                    {
                        // The empirical step at the i-th sorted point is checked on both sides,
                        // i/n and (i+1)/n, so D is the largest gap at either side of the jump.
                        var ecdfHi = (double)(i + 1) / nEvents;
                        var ecdfLo = (double)i / nEvents;
                        var dHi = Math.Abs(ecdfHi - empiricalFs[i]);
                        var dLo = Math.Abs(empiricalFs[i] - ecdfLo);
                        D = Math.Max(D, Math.Max(dHi, dLo));
                    }
                    model.KSStatistic = D;
                    // Approximate p-value using Kolmogorov distribution
                    var sqrtN = Math.Sqrt(nEvents);
                    // The statistic is scaled by √n + 0.12 + 0.11/√n before the asymptotic formula
                    // is applied. For example, n = 25 and D = 0.2 give λ ≈ 1.026.
                    var Lambda = (sqrtN + 0.12 + 0.11 / sqrtN) * D;
                    // Asymptotic Kolmogorov CDF approximation
                    model.KSPValue = Math.Min(1, 2 * Math.Exp(-2 * Lambda * Lambda));

                    // Anderson-Darling statistic (on probability scale)
                    var adSum = 0.0;
                    for (int i = 0; i < nEvents; i++)
                    {
                        var u = Math.Max(empiricalFs[i], 1e-10);
                        // Anderson–Darling pairs the i-th smallest F with the i-th largest. Both
                        // terms are floored at 1e-10 so the logs stay finite at F = 0 or F = 1.
                        var v = Math.Max(1 - empiricalFs[nEvents - 1 - i], 1e-10);
                        adSum += (2 * (i + 1) - 1) * (Math.Log(u) + Math.Log(v));
                    }
                    var A2 = -nEvents - adSum / nEvents;
                    model.ADStatistic = A2;
                    // P-value approximation for adjusted A-star statistic
                    var A2Star = A2 * (1 + 0.75 / nEvents + 2.25 / (nEvents * nEvents));
                    if (A2Star < 0.2) model.ADPValue = 1 - Math.Exp(-13.436 + 101.14 * A2Star - 223.73 * A2Star * A2Star);
                    else if (A2Star < 0.34) model.ADPValue = 1 - Math.Exp(-8.318 + 42.796 * A2Star - 59.938 * A2Star * A2Star);
                    else if (A2Star < 0.6) model.ADPValue = Math.Exp(0.9177 - 4.279 * A2Star - 1.38 * A2Star * A2Star);
                    else model.ADPValue = Math.Exp(1.2937 - 5.709 * A2Star + 0.0186 * A2Star * A2Star);
                    // Clamped because the piecewise fits can fall slightly outside [0, 1] at the
                    // edges of their ranges.
                    model.ADPValue = Math.Max(0, Math.Min(1, model.ADPValue));

                    // QQ plot data: theoretical quantiles vs. empirical quantiles
                    model.QQData = new List<(double Theoretical, double Empirical)>();
                    for (int i = 0; i < nEvents; i++)
                    {
                        // For example, n = 5 gives positions 0.1, 0.3, 0.5, 0.7 and 0.9, which
                        // never reach 0 or 1.
                        var pEmp = (i + 0.5) / nEvents; // plotting position (Hazen)
                        var tTheoretical = GetParametricQuantile(pEmp, model);
                        model.QQData.Add((tTheoretical, tEmp[i]));
                    }
                }
                catch (ArithmeticException ex)
                {
                    _logger.LogWarning(ex, "Parametric QQ data arithmetic error");
                } // Skip failed QQ computation
            }
        }
    }

    /// <summary>Gets parametric CDF at time t for a given model</summary>
    public static double GetParametricCDF(double t, ParametricModelFit model)
    {
        // Matches on the model name. A renamed model would silently fall through to the default
        // case.
        var modelType = model.ModelName.Replace(" (PH/AFT)", "");
        switch (modelType)
        {
            case "Exponential":
                {
                    var lambda = model.Parameters.GetValueOrDefault("Rate (λ)", 1.0);
                    return 1 - Math.Exp(-lambda * t);
                }
            case "Weibull":
                {
                    var k = model.Parameters.GetValueOrDefault("Shape (k)", 1.0);
                    var l = model.Parameters.GetValueOrDefault("Scale (λ)", 1.0);
                    return 1 - Math.Exp(-Math.Pow(t / l, k));
                }
            case "Lognormal":
                {
                    var mu = model.Parameters.GetValueOrDefault("μ (log-scale)", 0.0);
                    var sig = model.Parameters.GetValueOrDefault("σ (log-scale)", 1.0);
                    return Normal.CDF(0, 1, (Math.Log(t) - mu) / sig);
                }
            case "Log-Logistic":
                {
                    var a = model.Parameters.GetValueOrDefault("Scale (α)", 1.0);
                    var b = model.Parameters.GetValueOrDefault("Shape (β)", 1.0);
                    return 1 - 1 / (1 + Math.Pow(t / a, b));
                }
            default:
                // Models not handled here, such as Gompertz and Generalized Gamma, get a constant
                // 0.5.
                return 0.5; // Simplified fallback for other models
        }
    }

    /// <summary>Gets parametric quantile (inverse CDF) at probability p for a given model</summary>
    public static double GetParametricQuantile(double p, ParametricModelFit model)
    {
        // p is clamped to [1e-10, 1 - 1e-10] so that log(1 - p), InvCDF and p/(1 - p) stay finite.
        p = Math.Max(1e-10, Math.Min(p, 1 - 1e-10));
        var modelType = model.ModelName.Replace(" (PH/AFT)", "");
        switch (modelType)
        {
            case "Exponential":
                {
                    var lambda = model.Parameters.GetValueOrDefault("Rate (λ)", 1.0);
                    return -Math.Log(1 - p) / lambda;
                }
            case "Weibull":
                {
                    var k = model.Parameters.GetValueOrDefault("Shape (k)", 1.0);
                    var l = model.Parameters.GetValueOrDefault("Scale (λ)", 1.0);
                    return l * Math.Pow(-Math.Log(1 - p), 1.0 / k);
                }
            case "Lognormal":
                {
                    var mu = model.Parameters.GetValueOrDefault("μ (log-scale)", 0.0);
                    var sig = model.Parameters.GetValueOrDefault("σ (log-scale)", 1.0);
                    var zP = Normal.InvCDF(0, 1, p);
                    return Math.Exp(mu + sig * zP);
                }
            case "Log-Logistic":
                {
                    var a = model.Parameters.GetValueOrDefault("Scale (α)", 1.0);
                    var b = model.Parameters.GetValueOrDefault("Shape (β)", 1.0);
                    return a * Math.Pow(p / (1 - p), 1.0 / b);
                }
            default:
                // Models not handled here get a constant quantile of 1.0.
                return 1.0;
        }
    }
}
