/*
 * Two immutable records carry an outcome, with or without a value: Ok leaves both error fields
 * null, and Fail sets Success false and Value to default.
 */
namespace SyneNix.Core.Common;

public sealed record Result<T>(bool Success, T? Value, string? ErrorCode, string? ErrorMessage)
{
    public static Result<T> Ok(T value) => new(true, value, null, null);
    public static Result<T> Fail(string code, string message) => new(false, default, code, message);
}

public sealed record Result(bool Success, string? ErrorCode, string? ErrorMessage)
{
    public static Result Ok() => new(true, null, null);
    public static Result Fail(string code, string message) => new(false, code, message);
}
