/*
 * Records hold a help entry and its math, given as LaTeX plus a plain-text fallback and a
 * derivation.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Dortetro.Output.Help;

public sealed record HelpMath(string Latex, string PlainFallback, string Derivation);

public sealed record HelpEntry(
    string Id,
    string Category,
    string Label,
    HelpMath Math,
    string WhenToUse,
    IReadOnlyList<string> See,
    int Version)
{
    /// <summary>
    /// Outside the positional parameters, so it stays false unless set in an object initializer.
    /// </summary>
    public bool NativeReviewPending { get; init; }
}
