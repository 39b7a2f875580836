using System;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.Logging;

/// <summary>
/// Process-wide access to the configured <see cref="ILoggerFactory"/>. Use the
/// static helpers instead of constructing loggers ad hoc.
/// </summary>
public static class LogHost
{
    /// <summary>
    /// Starts as the null factory, so loggers made before SetFactory discard everything and keep
    /// doing so after the factory is replaced.
    /// </summary>
    private static ILoggerFactory _factory = Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance;

    /// <summary>Install the process-wide factory.</summary>
    public static void SetFactory(ILoggerFactory factory)
    {
        // Replacing the factory affects only loggers created afterwards; existing ILogger
        // instances still point at the old one.
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Currently installed factory. Never null.</summary>
    public static ILoggerFactory Factory => _factory;

    /// <summary>Typed logger.</summary>
    public static ILogger<T> For<T>() => _factory.CreateLogger<T>();

    /// <summary>Type-keyed logger for code paths that have a runtime <see cref="Type"/>.</summary>
    public static ILogger For(Type categoryType) => _factory.CreateLogger(categoryType.FullName ?? categoryType.Name);

    /// <summary>
    /// Begin a structured user-action scope. Disposing the returned scope logs
    /// timing and outcome via <see cref="LoggerExtensions.LogUserActionCompleted"/>
    /// or <see cref="LoggerExtensions.LogUserActionFailed"/>.
    /// </summary>
    public static UserActionScope BeginUserAction(string category, string name, object? args = null, ILogger? logger = null)
    {
        // Without an explicit logger, the category becomes "Dortetro.UserAction." plus the action
        // category, e.g. "Dortetro.UserAction.Import", so filters can target one group.
        return new UserActionScope((logger ?? _factory.CreateLogger("Dortetro.UserAction." + category)), category, name, args);
    }
}
