/*
 * Wraps an outcome: Ok holds data and no error code, while Fail holds an error code and default
 * data.
 */
namespace IdleHub.Services.Auth;

/// <summary>
/// Server-agnostic result envelope.
/// </summary>
public sealed record ApiResult<T>(bool Success, T? Data, string? ErrorCode)
{
    public static ApiResult<T> Ok(T data) => new(true, data, null);
    public static ApiResult<T> Fail(string errorCode) => new(false, default, errorCode);
}
