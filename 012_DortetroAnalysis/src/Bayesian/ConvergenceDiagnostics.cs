using System;
using System.Linq;

namespace Dortetro.Analysis.Bayesian;

/// <summary>
/// Diagnosen für MCMC-Konvergenz und Effective Sample Size (v0.2.15):
/// <list type="bullet">
///   <item><description>
///     <see cref="Rhat"/>: Gelman-Rubin mit Multi-Chain-Eingabe
///     (<c>chains</c>[c][t] = Wert von Chain c nach t Samplings).
///     Werte nahe 1.0 indizieren Konvergenz; konservative Konvention
///     ist &gt;1.01 als Warnung, &gt;1.1 als Fehler.
///   </description></item>
///   <item><description>
///     <see cref="EffectiveSampleSize"/>: Brooks-Gelman-Trick aus
///     autokorrelierter Chain. ESS = N / (1 + 2 · Σ ρ_lag), wobei ρ_lag
///     der Autokorrelationskoeffizient bei Lag lag ist.
///     Summation über Lag-Paare bis zum ersten nicht-positiven Paar.
///   </description></item>
///   <item><description>
///     <see cref="GewekeWelch"/>: Stationaritäts-Diagnostik (v0.3.0). Vergleicht
///     ersten (10 %) und letzten (50 %) Anteil der Chain. Z-Score und
///     zweiseitiger p-Wert. Verwendet die Spektraldichte des
///     Segment-Anfangs mit Bartlett-Lag-Fenster (Default
///     <c>max(1, floor(4 · (n/100)^(2/9)))</c>), damit Autokorrelation
///     korrekt einfließt. Kleiner p-Wert deutet auf nicht-stationäre
///     Sequenz (Chain wandert systematisch).
///   </description></item>
/// </list>
/// </summary>
public static class ConvergenceDiagnostics
{
    /// <summary>
    /// Gelman-Rubin-R̂ für Multi-Chain-Sampling.
    /// <para>R̂ = sqrt((((n-1)/n) W + B/n) / W), wobei W die Within-Chain-Varianz,
    /// B die Between-Chains-Varianz, n die Chain-Länge.</para>
    /// </summary>
    public static RhatResult Rhat(double[][] chains)
    {
        if (chains == null || chains.Length < 2)
        {
            throw new ArgumentException("Mindestens 2 Chains nötig", nameof(chains));
        }

        int m = chains.Length;
        int n = chains[0].Length;

        // Chain lengths are taken from the first chain; the loop below rejects any other chain
        // whose length differs, so every chain has n ≥ 2 draws and the n − 1 divisor is never
        // zero.
        if (n < 2)
        {
            throw new ArgumentException("Chain zu kurz");
        }

        for (int c = 1; c < m; c++)
        {
            if (chains[c].Length != n)
            {
                throw new ArgumentException("Chains müssen gleich lang sein");
            }
        }

        double[] chainMeans = new double[m];
        double[] chainVars = new double[m];

        // Chain-Means und -Varianzen
        for (int c = 0; c < m; c++)
        {
            double mean = chains[c].Average();
            chainMeans[c] = mean;

            double sumSq = 0.0;
            for (int t = 0; t < n; t++)
            {
                double dev = chains[c][t] - mean;
                sumSq += dev * dev;
            }
            // Unbiased variance with divisor n − 1; W below is the plain mean of these, so every
            // chain counts equally.
            chainVars[c] = sumSq / (n - 1);
        }

        double grandMean = chainMeans.Average();

        // Within-Chain-Varianz (W) — Mittel der Chain-Varianzen
        double within = chainVars.Average();

        // Between-Chain-Varianz (B) — Varianz der Chain-Means × n
        double between = 0.0;
        for (int c = 0; c < m; c++)
        {
            between += (chainMeans[c] - grandMean) * (chainMeans[c] - grandMean);
        }
        // Divisor m − 1 is safe because at least two chains are required; scaling by n turns the
        // variance of the means into B as used in the R̂ formula.
        between *= (double)n / (m - 1);

        // R̂ = sqrt((((n-1)/n) W + (1/n) B) / W)
        double varPlus = ((double)(n - 1) / n) * within + (1.0 / n) * between;
        // If every chain is constant, W is zero and R̂ is reported as NaN rather than dividing by
        // zero.
        double rhat = within > 0 ? Math.Sqrt(varPlus / within) : double.NaN;

        return new RhatResult(rhat, within, between);
    }

    /// <summary>
    /// Effective Sample Size nach Brooks-Gelman.
    /// <para>n_eff = N / τ mit τ = 1 + 2 · Σ_k (ρ_{2k+1} + ρ_{2k+2}); die
    /// Summation stoppt beim ersten nicht-positiven Paar, Paarsummen werden
    /// monoton nicht-steigend geklemmt und τ ist durch N begrenzt.</para>
    /// </summary>
    public static EssResult EffectiveSampleSize(double[] chain)
    {
        if (chain == null || chain.Length < 4)
        {
            throw new ArgumentException("Chain zu kurz", nameof(chain));
        }

        int n = chain.Length;
        double mean = chain.Average();
        double var0 = 0.0;
        for (int t = 0; t < n; t++)
        {
            double dev = chain[t] - mean;
            var0 += dev * dev;
        }
        // Divisor is n, not n − 1, matching the lag sums in Rho, so Rho(0) would be exactly 1.
        var0 /= n;

        // A constant chain has no autocorrelation to estimate; it is reported as fully independent
        // with ESS = n and ratio 1.
        if (var0 <= 0)
        {
            return new EssResult(n, 1.0);
        }

        double Rho(int lag)
        {
            double sum = 0.0;
            for (int t = 0; t < n - lag; t++)
            {
                sum += (chain[t] - mean) * (chain[t + lag] - mean);
            }
            // Each lag sum is divided by n·var0, not by the n − lag terms it holds, which pulls
            // long-lag estimates towards zero.
            return sum / (n * var0);
        }

        double tau = 1.0;
        double prev = double.PositiveInfinity;
        // Lags are summed in pairs (1,2), (3,4), …; a pair sum that is zero or negative ends the
        // sum, since beyond it the estimates are mostly noise.
        for (int k = 0; k < n / 2 - 1; k++)
        {
            int lag1 = 2 * k + 1;
            int lag2 = 2 * k + 2;
            if (lag2 >= n)
            {
                break;
            }
            double pair = Rho(lag1) + Rho(lag2);
            if (pair <= 0)
            {
                break;
            }
            // Clamping keeps the pair sums non-increasing; for example pairs 0.6, 0.2, 0.3 are
            // counted as 0.6, 0.2, 0.2.
            if (pair > prev)
            {
                pair = prev;
            }
            tau += 2.0 * pair;
            prev = pair;
            // Capping τ at n keeps ESS at least 1 even for a strongly correlated chain.
            if (tau > n)
            {
                tau = n;
                break;
            }
        }

        double ess = n / Math.Max(tau, 1.0);
        return new EssResult(ess, ess / n);
    }

    /// <summary>
    /// Geweke-Diagnostik (v0.3.0): Vergleicht die Mean-Abweichung zwischen
    /// einem frühen Segment (erste <paramref name="firstFraction"/>) und
    /// einem späten Segment (letzte <paramref name="lastFraction"/>) einer
    /// Chain. Die Standard-Konvention von Geweke (1992) verwendet 10 % /
    /// 50 %. Beide Anteile werden normalisiert mit Spektraldichten statt
    /// naiver Schätz-Varianzen, damit autokorrelierte Sequenzen korrekt
    /// behandelt werden (Naive-Variante unterschätzt den Standardfehler
    /// der Mean-Differenz).
    ///
    /// <para>Das Ergebnis enthält den Z-Score (Standardnormal-approximiert
    /// unter Stationarität) und einen zweiseitigen p-Wert. Warnungs-
    /// Konvention: p &lt; 0.05 deutet auf nicht-stationäre Sequenz hin.</para>
    /// </summary>
    /// <param name="chain">Beobachtete Sequenz.</param>
    /// <param name="firstFraction">Anteil des Anfangs-Segments (Default 0.1).</param>
    /// <param name="lastFraction">Anteil des End-Segments (Default 0.5).</param>
    /// <param name="windowSize">
    /// Bartlett-Lag-Fenster-Größe für die Spektraldichte. Default ist
    /// <c>max(1, floor(4 · (n / 100)^(2/9)))</c> nach Newey-West (1987).
    /// </param>
    /// <exception cref="ArgumentException">Für Chains &lt; 20 Elemente
    /// bzw. wenn first + last &gt; 1.</exception>
    public static GewekeResult GewekeWelch(
        double[] chain,
        double firstFraction = 0.1,
        double lastFraction = 0.5,
        int? windowSize = null)
    {
        if (chain == null || chain.Length < 20)
        {
            throw new ArgumentException("Chain zu kurz", nameof(chain));
        }

        // Only the sum is checked, so the early and late segments never overlap; fractions of zero
        // or below are not rejected here, and the floor of 2 below still applies.
        if (firstFraction + lastFraction > 1.0)
        {
            throw new ArgumentException("first + last muss ≤ 1.0 sein");
        }

        int n = chain.Length;
        // Truncation towards zero, with a floor of 2 draws; for n = 25 the defaults give nFirst =
        // 2 and nLast = 12.
        int nFirst = Math.Max(2, (int)(n * firstFraction));
        int nLast = Math.Max(2, (int)(n * lastFraction));

        double[] first = new ArraySegment<double>(chain, 0, nFirst).ToArray();
        double[] last = new ArraySegment<double>(chain, n - nLast, nLast).ToArray();

        double meanFirst = first.Average();
        double meanLast = last.Average();

        double varFirst = SpectralDensityAtZero(first, windowSize);
        double varLast = SpectralDensityAtZero(last, windowSize);

        // Each segment's long-run variance is divided by its own length, giving the standard error
        // of that segment mean; their squares add because the segments are treated as independent.
        double denom = Math.Sqrt(varFirst / nFirst + varLast / nLast);
        // A zero denominator gives a NaN z and a NaN p-value rather than an infinite score.
        double z = denom > 0 ? (meanFirst - meanLast) / denom : double.NaN;
        double pValue = double.IsNaN(z)
            ? double.NaN
            : 2.0 * (1.0 - StandardNormalCdf(Math.Abs(z)));

        return new GewekeResult(z, pValue);
    }

    /// <summary>
    /// Berechnet die Spektraldichte am Frequenzursprung (= τ · σ²) mit
    /// Bartlett-Lag-Fenster-Glättung, nach unten auf 1e-15 begrenzt. Bei
    /// Segmenten mit weniger als 4 Elementen wird die Stichprobenvarianz
    /// zurückgegeben.
    /// </summary>
    private static double SpectralDensityAtZero(double[] segment, int? windowSize)
    {
        int n = segment.Length;
        // Too few points for a lag window, so the plain sample variance is used instead.
        if (n < 4)
        {
            return SampleVariance(segment);
        }

        int H = windowSize ?? Math.Max(1, (int)Math.Floor(
            4.0 * Math.Pow(n / 100.0, 2.0 / 9.0)));
        // The window is capped at n − 1, so every lag has at least one product term.
        if (H >= n)
        {
            H = n - 1;
        }

        double mean = segment.Average();
        var dev = new double[n];
        for (int i = 0; i < n; i++)
        {
            dev[i] = segment[i] - mean;
        }

        double acov0 = 0.0;
        for (int i = 0; i < n; i++)
        {
            acov0 += dev[i] * dev[i];
        }
        acov0 /= n;

        double spec = acov0;
        for (int lag = 1; lag <= H; lag++)
        {
            double acov = 0.0;
            for (int i = 0; i < n - lag; i++)
            {
                acov += dev[i] * dev[i + lag];
            }
            acov /= n;

            // Bartlett weights drop linearly to zero just past H; for H = 3 the weights are 0.75,
            // 0.5 and 0.25, which keeps the estimate non-negative.
            double w = 1.0 - lag / (H + 1.0);
            spec += 2.0 * w * acov;
        }

        // The floor of 1e-15 keeps the Geweke denominator positive even for constant segments.
        return Math.Max(spec, 1e-15);
    }

    /// <summary>Legacy-Naive-Variante von <see cref="GewekeWelch"/> ohne
    /// Spektraldichte-Glättung. Behalten für Abwärtskompatibilität — für
    /// autokorrelierte Sequenzen wird der Std-Error des Mean-Differenz-
    /// Schätzers unterschätzt.</summary>
    public static GewekeResult Geweke(
        double[] chain,
        double firstFraction = 0.1,
        double lastFraction = 0.5)
    {
        if (chain == null || chain.Length < 20)
        {
            throw new ArgumentException("Chain zu kurz", nameof(chain));
        }

        if (firstFraction + lastFraction > 1.0)
        {
            throw new ArgumentException("first + last muss ≤ 1.0 sein");
        }

        int n = chain.Length;
        int nFirst = Math.Max(2, (int)(n * firstFraction));
        int nLast = Math.Max(2, (int)(n * lastFraction));

        double[] first = new ArraySegment<double>(chain, 0, nFirst).ToArray();
        double[] last = new ArraySegment<double>(chain, n - nLast, nLast).ToArray();

        double meanFirst = first.Average();
        double meanLast = last.Average();

        double varFirst = SampleVariance(first);
        double varLast = SampleVariance(last);

        double denom = Math.Sqrt(varFirst / nFirst + varLast / nLast);
        double z = denom > 0 ? (meanFirst - meanLast) / denom : double.NaN;
        double pValue = double.IsNaN(z)
            ? double.NaN
            : 2.0 * (1.0 - StandardNormalCdf(Math.Abs(z)));

        return new GewekeResult(z, pValue);
    }

    private static double SampleVariance(double[] arr)
    {
        // Fewer than two values have no spread, so 0 is returned rather than dividing by zero.
        if (arr.Length < 2)
        {
            return 0.0;
        }
        double mean = arr.Average();
        double sum = 0.0;
        for (int i = 0; i < arr.Length; i++)
        {
            double d = arr[i] - mean;
            sum += d * d;
        }
        return sum / (arr.Length - 1);
    }

    /// <summary>Kumulative Standardnormal-Verteilung P(Z ≤ z) via Erf.</summary>
    private static double StandardNormalCdf(double z)
    {
        return 0.5 * (1.0 + Erf(z / Math.Sqrt(2.0)));
    }

    private static double Erf(double x)
    {
        // Abramowitz & Stegun 7.1.26
        double a1 = 0.254829592;
        double a2 = -0.284496736;
        double a3 = 1.421413741;
        double a4 = -1.453152027;
        double a5 = 1.061405429;
        double p = 0.3275911;

        // The approximation is fitted for x ≥ 0 only; erf is odd, so the sign is restored
        // afterwards.
        double sign = x < 0 ? -1 : 1;
        double absX = Math.Abs(x);
        double t = 1.0 / (1.0 + p * absX);
        double y = 1.0 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-absX * absX);
        return sign * y;
    }

    /// <summary>R̂-Result: Wert plus Diagnostik-Komponenten.</summary>
    public sealed record RhatResult(double Rhat, double WithinChainVar, double BetweenChainVar);

    /// <summary>ESS-Result.</summary>
    public sealed record EssResult(double Ess, double EssRatio);

    /// <summary>Geweke-Result: Z-Score plus zweiseitiger p-Wert.</summary>
    public sealed record GewekeResult(double ZStatistic, double PValue);
}
