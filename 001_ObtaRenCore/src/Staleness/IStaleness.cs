namespace ObtaRen.Core.Staleness
{
    /// <summary>
    /// A result that remembers the fingerprint of the inputs it was computed from, and so can tell
    /// whether those inputs have changed since.
    /// </summary>
    public interface IStaleness
    {
        /// <summary>The result section.</summary>
        ResultKind Kind { get; }

        /// <summary>True once a result has been computed.</summary>
        bool HasResult { get; }

        /// <summary>The input fingerprint stamped when the result was computed, or null.</summary>
        string ComputedFrom { get; }

        /// <summary>The fingerprint of the current inputs.</summary>
        string CurrentInputHash();

        /// <summary>True when a computed result's inputs have changed since.</summary>
        bool IsStale { get; }

        /// <summary>Stamps the current input fingerprint.</summary>
        void MarkComputed();

        /// <summary>Stamps the given input fingerprint.</summary>
        void MarkComputed(string fingerprint);

        /// <summary>Forgets the stamp; a section with a result is then stale until it is computed again.</summary>
        void Invalidate();
    }
}
