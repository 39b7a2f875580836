using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultivariateOutliers;

// Combina Mahalanobis Classic e Robust (MCD) para distinguir occasional outlier masking.
// Armazena tres conjuntos distintos: outliers classificados como anomalos pelo classic
// mas nao pelo robust, vice versa, e os apontados por ambos (consensus).
public static class MultivariateOutlierDetector
{
    public sealed record Report(
        MahalanobisDistance.Report? Classical,
        MahalanobisDistance.Report? Robust,
        IReadOnlyList<int>          ClassicalOnlyIndices,
        IReadOnlyList<int>          RobustOnlyIndices,
        IReadOnlyList<int>          ConsensusIndices,
        bool                        MaskingDetected
    );

    // alpha: Nivel de significancia dos thresholds chi-squared (default 2.5%).
    public static Report? Compute(double[][] data, double alpha = 0.025, Random? random = null)
    {
        if (data is null || data.Length < 2) return null;

        MahalanobisDistance.Report? classical = MahalanobisDistance.Compute(data, alpha);

        MahalanobisDistance.Report? robust   = null;
        // MCD can fail and return null; the robust report then stays null, every robust set is
        // empty and masking is never flagged.
        MinimumCovarianceDeterminant.McdEstimate? mcdEstimate = MinimumCovarianceDeterminant.Compute(data, random: random);
        if (mcdEstimate is not null)
            robust = MahalanobisDistance.ComputeFromMeanAndCov(data, mcdEstimate.Mean, mcdEstimate.Covariance, alpha);

        // A missing report or null index list counts as no outliers, so the set arithmetic below
        // still runs.
        HashSet<int> classicalSet = classical?.OutlierIndices?.ToHashSet() ?? [];
        HashSet<int> robustSet    = robust?.OutlierIndices?.ToHashSet()    ?? [];

        // Each list is sorted ascending so callers get a stable order regardless of hash set
        // iteration.
        List<int> classicalOnly = classicalSet.Except(robustSet).OrderBy(i => i).ToList();
        List<int> robustOnly    = robustSet.Except(classicalSet).OrderBy(i => i).ToList();
        List<int> consensus     = classicalSet.Intersect(robustSet).OrderBy(i => i).ToList();

        int n = data.Length;

        // Criterio simples: o robust detecta sozinho pelo menos 3 casos, mais do que o classic
        // detecta ao todo, e mais de 5% dos casos.
        bool masking = classical != null
                   && robust     != null
                   && robustOnly.Count >= 3
                   && robustOnly.Count > classicalSet.Count
                   && robustOnly.Count > 0.05 * n;

        return new Report(classical, robust, classicalOnly, robustOnly, consensus, masking);
    }
}
