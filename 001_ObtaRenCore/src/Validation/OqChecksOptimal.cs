/*
 * Holds a fixed list of qualification checks for the ObtaRen core library, covering REML
 * variance-component fits, nested ANOVA, optimal-design builders, power analysis and design
 * diagnostics. Each check pairs descriptive metadata with a Verify delegate. The delegate builds
 * its own fixture, calls one library analyzer or builder, and asserts the outcome through
 * OqAssert. It compares against stored reference numbers or against a value recomputed here by a
 * separate route. The two split-split-plot checks share the static effect arrays, the stratum
 * flags and the fixture builder. Random parts use fixed seeds, so every run of a check sees the
 * same data.
 */
using System.Globalization;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Evaluation;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Static container: its only public surface is the Checks list, and the private members exist to
/// build fixtures and independent reference values for those checks.
/// </summary>
internal static class OqChecksOptimal
{
    // -------------------------------------------------------------------
    // OQ-REML — Split-Split-Plot-REML: Referenz-Fixtures
    //
    // Konstruktion: 6 Whole-Plots × 2 Sub-Plots × 2 Läufe (24 Läufe, 12 Sub-Plots),
    // A = Whole-Plot-Faktor (harder-to-change), B = Sub-Plot-, C = Sub-Sub-Plot-
    // Faktor. Sub-Sub-Plot-Faktor C innerhalb jedes Sub-Plots einmal auf −1 und
    // einmal auf +1.
    //
    // y_i = 20 + 3·A + 2·B + 1.5·C + u_WP + u_SP + ε_i (u_WP: 1.2/−0.8/−0.4/0.9/
    // −1.1/0.2, u_SP: 0.6/−0.5/0.3/−0.2/0.8/−0.7/0.4/−0.3/0.5/−0.6/0.2/−0.15,
    // ε: 0.05/−0.02/0.11/−0.07/−0.13/0.08/0.19/−0.22/−0.05/0.14/−0.03/−0.09/
    // 0.06/−0.11/0.04/0.1/−0.08/0.03/0.12/−0.06/0.07/−0.04/−0.1/0.02).
    //
    // R-Referenz: R 4.5.2, nlme 3.1-168:
    //   m1 <- lme(y ~ A + B + C, random = ~1 | WP/SP, data = ss, method = "REML")
    //   m1$sigma^2                                  σ²_ε  0.01694053
    //   unlist(VarCorr(m1)[1:2, "Variance"])        σ²_WP 1.10437125
    //                                               σ²_SP 0.09675182
    //   summary(m1)$tTable     Estimate Std.Error      DF   t-value     p-value
    //     (Intercept) 20.0295833333 0.39867486  4 50.255427 1.945436e-07
    //     A            2.9829166667 0.43912456  4  6.792952 2.452783e-03
    //     B            1.5629166667 0.09364031  5 16.690275 1.410515e-05
    //     C            1.4795833333 0.02656794 11 55.679099 3.673789e-15
    //   anova(m1)$"denDF"[-1]                       4 5 11   (Containment)
    // OQ-REML-02 prüft die Stratum-Zuordnung für y ~ A*B + C.
    // -------------------------------------------------------------------
    private static readonly double[] WpEffects = { 1.2, -0.8, -0.4, 0.9, -1.1, 0.2 };
    /// <summary>
    /// Indexed by the global sub-plot number computed in BalancedSplitSplitPlot (0 to 11), so it
    /// needs exactly twelve entries.
    /// </summary>
    private static readonly double[] SpEffects = { 0.6, -0.5, 0.3, -0.2, 0.8, -0.7, 0.4, -0.3, 0.5, -0.6, 0.2, -0.15 };
    /// <summary>
    /// One residual per run, indexed by run number 0 to 23. OQ-REML-03 repeats the first twelve of
    /// these values as its own eps array.
    /// </summary>
    private static readonly double[] Noise =
    {
        0.05, -0.02, 0.11, -0.07, -0.13, 0.08, 0.19, -0.22, -0.05, 0.14, -0.03, -0.09,
        0.06, -0.11, 0.04, 0.10, -0.08, 0.03, 0.12, -0.06, 0.07, -0.04, -0.10, 0.02,
    };
    /// <summary>
    /// Stratum flags per factor column, passed as the whole-plot mask: only column 0 (A) is marked,
    /// so A must be constant within each whole plot.
    /// </summary>
    private static readonly bool[] IsWp = { true, false, false };
    /// <summary>
    /// Sub-plot mask: only column 1 (B) is set. Column C is in neither mask, which is how it ends
    /// up in the sub-sub-plot stratum.
    /// </summary>
    private static readonly bool[] IsSp = { false, true, false };

    /// <summary>
    /// Builds the 24-run balanced fixture. It returns the design, the simulated response and, per
    /// run, the whole-plot id (0 to 5) and the global sub-plot id (0 to 11). These are the
    /// groupings FitReml receives.
    /// </summary>
    private static (DesignMatrix design, double[] y, int[] wp, int[] sp) BalancedSplitSplitPlot()
    {
        var factors = new List<Factor> { new ContinuousFactor("A", -1, 1), new ContinuousFactor("B", -1, 1), new ContinuousFactor("C", -1, 1) };
        var coded = new double[24, 3];
        var y = new double[24];
        var wp = new int[24];
        var sp = new int[24];
        for (int i = 0; i < 24; i++)
        {
            // Integer division puts four consecutive runs in each whole plot: runs 0 to 3 in plot
            // 0, and so on up to runs 20 to 23 in plot 5.
            int w = i / 4;
            // Picks the first or second pair of runs within the whole plot. Position 0 or 1 in the
            // plot gives s = 0, position 2 or 3 gives s = 1.
            int s = (i % 4) / 2;
            // Turns the local pair index into a global sub-plot id. For example, run 13 has w = 3
            // and s = 0, so sub = 6; run 15 has s = 1, so sub = 7.
            int sub = w * 2 + s;
            // A depends only on w, so it is constant inside every whole plot: −1 for plots 0 to 2
            // and +1 for plots 3 to 5, giving three plots per level.
            double a = w < 3 ? -1 : 1;
            // B depends only on s, so it is constant inside each sub-plot and takes both levels
            // within every whole plot.
            double b = s == 0 ? -1 : 1;
            // C alternates run by run, so each two-run sub-plot contains C = −1 and C = +1 once
            // each.
            double c = i % 2 == 0 ? -1 : 1;
            coded[i, 0] = a;
            coded[i, 1] = b;
            coded[i, 2] = c;
            wp[i] = w;
            sp[i] = sub;
            // Fixed part plus the plot effect, the sub-plot effect and the run's noise. Trace for
            // run 0: a = b = c = −1, w = 0, sub = 0, giving 20 − 3 − 2 − 1.5 + 1.2 + 0.6 + 0.05 =
            // 15.35.
            y[i] = 20.0 + 3 * a + 2 * b + 1.5 * c + WpEffects[w] + SpEffects[sub] + Noise[i];
        }

        // Every run is tagged RunKind.Corner. The coded array is handed over as filled, with rows
        // in run order, so row i matches y[i], wp[i] and sp[i].
        return (new DesignMatrix(factors, coded, Enumerable.Repeat(RunKind.Corner, 24).ToList()), y, wp, sp);
    }

    /// <summary>
    /// Recomputes D-efficiency from scratch for a finished design. It expands each coded row
    /// through the model into the model matrix X, takes det(X'X) with a general MathNet
    /// determinant, and returns 100·det^(1/p)/n. Worked example: a 2² factorial with intercept plus
    /// two main effects has X'X = 4I. So det = 64, 64^(1/3) = 4 and 100·4/4 = 100.
    /// </summary>
    private static double IndependentDEfficiency(DesignMatrix design, ModelSpec model)
    {
        int n = design.RunCount;
        int p = model.ParameterCount;
        var x = Matrix<double>.Build.Dense(n, p);
        for (int r = 0; r < n; r++)
        {
            // Copies one design row into a plain array because model.Expand takes a point vector,
            // not a matrix row.
            var point = new double[design.FactorCount];
            for (int f = 0; f < design.FactorCount; f++)
            {
                point[f] = design.Coded[r, f];
            }

            double[] row = model.Expand(point);
            for (int j = 0; j < p; j++)
            {
                x[r, j] = row[j];
            }
        }

        // X'X is formed directly and its determinant taken without any factorisation shared with
        // the builder. This is what makes the value usable as a cross-check.
        double det = x.TransposeThisAndMultiply(x).Determinant();
        // A singular or numerically non-positive information matrix maps to 0 instead of taking a
        // fractional power of a negative or zero number.
        return det <= 0 ? 0 : 100.0 * Math.Pow(det, 1.0 / p) / n;
    }

    /// <summary>
    /// Same D-efficiency formula as IndependentDEfficiency, but for literal reference designs given
    /// as jagged arrays of coded rows. No DesignMatrix is needed.
    /// </summary>
    private static double DEfficiencyFromCoded(double[][] coded, ModelSpec model)
    {
        int n = coded.Length;
        int p = model.ParameterCount;
        var x = Matrix<double>.Build.Dense(n, p);
        for (int r = 0; r < n; r++)
        {
            // Each row must have one value per model factor, in the factor order the model
            // expects.
            double[] row = model.Expand(coded[r]);
            for (int j = 0; j < p; j++)
            {
                x[r, j] = row[j];
            }
        }

        // The determinant is computed the same way as in IndependentDEfficiency, so reference
        // designs and builder output are scored by one definition.
        double det = x.TransposeThisAndMultiply(x).Determinant();
        return det <= 0 ? 0 : 100.0 * Math.Pow(det, 1.0 / p) / n;
    }

    /// <summary>
    /// Created once when the class is first used. The entries appear in the order written here, and
    /// no check depends on another having run.
    /// </summary>
    internal static IReadOnlyList<OqCheck> Checks { get; } = new OqCheck[]
    {
        new()
        {
            // Name, Category, Reference, Tolerance and CodeRefs are descriptive text only. The
            // tolerances actually enforced are the numeric arguments in the OqAssert calls inside
            // Verify.
            Id = "OQ-REML-01",
            Name = "Split-Split-Plot-REML: Varianzkomponenten, GLS, df, p-Werte gegen R nlme",
            Category = "Split-Plot- und REML-Auswertung",
            Reference = "Cross-Check gegen R 4.5.2 / nlme 3.1-168, lme(y ~ A+B+C, random = ~1|WP/SP, REML)",
            Tolerance = "Varianzen |Δ| < 5e-5, Koeffizienten < 5e-7, SE < 5e-6, p < 5e-7",
            CodeRefs = new[] { "Analysis/SplitSplitPlotAnalyzer.cs" },
            Verify = () =>
            {
                // Builds the fixture fresh, so nothing from other checks leaks in.
                var (design, y, wp, sp) = BalancedSplitSplitPlot();
                // The main-effects model for three factors yields four coefficients. The asserts
                // below read index 0 as the intercept and 1 to 3 as A, B and C.
                var model = ModelSpec.Standard(3, RsmModelKind.MainEffects);
                // IsWp and IsSp decide the stratum of each factor. Swapping them would move A and
                // B into the wrong error strata and change their standard errors and degrees of
                // freedom.
                SplitSplitPlotFit fit = SplitSplitPlotAnalyzer.FitReml(design, y, model, wp, sp, IsWp, IsSp);

                OqAssert.True(fit.Converged, "REML konvergiert");
                // The counts follow directly from the fixture: 24 runs in blocks of 4 give six
                // whole plots, and pairs give twelve sub-plots.
                OqAssert.Equal(fit.WholePlotCount, 6, "Whole-Plots");
                OqAssert.Equal(fit.SubPlotCount, 12, "Sub-Plots");

                // nlme summary: σ²_WP 1.10437125, σ²_SP 0.09675182, σ²_ε 0.01694053.
                OqAssert.Close(fit.WholePlotVariance, 1.10437125, 5e-5, "σ²_WP (nlme)");
                // All three variance components share the absolute tolerance 5e-5.
                OqAssert.Close(fit.SubPlotVariance, 0.09675182, 5e-5, "σ²_SP (nlme)");
                OqAssert.Close(fit.ResidualVariance, 0.01694053, 5e-5, "σ²_ε (nlme)");

                // nlme tTable: Intercept 20.0295833333, A 2.9829166667, B 1.5629166667, C 1.4795833333.
                IReadOnlyList<RsmCoefficient> coeff = fit.Fit.Coefficients;
                // Coefficient estimates are held to 5e-7, which is tighter than the variances.
                OqAssert.Close(coeff[0].Estimate, 20.0295833333, 5e-7, "β₀");
                OqAssert.Close(coeff[1].Estimate, 2.9829166667, 5e-7, "β_A");
                OqAssert.Close(coeff[2].Estimate, 1.5629166667, 5e-7, "β_B");
                OqAssert.Close(coeff[3].Estimate, 1.4795833333, 5e-7, "β_C");
                // nlme tTable: SE 0.39867486, 0.43912456, 0.09364031, 0.02656794.
                OqAssert.Close(coeff[1].StdError, 0.4391245634, 5e-6, "SE(A), WP-Stratum");
                // The intercept's standard error is not asserted. Only A, B and C are compared,
                // each in its own stratum.
                OqAssert.Close(coeff[2].StdError, 0.0936403062, 5e-6, "SE(B), SP-Stratum");
                OqAssert.Close(coeff[3].StdError, 0.0265679399, 5e-6, "SE(C), SSP-Stratum");

                // nlme tTable DF (Containment, L=I): 4, 5, 11.
                OqAssert.Equal(fit.DfWholePlot, 4, "df Whole-Plot (Containment)");
                // With the main-effects model these are the containment degrees of freedom listed
                // in the reference output: 4, 5 and 11.
                OqAssert.Equal(fit.DfSubPlot, 5, "df Sub-Plot (Containment)");
                OqAssert.Equal(fit.DfSubSubPlot, 11, "df Sub-Sub-Plot (Containment)");

                // nlme tTable p: 0.00245278, 1.41052e-05, p(C) < 2e-16 (gerundet 0).
                OqAssert.Close(coeff[1].PValue, 0.0024527827, 5e-7, "p(A)");
                OqAssert.Close(coeff[2].PValue, 0.0000141052, 5e-7, "p(B)");
                // The reference p-value for C prints as 0, so an absolute tolerance of 5e-7 around
                // 0 accepts any p-value smaller than that.
                OqAssert.Close(coeff[3].PValue, 0.0, 5e-7, "p(C)");
            },
        },
        new()
        {
            Id = "OQ-REML-02",
            Name = "Split-Split-Plot-REML mit A:B-Interaktion: Stratum-Zuordnung gegen R nlme",
            Category = "Split-Plot- und REML-Auswertung",
            Reference = "Cross-Check gegen R 4.5.2 / nlme 3.1-168, lme(y ~ A*B+C, random = ~1|WP/SP, REML)",
            Tolerance = "Varianzen |Δ| < 5e-5, Estimate < 5e-7, SE < 5e-6, p < 5e-5",
            CodeRefs = new[] { "Analysis/SplitSplitPlotAnalyzer.cs" },
            Verify = () =>
            {
                // Same data as OQ-REML-01; only the model changes.
                var (design, y, wp, sp) = BalancedSplitSplitPlot();
                // Each ModelTerm lists pairs of a factor index and an integer. The fourth term
                // combines factors 0 and 1 to form the A:B interaction, and all three main effects
                // stay in the model.
                var model = new ModelSpec(3, new[]
                {
                    new ModelTerm(new[] { (0, 1) }),
                    new ModelTerm(new[] { (1, 1) }),
                    new ModelTerm(new[] { (2, 1) }),
                    new ModelTerm(new[] { (0, 1), (1, 1) }),
                });
                SplitSplitPlotFit fit = SplitSplitPlotAnalyzer.FitReml(design, y, model, wp, sp, IsWp, IsSp);
                // Index 4 is read as the A:B coefficient, one past the three main effects. This
                // matches an intercept at index 0, as in OQ-REML-01.
                IReadOnlyList<RsmCoefficient> coeff = fit.Fit.Coefficients;

                // nlme REML-Lauf `lme(y ~ A*B+C)`: σ²_WP 1.10463746, σ²_SP 0.09621932,
                // σ²_ε 0.01694053; A:B-Zeile im tTable: 0.0945833333, 0.093403062,
                // 0.368510094 (SP-DF: 12 − 3·2 − 2·1 = 4).
                OqAssert.True(fit.Converged, "REML konvergiert");
                // The variance components differ slightly from OQ-REML-01 because adding A:B
                // changes the REML fit.
                OqAssert.Close(fit.WholePlotVariance, 1.10463746, 5e-5, "σ²_WP (nlme)");
                OqAssert.Close(fit.SubPlotVariance, 0.09621932, 5e-5, "σ²_SP (nlme)");
                OqAssert.Close(fit.ResidualVariance, 0.01694053, 5e-5, "σ²_ε (nlme)");
                OqAssert.Close(coeff[4].Estimate, 0.0945833333, 5e-7, "β_AB");
                OqAssert.Close(coeff[4].StdError, 0.0934030620, 5e-6, "SE(AB)");
                // The p-value tolerance here is 5e-5, looser than the 5e-7 used in OQ-REML-01.
                OqAssert.Close(coeff[4].PValue, 0.3685100940, 5e-5, "p(AB)");
                // A and B are both constant within a sub-plot, so their product is too. A:B
                // therefore lands in the sub-plot stratum and uses one more degree of freedom
                // there, taking it from 5 to 4.
                OqAssert.Equal(fit.DfSubPlot, 4, "df Sub-Plot mit Interaktion (12−6−2)");
            },
        },
        new()
        {
            Id = "OQ-REML-03",
            Name = "Split-Plot-REML: Varianzkomponenten und SE gegen balancierte ANOVA-Closed-Form",
            Category = "Split-Plot- und REML-Auswertung",
            Reference = "Searle/Casella/McCulloch, Variance Components, ch. 6 (Closed-Form, in-Check neu berechnet)",
            Tolerance = "Varianzen/SE |Δ| < 5e-4, Koeffizienten < 5e-6",
            CodeRefs = new[] { "Analysis/SplitPlotAnalyzer.cs" },
            Verify = () =>
            {
                // Twelve runs in six whole plots of two consecutive runs each.
                var wp = new[] { 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5 };
                // The whole-plot effects reuse the values of WpEffects.
                var cWp = new double[] { 1.2, -0.8, -0.4, 0.9, -1.1, 0.2 };
                var eps = new double[] { 0.05, -0.02, 0.11, -0.07, -0.13, 0.08, 0.19, -0.22, -0.05, 0.14, -0.03, -0.09 };
                var factors = new List<Factor> { new ContinuousFactor("A", -1, 1), new ContinuousFactor("B", -1, 1) };
                var coded = new double[12, 2];
                var y = new double[12];
                for (int i = 0; i < 12; i++)
                {
                    int w = wp[i];
                    // A is looked up per whole plot: plots 0 to 2 get −1 and plots 3 to 5 get +1,
                    // so A is constant inside each plot.
                    coded[i, 0] = new[] { -1.0, -1, -1, 1, 1, 1 }[w];
                    // B alternates within every two-run plot, so each plot holds both B levels.
                    coded[i, 1] = i % 2 == 0 ? -1.0 : 1.0;
                    // Trace for run 0: A = −1, B = −1, w = 0, giving 20 − 3 − 2 + 1.2 + 0.05 =
                    // 16.25.
                    y[i] = 20.0 + 3 * coded[i, 0] + 2 * coded[i, 1] + cWp[w] + eps[i];
                }

                var design = new DesignMatrix(factors, coded, Enumerable.Repeat(RunKind.Corner, 12).ToList());
                var model = ModelSpec.Standard(2, RsmModelKind.MainEffects);
                // Only A is flagged as whole-plot; B is the subplot factor.
                SplitPlotFit fit = SplitPlotAnalyzer.FitReml(design, y, model, wp, new[] { true, false });

                // Unabhängige Closed-Form-Größen (balanciert, Whole-Plot-Mittel-SS).
                var wpMean = new double[6];
                // Each plot has exactly two runs, so adding y/2 for each of its runs gives the
                // plot mean.
                for (int i = 0; i < 12; i++)
                {
                    wpMean[wp[i]] += y[i] / 2;
                }

                // Despite its name, grand is the mean of the three A = −1 plots (0 to 2). highMean
                // is the mean of the three A = +1 plots.
                double grand = (wpMean[0] + wpMean[1] + wpMean[2]) / 3;
                double highMean = (wpMean[3] + wpMean[4] + wpMean[5]) / 3;
                double ssWp = 0;
                for (int w = 0; w < 6; w++)
                {
                    // Abweichung jedes Whole-Plot-Mittels vom Mittel seiner A-Stufe;
                    // niedrig = −1 (grand), hoch = +1 (highMean).
                    double mean = w < 3 ? grand : highMean;
                    double d = wpMean[w] - mean;
                    // Squared deviation of each plot mean from its A-level mean, weighted by 2
                    // runs per plot. This is the whole-plot error sum of squares.
                    ssWp += 2 * d * d;
                }

                // Four degrees of freedom: six plot means minus two A-level means.
                double msWpe = ssWp / 4;
                double residMean = 0;
                for (int i = 0; i < 12; i++)
                {
                    // The signed sum of y/12 with the B sign (−1 for even runs, +1 for odd runs)
                    // is the least-squares B coefficient, because B is balanced ±1 over 12 runs.
                    residMean += (i % 2 == 0 ? -1.0 : 1.0) * y[i] / 12;
                }

                double ssResid = 0;
                for (int i = 0; i < 12; i++)
                {
                    double sign = i % 2 == 0 ? -1.0 : 1.0;
                    // Removes the plot mean and the fitted B effect. What remains is the
                    // within-plot residual.
                    double r = y[i] - wpMean[wp[i]] - residMean * sign;
                    ssResid += r * r;
                }

                // Five degrees of freedom: 12 runs minus 6 plot means minus 1 for B.
                double msResid = ssResid / 5;
                // Balanced expected mean squares: E[MS_wpe] = σ²_ε + 2·σ²_WP. Subtracting MS_res
                // and dividing by the plot size 2 isolates σ²_WP.
                double sigma2WpRef = (msWpe - msResid) / 2;
                // A spans −1 to +1, a distance of 2, so the slope is half the difference between
                // the two A-level means.
                double beta1Ref = (highMean - grand) / 2;

                OqAssert.True(fit.Converged, "REML konvergiert");
                OqAssert.Close(fit.ResidualVariance, msResid, 5e-4, "σ²_ε = MS_res");
                // Variances and standard errors get 5e-4 against the closed form, looser than the
                // 5e-6 used for coefficients.
                OqAssert.Close(fit.WholePlotVariance, sigma2WpRef, 5e-4, "σ²_WP = (MS_wpe−MS_res)/s");
                // In this balanced layout the GLS estimate of A equals the ordinary least-squares
                // estimate, so the level-mean contrast serves as the reference.
                OqAssert.Close(fit.Fit.Coefficients[1].Estimate, beta1Ref, 5e-6, "β_A (GLS=OLS)");
                OqAssert.Close(fit.Fit.Coefficients[2].Estimate, residMean, 5e-6, "β_B");
                // SE(A): Whole-Plot-Fehlerterm MS_wpe/n = s·σ²_WP/n + MS_res/n.
                OqAssert.Close(fit.Fit.Coefficients[1].StdError, System.Math.Sqrt(msWpe / 12), 5e-4, "SE(A) = √(MS_wpe/n) — Whole-Plot-Fehlerterm");
                // B is estimated within plots, so its standard error uses only the residual mean
                // square over all 12 runs.
                OqAssert.Close(fit.Fit.Coefficients[2].StdError, System.Math.Sqrt(msResid / 12), 5e-4, "SE(B)");
                OqAssert.Equal(fit.DfWholePlot, 4, "df Whole-Plot");
                // The whole-plot degrees of freedom are 6 plots minus intercept and A. The subplot
                // value 5 matches msResid's divisor.
                OqAssert.Equal(fit.DfSubplot, 5, "df Subplot");
            },
        },
        new()
        {
            Id = "OQ-REML-04",
            Name = "Nested-ANOVA (2-stufig): REML-Varianzkomponenten = EMS-Schätzer, ANOVA-Tabelle",
            Category = "Split-Plot- und REML-Auswertung",
            Reference = "Montgomery, DAOX 10th ed., ch. 14 (EMS); Patterson & Thompson, Biometrika 58 (1971)",
            Tolerance = "Varianzen |Δ| < 5e-4, SS/F < 5e-7",
            CodeRefs = new[] { "Analysis/NestedAnovaAnalyzer.cs", "Generators/NestedDesignGenerator.cs" },
            Verify = () =>
            {
                // The spec string gives 4 sites × 3 batches × 3 replicates, so 36 runs with two
                // hierarchy columns, matching the loops below.
                DesignMatrix design = new NestedDesignGenerator().Generate(NestedDesignSpec.Parse("Site: 4 > Batch: 3 > n: 3")).Design;
                // Fixed seed: the simulated response, and so every reference number below, is the
                // same on each run.
                var rnd = new Random(42);
                var y = new double[design.RunCount];
                // Memoises one random effect per hierarchy path. Every run in the same site, or in
                // the same batch within a site, reuses that draw.
                var cache = new Dictionary<string, double>(StringComparer.Ordinal);
                for (int r = 0; r < design.RunCount; r++)
                {
                    double value = 10;
                    string path = string.Empty;
                    // One standard deviation per hierarchy column, indexed by f: 2 for the site
                    // effect and 1 for the batch effect.
                    double[] sd = { 2.0, 1.0 };
                    for (int f = 0; f < design.FactorCount; f++)
                    {
                        // The key grows with each level, for example "|0" for site 0 and then
                        // "|0|1" for batch 1 of that site. Batch codes repeated across sites still
                        // get separate effects because the site prefix differs.
                        path += "|" + ((int)design.Coded[r, f]);
                        if (!cache.TryGetValue(path, out double effect))
                        {
                            effect = Normal.Sample(rnd, 0, sd[f]);
                            cache[path] = effect;
                        }

                        value += effect;
                    }

                    // Adds independent run-level noise with standard deviation 0.5 on top of the
                    // site and batch effects.
                    y[r] = value + Normal.Sample(rnd, 0, 0.5);
                }

                // Unabhängige EMS-Referenz: SS der 2-stufigen Nested-ANOVA in
                // ausschließlich arithmetischer Kondensation, Schätzer
                // σ²_A = (MS_A − MS_B)/(b·n), σ²_B = (MS_B − MS_E)/n.
                double grand = y.Average();
                var siteMean = new double[4];
                var cellMean = new double[4, 3];
                for (int s = 0; s < 4; s++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        for (int rep = 0; rep < 3; rep++)
                        {
                            // The index assumes runs are ordered site by site, then batch, then
                            // replicate. For example, s = 1, b = 2, rep = 0 reads run (3 + 2)·3 +
                            // 0 = 15.
                            cellMean[s, b] += y[(s * 3 + b) * 3 + rep] / 3;
                        }
                    }

                    for (int b = 0; b < 3; b++)
                    {
                        // In this balanced layout the site mean equals the average of its three
                        // batch means.
                        siteMean[s] += cellMean[s, b] / 3;
                    }
                }

                double ssSite = 0;
                double ssBatch = 0;
                double ssResid = 0;
                for (int s = 0; s < 4; s++)
                {
                    // Each site mean stands for 3·3 = 9 runs, hence the weight 9.
                    ssSite += 3 * 3 * ((siteMean[s] - grand) * (siteMean[s] - grand));
                    for (int b = 0; b < 3; b++)
                    {
                        // Each batch mean stands for 3 runs.
                        ssBatch += 3 * ((cellMean[s, b] - siteMean[s]) * (cellMean[s, b] - siteMean[s]));
                        for (int rep = 0; rep < 3; rep++)
                        {
                            double dev = y[(s * 3 + b) * 3 + rep] - cellMean[s, b];
                            ssResid += dev * dev;
                        }
                    }
                }

                // Degrees of freedom: 4 sites − 1 = 3. Below, batches give 4·(3 − 1) = 8 and the
                // residual gives 36 − 12 cells = 24.
                double msSite = ssSite / 3;
                double msBatch = ssBatch / 8;
                double msResid = ssResid / 24;
                // Expected mean squares: E[MS_B] = σ²_ε + 3·σ²_B and E[MS_A] = σ²_ε + 3·σ²_B +
                // 9·σ²_A. Dividing each difference by the runs per unit gives the estimators.
                double varBatchRef = (msBatch - msResid) / 3;
                double varSiteRef = (msSite - msBatch) / 9;
                // Comparing REML with EMS is only meaningful when both EMS estimates are positive.
                // This assertion makes that a stated precondition of the seeded data.
                OqAssert.True(varBatchRef > 0 && varSiteRef > 0, "EMS-Schätzer im Inneren (Vorbedingung)");

                // topLevelFixed is false, so Site is fitted as a random component rather than a
                // fixed effect.
                NestedAnovaFit fit = NestedAnovaAnalyzer.Fit(design, y, topLevelFixed: false);
                OqAssert.True(fit.Converged && fit.Balanced, "REML konvergiert, balanciert");
                // Three components are expected, in the order site, batch within site, then
                // residual. Index 2 is compared with MS_E.
                OqAssert.Equal(fit.Components.Count, 3, "Varianzkomponenten");
                OqAssert.Equal(fit.Components[0].Name, "Site", "Komponente 0");
                OqAssert.Equal(fit.Components[1].Name, "Batch(Site)", "Komponente 1");
                OqAssert.Close(fit.Components[0].Variance, varSiteRef, 5e-4, "σ²_Site (EMS)");
                OqAssert.Close(fit.Components[1].Variance, varBatchRef, 5e-4, "σ²_Batch (EMS)");
                OqAssert.Close(fit.Components[2].Variance, msResid, 5e-4, "σ²_ε (EMS)");
                // PercentOfTotal over all components must add up to 100.
                OqAssert.Close(fit.Components.Sum(c => c.PercentOfTotal), 100.0, 5e-7, "Prozentsumme");

                // ANOVA-Tabelle: Site → Batch(Site) → Residual.
                OqAssert.Close(fit.AnovaTable[0].SumSq, ssSite, 5e-7, "SS Site");
                OqAssert.Equal(fit.AnovaTable[0].Df, 3, "df Site");
                // Site is tested against the batch mean square, not the residual, because batches
                // are the units that sites vary over.
                OqAssert.Close(fit.AnovaTable[0].FStatistic, msSite / msBatch, 5e-7, "F Site = MS_A/MS_B");
                OqAssert.Close(fit.AnovaTable[1].SumSq, ssBatch, 5e-7, "SS Batch(Site)");
                OqAssert.Close(fit.AnovaTable[1].FStatistic, msBatch / msResid, 5e-7, "F Batch = MS_B/MS_E");
                // Residual degrees of freedom must match the 24 used for msResid.
                OqAssert.Equal(fit.AnovaTable[2].Df, 24, "df Residual");
            },
        },
        new()
        {
            Id = "OQ-OPT-01",
            Name = "D-optimal: 2^k-Vollfaktoriell erreicht exakt 100 % D-Effizienz",
            Category = "Optimale Designs",
            Reference = "Meyer & Nachtsheim, Technometrics 37 (1995), 60–69; Orthogonalität ⇒ D-Eff = 100 %",
            Tolerance = "|Δ| < 5e-5",
            CodeRefs = new[] { "Optimal/CoordinateExchangeDesignBuilder.cs" },
            Verify = () =>
            {
                // For k = 2, 3 and 4 the run budget is 1 << k = 4, 8 and 16, exactly a full
                // two-level factorial. That layout has orthogonal columns, so 100 % is attainable.
                foreach (int k in new[] { 2, 3, 4 })
                {
                    var model = ModelSpec.Standard(k, RsmModelKind.MainEffects);
                    OptimalDesignResult result = new CoordinateExchangeDesignBuilder().Build(
                        OqChecksGenerators.Continuous(k), model, 1 << k, OptimalityCriterion.D,
                        new OptimalDesignOptions { RandomStarts = 30, Seed = 2 });
                    OqAssert.Close(result.DEfficiency, 100.0, 5e-5, $"D-Effizienz k={k}");
                }
            },
        },
        new()
        {
            Id = "OQ-OPT-02",
            Name = "D-Effizienz: Cholesky-Pfad gegen unabhängige LU-Determinanten-Neuberechnung",
            Category = "Optimale Designs",
            Reference = "Definition D-Eff = 100·|X'X|^(1/p)/n; unabhängiger Rechenpfad (MathNet-LU)",
            Tolerance = "|Δ| < 5e-7",
            CodeRefs = new[] { "Optimal/CoordinateExchangeDesignBuilder.cs", "Evaluation/DesignEvaluator.cs" },
            Verify = () =>
            {
                // Three model sizes on three factors exercise the efficiency calculation for
                // main-effect, two-factor-interaction and quadratic matrices.
                foreach (RsmModelKind kind in new[] { RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.Quadratic })
                {
                    var model = ModelSpec.Standard(3, kind);
                    // Four runs more than parameters. For main effects with intercept that is 4 +
                    // 4 = 8 runs.
                    int n = model.ParameterCount + 4;
                    OptimalDesignResult result = new CoordinateExchangeDesignBuilder().Build(
                        OqChecksGenerators.Continuous(3), model, n, OptimalityCriterion.D,
                        new OptimalDesignOptions { RandomStarts = 20, GridLevels = 5, Seed = 5 });
                    // The builder's reported efficiency is re-derived from its own design by the
                    // helper's separate determinant path. Any gap above 5e-7 means the two
                    // computations disagree.
                    double reference = IndependentDEfficiency(result.Design, model);
                    OqAssert.Close(result.DEfficiency, reference, 5e-7, $"D-Eff-Kreuzpfad ({kind})");
                }
            },
        },
        new()
        {
            Id = "OQ-OPT-03",
            Name = "D-optimal: mindestens so effizient wie JMP-Pro-19- und Design-Expert-Referenzdesigns",
            Category = "Optimale Designs",
            Reference = "JMP Pro 19 (Custom Design, D-optimal) und Design-Expert/Stat-Ease 360, kodierte Referenzdesigns",
            Tolerance = "ObtaRen ≥ Referenz − 1.0 pp (und ≤ Referenz + 8.0 pp)",
            CodeRefs = new[] { "Optimal/CoordinateExchangeDesignBuilder.cs" },
            Verify = () =>
            {
                // JMP Pro 19 Custom Design, D-optimal, 2 Faktoren, 10 Läufe, kodiert.
                var jmp2 = new[]
                {
                    new[] { 1.0, 1.0 }, new[] { -1.0, 1.0 }, new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 },
                    new[] { 0.0, -1.0 }, new[] { -1.0, -0.1 }, new[] { 0.0, 1.0 }, new[] { 1.0, -1.0 },
                    new[] { -1.0, -1.0 }, new[] { -1.0, 1.0 },
                };

                // JMP Pro 19 Custom Design, D-optimal, 4 Faktoren, 12 Läufe, kodiert (InteractionTwoFactor).
                var jmp4 = new[]
                {
                    new[] { 0.0, -1.0, 1.0, -1.0 }, new[] { 1.0, 1.0, -1.0, 1.0 },
                    new[] { -1.0, 1.0, 1.0, -1.0 }, new[] { 0.0, -1.0, -1.0, 1.0 },
                    new[] { 0.0, 1.0, -1.0, -1.0 }, new[] { 1.0, -1.0, -1.0, -1.0 },
                    new[] { -1.0, 1.0, -1.0, 1.0 }, new[] { -1.0, -1.0, 1.0, 1.0 },
                    new[] { 1.0, -1.0, 1.0, 1.0 }, new[] { 1.0, 1.0, 1.0, -1.0 },
                    new[] { 0.0, 1.0, 1.0, 1.0 }, new[] { -1.0, -1.0, -1.0, -1.0 },
                };

                // Design-Expert 360, Optimal Custom Design, D-optimal, 2 Faktoren, 10 Läufe (kodiert).
                var dx2 = new[]
                {
                    new[] { 1.0, 1.0 }, new[] { 0.02, -1.0 }, new[] { 0.1, 1.0 }, new[] { 1.0, -0.02 },
                    new[] { -0.02494, 0.03 }, new[] { -1.0, -0.1 }, new[] { -1.0, 1.0 }, new[] { -1.0, 1.0 },
                    new[] { -1.0, -1.0 }, new[] { 1.0, -1.0 },
                };

                // Design-Expert 360, Optimal Custom Design, D-optimal, 4 Faktoren, 12 Läufe (kodiert).
                var dx4 = new[]
                {
                    new[] { 1.0, -1.0, 1.0, -1.0 }, new[] { 1.0, -1.0, 1.0, 1.0 }, new[] { 1.0, 1.0, -1.0, -1.0 },
                    new[] { -1.0, -1.0, 1.0, 1.0 }, new[] { -1.0, -1.0, -1.0, -1.0 }, new[] { -1.0, 1.0, -1.0, -1.0 },
                    new[] { -1.0, 1.0, 1.0, -1.0 }, new[] { -1.0, -1.0, -1.0, 1.0 }, new[] { 1.0, -1.0, -1.0, -1.0 },
                    new[] { 1.0, 1.0, 1.0, -1.0 }, new[] { 1.0, 1.0, -1.0, 1.0 }, new[] { -1.0, 1.0, 1.0, 1.0 },
                };

                // Each tuple gives a literal reference design, factor count, model kind, run
                // budget and label. The builder gets the same factor count, model and runs as the
                // reference.
                foreach ((double[][] reference, int k, RsmModelKind kind, int runs, string label) in new[]
                {
                    (jmp2, 2, RsmModelKind.Quadratic, 10, "JMP"),
                    (jmp4, 4, RsmModelKind.TwoFactorInteraction, 12, "JMP"),
                    (dx2, 2, RsmModelKind.Quadratic, 10, "Design-Expert"),
                    (dx4, 4, RsmModelKind.TwoFactorInteraction, 12, "Design-Expert"),
                })
                {
                    var model = ModelSpec.Standard(k, kind);
                    // Scores the literal design with the same formula used for everything here, so
                    // both sides use one definition.
                    double referenceD = DEfficiencyFromCoded(reference, model);
                    OptimalDesignResult result = new CoordinateExchangeDesignBuilder().Build(
                        OqChecksGenerators.Continuous(k), model, runs, OptimalityCriterion.D,
                        new OptimalDesignOptions { RandomStarts = 40, GridLevels = 11, Seed = 7 });

                    // Guards against a reference row being transcribed wrongly, which would
                    // usually collapse its efficiency.
                    OqAssert.True(referenceD > 40, $"{label} k={k}: Referenz plausibel (> 40 %)");
                    // The builder may fall at most 1 percentage point short of the reference.
                    OqAssert.True(
                        result.DEfficiency >= referenceD - 1.0,
                        $"{label} k={k} {kind}: ObtaRen {result.DEfficiency:F2} % ≥ Referenz {referenceD:F2} % − 1 pp");
                    // An efficiency more than 8 points above a good reference would suggest the
                    // two are being scored by different definitions, so it fails as well.
                    OqAssert.True(
                        result.DEfficiency <= referenceD + 8.0,
                        $"{label} k={k} {kind}: ObtaRen nicht implausibel über Referenz (Definitions-Wächter)");
                }
            },
        },
        new()
        {
            Id = "OQ-OPT-04",
            Name = "Split-Plot-D-optimal: GLS-D-Kriterium konsistent und ≥ JMP/Design-Expert-Referenz",
            Category = "Optimale Designs",
            Reference = "Jones & Goos, JRSS C 56 (2007); Referenzdesigns aus JMP Pro 19 und Design-Expert (η=1)",
            Tolerance = "|D_reported − D_indep| < 5e-4; ObtaRen ≥ max(Referenzen) − 1.0 pp",
            CodeRefs = new[] { "Optimal/SplitPlotDesignBuilder.cs" },
            Verify = () =>
            {
                // JMP Pro 19, 5 Whole-Plots (4, 4, 4, 3, 3 Läufe), η=1.
                var jmpWp = new (int wp, double x, double x1, double x2)[]
                {
                    (1, 1, -1, -1), (1, 1, -1, 1), (1, 1, 0, 0), (1, 1, 1, -1),
                    (2, -1, 1, 0), (2, -1, 1, 1), (2, -1, -1, -1), (2, -1, -1, 1),
                    (3, 1, -1, 1), (3, 1, 1, 1), (3, 1, -1, -1), (3, 1, 1, -1),
                    (4, -1, 0, 1), (4, -1, 1, -1), (4, -1, -1, 0),
                    (5, 0, 0, -1), (5, 0, 1, 1), (5, 0, -1, 0),
                };

                // Second literal 18-run design over five whole plots. Its score becomes refDx
                // below.
                var jmpEasy = new (int wp, double x, double x1, double x2)[]
                {
                    (1, 0, 1, 1), (1, 0, 0, -1), (1, 0, -1, 0), (2, -1, -1, 1),
                    (2, -1, -1, -1), (2, -1, 1, 0), (3, 1, 1, 1), (3, 1, 0, 0),
                    (3, 1, -1, 1), (3, 1, -1, -1), (4, 1, 1, -1), (4, 1, -1, -1),
                    (4, 1, -1, 1), (4, 1, 0, 1), (5, -1, 1, -1), (5, -1, 0, 1),
                    (5, -1, -1, 0), (5, -1, 1, 1),
                };

                // GLS information matrix for whole-plot correlation with variance ratio eta. Each
                // whole plot with m runs has covariance proportional to I + eta·J, whose inverse
                // is I − alpha·J with alpha = eta/(1 + m·eta). So each plot adds Σ x x' minus
                // alpha·s s', where s is the sum of its expanded rows. Example with eta = 1: a
                // 4-run plot gets alpha = 0.2 and a 3-run plot gets 0.25.
                static double GlsDEfficiency(double[][] coded, int[] wp, ModelSpec model, double eta)
                {
                    int n = coded.Length;
                    int p = model.ParameterCount;
                    var m = Matrix<double>.Build.Dense(p, p);
                    // Whole plots can be processed in any order because their contributions are
                    // summed.
                    foreach (int wholePlot in wp.Distinct())
                    {
                        int[] rows = Enumerable.Range(0, n).Where(i => wp[i] == wholePlot).ToArray();
                        // alpha depends on the plot's own size, so unequal plot sizes are handled
                        // per plot.
                        double alpha = eta / (1.0 + (rows.Length * eta));
                        var s = new double[p];
                        foreach (int row in rows)
                        {
                            double[] xr = model.Expand(coded[row]);
                            for (int i = 0; i < p; i++)
                            {
                                s[i] += xr[i];
                                for (int j = 0; j < p; j++)
                                {
                                    m[i, j] += xr[i] * xr[j];
                                }
                            }
                        }

                        for (int i = 0; i < p; i++)
                        {
                            for (int j = 0; j < p; j++)
                            {
                                // Rank-one correction that turns the plot's ordinary cross-product
                                // into its GLS contribution.
                                m[i, j] -= alpha * s[i] * s[j];
                            }
                        }
                    }

                    double det = m.Determinant();
                    // Same 100·det^(1/p)/n scaling as the ordinary helpers, applied to the GLS
                    // matrix.
                    return det <= 0 ? 0 : 100.0 * Math.Pow(det, 1.0 / p) / n;
                }

                var model = ModelSpec.Standard(3, RsmModelKind.Quadratic);
                // Splits each reference tuple into coded rows (whole-plot factor first) and a
                // parallel array of whole-plot ids.
                double refJmp = GlsDEfficiency(jmpWp.Select(t => new[] { t.x, t.x1, t.x2 }).ToArray(), jmpWp.Select(t => t.wp).ToArray(), model, 1.0);
                double refDx = GlsDEfficiency(jmpEasy.Select(t => new[] { t.x, t.x1, t.x2 }).ToArray(), jmpEasy.Select(t => t.wp).ToArray(), model, 1.0);

                var factors = new List<Factor> { new ContinuousFactor("Z", -1, 1), new ContinuousFactor("X1", -1, 1), new ContinuousFactor("X2", -1, 1) };
                // Only the first factor is hard to change, so it plays the whole-plot role, like
                // the x column in the reference tuples.
                var changeability = new[] { Changeability.HardToChange, Changeability.Easy, Changeability.Easy };
                SplitPlotDesignResult result = SplitPlotDesignBuilder.Build(
                    factors, changeability, model, new SplitPlotOptions { WholePlotSizes = new[] { 4, 4, 4, 3, 3 }, VarianceRatio = 1.0, RandomStarts = 40, Seed = 7 });
                var coded = new double[result.Design.RunCount][];
                for (int i = 0; i < result.Design.RunCount; i++)
                {
                    // Copies the builder's rows into the jagged form the local helper expects,
                    // keeping the factor column order.
                    coded[i] = new[] { result.Design.Coded[i, 0], result.Design.Coded[i, 1], result.Design.Coded[i, 2] };
                }

                // result.WholePlot supplies the per-run plot ids that go with these rows.
                double independent = GlsDEfficiency(coded, result.WholePlot.ToArray(), model, 1.0);

                // Both references must score above 25 %; a lower value would point to a
                // transcription error in the literal designs.
                OqAssert.True(refJmp > 25 && refDx > 25, "Referenz-D-Effizienzen plausibel");
                // The builder's reported value must match the independent GLS recomputation within
                // 5e-4.
                OqAssert.Close(result.DEfficiency, independent, 5e-4, "gemeldete vs. unabhängige GLS-D-Effizienz");
                // The recomputed efficiency is compared with the better of the two references,
                // allowing 1 percentage point of slack.
                OqAssert.True(
                    independent >= Math.Max(refJmp, refDx) - 1.0,
                    $"ObtaRen {independent:F2} % ≥ max(JMP {refJmp:F2} %, DX {refDx:F2} %) − 1 pp");
            },
        },
        new()
        {
            Id = "OQ-EVAL-01",
            Name = "Power-Analyse: Overall-Model-F-Power gegen R pwr::pwr.f2.test",
            Category = "Design-Bewertung",
            Reference = "Cross-Check gegen R pwr::pwr.f2.test (nichtzentrale F, verifiziert via scipy.stats.ncf)",
            Tolerance = "|Δ| < 5e-5",
            CodeRefs = new[] { "Evaluation/PowerAnalysisCalculator.cs" },
            Verify = () =>
            {
                // R: pwr.f2.test(u, v, f2, sig.level, power = NULL)$power
                var cases = new[]
                {
                    new { U = 3, V = 40, F2 = 0.35, Alpha = 0.05, Ref = 0.895069 },
                    new { U = 5, V = 89, F2 = 0.1111111111111111, Alpha = 0.05, Ref = 0.673586 },
                    new { U = 2, V = 20, F2 = 0.5, Alpha = 0.01, Ref = 0.558483 },
                    new { U = 1, V = 12, F2 = 0.2, Alpha = 0.05, Ref = 0.337577 },
                };

                // Each case gives numerator df U, denominator df V, effect size F2 and
                // significance level. The second case's F2 is 1/9 written out as a decimal.
                foreach (var c in cases)
                {
                    double actual = PowerAnalysisCalculator.OverallModelPower(c.U, c.V, c.F2, c.Alpha);
                    OqAssert.Close(actual, c.Ref, 5e-5, $"Power(u={c.U}, v={c.V}, f²={c.F2:F4}, α={c.Alpha})");
                }
            },
        },
        new()
        {
            Id = "OQ-EVAL-02",
            Name = "Power am orthogonalen 2³: λ = 8δ², Kurven gegen exakte nichtzentrale F",
            Category = "Design-Bewertung",
            Reference = "Montgomery, DAOX 10th ed., §6.7; Referenzwerte via scipy.stats.ncf",
            Tolerance = "|Δ| < 5e-5 (Power), < 5e-9 (Testgröße bei δ=0)",
            CodeRefs = new[] { "Evaluation/PowerAnalysisCalculator.cs" },
            Verify = () =>
            {
                // Full two-level factorial on three factors: 8 runs with orthogonal ±1 columns.
                DesignMatrix design = new FullFactorialGenerator()
                    .Generate(OqChecksGenerators.Continuous(3), null).Design;
                var model = ModelSpec.Standard(3, RsmModelKind.MainEffects);

                // Sweep über N: drei Haupteffekt-Kurven, keine Intercept-Kurve
                // (konstante Modellmatrix-Spalte).
                IReadOnlyList<PowerCurve> curves = PowerAnalysisCalculator.PowerVersusReplicates(design, model, 1.0, 0.05, 3, 12);
                // The intercept column is constant, so only A, B and C get curves.
                OqAssert.Equal(curves.Count, 3, "Kurven je Haupteffekt (ohne Intercept)");
                foreach (PowerCurve curve in curves)
                {
                    // The N grid must start at the 8-run base and end at 24, three copies of it.
                    OqAssert.True(curve.X[0] == 8 && curve.X[^1] == 24, $"{curve.Term}: N-Gitter");
                    foreach ((double n, double expected) in new[] { (8.0, 0.571609), (16.0, 0.955776), (24.0, 0.996456) })
                    {
                        // IndexOf uses exact equality, which works here because the grid values
                        // are whole numbers stored as doubles.
                        int idx = curve.X.ToList().IndexOf(n);
                        OqAssert.True(idx >= 0, $"{curve.Term}: N={n} im Gitter");
                        OqAssert.Close(curve.Power[idx], expected, 5e-5, $"{curve.Term}: Power N={n}");
                    }
                }

                // Sweep über δ am Grunddesign (N=8, λ = 8·δ²): exakter Ausgangswert α.
                PowerCurve effect = PowerAnalysisCalculator.PowerVersusEffectSize(design, model, 0.05, 2.0, 5)
                    .Single(c => c.Term == "A");
                // With δ = 0 the effect is absent, so power must equal the significance level
                // itself; hence the very tight 5e-9.
                OqAssert.Close(effect.Power[0], 0.05, 5e-9, "Power(δ=0) = α");
                // The asserts treat index 2 as δ = 1 and index 4 as δ = 2, consistent with five
                // evenly spaced points from 0 to 2. The δ = 1 value equals the N = 8 value above.
                OqAssert.Close(effect.Power[2], 0.571609, 5e-5, "Power(δ=1)");
                OqAssert.Close(effect.Power[4], 0.9836380, 5e-5, "Power(δ=2)");
                for (int i = 1; i < effect.Power.Count; i++)
                {
                    // Strictly increasing: each step in δ must raise power.
                    OqAssert.True(effect.Power[i] > effect.Power[i - 1], "Monotonie der Power-Kurve");
                }
            },
        },
        new()
        {
            Id = "OQ-EVAL-03",
            Name = "Design-Diagnostik: VIF=1 bei Orthogonalität, ∞-VIF bei Aliasing, FDS-Monotonie",
            Category = "Design-Bewertung",
            Reference = "Montgomery, DAOX 10th ed., §10.7 (VIF), §11.4; Zahran/Anderson-Cook/Myers, JQT 35 (2003) (FDS)",
            Tolerance = "|Δ| < 5e-7 (VIF), Struktur exakt",
            CodeRefs = new[] { "Evaluation/DesignEvaluator.cs" },
            Verify = () =>
            {
                // Two-level 2² factorial, 4 runs, used both for the orthogonal case and the
                // aliased case.
                DesignMatrix factorial = new FullFactorialGenerator()
                    .Generate(OqChecksGenerators.Continuous(2), null).Design;
                var mainModel = ModelSpec.Standard(2, RsmModelKind.MainEffects);
                DesignDiagnostics orthogonal = DesignEvaluator.Evaluate(factorial, mainModel);

                OqAssert.True(orthogonal.DEfficiency > 99.0, "2²: D-Effizienz > 99 %");
                // Orthogonal columns give equal eigenvalues of the information matrix, so the
                // condition number sits at 1.
                OqAssert.True(orthogonal.ConditionNumber < 1.001, "2²: Konditionszahl ≈ 1");

                // Orthogonalität ⇒ VIF = 1 (Montgomery, DAOX 10e, §10.7).
                foreach ((string name, double vif) in orthogonal.Vif)
                {
                    // Every term's VIF must be 1 within 5e-7.
                    OqAssert.Close(vif, 1.0, 5e-7, $"VIF({name}) bei Orthogonalität");
                }

                // 2-stufiges Design, Quadratmodell ⇒ A·A und B·B teilen die Punkt-Basis
                // mit dem Intercept (konstante Spalte nach Kodierung): VIF = ∞.
                DesignDiagnostics aliased = DesignEvaluator.Evaluate(factorial, ModelSpec.Standard(2, RsmModelKind.Quadratic));
                // Two levels cannot separate a squared term from the intercept, so the quadratic
                // model must produce at least one warning.
                OqAssert.True(aliased.Warnings.Count > 0, "Aliasing-Warnung bei 2-stufigem Design + Quadratmodell");
                // The VIF keys use the term names with the "·" separator, for example "A·A".
                OqAssert.True(double.IsPositiveInfinity(aliased.Vif["A·A"]), "VIF(A·A) = ∞");
                OqAssert.True(double.IsPositiveInfinity(aliased.Vif["B·B"]), "VIF(B·B) = ∞");

                // FDS-Kurve am CCD: G-Effizienz in [0, 100], Kurve nichtleer und
                // monoton nichtfallend.
                DesignDiagnostics central = DesignEvaluator.Evaluate(
                    new CcdGenerator().Generate(OqChecksGenerators.Continuous(2), new CcdOptions { CenterPoints = 5 }).Design,
                    ModelSpec.Standard(2, RsmModelKind.Quadratic));
                // The curve comes from a central composite design with five centre points under
                // the quadratic model.
                IReadOnlyList<double> curve = central.FractionOfDesignSpace.ScaledPredictionVariance;
                // The upper bound leaves 1e-4 of room above 100 for rounding.
                OqAssert.True(central.GEfficiency >= 0 && central.GEfficiency <= 100.0001, "G-Effizienz in [0, 100]");
                OqAssert.True(curve.Count > 0, "FDS-Kurve nichtleer");
                for (int i = 1; i < curve.Count; i++)
                {
                    // The curve must never decrease from one point to the next; equal neighbours
                    // are allowed.
                    OqAssert.True(curve[i] >= curve[i - 1], "FDS-Kurve monoton nichtfallend");
                }
            },
        },
        new()
        {
            Id = "OQ-OPT-05",
            Name = "D-optimal über der Mischungsregion: {3,2}-Simplex-Lattice-Träger und Zulässigkeit unter Grenzen",
            Category = "Optimale Designs",
            Reference = "Kiefer, Ann. Math. Stat. 32 (1961), 298–325 — {q,2}-Lattice ist D-optimal für das quadratische Scheffé-Modell; Träger für q=3 ausgeschrieben bei Li, Mandal & Yang (PMC5654619)",
            Tolerance = "exakt (Träger), |Δ| < 1e-9 (Zeilensumme und Grenzen)",
            CodeRefs = new[] { "Optimal/MixtureDesignSpace.cs", "Optimal/CoordinateExchangeDesignBuilder.cs" },
            Verify = () =>
            {
                // q=3, quadratisches Scheffé-Modell (6 Parameter, kein Intercept):
                // der {3,2}-Simplex-Gitterplan hat exakt 6 Punkte (3 Ecken + 3 Kantenmittelpunkte)
                // und ist D-optimal — 6 ist auch das kleinste n ohne Singularität.
                var mixture = new List<Factor>
                {
                    new MixtureComponent("X1", 0, 1, 1),
                    new MixtureComponent("X2", 0, 1, 1),
                    new MixtureComponent("X3", 0, 1, 1),
                };
                // Scheffé models have no intercept, so the six parameters are exactly the three
                // linear and three cross-product terms.
                ModelSpec scheffeQuadratic = MixtureModelSpec.Build(3, MixtureModel.Quadratic);

                // The run budget is 6, equal to the parameter count, so every run is needed to
                // keep the matrix nonsingular.
                OptimalDesignResult lattice = new CoordinateExchangeDesignBuilder().Build(
                    mixture, scheffeQuadratic, 6, OptimalityCriterion.D,
                    new OptimalDesignOptions { RandomStarts = 12, MaxPasses = 30, Seed = 11 });

                // Rounds to six decimals and formats with the invariant culture, so keys compare
                // the same under any locale. For example, the edge midpoint becomes
                // "0.500000|0.500000|0.000000".
                static string Key(IEnumerable<double> p) =>
                    string.Join("|", p.Select(v => Math.Round(v, 6).ToString("0.000000", CultureInfo.InvariantCulture)));

                // Sorting both key lists makes the comparison independent of run order.
                var actual = Enumerable.Range(0, lattice.Design.RunCount)
                    .Select(r => Key(new[] { lattice.Design.Coded[r, 0], lattice.Design.Coded[r, 1], lattice.Design.Coded[r, 2] }))
                    .OrderBy(s => s, StringComparer.Ordinal)
                    .ToList();
                var expected = new[] { new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, new[] { 0, 0, 1.0 }, new[] { .5, .5, 0 }, new[] { .5, 0, .5 }, new[] { 0, .5, .5 } }
                    .Select(v => Key(v))
                    .OrderBy(s => s, StringComparer.Ordinal)
                    .ToList();

                // The design must keep exactly the requested six runs.
                OqAssert.Equal(lattice.Design.RunCount, 6, "Laufzahl");
                // Ordinal equality of the sorted keys means the design points are exactly the
                // three vertices and three edge midpoints, each once.
                OqAssert.True(actual.SequenceEqual(expected, StringComparer.Ordinal), "Träger des D-optimalen Plans = {3,2}-Simplex-Lattice");

                // Nichttriviale Grenzen: jede Zeile summiert auf 1 und jedes Faktorniveau
                // liegt innerhalb seiner Intervallgrenzen.
                var bounded = new List<Factor>
                {
                    new MixtureComponent("x1", 0.143, 0.572, 1),
                    new MixtureComponent("x2", 0.214, 0.500, 1),
                    new MixtureComponent("x3", 0.214, 0.500, 1),
                };
                // Nine runs: more than the six parameters, and the constrained region has no
                // lattice to match, so only feasibility is checked.
                OptimalDesignResult constrained = new CoordinateExchangeDesignBuilder().Build(
                    bounded, scheffeQuadratic, 9, OptimalityCriterion.D,
                    new OptimalDesignOptions { RandomStarts = 8, MaxPasses = 30, Seed = 5 });

                // The run count must follow the requested budget of 9.
                OqAssert.Equal(constrained.Design.RunCount, 9, "Laufzahl nach Budget statt nach Gitter");
                for (int r = 0; r < constrained.Design.RunCount; r++)
                {
                    double sum = 0;
                    for (int c = 0; c < 3; c++)
                    {
                        // The cast relies on every entry of bounded being a MixtureComponent, as
                        // built above.
                        var component = (MixtureComponent)bounded[c];
                        double v = constrained.Design.Coded[r, c];
                        sum += v;
                        // Each level must lie within its component's lower and upper bound,
                        // allowing 1e-9 of slack.
                        OqAssert.True(v >= component.Lower - 1e-9 && v <= component.Upper + 1e-9, $"Lauf {r}, {component.Name} innerhalb [{component.Lower}, {component.Upper}]");
                    }

                    // Each run's components must add up to 1 within 1e-9.
                    OqAssert.Close(sum, 1.0, 1e-9, $"Zeilensumme Lauf {r}");
                }
            },
        },
    };
}
