/*
 * Registers each default table operation with TableOperationFactory once per process, using a lock
 * and a flag so that repeated or concurrent calls do nothing after the first one completes.
 */
namespace Dortetro.DataTable.Operations
{
    /// <summary>Idempotent registrar for the default table operations.</summary>
    public static class TableOperationsBootstrap
    {
        private static bool _registered;
        private static readonly object _gate = new object();

        /// <summary>Ensures all default <see cref="ITableOperation"/> implementations are registered. Safe to call repeatedly.</summary>
        public static void EnsureRegistered()
        {
            lock (_gate)
            {
                if (_registered)
                {
                    return;
                }

                StackOperation.RegisterDefault();
                BaselineOperation.RegisterDefault();
                RandomSampleOperation.RegisterDefault();
                CombineColumnsOperation.RegisterDefault();
                SortOperation.RegisterDefault();
                UnstackOperation.RegisterDefault();
                NormalizeOperation.RegisterDefault();
                JoinOperation.RegisterDefault();
                ConcatOperation.RegisterDefault();
                SplitOperation.RegisterDefault();
                MultiSeriesStackOperation.RegisterDefault();
                // The flag is set only after every registration returns, so if one throws, the
                // next call runs the whole list again; Register overwrites existing keys, so
                // repeating a registration is harmless.
                _registered = true;
            }
        }
    }
}
