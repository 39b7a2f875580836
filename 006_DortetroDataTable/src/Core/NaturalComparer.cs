using System;
using System.Collections.Generic;

namespace Dortetro.DataTable.Core;

/// <summary>
/// Natural / Windows-Explorer-style string comparison: digit runs compare as
/// numbers, everything else ordinally; case-insensitive. "X10" sorts after
/// "X9".
/// </summary>
public sealed class NaturalComparer : IComparer<string?>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null sorts before every non-null string.
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            bool dx = char.IsDigit(x[i]), dy = char.IsDigit(y[j]);
            if (dx && dy)
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Strip leading zeros so the numeric values compare by digit
                // count, then digit by digit; equal values fall back to the
                // raw run length, so "X2" sorts before "X02".
                var a = x.AsSpan(si, i - si).TrimStart('0');
                var b = y.AsSpan(sj, j - sj).TrimStart('0');
                // After trimming, the longer run is the larger number: "100" versus "99" returns
                // 1.
                if (a.Length != b.Length) return a.Length - b.Length;
                int c = a.SequenceCompareTo(b);
                if (c != 0) return c;
                // Equal values with different zero padding order by raw run length, so "X2"
                // precedes "X02".
                int remaining = (i - si) - (j - sj);
                if (remaining != 0) return remaining;
            }
            else
            {
                // Upper-invariant comparison makes "a" and "A" equal; non-digit characters then
                // compare by char code.
                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // Once one string runs out, the one with more characters left sorts after, so "X" precedes
        // "X1".
        return (x.Length - i) - (y.Length - j);
    }
}
