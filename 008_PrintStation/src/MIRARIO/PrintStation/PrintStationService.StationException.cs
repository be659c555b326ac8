// Older StationException (code, message, httpStatus; HttpStatus) moved from the end of PrintStationService.cs.
// Left out of the build: StationException.cs (StatusCode) is the one Program uses.
namespace MIRARIO.PrintStation;

/// <summary>业务异常，映射为 HTTP 响应。</summary>
public sealed class StationException : Exception
{
    /// <summary>
    /// Code is the machine-readable error and HttpStatus is the response status. The message is
    /// shown to users.
    /// </summary>
    public StationException(string code, string message, int httpStatus)
        : base(message)
    {
        Code = code;
        HttpStatus = httpStatus;
    }

    /// <summary>机器可读的错误码。</summary>
    public string Code { get; }

    public int HttpStatus { get; }
}
