namespace ObtaRen.Desktop.ViewModels;

/// <summary>One response's prediction at the profiler's factor settings, in the response's units, with its intervals and desirability.</summary>
public sealed record PredictionRowVm(string Name, string Predicted, string Confidence, string Prediction, string Desirability);
