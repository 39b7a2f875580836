using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.MultipleComparisons
{
    /// <summary>
    /// Holds registered post-hoc tests keyed by TestId for lookup by name or effect.
    /// Thread-safe via lock.
    /// </summary>
    public static class PostHocRegistry
    {
        private static readonly object _lock = new();
        private static readonly List<IPostHocTest> _tests = new();
        /// <summary>
        /// TestId lookups ignore case, so "LSD" and "lsd" collide on registration.
        /// </summary>
        private static readonly Dictionary<string, IPostHocTest> _byId = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Register a test instance; second call with the same TestId is a no-op.</summary>
        public static void Register(IPostHocTest test)
        {
            if (test == null) throw new ArgumentNullException(nameof(test));
            // A single lock guards both collections so that the list and the dictionary always
            // stay consistent.
            lock (_lock)
            {
                // The first registration wins, and later duplicates are silently ignored.
                if (_byId.ContainsKey(test.TestId))
                    return;
                _tests.Add(test);
                _byId[test.TestId] = test;
            }
        }

        public static IReadOnlyList<IPostHocTest> All
        {
            // Returns a snapshot, so callers can enumerate it while registration continues.
            get { lock (_lock) return _tests.ToList(); }
        }

        public static IPostHocTest GetById(string testId)
        {
            // A null or empty id returns null rather than throwing.
            if (string.IsNullOrEmpty(testId)) return null;
            lock (_lock)
            {
                return _byId.TryGetValue(testId, out IPostHocTest t) ? t : null;
            }
        }

        public static IReadOnlyList<IPostHocTest> ForEffect(int numberOfFactors, EffectId effect)
        {
            lock (_lock)
            {
                // SupportsEffect runs while the lock is held, so it must not call back into the
                // registry.
                return _tests.Where(t => t.SupportsEffect(numberOfFactors, effect)).ToList();
            }
        }

        /// <summary>Clears all registered tests.</summary>
        public static void ResetForTests()
        {
            lock (_lock)
            {
                _tests.Clear();
                _byId.Clear();
            }
        }
    }
}
