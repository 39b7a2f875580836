/*
 * Builds the design builder's report by writing one section at a time into an
 * OutputDocumentBuilder as parameters, tables, text and code blocks. The data comes from the view
 * model's state: the last design, the analysis and optimization results, the exclusions, the
 * confirmation rows and the prepared texts. Each table is written as a header array followed by
 * rows of the same width, and every number is formatted with the culture passed in. AddReportPlot
 * adds a caption-only plot block to a group and queues a matching request, so the plot can be
 * drawn later into that same block.
 */
using System.Globalization;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Report;
using ObtaRen.Core.Simulation;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel
{
    /// <summary>Report section: design type, strategy/model and the run table with natural and coded settings.</summary>
    private void WriteDesignSection(OutputDocumentBuilder g, DoeProject project, DoeReportLabels l, CultureInfo ci)
    {
        g.Param(l.TypeLabel, LocalizeEnum(project.Config.DesignKind));
        g.Param(l.StrategyModelLabel, LocalizeEnum(project.Config.Strategy) + " / " + LocalizeEnum(project.Config.ModelKind));
        // Without a generated design the section ends after the type and strategy/model lines, so
        // no run count and no run table are written.
        if (_design.LastDesign?.Design is not { } design) return;

        g.Param(l.RunsLabel, design.RunCount.ToString(ci));
        int centerPoints = design.RunKinds.Count(k => k == RunKind.Center);
        // The center-point line is written only when at least one run is of kind Center.
        if (centerPoints > 0)
            g.Param(Loc.T("Report.CenterPoints"), centerPoints.ToString(ci));
        if (LastGroupCount > 0)
            g.Param(Loc.T("Report.Blocks"), LastGroupCount.ToString(ci));

        // The whole-plot block column is used only for a split-plot design whose block array
        // matches the run count, so blocks[i] below always has an entry for each run.
        int[]? blocks = _design.LastWasSplitPlot && _design.LastBlocks is { Length: > 0 } wholeBlocks && wholeBlocks.Length == design.RunCount
            ? wholeBlocks : null;
        // Sub-blocks are only considered once whole-plot blocks are present, so the second group
        // column can never appear without the first.
        int[]? subBlocks = blocks is not null && _design.LastBlocks2 is { Length: > 0 } innerBlocks && innerBlocks.Length == design.RunCount
            ? innerBlocks : null;
        // The 0 to 2 group columns shift every factor column to the right. Example with 3 factors
        // and both block arrays: width 3*2+1+2 = 9, with the run in column 0, blocks in 1 and 2,
        // natural values in 3–5 and coded values in 6–8.
        int groupColumns = (blocks is not null ? 1 : 0) + (subBlocks is not null ? 1 : 0);
        string coded = Loc.T("Report.Coded");

        string[] header = new string[design.FactorCount * 2 + 1 + groupColumns];
        header[0] = l.RunLabel;
        if (blocks is not null) header[1] = _design.GroupColumnName;
        // Index 2 is only filled when subBlocks exists, which implies blocks exists, so columns 1
        // and 2 are always filled in order.
        if (subBlocks is not null) header[2] = _design.Group2ColumnName;
        for (int j = 0; j < design.FactorCount; j++)
        {
            header[j + 1 + groupColumns] = design.Factors[j].Name;
            header[design.FactorCount + j + 1 + groupColumns] = $"{design.Factors[j].Name} ({coded})";
        }
        g.TableHeader(header);

        for (int i = 0; i < design.RunCount; i++)
        {
            object[] row = new object[design.FactorCount * 2 + 1 + groupColumns];
            row[0] = (i + 1).ToString(ci);
            if (blocks is not null) row[1] = blocks[i].ToString(ci);
            if (subBlocks is not null) row[2] = subBlocks[i].ToString(ci);
            for (int j = 0; j < design.FactorCount; j++)
            {
                object natural = design.NaturalValue(i, j);
                // Numeric settings are shown with up to three decimals, other settings through
                // ToString, and a null setting as an empty cell.
                row[j + 1 + groupColumns] = natural is double value ? value.ToString("0.###", ci) : natural?.ToString() ?? string.Empty;
                row[design.FactorCount + j + 1 + groupColumns] = design.Coded[i, j].ToString("0.###", ci);
            }
            g.TableRow(row);
        }
    }

    /// <summary>Report section: the measured responses per run, with an exclusion mark when runs are excluded.</summary>
    private void WriteResponseDataSection(OutputDocumentBuilder g, AnalysisData analysisData, DesignMatrix reportDesign, DoeReportLabels l, CultureInfo ci)
    {
        SimulatedData data = analysisData.FullData;
        IReadOnlyList<string> responses = data.ResponseNames;
        // The exclusion column is added as the last column only when some run is excluded, so
        // reports without exclusions keep a plain table.
        int excludedColumn = HasExcludedRuns ? 1 : 0;

        string[] header = new string[responses.Count + 1 + excludedColumn];
        header[0] = l.RunLabel;
        for (int k = 0; k < responses.Count; k++)
            header[k + 1] = responses[k];
        if (excludedColumn == 1)
            header[header.Length - 1] = Loc.T("Report.Excluded");
        g.TableHeader(header);

        // The smaller of the design run count and the data row count is used, so a mismatch
        // shortens the table instead of indexing past the data. Example: 12 design runs and 10
        // data rows give 10 rows.
        int runs = Math.Min(reportDesign.RunCount, data.Values.GetLength(0));
        for (int i = 0; i < runs; i++)
        {
            object[] row = new object[responses.Count + 1 + excludedColumn];
            row[0] = (i + 1).ToString(ci);
            for (int k = 0; k < responses.Count; k++)
                row[k + 1] = data.Values[i, k].ToString("0.####", ci);
            if (excludedColumn == 1)
                row[row.Length - 1] = IsRunExcluded(i) ? Loc.T("Report.ExcludedMark") : string.Empty;
            g.TableRow(row);
        }
    }

    /// <summary>Report section: the excluded runs with reason and time of exclusion.</summary>
    private static void WriteExclusionsSection(OutputDocumentBuilder g, IReadOnlyList<RunExclusionSpec> exclusions, DoeReportLabels l, CultureInfo ci)
    {
        g.Text(Loc.T("Report.ExclusionsNote"));
        g.TableHeader(new[] { l.RunLabel, Loc.T("Report.Col.Reason"), Loc.T("Report.Col.ExcludedAt") });
        foreach (RunExclusionSpec exclusion in exclusions)
        {
            // The stored zero-based run index is shown 1-based, a blank reason becomes a dash, and
            // the time uses the "u" universal sortable format.
            g.TableRow(null, new object[]
            {
                (exclusion.RunIndex + 1).ToString(ci),
                string.IsNullOrWhiteSpace(exclusion.Reason) ? "—" : exclusion.Reason,
                exclusion.ExcludedUtc.ToString("u", ci)
            });
        }
    }

    /// <summary>Report section: the optimum settings, the predictions at the optimum and the optimizer's text.</summary>
    private void WriteOptimizationSection(OutputDocumentBuilder g, CultureInfo ci)
    {
        // The optimum table and the prediction table are written only when an optimization result
        // exists; the optimizer text further down is written either way.
        if (_analysis.LastOptimizationResult is { } best)
        {
            g.Param("Desirability", best.OverallDesirability.ToString("0.###", ci));
            g.TableHeader(new[] { Loc.T("Report.Opt.Factor"), Loc.T("Report.Opt.Setting") });
            // Numeric settings are shown with up to four decimals and categorical settings as
            // text.
            foreach (KeyValuePair<string, object> setting in best.BestNatural)
            {
                g.TableRow(null, new object[]
                {
                    setting.Key,
                    setting.Value is double value ? value.ToString("0.####", ci) : setting.Value?.ToString() ?? string.Empty
                });
            }

            var fits = _analysis.LastOptimizationFits;
            if (fits is { Count: > 0 })
            {
                g.TableHeader(new[] { Loc.T("Report.Opt.Response"), Loc.T("Report.Opt.Prediction"), Loc.T("Report.Opt.Ci"), Loc.T("Report.Opt.Pi") });
                foreach ((string response, RsmModelFit fit) in fits)
                {
                    // Each response model is evaluated at the coded optimum, not the natural
                    // settings shown above, and taken back to the response's units.
                    var transform = AnalysisResponses.FirstOrDefault(r => r.Name == response)?.Transform;
                    // When no analysis response has this name, the transform is null and the
                    // predictor is built with null.
                    RsmPrediction prediction = new RsmResponsePredictor(fit, transform).PredictNaturalWithIntervals(best.BestCoded);
                    g.TableRow(null, new object[]
                    {
                        response,
                        prediction.Fit.ToString("0.####", ci),
                        $"[{prediction.CiLower.ToString("0.####", ci)}; {prediction.CiUpper.ToString("0.####", ci)}]",
                        $"[{prediction.PiLower.ToString("0.####", ci)}; {prediction.PiUpper.ToString("0.####", ci)}]"
                    });
                }
            }
        }
        // The optimizer text is written even when there is no result, so a message explaining a
        // failed run can still reach the report.
        if (!string.IsNullOrWhiteSpace(OptimizeResultsText))
            g.Text(OptimizeResultsText);
    }

    /// <summary>Report section: the confirmation runs against their prediction intervals.</summary>
    private void WriteConfirmationSection(OutputDocumentBuilder g)
    {
        // With no confirmation runs the section is a single note instead of an empty table.
        if (ConfirmationRunRows.Count == 0)
        {
            g.Text(Loc.T("Report.Confirmation.None"));
            return;
        }
        g.TableHeader(new[]
        {
            Loc.T("Confirm.Col.Settings"), Loc.T("Confirm.Col.Pred"), Loc.T("Confirm.Col.Obs"), Loc.T("Confirm.Col.Resid"),
            Loc.T("Confirm.Col.Pi"), "t", "p", Loc.T("Confirm.Col.InPi")
        });
        foreach (ConfirmationRunVm run in ConfirmationRunRows)
        {
            // An empty verdict glyph means the run has no verdict, shown as a dash; otherwise
            // WithinPi picks yes or no.
            string inPi = run.VerdictGlyph.Length == 0 ? "—" : Loc.T(run.WithinPi ? "Report.Confirmation.Yes" : "Report.Confirmation.No");
            g.TableRow(null, new object[] { run.SettingsText, run.PredictedText, run.ObservedText, run.ResidualText, run.PiText, run.TText, run.PText, inPi });
        }
        if (!string.IsNullOrWhiteSpace(ConfirmationSummaryText))
            g.Text(ConfirmationSummaryText);
    }

    /// <summary>Report section: the validation text.</summary>
    private void WriteValidationSection(OutputDocumentBuilder g)
    {
        g.Text(ValidationText);
    }

    /// <summary>Report section: the run sheet with natural settings and, where measured, the responses.</summary>
    private static void WriteRunSheetSection(OutputDocumentBuilder g, AnalysisData? analysisData, DesignMatrix reportDesign, DoeReportLabels l, CultureInfo ci)
    {
        // Without analysis data there are no response columns, and the run sheet shows only the
        // run number and the factor settings.
        IReadOnlyList<string> responses = analysisData?.Data.ResponseNames ?? Array.Empty<string>();
        string[] header = new string[1 + reportDesign.FactorCount + responses.Count];
        header[0] = l.RunLabel;
        for (int j = 0; j < reportDesign.FactorCount; j++)
            header[j + 1] = reportDesign.Factors[j].Name;
        for (int k = 0; k < responses.Count; k++)
            header[1 + reportDesign.FactorCount + k] = responses[k];
        g.TableHeader(header);

        // Design runs beyond the measured rows get a dash in each response column. Example: 16
        // design runs and 12 measured rows leave runs 13–16 with dashes.
        int measuredRuns = analysisData?.Data.Values.GetLength(0) ?? 0;
        for (int i = 0; i < reportDesign.RunCount; i++)
        {
            object[] row = new object[header.Length];
            row[0] = (i + 1).ToString(ci);
            for (int j = 0; j < reportDesign.FactorCount; j++)
            {
                object natural = reportDesign.NaturalValue(i, j);
                row[j + 1] = natural is double value ? value.ToString("0.###", ci) : natural?.ToString() ?? string.Empty;
            }
            for (int k = 0; k < responses.Count; k++)
            {
                row[1 + reportDesign.FactorCount + k] = analysisData is not null && i < measuredRuns
                    ? analysisData.Data.Values[i, k].ToString("0.####", ci)
                    : "—";
            }
            g.TableRow(row);
        }
    }

    /// <summary>Report section: the numbered table of contents.</summary>
    private static void WriteTableOfContents(OutputDocumentBuilder g, IEnumerable<string> toc)
    {
        // Entries are numbered in the order the sequence yields them, starting at 1.
        int number = 1;
        foreach (string entry in toc)
            g.Text($"{number++}. {entry}");
    }

    /// <summary>Adds a captioned diagnostic plot for a response to its group and queues it for native rendering.</summary>
    private static void AddReportPlot(List<ReportPlotRequest> plots, GroupBlock diagGroup, AnalysisResponseVm resp,
        string caption, double[] x, double[] y, string xName, string yName, bool connectLine = false, double referenceY = double.NaN)
    {
        // The block id uses the group's child count before the block is added, so successive plots
        // for one response in one group get ids ending in -0, -1 and so on. The group and the
        // queued request refer to the same block object.
        MiniPlotBlock plot = new() { Caption = caption, BlockId = $"report-plot-{resp.Name}-{diagGroup.Children.Count}" };
        diagGroup.Children.Add(plot);
        plots.Add(new ReportPlotRequest(plot, x, y, xName, yName, connectLine, referenceY));
    }

    /// <summary>Report section: the fit statistics and the coded and natural model equations of one response.</summary>
    private void WriteModelFitSection(OutputDocumentBuilder g, RsmModelFit fit, string responseName, CultureInfo ci)
    {
        g.Param("R²", fit.RSquared.ToString("0.0000", ci));
        g.Param("Adj-R²", fit.AdjustedRSquared.ToString("0.0000", ci));
        g.Param("Pred-R²", fit.PredictedRSquared.ToString("0.0000", ci));
        g.Param("RMSE", fit.RootMeanSquareError.ToString("0.0000", ci));
        // A NaN adequate precision is shown as a dash instead of "NaN".
        double adequatePrecision = ReportStatistics.AdequatePrecision(fit);
        g.Param(Loc.T("Report.AdequatePrecision"), double.IsNaN(adequatePrecision) ? "—" : adequatePrecision.ToString("0.00", ci));
        g.CodeBlock(Loc.T("Report.Equation.Coded"), ModelEquationFormatter.Coded(fit, responseName, ci));
        // When no natural-units equation can be formed, an annotation saying so is written instead
        // of a second code block.
        string? natural = ModelEquationFormatter.Natural(fit, BuildFactorList(), responseName, ci);
        if (natural is not null)
        {
            g.CodeBlock(Loc.T("Report.Equation.Natural"), natural);
            return;
        }
        g.Annotation(Loc.T("Report.Equation.NaturalNA"));
    }

    /// <summary>
    /// Control and noise factors are told apart only by name membership in the noise set, so every
    /// factor is exactly one of the two.
    /// </summary>
    private static bool IsControlFactor(Factor f, HashSet<string> noiseNames) => !noiseNames.Contains(f.Name);

    private static bool IsNoiseFactor(Factor f, HashSet<string> noiseNames) => noiseNames.Contains(f.Name);
}
