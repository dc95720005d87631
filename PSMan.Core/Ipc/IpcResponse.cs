/*
 * Reply envelope for the pipe: RequestId ties a reply to its request, Success picks which other
 * fields are filled, and the payload travels as a JSON string.
 */
namespace PSMan.Core.Ipc;

/// <summary>Discriminated response — Success=false carries ErrorCode/ErrorMessage.</summary>
public class IpcResponse
{
    public string RequestId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? PayloadJson { get; set; }

    public static IpcResponse Ok(string requestId, string? payloadJson = null) =>
        new() { RequestId = requestId, Success = true, PayloadJson = payloadJson };

    /// <summary>
    /// Fail leaves PayloadJson null.
    /// </summary>
    public static IpcResponse Fail(string requestId, string errorCode, string errorMessage) =>
        new() { RequestId = requestId, Success = false, ErrorCode = errorCode, ErrorMessage = errorMessage };
}
