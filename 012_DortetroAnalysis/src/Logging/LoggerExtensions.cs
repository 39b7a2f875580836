/*
 * Declares message templates for structured logging; the Microsoft.Extensions.Logging source
 * generator supplies each partial method's body, which writes one fixed event id, level and
 * template, with each placeholder bound to the parameter of the same name. Event ids are grouped
 * by hundreds per topic: solver, numeric, sample size, analysis results, then the user-action,
 * chat, recipe, project and import summaries. UserActionScope emits the 1500 to 1502 events around
 * one action.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.Logging;

/// <summary>
/// Source-generated structured-logging helpers. Numeric stability problems stay
/// silent only when <see cref="LogLevel.Warning"/> is disabled.
/// </summary>
public static partial class LoggerExtensions
{
    /// <summary>
    /// G3 keeps three significant digits, so iterations 50, residual 1.23456e-4 and tolerance 1e-6
    /// render as "after 50 iterations (final residual 0.000123, tolerance 1E-06)".
    /// </summary>
    [LoggerMessage(EventId = 1000, Level = LogLevel.Warning,
        Message = "Iterative solver did not converge after {Iterations} iterations (final residual {Residual:G3}, tolerance {Tolerance:G3}).")]
    public static partial void LogConvergenceFailed(this ILogger logger, int iterations, double residual, double tolerance);

    /// <summary>
    /// Logged at Information, so a successful solve is filtered out wherever Information is
    /// disabled but Warning is not.
    /// </summary>
    [LoggerMessage(EventId = 1001, Level = LogLevel.Information,
        Message = "Solver converged in {Iterations} iterations (final residual {Residual:G3}).")]
    public static partial void LogConverged(this ILogger logger, int iterations, double residual);

    /// <summary>
    /// The caller names the fallback as free text, and this method only reports it.
    /// </summary>
    [LoggerMessage(EventId = 1100, Level = LogLevel.Warning,
        Message = "Design matrix is singular or ill-conditioned (condition number ≈ {ConditionNumber:G3}); falling back to {Fallback}.")]
    public static partial void LogSingularDesignMatrix(this ILogger logger, double conditionNumber, string fallback);

    /// <summary>
    /// The input range is formatted with G3, so values such as 1234567 show as 1.23E+06.
    /// </summary>
    [LoggerMessage(EventId = 1101, Level = LogLevel.Warning,
        Message = "Numeric overflow / NaN encountered in {Stage}; sample size {SampleSize} input range [{MinValue:G3}, {MaxValue:G3}].")]
    public static partial void LogNumericInstability(this ILogger logger, string stage, int sampleSize, double minValue,
        double maxValue);

    /// <summary>
    /// Both the actual and the minimum sample size come from the caller; the threshold is not
    /// checked here.
    /// </summary>
    [LoggerMessage(EventId = 1200, Level = LogLevel.Warning,
        Message = "Sample size {SampleSize} for {Test} is below recommended threshold ({MinSampleSize}); results may be unreliable.")]
    public static partial void LogSmallSampleWarning(this ILogger logger, string test, int sampleSize, int minSampleSize);

    /// <summary>
    /// G4 keeps four significant digits: a statistic of 12.3456 shows as 12.35, and a p of
    /// 0.0001234 stays 0.0001234.
    /// </summary>
    [LoggerMessage(EventId = 1300, Level = LogLevel.Information,
        Message = "{Analysis} completed: n={SampleSize}, statistic={Statistic:G4}, p={PValue:G4}.")]
    public static partial void LogAnalysisCompleted(this ILogger logger, string analysis, int sampleSize, double statistic,
        double pValue);

    /// <summary>
    /// Logged at Error, one level above the numeric warnings in this class.
    /// </summary>
    [LoggerMessage(EventId = 1301, Level = LogLevel.Error,
        Message = "{Analysis} aborted: {Reason}.")]
    public static partial void LogAnalysisAborted(this ILogger logger, string analysis, string reason);

    /// <summary>
    /// Emitted from the UserActionScope constructor with the string that
    /// ActivityArgsSanitizer.Render returns for the action's args.
    /// </summary>
    [LoggerMessage(EventId = 1500, Level = LogLevel.Information,
        Message = "User action {ActionCategory}.{ActionName} started (args: {SanitizedArgs}).")]
    public static partial void LogUserActionStarted(this ILogger logger, string actionCategory, string actionName, string sanitizedArgs);

    /// <summary>
    /// Elapsed milliseconds come from the scope's stopwatch, which is stopped in Dispose before
    /// this is logged.
    /// </summary>
    [LoggerMessage(EventId = 1501, Level = LogLevel.Information,
        Message = "User action {ActionCategory}.{ActionName} completed in {ElapsedMs} ms.")]
    public static partial void LogUserActionCompleted(this ILogger logger, string actionCategory, string actionName, long elapsedMs);

    /// <summary>
    /// The Exception parameter is attached as the log entry's exception rather than filling a
    /// placeholder, and may be null; Dispose passes "unknown" when no reason was set.
    /// </summary>
    [LoggerMessage(EventId = 1502, Level = LogLevel.Error,
        Message = "User action {ActionCategory}.{ActionName} failed after {ElapsedMs} ms: {Reason}.")]
    public static partial void LogUserActionFailed(this ILogger logger, Exception? ex, string actionCategory, string actionName, long elapsedMs, string reason);

    [LoggerMessage(EventId = 1510, Level = LogLevel.Information,
        Message = "Chat send finished: provider={Provider}, model={Model}, toolIterations={ToolIterations}, toolCalls={ToolCalls}.")]
    public static partial void LogChatSendSummary(this ILogger logger, string provider, string model, int toolIterations, int toolCalls);

    /// <summary>
    /// The bool renders as True or False, so 3 of 5 steps gives "stepsRun=3/5, success=False".
    /// </summary>
    [LoggerMessage(EventId = 1520, Level = LogLevel.Information,
        Message = "Recipe '{RecipeName}' finished: stepsRun={StepsRun}/{StepsTotal}, success={Success}.")]
    public static partial void LogRecipeSummary(this ILogger logger, string recipeName, int stepsRun, int stepsTotal, bool success);

    [LoggerMessage(EventId = 1530, Level = LogLevel.Information,
        Message = "Project opened: {SanitizedPath} ({SizeKb} KB).")]
    public static partial void LogProjectOpened(this ILogger logger, string sanitizedPath, long sizeKb);

    /// <summary>
    /// Shares its template shape with LogProjectOpened; the two differ only in event id and verb.
    /// </summary>
    [LoggerMessage(EventId = 1531, Level = LogLevel.Information,
        Message = "Project saved: {SanitizedPath} ({SizeKb} KB).")]
    public static partial void LogProjectSaved(this ILogger logger, string sanitizedPath, long sizeKb);

    /// <summary>
    /// The path is written exactly as the caller passes it.
    /// </summary>
    [LoggerMessage(EventId = 1540, Level = LogLevel.Information,
        Message = "Import finished: format={Format}, file={SanitizedPath}.")]
    public static partial void LogImportSummary(this ILogger logger, string format, string sanitizedPath);
}
