using System;

namespace ObtaRen.Core.Staleness
{
    /// <summary>
    /// Implements the A5 staleness contract. A section stamps <see cref="ComputedFrom"/> from a fresh input
    /// fingerprint the moment it computes; thereafter <see cref="IsStale"/> reports whether the inputs now differ from
    /// the stamp, which is how an exporter marks a result as stale rather than discarding it (§13.6). A section with
    /// no result is never stale.
    /// </summary>
    public sealed class StalenessSection : IStaleness
    {
        private readonly Func<bool> _hasResult;
        private readonly Func<string> _fingerprint;
        private bool _invalidated;

        /// <param name="kind">The analysis section this tracks.</param>
        /// <param name="hasResult">True once a result has been computed (an unrun section is never stale).</param>
        /// <param name="fingerprint">Computes a fingerprint of the section's <i>current</i> inputs on demand.</param>
        public StalenessSection(ResultKind kind, Func<bool> hasResult, Func<string> fingerprint)
        {
            Kind = kind;
            _hasResult = hasResult ?? throw new ArgumentNullException(nameof(hasResult));
            _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        }

        /// <inheritdoc />
        public ResultKind Kind { get; }

        /// <inheritdoc />
        public bool HasResult => _hasResult();

        /// <inheritdoc />
        public string ComputedFrom { get; private set; }

        /// <inheritdoc />
        /// <exception cref="Exception">Propagated when the fingerprint inputs are grossly malformed.</exception>
        public string CurrentInputHash() => _fingerprint();

        /// <inheritdoc />
        public bool IsStale
        {
            get
            {
                // A section that has no result, or that was never stamped, is reported as not stale.
                // A section with a result that was invalidated is reported as stale.
                if (!HasResult)
                {
                    return false;
                }

                if (_invalidated)
                {
                    return true;
                }

                if (ComputedFrom is null)
                {
                    return false;
                }

                string current;
                try
                {
                    current = CurrentInputHash();
                }
                catch (Exception)
                {
                    // A grossly malformed input must not crash an exporter that is only asking whether a result
                    // is stale, so report not-stale rather than propagating.
                    return false;
                }

                // An empty current hash, which is InputFingerprint.None, counts as not stale.
                // Matching is ordinal because hashes are lower-case hex.
                return current.Length > 0 && !string.Equals(current, ComputedFrom, StringComparison.Ordinal);
            }
        }

        /// <inheritdoc />
        public void MarkComputed()
        {
            _invalidated = false;
            try
            {
                // The stamp is taken from the current inputs at the moment of computing. A change
                // to those inputs afterwards makes IsStale true.
                ComputedFrom = CurrentInputHash();
            }
            catch (Exception)
            {
                // Mirrors IsStale: fingerprinting a grossly malformed input must not crash a compute path.
                ComputedFrom = null;
            }
        }

        /// <inheritdoc />
        public void MarkComputed(string fingerprint)
        {
            ComputedFrom = fingerprint;
            _invalidated = false;
        }

        /// <inheritdoc />
        public void Invalidate()
        {
            ComputedFrom = null;
            _invalidated = true;
        }
    }
}
