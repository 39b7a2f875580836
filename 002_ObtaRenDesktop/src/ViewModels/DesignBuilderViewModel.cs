/*
 * Builds the analysis for each simulated response and mirrors the selected one onto the view
 * model's own display properties. BuildAnalysisResponse sends non-Normal responses to
 * BuildGlmAnalysisResponse; Normal responses are transformed and then fitted by three-stratum
 * REML, two-stratum REML or ordinary least squares, depending on the stored split-plot blocks. The
 * fit is turned into text, an output document, profilers, surfaces and residual plots.
 * UpdateProxyFromResponses copies the primary response's results onto the shared properties, and
 * the property-changed handler runs it again on a selection change or starts a new evaluation on a
 * transform change.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using ObtaRen.Core.Transforms;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Options;
using Dortetro.Output.Values;
using ObtaRen.Desktop.Localization;
using static ObtaRen.Desktop.Localization.Loc;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel : ObservableObject, IRunExclusionSource, IDisposable
{
    /// <summary>
    /// Builds one response's view model from column j of the simulated data; coded holds the coded
    /// runs for the lack-of-fit test and plots, and ternaryMargin is passed through to the ternary
    /// rebuild only.
    /// </summary>
    private AnalysisResponseVm BuildAnalysisResponse(
        SimulatedData data,
        int j,
        IReadOnlyList<Factor> factors,
        bool isMixture,
        ModelSpec model,
        IReadOnlyList<double[]> coded,
        DesignMatrix design,
        Func<double[], double> ternaryMargin)
    {
        var name = data.ResponseNames[j];
        var vm = new AnalysisResponseVm(name);
        // The raw column is kept apart from the transformed copy, because the view model stores
        // the untransformed observations.
        var observedRaw = new double[design.RunCount];
        for (var i = 0; i < design.RunCount; i++) observedRaw[i] = data.Values[i, j];

        // Non-Gaussian responses (Binomial/Poisson) are NOT transformed and do
        // NOT go through the response-transformation search: the GLM family +
        // canonical link is the correct analysis for a count/proportion, and a
        // Shapiro–Wilk/Box-Cox pass over it would be meaningless. Routed to a
        // dedicated GLM evaluation document instead.
        var distribution = j < Responses.Count ? Responses[j].Distribution : ResponseDistribution.Normal;
        if (distribution != ResponseDistribution.Normal)
        {
            BuildGlmAnalysisResponse(vm, name, observedRaw, coded, design, model, Responses[j], factors);
            return vm;
        }

        vm.TransformChoice = TransformChoiceOf(name);
        var (transform, transformNote) = ResolveTransform(vm.TransformChoice, coded, observedRaw, model);
        // Every fit, residual and lack-of-fit statistic below uses this transformed column, not
        // observedRaw.
        var observed = observedRaw.Select(transform.Forward).ToArray();
        var inv = CultureInfo.InvariantCulture;
        var splitPlotNote = string.Empty;
        IReadOnlyList<string>? denominatorLabels = null;

        var active = ActiveChangeabilities();
        var blocksSplitEq = AnalysisBlocks;
        var blocks2SplitEq = AnalysisBlocks2;
        RsmModelFit fit;
        // REML is used only when the last design was split-plot, the whole-plot block array has
        // one entry per run, every factor has a changeability entry, and the OLS override is off;
        // otherwise the branch falls through to the least-squares fit.
        bool useReml = _design.LastWasSplitPlot && blocksSplitEq != null && blocksSplitEq.Length > 0 && blocksSplitEq.Length == design.RunCount && active.Count == design.FactorCount && !UseOlsForSplitPlot;
        if (useReml)
        {
            // A second block array of the same length selects the three-stratum model; without it
            // only whole plots are modelled.
            if (blocks2SplitEq != null && blocks2SplitEq.Length > 0 && blocks2SplitEq.Length == design.RunCount)
            {
                // Very-hard-to-change factors are passed as the outer stratum and hard-to-change
                // factors as the middle stratum, each as a per-factor flag list in factor order.
                var sspFit = SplitSplitPlotAnalyzer.FitReml(design, observed, model, blocksSplitEq, blocks2SplitEq, active.Select(c => c == Changeability.VeryHardToChange).ToList(), active.Select(c => c == Changeability.HardToChange).ToList(), GlmAlpha);
                fit = sspFit.Fit;
                // Gives one denominator label per coefficient, naming its stratum together with
                // that stratum's degrees of freedom, so the document can show which error term
                // tested each coefficient.
                denominatorLabels = sspFit.CoefficientStrata.Select(s => s switch
                {
                    SplitStratum.WholePlot => string.Format(inv, T("Eval.Doc.StratumWp"), sspFit.DfWholePlot),
                    SplitStratum.SubPlot => string.Format(inv, T("Eval.Doc.StratumSp"), sspFit.DfSubPlot),
                    _ => string.Format(inv, T("Eval.Doc.StratumSsp"), sspFit.DfSubSubPlot),
                }).ToList();
                // The variance components and degrees of freedom are appended to the transform
                // note, and a non-converged REML run adds its warning after them.
                splitPlotNote = " · " + string.Format(inv, T("Fit.Reml3Note"), sspFit.WholePlotVariance, sspFit.SubPlotVariance, sspFit.ResidualVariance, sspFit.DfWholePlot, sspFit.DfSubPlot, sspFit.DfSubSubPlot);
                if (!sspFit.Converged)
                {
                    splitPlotNote += " " + T("Fit.RemlNoConverge");
                }
            }
            else
            {
                // In the two-stratum model any factor that is not Easy counts as whole-plot, so
                // hard and very hard factors are treated alike.
                var splitPlotFit = SplitPlotAnalyzer.FitReml(design, observed, model, blocksSplitEq, active.Select(c => c != Changeability.Easy).ToList(), GlmAlpha);
                fit = splitPlotFit.Fit;
                denominatorLabels = splitPlotFit.IsWholePlotCoefficient
                    .Select(isWp => isWp
                        ? string.Format(inv, T("Eval.Doc.StratumWp"), splitPlotFit.DfWholePlot)
                        : string.Format(inv, T("Eval.Doc.StratumSpResidual"), splitPlotFit.DfSubplot))
                    .ToList();
                splitPlotNote = " · " + string.Format(inv, T("Fit.RemlNote"), splitPlotFit.WholePlotVariance, splitPlotFit.ResidualVariance, splitPlotFit.DfWholePlot, splitPlotFit.DfSubplot);
                if (!splitPlotFit.Converged)
                {
                    splitPlotNote += " " + T("Fit.RemlNoConverge");
                }
            }
        }
        else
        {
            // The least-squares path leaves denominatorLabels null, so the document uses the
            // single residual error term.
            fit = RsmAnalyzer.Fit(design, observed, model, GlmAlpha);
            // Detects an optimal design with a changeability entry for each factor and at least
            // one non-Easy factor, where the run structure implies restricted randomization even
            // though OLS was used.
            var hasChange = SelectedDesignKind.Kind == DesignKind.Optimal && active.Count == design.FactorCount && active.Any(c => c != Changeability.Easy);
            var allNumeric = hasChange && factors.All(f => f.Type is FactorType.Continuous or FactorType.DiscreteNumeric);
            // When the fit ignores a split-plot structure, a note is added: an OLS warning when
            // valid block data exist, or a missing-structure note when they do not.
            if (_design.LastWasSplitPlot || allNumeric)
            {
                var hasValidSplit = blocksSplitEq != null && blocksSplitEq.Length > 0 && blocksSplitEq.Length == design.RunCount;
                splitPlotNote = " · " + T(hasValidSplit ? "Fit.SplitPlotOlsWarning" : "Fit.SplitPlotStructureMissing");
            }
        }

        var combinedTransformNote = transformNote + splitPlotNote;

        // Lack-of-fit (needs replicates; null when none)
        var residualSs = fit.Diagnostics.Residuals.Sum(e => e * e);
        // The residual sum of squares and the coefficient count let the test split pure error from
        // lack of fit; its result is null when the design has no replicated runs.
        var lackOfFit = LackOfFitTest.Compute(coded, observed, residualSs, fit.Coefficients.Count);

        var evalDocument = BuildEvalDocument(name, combinedTransformNote, fit, lackOfFit, denominatorLabels);
        // Interpretation text is stamped on after the document is built, since it needs the
        // finished document as well as the fit and the lack-of-fit result.
        StampInterpretations(evalDocument, fit, lackOfFit);

        vm.Fit = fit;
        vm.Transform = transform;
        vm.FactorCount = factors.Count;

        vm.FitText = FormatFit(name, combinedTransformNote, fit, lackOfFit);
        vm.EvalDocument = evalDocument;
        // The two-stage model-selection document is built only when results are stored under this
        // response's name; otherwise the slot is null.
        vm.ModelSelDocument = _analysis.DsdTwoStageResults.TryGetValue(name, out var dsdResult)
            ? BuildDsdTwoStageDocument(dsdResult, factors.Select(f => f.Name).ToList())
            : null;
        vm.ProfilerResponseName = name;
        // Mixture responses get a fixed note instead of a robustness sweep, because the sweep
        // below is built for independent factors.
        vm.EvalRobustnessText = isMixture
            ? "Mischungs-Robustheit (Mode B unter Σ=1) und Ternär-Contour folgen."
            : BuildRobustness(j, factors, transform, fit);

        if (isMixture)
        {
            // For mixtures the profiler traces from the component centroid, so any profile stays
            // on the sum-to-one constraint.
            var trace = MixtureTraceBuilder.Centroid(factors);
            vm.Profiler = new PredictionProfiler(fit, factors.Count, trace, factors, transform);
            vm.ProfilerFactorNames = factors.Select(f => f.Name).ToList();
            vm.Factors = factors;
            vm.CodedRuns = coded;
            vm.ObservedValues = observedRaw;
            // A ternary plot needs exactly three factors that are all mixture components.
            if (factors.Count == 3 && IsPureMixture(factors))
            {
                vm.MixtureComponents = factors.OfType<MixtureComponent>().ToList();
                vm.TernaryComponentNames = vm.MixtureComponents.Select(c => c.Name).ToList();
                vm.RebuildTernary(TernaryPseudo, ternaryMargin);
            }
            BuildResidualPlots(vm, fit);
            vm.RebuildRobustnessSpecs();
            vm.RebuildMixtureTrace(TraceDirection);
        }
        else
        {
            vm.Profiler = new PredictionProfiler(fit, factors.Count, null, factors, transform);
            vm.ProfilerFactorNames = factors.Select(f => f.Name).ToList();
            vm.Factors = factors;
            vm.CodedRuns = coded;
            vm.ObservedValues = observedRaw;
            // Takes the first two numeric or environmental factors in factor order as the surface
            // axes; with fewer than two, no Cartesian surface is offered.
            var cartesianNumericIndices = Enumerable.Range(0, factors.Count)
                .Where(i => factors[i].Type is FactorType.Continuous or FactorType.DiscreteNumeric or FactorType.EnvironmentalVariable)
                .Take(2)
                .ToList();
            if (cartesianNumericIndices.Count == 2)
            {
                vm.SupportsCartesian = true;
                vm.SurfaceXIndex = cartesianNumericIndices[0];
                vm.SurfaceYIndex = cartesianNumericIndices[1];
                vm.CartesianXName = factors[cartesianNumericIndices[0]].Name;
                vm.CartesianYName = factors[cartesianNumericIndices[1]].Name;
                vm.RebuildCartesianSurface();
            }
            else
            {
                vm.RebuildRobustnessSpecs();
            }
            BuildResidualPlots(vm, fit);
            vm.RebuildEffectPlots();
        }
        // The global predicted range is computed after all profilers and surfaces exist, so every
        // plot of this response can share one colour and axis scale.
        vm.UpdateGlobalPredictedRange();
        vm.InputVariation = SimulatorVariation();
        // Robustness specs are rebuilt once more after InputVariation is set, so they use the
        // current simulator variation on every path.
        vm.RebuildRobustnessSpecs();
        return vm;
    }

    /// <summary>
    /// Copies the primary response's results onto the view model's own bound properties; with no
    /// primary response, all of them are cleared and the last fit is reset, so no view shows
    /// results from an earlier evaluation.
    /// </summary>
    private void UpdateProxyFromResponses()
    {
        // The graphic layout is recomputed first, before the shown response is chosen.
        RecomputeGraphicLayout();
        var primary = PrimaryResponse;
        if (primary == null)
        {
            EvalDocument = null;
            ModelSelDocument = null;
            EvalResultsText = string.Empty;
            EvalRobustnessText = string.Empty;
            Profiler = null;
            ProfilerFactorNames = null;
            EvalSurface = null;
            Ternary = null;
            TernaryComponentNames = null;
            ClearResidualPlots();
            DiagnosticsPanels = null;
            _analysis.LastEvalFit = null;
            return;
        }
        EvalDocument = primary.EvalDocument;
        ModelSelDocument = primary.ModelSelDocument;
        EvalResultsText = primary.FitText;
        EvalRobustnessText = primary.EvalRobustnessText;
        Profiler = primary.Profiler;
        ProfilerFactorNames = primary.ProfilerFactorNames;
        ProfilerResponseName = primary.ProfilerResponseName;
        CartesianXName = primary.CartesianXName;
        CartesianYName = primary.CartesianYName;
        Ternary = primary.Ternary;
        TernaryComponentNames = primary.TernaryComponentNames;
        EvalSurface = primary.EvalSurface;
        ResidVsFitX = primary.ResidVsFitX;
        ResidVsFitY = primary.ResidVsFitY;
        ResidOrderX = primary.ResidOrderX;
        ResidOrderY = primary.ResidOrderY;
        QQTheoretical = primary.QQTheoretical;
        QQSample = primary.QQSample;
        ResidHistogram = primary.ResidHistogram;
        // Influence panels are derived from the primary response rather than copied, and the
        // primary fit is kept as the last evaluation fit for later use.
        DiagnosticsPanels = InfluencePanels(primary);
        _analysis.LastEvalFit = primary.Fit;
    }

    /// <summary>
    /// Handles property changes raised by each response view model: a selection change only swaps
    /// the shown results, while a transform change triggers a full re-evaluation.
    /// </summary>
    private void OnAnalysisResponsePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a selection change swaps the shown evaluation.
        if (e.PropertyName == nameof(AnalysisResponseVm.IsSelected))
        {
            UpdateProxyFromResponses();
        }
        else if (e.PropertyName == nameof(AnalysisResponseVm.TransformChoice) && sender is AnalysisResponseVm response)
        {
            // The response's own transform holds for the later evaluations too.
            _transformChoices[response.Name] = response.TransformChoice;
            Evaluate();
        }
    }

    /// <summary>
    /// Removes this view model's handler from every current response, so discarded responses no
    /// longer trigger selection swaps or re-evaluations once the list is replaced.
    /// </summary>
    private void DetachResponseHandlers()
    {
        foreach (var response in AnalysisResponses)
        {
            response.PropertyChanged -= OnAnalysisResponsePropertyChanged;
        }
    }

    /// <summary>
    /// Resets the seven residual-plot series together, so no plot keeps data from a previous fit.
    /// </summary>
    private void ClearResidualPlots()
    {
        ResidVsFitX = null;
        ResidVsFitY = null;
        ResidOrderX = null;
        ResidOrderY = null;
        QQTheoretical = null;
        QQSample = null;
        ResidHistogram = null;
    }

    /// <summary>
    /// Fits a GLM for a Binomial or Poisson response and fills the view model's text, document and
    /// residual plots; row supplies the distribution and the trials per run.
    /// </summary>
    private void BuildGlmAnalysisResponse(
        AnalysisResponseVm vm,
        string responseName,
        double[] yRaw,
        IReadOnlyList<double[]> coded,
        DesignMatrix design,
        ModelSpec model,
        ResponseRowViewModel row,
        IReadOnlyList<Factor> factors)
    {
        var inv = CultureInfo.InvariantCulture;
        var distribution = row.Distribution;
        var trials = row.Trials;

        // Bring the raw column onto the deviance scale first so a proportion y/n gives
        // the correct deviance/Pearson statistics, not just correct coefficients.
        var y = yRaw;
        var proportionNote = string.Empty;
        IReadOnlyList<double>? trialsPerRun = null;
        // For Binomial data the column is converted to success counts, and the same trials count
        // is repeated for each run; for example, 20 trials over 12 runs gives twelve entries of
        // 20.
        if (distribution == ResponseDistribution.Binomial)
        {
            y = BinomialResponseScale.ToSuccesses(yRaw, trials, out var looksLikeProportion);
            // The proportion note is added only when the conversion reports that the raw values
            // looked like proportions, and it quotes the trials count used.
            if (looksLikeProportion)
            {
                proportionNote = string.Format(inv, T("Eval.Glm.ProportionNote"), trials.ToString(inv));
            }

            trialsPerRun = Enumerable.Repeat((double)trials, design.RunCount).ToList();
        }

        try
        {
            // Poisson fits get a null trials list; only the Binomial branch sets one.
            var fit = GlmAnalyzer.Fit(design, y, model, distribution, trialsPerRun, GlmAlpha);

            vm.Glm = fit;
            vm.FactorCount = factors.Count;
            vm.FitText = FormatGlmFit(responseName, fit, proportionNote);
            vm.EvalDocument = BuildGlmEvalDocument(responseName, fit, proportionNote);
            vm.ProfilerResponseName = responseName;
            BuildGlmResidualPlots(vm, fit);
        }
        catch (Exception ex) when (ex is GlmConvergenceException or ArgumentException)
        {
            // Non-convergence (separation/rare events/collinear design) is an expected
            // analysis outcome, not a crash — surface it like the rest of the app does.
            var message = ex is GlmConvergenceException
                ? string.Format(inv, T("Err.Glm.NoConvergence"), responseName, ex.Message)
                : string.Format(inv, T("Err.Glm.Data"), responseName, ex.Message);
            vm.FitText = message;
            // The error document replaces the evaluation document, so the response still shows a
            // result card that holds the message.
            vm.EvalDocument = BuildGlmErrorDocument(responseName, message);
            // No residual plots or robustness sweep: there is no valid fit to inspect.
        }
    }

    /// <summary>
    /// Summarises a GLM fit as newline-separated lines: the family, McFadden R², residual deviance
    /// with its df, and dispersion, with the proportion note appended only when it is non-empty.
    /// </summary>
    private static string FormatGlmFit(string responseName, GlmFit fit, string proportionNote)
    {
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string>
        {
            responseName + " — " + fit.FamilyName,
            string.Format(inv, "{0}: {1:0.0000}", T("Eval.Glm.McFadden"), fit.McFaddenRSquared),
            string.Format(inv, "{0}: {1:0.000} (df {2})", T("Eval.Glm.ResidualRow"), fit.Deviance.ResidualDeviance, fit.Deviance.ResidualDf),
            string.Format(inv, "{0}: {1:0.00}", T("Eval.Glm.Dispersion"), fit.Dispersion),
        };
        if (proportionNote.Length > 0)
        {
            lines.Add(proportionNote);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Builds the GLM evaluation card in four sections: setup with any proportion, convergence and
    /// separation notices; fit quality; the deviance table; and the coefficient table.
    /// </summary>
    private OutputDocument BuildGlmEvalDocument(string responseName, GlmFit fit, string proportionNote)
    {
        var inv = CultureInfo.InvariantCulture;
        var builder = new OutputDocumentBuilder(T("Eval.Doc.Title"));
        builder.Group(
            string.Format(inv, T("Eval.Doc.Group"), responseName),
            level: 1,
            useCard: true,
            configure: g =>
            {
                g.SubSectionHeader(T("Eval.Doc.SetupSection"));
                g.Param(T("Eval.Doc.Response"), responseName);
                g.Param(T("Eval.Glm.Family"), fit.FamilyName);
                g.Param(T("Eval.Doc.Strategy"), StrategyName);
                g.Param(T("Eval.Doc.Model"), ModelDescription);
                g.Param(T("Eval.Glm.Iterations"), fit.Iterations.ToString(inv));
                if (proportionNote.Length > 0)
                {
                    g.Text(proportionNote);
                }

                if (!fit.Converged)
                {
                    g.Text(string.Format(inv, T("Eval.Glm.NoConvergenceWarning"), fit.Iterations));
                }

                if (fit.SeparationSuspected)
                {
                    // The separation warning text depends on the family, with a separate variant
                    // for Poisson fits.
                    g.Text(T(fit.Distribution == ResponseDistribution.Poisson ? "Eval.Glm.SeparationWarningPoisson" : "Eval.Glm.SeparationWarning"));
                }

                g.SubSectionHeader(T("Eval.Doc.FitQuality"));
                g.Param(T("Eval.Glm.McFadden"), fit.McFaddenRSquared.ToString("0.0000", inv));
                g.Param(T("Eval.Glm.LogLik"), fit.LogLikelihood.ToString("0.000", inv));
                g.Param(T("Eval.Glm.Aic"), fit.Aic.ToString("0.00", inv));
                g.Param(T("Eval.Glm.Dispersion"), fit.Dispersion.ToString("0.000", inv));
                // Dispersion above 2.0 triggers an overdispersion warning showing the estimated
                // value.
                if (fit.Dispersion > 2.0)
                {
                    g.Text(string.Format(inv, T("Eval.Glm.OverdispersionWarning"), fit.Dispersion));
                }

                g.SubSectionHeader(T("Eval.Glm.Deviance"));
                g.TableHeader([T("Eval.Glm.Source"), T(""), T("Eval.Glm.DevianceValue"), T("Eval.Glm.ChiSquare"), T("Eval.Doc.PValue")]);
                // The null and residual rows leave the chi-square and p-value cells empty; only
                // the model row carries the likelihood-ratio test, with its p-value judged against
                // GlmAlpha.
                g.TableRow("null", [T("Eval.Glm.NullRow"), fit.Deviance.NullDf.ToString(inv), fit.Deviance.NullDeviance.ToString("0.000", inv), string.Empty, string.Empty]);
                g.TableRow("model", [T("Eval.Glm.ModelRow"), fit.Deviance.ModelDf.ToString(inv), fit.Deviance.ModelDeviance.ToString("0.000", inv), fit.Deviance.ChiSquare.ToString("0.000", inv), OutputValue.FromPValue(fit.Deviance.PValue, GlmAlpha)]);
                g.TableRow("residual", [T("Eval.Glm.ResidualRow"), fit.Deviance.ResidualDf.ToString(inv), fit.Deviance.ResidualDeviance.ToString("0.000", inv), string.Empty, string.Empty]);

                g.SubSectionHeader(T("Eval.Doc.Coefficients"));
                g.Text(T("Eval.Glm.CoefNote"));
                g.TableHeader([T("Eval.Doc.Term"), T("Eval.Doc.Estimate"), T("Eval.Doc.StdError"), T("Eval.Glm.ZValue"), T("Eval.Doc.PValue")]);
                // Help ids attach to header columns by zero-based index: estimate, standard error,
                // and the p-value column.
                g.TableColumnHelpId(1, "doe.estimate");
                g.TableColumnHelpId(2, "doe.stderr");
                g.TableColumnHelpId(4, "doe.coefficient");
                foreach (var coefficient in fit.Coefficients)
                {
                    // Each coefficient row is keyed by its term name, which also appears as the
                    // first cell.
                    g.TableRow(coefficient.Term, [
                        coefficient.Term,
                        coefficient.Estimate.ToString("0.0000", inv),
                        coefficient.StdError.ToString("0.0000", inv),
                        coefficient.ZStatistic.ToString("0.00", inv),
                        OutputValue.FromPValue(coefficient.PValue, GlmAlpha),
                    ]);
                }
            },
            blockId: "eval-fit",
            helpText: BuildFitHelpText(), interpretationText: T("Eval.Glm.Interpretation"));
        return builder.Build();
    }

    /// <summary>
    /// Builds a plain, non-card document holding only the failure message, under the same group
    /// title and block id as a successful GLM document so it takes the same place.
    /// </summary>
    private static OutputDocument BuildGlmErrorDocument(string responseName, string message)
    {
        var builder = new OutputDocumentBuilder(T("Eval.Doc.Title"));
        builder.Group(
            string.Format(CultureInfo.InvariantCulture, T("Eval.Doc.Group"), responseName),
            level: 1,
            useCard: false,
            configure: g => g.Text(message),
            blockId: "eval-fit");
        return builder.Build();
    }

    /// <summary>
    /// Fills the residual plots from GLM diagnostics: deviance residuals against the linear
    /// predictor, against run order, in a histogram, and standardized residuals in a normal Q-Q
    /// plot.
    /// </summary>
    private static void BuildGlmResidualPlots(AnalysisResponseVm target, GlmFit fit)
    {
        var diagnostics = fit.Diagnostics;
        var n = diagnostics.DevianceResiduals.Length;
        // Each series gets its own cloned array, so later changes to one plot's data do not alter
        // the fit's diagnostics or the other plots.
        target.ResidVsFitX = (double[])diagnostics.LinearPredictor.Clone();
        target.ResidVsFitY = (double[])diagnostics.DevianceResiduals.Clone();
        var order = new double[n];
        for (var i = 0; i < n; i++)
        {
            // Run order is numbered from 1, so the first row plots at x = 1.
            order[i] = i + 1;
        }

        target.ResidOrderX = order;
        target.ResidOrderY = (double[])diagnostics.DevianceResiduals.Clone();

        // The standardized residuals are sorted for the Q-Q plot, and the original row of each
        // sorted value is kept so a point can be traced back to its run.
        var (sortedValues, rows) = SortedWithRows(diagnostics.StandardizedDevianceResiduals);
        var qq = new double[n];
        for (var i = 0; i < n; i++)
        {
            // Theoretical quantiles use plotting positions (i + 0.5)/n on the standard normal; for
            // n = 4 the probabilities are 0.125, 0.375, 0.625 and 0.875, which avoids the infinite
            // quantiles at 0 and 1.
            qq[i] = Normal.InvCDF(0, 1, (i + 0.5) / n);
        }

        target.QQTheoretical = qq;
        target.QQSample = sortedValues;
        target.QQRows = rows;
        target.ResidHistogram = (double[])diagnostics.DevianceResiduals.Clone();
    }
}
