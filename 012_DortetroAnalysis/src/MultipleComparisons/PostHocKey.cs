namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Pair of (effect, test) that together identify one post-hoc comparison.
///
/// The block id used to persist its result is computed from the key fields
/// with a stable <c>posthoc-</c> prefix (see <see cref="BlockId"/>).
/// </summary>
public readonly struct PostHocKey : IEquatable<PostHocKey>
{
    /// <summary>
    /// Effect the post-hoc applies to.
    /// </summary>
    public EffectId Effect { get; }

    /// <summary>
    /// Test identifier; compared ordinally. A null identifier is stored as an
    /// empty string.
    /// </summary>
    public string TestId { get; }

    public PostHocKey(EffectId effect, string testId)
    {
        Effect = effect;
        // A null and an empty test id therefore give the same key.
        TestId = testId ?? string.Empty;
    }

    public bool Equals(PostHocKey other) =>
        Effect.Equals(other.Effect) && string.Equals(TestId, other.TestId, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is PostHocKey other && Equals(other);

    /// <summary>
    /// System.HashCode is seeded per process, so this hash differs between runs and is not a
    /// persistable id.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Effect.GetHashCode(), TestId ?? string.Empty);

    public override string ToString() => Effect.Slug + "/" + TestId;

    public static bool operator ==(PostHocKey a, PostHocKey b) => a.Equals(b);
    public static bool operator !=(PostHocKey a, PostHocKey b) => !a.Equals(b);

    /// <summary>
    /// Block id of the persisted result-block for this key. Format:
    /// <c>posthoc-{effect}-{test}</c>.
    /// </summary>
    public string BlockId => "posthoc-" + Effect.Slug + "-" + TestId;
}
