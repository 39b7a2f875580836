/*
 * Declares an exception type that only passes a message, optionally with a cause, to Exception.
 */
using System;

namespace Dortetro.Analysis;

public class AnalysisValidationException : Exception
{
    public AnalysisValidationException(string message) : base(message) { }
    /// <summary>
    /// The wrapped exception stays reachable through InnerException.
    /// </summary>
    public AnalysisValidationException(string message, Exception innerException)
      : base(message, innerException) { }
}
