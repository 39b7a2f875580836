/*
 * Enums that classify output values and table column kinds, and say whether a significant p-value
 * reads as good or bad.
 */
using System;

namespace Dortetro.Output.Values;

public enum OutputValueKind { Missing, Double, Long, String, PValue, Bool }
public enum ColumnKind
{
    Numeric,
    WholeNumber,
    PValue,
    Text,
    Flag
}
public enum PValuePolarity { SignificantIsGood, SignificantIsBad }
