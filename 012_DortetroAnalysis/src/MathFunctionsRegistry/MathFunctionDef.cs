using AutoDiff;

namespace Dortetro.Analysis.MathFunctionsRegistry;

/// <summary>
/// Defines a mathematical function with multiple input aliases, evaluation logic, and optional AutoDiff support.
/// </summary>
public sealed record MathFunctionDef
{
    /// <summary>
    /// Gets the primary, language-agnostic identifier for the function (e.g., "sin").
    /// </summary>
    public required string CanonicalName { get; init; }

    /// <summary>
    /// Gets a collection of alternative names recognized by the lexer for this function.
    /// </summary>
    public required IReadOnlyList<string> Aliases { get; init; }

    /// <summary>
    /// Gets the number of arguments the function expects (1 for Unary, 2 for Binary).
    /// </summary>
    public required int Arity { get; init; }

    /// <summary>
    /// Gets the evaluation logic for unary functions.
    /// </summary>
    public Func<double, double>? EvalUnary { get; init; }

    /// <summary>
    /// Gets the evaluation logic for binary functions.
    /// </summary>
    public Func<double, double, double>? EvalBinary { get; init; }

    /// <summary>
    /// Gets the delegate to build an AutoDiff expression term for unary functions.
    /// This allows the engine to compute symbolic derivatives.
    /// </summary>
    public Func<Term, Term>? BuildAutoDiffUnary { get; init; }

    /// <summary>
    /// Gets the delegate to build an AutoDiff expression term for binary functions.
    /// </summary>
    public Func<Term, Term, Term>? BuildAutoDiffBinary { get; init; }

    /// <summary>
    /// Gets a value indicating whether the function can be symbolically differentiated by the AutoDiff engine.
    /// </summary>
    public bool SupportsAutoDiff => Arity is 1
        ? BuildAutoDiffUnary is not null
        : BuildAutoDiffBinary is not null;
}
