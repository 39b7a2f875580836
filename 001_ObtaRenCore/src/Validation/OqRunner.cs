using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ObtaRen.Core.Validation;

/// <summary>
/// The OQ test engine: executes the given OQ checks and assembles the signed-
/// able <see cref="OqRunReport"/> evidence.
/// </summary>
public static class OqRunner
{
    /// <summary>
    /// Runs the given checks sequentially and collects the report. A failing check never
    /// aborts the run — the customer needs the full picture, not the first error.
    /// </summary>
    public static OqRunReport Run(
        IReadOnlyList<OqCheck> checks,
        string appVersion,
        IProgress<OqProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(checks);

        var results = new List<OqCheckResult>(checks.Count);
        for (var i = 0; i < checks.Count; i++)
        {
            // Cancellation is checked only between checks, so a check that is already running
            // always finishes and is recorded before the run stops.
            cancellationToken.ThrowIfCancellationRequested();
            var check = checks[i];
            // Progress index is zero-based and reported before the check runs; the closing report
            // with index equal to the count marks completion.
            progress?.Report(new OqProgress(i, checks.Count, check.Name));

            var stopwatch = Stopwatch.StartNew();
            bool passed;
            string failureDetail;
            try
            {
                check.Verify();
                passed = true;
                failureDetail = string.Empty;
            }
            catch (OqDeviationException ex)
            {
                passed = false;
                failureDetail = ex.Message;
            }
            catch (Exception ex)
            {
                passed = false;
                failureDetail = "Unerwarteter Fehler: " + ex.GetType().Name + ": " + ex.Message;
            }
            stopwatch.Stop();

            // Elapsed time includes exception handling, so a failing check's duration covers its
            // full attempt.
            results.Add(new OqCheckResult(
                check.Id, check.Name, check.Category, check.Reference, check.Tolerance,
                passed, failureDetail, stopwatch.Elapsed.TotalMilliseconds));
        }

        progress?.Report(new OqProgress(checks.Count, checks.Count, string.Empty));

        return new OqRunReport
        {
            AppVersion = appVersion,
            Timestamp = DateTimeOffset.Now,
            Hostname = Environment.MachineName,
            UserName = Environment.UserName,
            Results = results,
        };
    }
}
