/*
 * Holds an API call's outcome: Ok sets Success with a value and no error, while Fail sets a code
 * and message and leaves Value at default.
 */
namespace CalveTia.App.Net;

/// <summary>API çağrı sonucu — başarılıysa Value, aksi halde hata kodu/mesajı.</summary>
public readonly struct ApiResult<T>
{
    public T? Value { get; }
    public bool Success { get; }
    public string? ErrorCode { get; }
    public string? ErrorMessage { get; }
    private ApiResult(T? value, bool success, string? code, string? message)
    { Value = value; Success = success; ErrorCode = code; ErrorMessage = message; }
    public static ApiResult<T> Ok(T value) => new(value, true, null, null);
    /// <summary>
    /// Value is default(T) here, such as null or 0, so check Success before reading it.
    /// </summary>
    public static ApiResult<T> Fail(string code, string message) => new(default, false, code, message);
}
