using Dortetro.Analysis.NestedOneWayAnova;

namespace Dortetro.Analysis.MultipleComparisons;

// A single post-hoc test (Tukey HSD, Games-Howell, Bonferroni, Dunnett, …) — the
// pluggable unit of the post-hoc subsystem. The test is handed standardized pairwise
// estimates as a <see cref="PostHocInput"/> and emits a standardized <see cref="PostHocTable"/>.
public interface IPostHocTest
{
    /// Stable, unique id of the test.
    string TestId { get; }

    string DisplayName { get; }

    /// True only for tests valid under the equal-variance assumption; false for
    /// variance-robust tests.
    bool RequiresEqualVariance { get; }

    /// True for tests that operate on a rank-transformed DV.
    bool IsNonParametric { get; }

    /// Which terms this test can be computed for, as a function of the model's factor count.
    bool SupportsEffect(int numberOfFactors, EffectId effect);

    /// Compute the table for one effect's pairwise estimates.
    PostHocTable Compute(PostHocInput input);
}
