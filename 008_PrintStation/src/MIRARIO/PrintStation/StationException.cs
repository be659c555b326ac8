/*
 * Exception carrying a string error code and a numeric status code, 400 unless the caller passes
 * another.
 */
namespace MIRARIO.PrintStation;

/// <summary>边界异常。</summary>
public sealed class StationException(string code, string message, int statusCode = 400) : Exception(message)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
}
