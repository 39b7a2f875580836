/*
 * Fills OutputOptionsRegistry with each type-id the output layer knows, pairing the id with a
 * concrete options class and a factory that builds its default instance. The module initializer
 * runs EnsureRegistered when this module loads, so the JSON converters can resolve ids with no
 * explicit setup. EnsureRegistered stays public so callers can run it again, for example after
 * ResetForTests has emptied the registry. Register ignores an id that is already present, so a
 * repeat run adds only the missing ids and the first factory stored for an id is the one kept.
 */
using Dortetro.Output.Options;

namespace Dortetro.Output.Options;

public static class OutputOptionsBootstrap
{
    /// <summary>
    /// ModuleInitializer requires a static, parameterless, void method that is internal or public;
    /// the runtime calls it once before other code in this module runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize ()
    {
        EnsureRegistered();
    }

    /// <summary>
    /// The ids passed below are the exact, ordinal-compared keys that the dictionary converter and
    /// the value converter read and write. If an id is renamed, stored JSON still keyed by the old
    /// id is skipped on read: the dictionary converter drops that entry, and the value converter
    /// returns null.
    /// </summary>
    public static void EnsureRegistered ()
    {
        // Options for analysis result views. Each lambda runs on every CreateDefault call, so
        // callers always get a new instance rather than a shared one.
        OutputOptionsRegistry.Register<OneWayAnovaOutputOptions>("OneWayAnova", () => new OneWayAnovaOutputOptions());
        // The id need not match the class name: JSON keyed "MultiFactorialAnova" deserialises into
        // TwoWayAnovaOutputOptions.
        OutputOptionsRegistry.Register<TwoWayAnovaOutputOptions>("MultiFactorialAnova", () => new TwoWayAnovaOutputOptions());
        OutputOptionsRegistry.Register<LinearRegressionOutputOptions>("LinearRegression", () => new LinearRegressionOutputOptions());
        OutputOptionsRegistry.Register<PolynomialRegressionOutputOptions>("PolynomialRegression", () => new PolynomialRegressionOutputOptions());
        OutputOptionsRegistry.Register<NonlinearRegressionOutputOptions>("NonlinearRegression", () => new NonlinearRegressionOutputOptions());
        OutputOptionsRegistry.Register<DescriptiveStatisticsOutputOptions>("DescriptiveStatistics", () => new DescriptiveStatisticsOutputOptions());
        OutputOptionsRegistry.Register<TTestOutputOptions>("TTest", () => new TTestOutputOptions());
        OutputOptionsRegistry.Register<OneSampleAnalysisOutputOptions>("OneSampleAnalysis", () => new OneSampleAnalysisOutputOptions());
        OutputOptionsRegistry.Register<MultipleTTestsOutputOptions>("MultipleTTests", () => new MultipleTTestsOutputOptions());
        OutputOptionsRegistry.Register<NestedTTestOutputOptions>("NestedTTest", () => new NestedTTestOutputOptions());
        OutputOptionsRegistry.Register<LogisticRegressionOutputOptions>("LogisticRegression", () => new LogisticRegressionOutputOptions());
        OutputOptionsRegistry.Register<MultinomialLogisticRegressionOutputOptions>("MultinomialLogisticRegression", () => new MultinomialLogisticRegressionOutputOptions());
        OutputOptionsRegistry.Register<PoissonRegressionOutputOptions>("PoissonRegression", () => new PoissonRegressionOutputOptions());
        OutputOptionsRegistry.Register<LinearMixedModelOutputOptions>("LinearMixedModel", () => new LinearMixedModelOutputOptions());
        OutputOptionsRegistry.Register<RepeatedMeasuresAnovaOutputOptions>("RepeatedMeasuresAnova", () => new RepeatedMeasuresAnovaOutputOptions());
        OutputOptionsRegistry.Register<NestedOneWayAnovaOutputOptions>("NestedOneWayAnova", () => new NestedOneWayAnovaOutputOptions());
        OutputOptionsRegistry.Register<FriedmanTestOutputOptions>("FriedmanTest", () => new FriedmanTestOutputOptions());
        OutputOptionsRegistry.Register<GrubbsOutlierTestOutputOptions>("GrubbsOutlierTest", () => new GrubbsOutlierTestOutputOptions());
        OutputOptionsRegistry.Register<ContingencyAnalysisOutputOptions>("ContingencyAnalysis", () => new ContingencyAnalysisOutputOptions());
        OutputOptionsRegistry.Register<SurvivalAnalysisOutputOptions>("SurvivalAnalysis", () => new SurvivalAnalysisOutputOptions());
        OutputOptionsRegistry.Register<KMeansClusteringOutputOptions>("KMeansClustering", () => new KMeansClusteringOutputOptions());
        OutputOptionsRegistry.Register<HierarchicalClusteringOutputOptions>("HierarchicalClustering", () => new HierarchicalClusteringOutputOptions());
        OutputOptionsRegistry.Register<PCAOutputOptions>("PCA", () => new PCAOutputOptions());
        OutputOptionsRegistry.Register<PowerAnalysisOutputOptions>("PowerAnalysis", () => new PowerAnalysisOutputOptions());
        OutputOptionsRegistry.Register<BlandAltmanOutputOptions>("BlandAltman", () => new BlandAltmanOutputOptions());
        OutputOptionsRegistry.Register<AUCOutputOptions>("AUC", () => new AUCOutputOptions());
        OutputOptionsRegistry.Register<ROCCurveOutputOptions>("ROCCurve", () => new ROCCurveOutputOptions());
        OutputOptionsRegistry.Register<MonteCarloSimulationOutputOptions>("MonteCarloSimulation", () => new MonteCarloSimulationOutputOptions());

        // Options for plot views follow, registered the same way as the analysis options.
        OutputOptionsRegistry.Register<FractionOfTotalOutputOptions>("FractionOfTotal", () => new FractionOfTotalOutputOptions());
        OutputOptionsRegistry.Register<ScatterOutputOptions>("Scatter", () => new ScatterOutputOptions());
        OutputOptionsRegistry.Register<BoxPlotOutputOptions>("BoxPlot", () => new BoxPlotOutputOptions());
        OutputOptionsRegistry.Register<ViolinPlotOutputOptions>("ViolinPlot", () => new ViolinPlotOutputOptions());
        OutputOptionsRegistry.Register<BarPlotOutputOptions>("BarPlot", () => new BarPlotOutputOptions());
        OutputOptionsRegistry.Register<BarScatterPlotOutputOptions>("BarScatterPlot", () => new BarScatterPlotOutputOptions());
        OutputOptionsRegistry.Register<StackedBarPlotOutputOptions>("StackedBarPlot", () => new StackedBarPlotOutputOptions());
        OutputOptionsRegistry.Register<CircularBarPlotOutputOptions>("CircularBarPlot", () => new CircularBarPlotOutputOptions());
        OutputOptionsRegistry.Register<LollipopPlotOutputOptions>("LollipopPlot", () => new LollipopPlotOutputOptions());
        OutputOptionsRegistry.Register<WaffleChartOutputOptions>("WaffleChart", () => new WaffleChartOutputOptions());
        OutputOptionsRegistry.Register<HistogramOutputOptions>("Histogram", () => new HistogramOutputOptions());
        OutputOptionsRegistry.Register<DensityPlotOutputOptions>("DensityPlot", () => new DensityPlotOutputOptions());
        OutputOptionsRegistry.Register<Density2DOutputOptions>("Density2D", () => new Density2DOutputOptions());
        OutputOptionsRegistry.Register<HeatmapOutputOptions>("Heatmap", () => new HeatmapOutputOptions());
        // Line charts use the short id "Lines", not the class name.
        OutputOptionsRegistry.Register<LineChartOutputOptions>("Lines", () => new LineChartOutputOptions());
        OutputOptionsRegistry.Register<AreaChartOutputOptions>("AreaChart", () => new AreaChartOutputOptions());
        OutputOptionsRegistry.Register<StackedAreaPlotOutputOptions>("StackedAreaPlot", () => new StackedAreaPlotOutputOptions());
        OutputOptionsRegistry.Register<StreamPlotOutputOptions>("StreamPlot", () => new StreamPlotOutputOptions());
        OutputOptionsRegistry.Register<PieChartOutputOptions>("PieChart", () => new PieChartOutputOptions());
        // Shares PieChartOutputOptions with "PieChart"; only the factory differs, setting HoleSize
        // to 0.5. TypeOf maps either id to the same class. IdOf returns the first registered id it
        // finds for that class, so the value converter may write a doughnut instance under
        // "PieChart". On read, its property values then come from the JSON body.
        OutputOptionsRegistry.Register<PieChartOutputOptions>("DoughnutPlot", () => new PieChartOutputOptions { HoleSize = 0.5 });
        OutputOptionsRegistry.Register<TreemapPlotOutputOptions>("TreemapPlot", () => new TreemapPlotOutputOptions());
        OutputOptionsRegistry.Register<RadarPlotOutputOptions>("RadarPlot", () => new RadarPlotOutputOptions());
        OutputOptionsRegistry.Register<DendrogramPlotOutputOptions>("DendrogramPlot", () => new DendrogramPlotOutputOptions());
        OutputOptionsRegistry.Register<BubblePlotOutputOptions>("BubblePlot", () => new BubblePlotOutputOptions());
        OutputOptionsRegistry.Register<BeeswarmPlotOutputOptions>("BeeswarmPlot", () => new BeeswarmPlotOutputOptions());
        OutputOptionsRegistry.Register<RidgelinePlotOutputOptions>("RidgelinePlot", () => new RidgelinePlotOutputOptions());
        OutputOptionsRegistry.Register<ParallelPlotOutputOptions>("ParallelPlot", () => new ParallelPlotOutputOptions());
        OutputOptionsRegistry.Register<ScatterPlotMatrixOutputOptions>("ScatterPlotMatrix", () => new ScatterPlotMatrixOutputOptions());
        OutputOptionsRegistry.Register<ScatterGroupsOutputOptions>("ScatterGroups", () => new ScatterGroupsOutputOptions());
        // A second id for ScatterOutputOptions with the same default factory as "Scatter"; the
        // same shared-type behaviour as the pie and doughnut pair applies.
        OutputOptionsRegistry.Register<ScatterOutputOptions>("ScatterPoints", () => new ScatterOutputOptions());
    }
}
