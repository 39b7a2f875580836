namespace ObtaRen.Core.Generators;

/// <summary>
/// Conference matrices — n×n with zero diagonal, ±1 off-diagonal. Two constructions
/// cover the practical range:
/// <list type="bullet">
/// <item>Paley for n−1 an odd prime power (orders 4, 6, 8, 10, 12, 14, 18, …);</item>
/// <item>double skew Paley for n = 16, built from the order-8 Paley matrix.</item>
/// </list>
/// Arithmetic over GF(q) works on base-p digits, reduced modulo the smallest
/// irreducible monic polynomial when q = p^m with m > 1.
/// </summary>
internal static class ConferenceMatrix
{
    /// <summary>
    /// Whether a conference matrix of this order is constructible here: even order
    /// n ≥ 4 with n−1 an odd prime power, or n = 16.
    /// </summary>
    public static bool IsConstructible(int order) =>
        order >= 4 && order % 2 == 0 && (order == 16 || IsOddPrimePower(order - 1));

    /// <summary>The smallest constructible conference order that is at least
    /// <paramref name="factors"/> (and at least 4).</summary>
    public static int SmallestOrderAtLeast(int factors)
    {
        // Orders below 4 are raised to 4 because 4 is the smallest constructible order.
        int n = Math.Max(4, factors);
        while (!IsConstructible(n))
        {
            n++;
        }

        return n;
    }

    /// <summary>Build the n×n conference matrix.</summary>
    public static int[,] Build(int order)
    {
        if (!IsConstructible(order))
        {
            throw new ArgumentException(
                $"No conference-matrix construction for order {order}; the order must be even " +
                "with order−1 an odd prime power (or 16).",
                nameof(order));
        }

        // Order 16 has 15 = 3·5, which is not a prime power, so it is built by doubling the
        // order-8 Paley matrix instead.
        return order switch
        {
            16 => DoubleSkew(Paley(8)),
            _ => Paley(order),
        };
    }

    // ---- Finite fields ---------------------------------------------------------------

    private static bool IsOddPrimePower(int q)
    {
        // Even q and q below 3 are excluded here, so only odd prime powers reach the
        // factorisation.
        if (q < 3 || q % 2 == 0)
        {
            return false;
        }

        // After dividing out the smallest prime factor, only 1 may remain for q to be a prime
        // power. For q = 9 that gives 9 → 3 → 1, but 15 → 5 is rejected.
        int p = SmallestPrimeFactor(q);
        while (q % p == 0)
        {
            q /= p;
        }

        return q == 1;
    }

    private static int SmallestPrimeFactor(int q)
    {
        for (int d = 2; d * d <= q; d++)
        {
            if (q % d == 0)
            {
                return d;
            }
        }

        // No divisor up to √q was found, so q itself is prime.
        return q;
    }

    /// <summary>Arithmetic in GF(q) for q = p^m, with elements stored as base-p digit
    /// expansions.</summary>
    private sealed class GaloisField
    {
        private readonly int _p, _m, _q;
        private readonly int[] _irreducible; // monic degree-m polynomial for p^m > p
        private readonly HashSet<int> _squares;

        public GaloisField(int q)
        {
            _q = q;
            _p = SmallestPrimeFactor(q);
            int m = 0, t = q;
            // Counts m with q = p^m. A leftover t ≠ 1 means q has a second prime factor.
            while (t > 1 && t % _p == 0)
            {
                t /= _p;
                m++;
            }

            if (t != 1)
            {
                throw new ArgumentException($"{q} is not a prime power.", nameof(q));
            }

            _m = m;
            _irreducible = FindIrreducible();

            // Quadratic residues — the Paley matrix pattern.
            _squares = [];
            // Squaring every nonzero element collects the residues. For q = 5 the set is {1, 4},
            // so χ(2) = χ(3) = −1.
            for (int x = 1; x < _q; x++)
            {
                _squares.Add(Multiply(x, x));
            }
        }

        /// <summary>Quadratic character χ(x): 0 at zero, +1 on nonzero squares, −1
        /// otherwise.</summary>
        public int Chi(int x) => x == 0 ? 0 : _squares.Contains(x) ? 1 : -1;

        /// <summary>Subtraction in the field — component-wise mod p of the base-p digit
        /// expansion.</summary>
        public int Subtract(int a, int b)
        {
            int result = 0, place = 1;
            // Addition in GF(p^m) is digit-wise mod p, so subtraction needs no reduction
            // polynomial.
            for (int b0 = 0; b0 < _m; b0++)
            {
                int d = ((a % _p) - (b % _p) + _p) % _p;
                result += d * place;
                place *= _p;
                a /= _p;
                b /= _p;
            }

            return result;
        }

        public int Multiply(int a, int b)
        {
            // a·b as polynomials over Z_p (digits base p), reduced modulo the
            // irreducible polynomial.
            var result = new int[2 * _m - 1];
            int[] da = Digits(a), db = Digits(b);
            for (int i = 0; i < _m; i++)
            {
                for (int j = 0; j < _m; j++)
                {
                    result[i + j] = (result[i + j] + (da[i] * db[j])) % _p;
                }
            }

            // Reduction runs from the highest degree down, replacing x^deg using the monic
            // relation. This works because _irreducible[m] is 1.
            for (int deg = result.Length - 1; deg >= _m; deg--)
            {
                int lead = result[deg];
                if (lead == 0)
                {
                    continue;
                }

                result[deg] = 0;
                for (int i = 0; i < _m; i++)
                {
                    result[deg - _m + i] =
                        (((result[deg - _m + i] - (lead * _irreducible[i])) % _p) + _p) % _p;
                }
            }

            int r = 0, pl = 1;
            for (int i = 0; i < _m; i++)
            {
                r += result[i] * pl;
                pl *= _p;
            }

            return r;
        }

        private int[] Digits(int x)
        {
            var d = new int[_m];
            for (int i = 0; i < _m; i++)
            {
                d[i] = x % _p;
                x /= _p;
            }

            return d;
        }

        /// <summary>Brute-force the smallest monic irreducible degree-m polynomial over
        /// Z_p.</summary>
        private int[] FindIrreducible()
        {
            // A prime field needs no reduction; this value is never used by the m = 1 arithmetic.
            if (_m == 1)
            {
                return [0, 1]; // x
            }

            // The codes enumerate the lower coefficients in base p, so the first irreducible
            // polynomial found is the smallest by this ordering.
            for (int code = 0; code < IntPow(_p, _m); code++)
            {
                var poly = new int[_m + 1];
                int rest = code;
                for (int i = 0; i < _m; i++)
                {
                    poly[i] = rest % _p;
                    rest /= _p;
                }

                poly[_m] = 1; // monic
                bool hasRoot = false;
                for (int x = 0; x < _p && !hasRoot; x++)
                {
                    int acc = 0;
                    for (int i = _m; i >= 0; i--)
                    {
                        // Horner evaluation runs from the leading coefficient down; a zero result
                        // marks x as a root.
                        acc = ((acc * x) + poly[i]) % _p;
                    }

                    hasRoot = acc == 0;
                }

                if (!hasRoot && IsIrreducible(poly, _p))
                {
                    return poly;
                }
            }

            throw new InvalidOperationException($"No irreducible polynomial found for GF({_q}).");
        }

        private static bool IsIrreducible(int[] poly, int p)
        {
            int m = poly.Length - 1;
            for (int k = 1; 2 * k <= m; k++)
            {
                for (int code = 0; code < IntPow(p, k); code++)
                {
                    var d = new int[k + 1];
                    int rest = code;
                    for (int i = 0; i < k; i++)
                    {
                        d[i] = rest % p;
                        rest /= p;
                    }

                    d[k] = 1;
                    var r = (int[])poly.Clone();
                    for (int deg = m; deg >= k; deg--)
                    {
                        int lead = r[deg];
                        if (lead == 0)
                        {
                            continue;
                        }

                        for (int i = 0; i <= k; i++)
                        {
                            r[deg - k + i] = (((r[deg - k + i] - (lead * d[i])) % p) + p) % p;
                        }
                    }

                    bool divides = true;
                    for (int i = 0; i < k; i++)
                    {
                        if (r[i] != 0)
                        {
                            divides = false;
                        }
                    }

                    if (divides)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static int IntPow(int b, int e)
        {
            int r = 1;
            for (int i = 0; i < e; i++)
            {
                r *= b;
            }

            return r;
        }
    }

    // ---- Constructions ---------------------------------------------------------------

    /// <summary>Paley conference matrix of order n = q+1, q an odd prime power: first row
    /// all +1, first column +1 (q ≡ 1 mod 4) or −1 otherwise; entry (i, j) off the
    /// diagonal is χ((i−1) − (j−1)) in GF(q).</summary>
    private static int[,] Paley(int n)
    {
        int q = n - 1;
        var field = new GaloisField(q);
        var c = new int[n, n];
        // When q ≡ 1 mod 4, χ(−1) = +1 and the core is symmetric, so the border is symmetric too.
        // Otherwise χ(−1) = −1 and the first column is negated to keep the matrix skew.
        bool flip = q % 4 == 1; // symmetric (q ≡ 1 mod 4) vs skew (q ≡ 3 mod 4)
        for (int j = 1; j < n; j++)
        {
            c[0, j] = 1;
            c[j, 0] = flip ? 1 : -1;
        }

        for (int i = 1; i < n; i++)
        {
            for (int j = 1; j < n; j++)
            {
                // The diagonal stays 0 because Chi(0) is 0, and the array's default value already
                // matches.
                if (i != j)
                {
                    // index into GF(q) via the bijection j−1 ↔ field element j−1
                    c[i, j] = field.Chi(field.Subtract(i - 1, j - 1));
                }
            }
        }

        return c;
    }

    /// <summary>Double skew Paley (DSP) — doubles a conference matrix S of order n into a
    /// matrix of order 2n built from the blocks of W = S + I.</summary>
    private static int[,] DoubleSkew(int[,] s)
    {
        int n = s.GetLength(0);

        // W = S + I
        var w = new int[n, n];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // W has 1 on the diagonal, so every entry is ±1 before the blocks are formed.
                w[i, j] = s[i, j] + (i == j ? 1 : 0);
            }
        }

        // C' = [  W   W  ]
        //      [ −Wᵀ  Wᵀ ]
        var c = new int[2 * n, 2 * n];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                c[i, j] = w[i, j];
                c[i, n + j] = w[i, j];
                // The lower-left block uses the transpose (index j,i) with its sign negated.
                c[n + i, j] = -w[j, i];
                c[n + i, n + j] = w[j, i];
            }
        }

        // Subtract the identity so the main diagonal returns to zero.
        for (int i = 0; i < 2 * n; i++)
        {
            // Only the two diagonal W blocks contribute to c[i,i], each with a 1 there, so the
            // subtraction leaves a zero diagonal.
            c[i, i] -= 1;
        }

        return c;
    }
}
