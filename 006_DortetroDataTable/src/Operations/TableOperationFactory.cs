using System;
using System.Collections.Generic;

namespace Dortetro.DataTable.Operations
{
    /// <summary>Registry mapping logical operation keys to <see cref="ITableOperation"/> instances.</summary>
    public static class TableOperationFactory
    {
        /// <summary>
        /// Every access goes through _gate.
        /// </summary>
        private static readonly Dictionary<string, Func<ITableOperation>> _registrations =
            new Dictionary<string, Func<ITableOperation>>();
        private static readonly object _gate = new object();

        /// <summary>Registers a factory delegate for <paramref name="operationKey"/>; overwrites an existing registration with the same key.</summary>
        public static void Register(string operationKey, Func<ITableOperation> factory)
        {
            if (string.IsNullOrWhiteSpace(operationKey))
            {
                throw new ArgumentException("Operation key must be non-empty.", nameof(operationKey));
            }

            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            lock (_gate)
            {
                // The last registration for a key wins.
                _registrations[operationKey] = factory;
            }
        }

        /// <summary>Returns true when <paramref name="operationKey"/> has a registered factory.</summary>
        public static bool IsRegistered(string operationKey)
        {
            lock (_gate)
            {
                // A null or empty key returns false instead of throwing.
                return !string.IsNullOrEmpty(operationKey) && _registrations.ContainsKey(operationKey);
            }
        }

        /// <summary>Creates a new <see cref="ITableOperation"/> for the given key; throws if not registered.</summary>
        public static ITableOperation Create(string operationKey)
        {
            if (string.IsNullOrWhiteSpace(operationKey))
            {
                throw new ArgumentException("Operation key must be non-empty.", nameof(operationKey));
            }

            Func<ITableOperation> factory;
            lock (_gate)
            {
                if (!_registrations.TryGetValue(operationKey, out factory))
                {
                    throw new InvalidOperationException(
                        $"No table operation registered for key '{operationKey}'.");
                }
            }

            // The factory is called outside the lock, and each call returns what the factory
            // builds.
            return factory();
        }

        /// <summary>Snapshot of the currently registered operation keys.</summary>
        public static IReadOnlyList<string> RegisteredKeys()
        {
            lock (_gate)
            {
                // A copy is returned so callers can enumerate it without holding the lock.
                return new List<string>(_registrations.Keys);
            }
        }

        internal static void ClearForTests()
        {
            lock (_gate)
            {
                _registrations.Clear();
                // After clearing, only Stack is registered again.
                StackOperation.RegisterDefault();
            }
        }
    }
}
