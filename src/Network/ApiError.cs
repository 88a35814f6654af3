/*
 * Exception that carries an error category, plus an optional HTTP status and an optional backend
 * code, so callers can branch on Kind instead of parsing the message text.
 */
using System;

namespace PeldeNor.Network;

/// <summary>
/// 顶层错误契约：错误类别 + 可选 HTTP 状态码 + 可选后端错误码。
/// </summary>
public class ApiError : Exception
{
    public ApiErrorKind Kind { get; }
    public int? HttpStatus { get; }
    public string? BackendCode { get; }

    public ApiError(
        string message,
        ApiErrorKind kind,
        int? httpStatus = null,
        string? backendCode = null) : base(message)
    {
        Kind = kind;
        HttpStatus = httpStatus;
        BackendCode = backendCode;
    }
}
