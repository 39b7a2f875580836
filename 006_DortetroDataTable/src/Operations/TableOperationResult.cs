namespace Dortetro.DataTable.Operations
{
    /// <summary>Generic success/failure wrapper for table-operation execution results.</summary>
    /// <typeparam name="T">Type of the successful value.</typeparam>
    public sealed class TableOperationResult<T>
    {
        /// <summary>True when the operation completed successfully; <see cref="Value"/> is non-null in that case.</summary>
        public bool Success { get; }

        /// <summary>The successful result value, or null when <see cref="Success"/> is false.</summary>
        public T Value { get; }

        /// <summary>Human-readable failure reason, or null when <see cref="Success"/> is true.</summary>
        public string Error { get; }

        /// <summary>
        /// Instances are created only through Ok or Fail.
        /// </summary>
        private TableOperationResult(bool success, T value, string error)
        {
            Success = success;
            Value = value;
            Error = error;
        }

        /// <summary>Creates a successful result wrapping <paramref name="value"/>.</summary>
        public static TableOperationResult<T> Ok(T value) => new TableOperationResult<T>(true, value, null);

        /// <summary>Creates a failed result carrying the given <paramref name="error"/> message.</summary>
        public static TableOperationResult<T> Fail(string error) => new TableOperationResult<T>(false, default, error);
    }
}
