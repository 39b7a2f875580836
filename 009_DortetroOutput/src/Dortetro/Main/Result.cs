/*
 * Carries an operation's outcome as success or failure, with an error message and an optional
 * exception; the generic form also carries a value. The constructors are private, so instances
 * come only from Ok, Fail or the implicit conversion from T. Fail leaves Value at its default.
 */
using System;
using System.Linq;
namespace Dortetro.Main;
public class Result<T>
{
    public bool Success { get; }
    public T Value { get; }
    public string Error { get; }
    public Exception Exception { get; }

    private Result(bool success, T value, string error, Exception exception = null)
    {
        Success = success;
        Value = value;
        Error = error;
        Exception = exception;
    }

    /// <summary>
    /// Error stays null on success, so callers should test Success rather than Error.
    /// </summary>
    public static Result<T> Ok(T value) => new(true, value, null);
    public static Result<T> Fail(string error, Exception ex = null) => new(false, default, error, ex);

    // For implicit conversion from T
    public static implicit operator Result<T>(T value) => Ok(value);
}

public class Result
{
    public bool Success { get; }
    public string Error { get; }
    public Exception Exception { get; }

    private Result(bool success, string error, Exception exception = null)
    {
        Success = success;
        Error = error;
        Exception = exception;
    }

    public static Result Ok() => new(true, null);
    public static Result Fail(string error, Exception ex = null) => new(false, error, ex);
}
