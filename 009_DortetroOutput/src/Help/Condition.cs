/*
 * Evaluates boolean conditions against variables resolved by name through an
 * InterpretationContext. Comparison and InRange resolve one variable and treat NaN as false, while
 * AndExpr and OrExpr combine two conditions with short-circuit logic, so a tree of these records
 * evaluates recursively from its root.
 */
using System;

namespace Dortetro.Output.Help;

/// <summary>
/// Boolean condition over a named variable resolved from the
/// interpretation context.
/// </summary>
public abstract record Condition
{
    public abstract bool Evaluate(InterpretationContext ctx);
}

public sealed record AlwaysTrue : Condition
{
    public static readonly AlwaysTrue Instance = new();
    public override bool Evaluate(InterpretationContext ctx) => true;
}

public sealed record Comparison(string Var, string Op, double Threshold) : Condition
{
    public override bool Evaluate(InterpretationContext ctx)
    {
        var v = ctx.Resolve(Var);
        // Returning early keeps NaN false even for "!=", which would otherwise be true.
        if (double.IsNaN(v) || double.IsNaN(Threshold)) return false;
        // An unrecognized operator string yields false rather than throwing.
        return Op switch
        {
            "<"  => v < Threshold,
            "<=" => v <= Threshold,
            ">"  => v > Threshold,
            ">=" => v >= Threshold,
            "==" => v == Threshold,
            "!=" => v != Threshold,
            _    => false,
        };
    }
}

public sealed record InRange(string Var, double Lo, double Hi) : Condition
{
    public override bool Evaluate(InterpretationContext ctx)
    {
        var v = ctx.Resolve(Var);
        // Both bounds are inclusive: with Lo 0 and Hi 10, v 10 passes and 10.5 fails.
        return !double.IsNaN(v) && v >= Lo && v <= Hi;
    }
}

public sealed record AndExpr(Condition Left, Condition Right) : Condition
{
    /// <summary>
    /// Right is not evaluated when Left is false.
    /// </summary>
    public override bool Evaluate(InterpretationContext ctx)
        => Left.Evaluate(ctx) && Right.Evaluate(ctx);
}

public sealed record OrExpr(Condition Left, Condition Right) : Condition
{
    /// <summary>
    /// Right is not evaluated when Left is true.
    /// </summary>
    public override bool Evaluate(InterpretationContext ctx)
        => Left.Evaluate(ctx) || Right.Evaluate(ctx);
}
