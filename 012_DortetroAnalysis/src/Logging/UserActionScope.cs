using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.Logging;

/// <summary>
/// Begin/end structured action helper. <c>BeginUserAction</c> emits a start event
/// and returns a <see cref="UserActionScope"/> that serves as both a logging context
/// and the disposable that logs the elapsed time on completion. Marked failed via
/// <see cref="MarkFailed(string, Exception?)"/> when the action ends in a failure.
/// </summary>
public sealed class UserActionScope : IDisposable
{
    private readonly ILogger _logger;
    private readonly string _category;
    private readonly string _name;
    private readonly IDisposable _scope;
    private readonly Stopwatch _sw;
    private bool _disposed;
    private bool _failed;
    private string? _failureReason;
    private Exception? _failureException;

    internal UserActionScope(ILogger logger, string category, string name, object? args)
    {
        // Null category or name become empty strings so the scope values and messages never carry
        // null.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _category = category ?? string.Empty;
        _name = name ?? string.Empty;
        Id = Guid.NewGuid();
        // Timing starts before the scope and start event, so the elapsed time includes their
        // logging cost.
        _sw = Stopwatch.StartNew();
        // Every log written through this logger until disposal carries the category, name and
        // dashed-free ActionId.
        _scope = logger.BeginScope(new Dictionary<string, object?>
        {
            ["ActionCategory"] = _category,
            ["ActionName"] = _name,
            ["ActionId"] = Id.ToString("N")
        })!;
        // Args are rendered through the sanitizer before logging and are never stored raw.
        logger.LogUserActionStarted(_category, _name, ActivityArgsSanitizer.Render(args));
    }

    /// <summary>Stable identifier for this action — useful when callers want to nest scopes.</summary>
    public Guid Id { get; }

    /// <summary>Mark the action as failed. Idempotent; the last reason & exception wins.</summary>
    public void MarkFailed(string reason, Exception? exception = null)
    {
        // Failure is only recorded here; nothing is logged until Dispose.
        _failed = true;
        _failureReason = reason;
        _failureException = exception;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A second Dispose returns early, so the outcome is logged once and the scope is closed
        // once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _sw.Stop();
        // The finally closes the logging scope even if a provider throws while writing the
        // outcome.
        try
        {
            if (_failed)
            {
                _logger.LogUserActionFailed(_failureException, _category, _name, _sw.ElapsedMilliseconds, _failureReason ?? "unknown");
            }
            else
            {
                _logger.LogUserActionCompleted(_category, _name, _sw.ElapsedMilliseconds);
            }
        }
        finally
        {
            _scope?.Dispose();
        }
    }
}
