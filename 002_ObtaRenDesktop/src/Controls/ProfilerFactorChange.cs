namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Parameter of a profiler's or ramps plot's FactorChangedCommand: the dragged factor's index
/// and its new coded value.
/// </summary>
public sealed record ProfilerFactorChange(int Factor, double CodedValue);
