/*
 * Immutable records describe each Oq check's result and the progress through a run, and a
 * dedicated exception type signals deviations.
 */
namespace ObtaRen.Core.Validation;
public sealed record OqCheckResult( string Id, string Name, string Category, string Reference, string Tolerance, bool Passed, string Detail, double DurationMs);
public sealed record OqProgress(int Completed, int Total, string CurrentCheckName);
/// <summary>
/// Adds no data beyond Exception; its three constructors follow the usual .NET exception pattern.
/// </summary>
public sealed class OqDeviationException : Exception
{
    public OqDeviationException(string message) : base(message) { }
    public OqDeviationException() { }
    public OqDeviationException(string message, Exception innerException) : base(message, innerException) { }
}
