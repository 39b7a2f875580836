namespace ObtaRen.Core.Analysis;

/// <summary>The interval the prediction profiler draws around its traces. Mean is the desktop's name for Confidence.</summary>
public enum ProfilerInterval
{
    None,
    Confidence,
    Prediction,
}
